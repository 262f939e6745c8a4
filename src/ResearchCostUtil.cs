using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace CustomResearchSpeed
{
    /// <summary>
    /// Costs are scaled so that current research % remains identical.
    /// </summary>
    public static class ResearchCostUtil
    {
        // Track the multiplier we've already applied to the costs to avoid double-application.
        private static float currentAppliedMultiplier = 1f;

        // ---------- Reflection: find the ACTUAL progress container field ----------
        private static FieldInfo FindProgressField()
        {
            var rmType = typeof(ResearchManager);
            // Known field names are tried first, then any non-public Dictionary-like field keyed
            // by ResearchProjectDef with float values. If none is found, progress is left
            // unscaled.
            var named = AccessTools.Field(rmType, "progress") ?? AccessTools.Field(rmType, "progressInt");
            if (named != null) return named;

            foreach (var fi in rmType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var ft = fi.FieldType;
                if (!ft.IsGenericType) continue;
                var args = ft.GetGenericArguments();
                if (args.Length != 2) continue;
                if (args[0] == typeof(ResearchProjectDef) && args[1] == typeof(float))
                    return fi;
            }
            return null;
        }

        // ---------- Reflection: find FinishProject method (arg-count varies by version) ----------
        private static MethodInfo FindFinishProject()
        {
            var rmType = typeof(ResearchManager);
            // The three-argument overload is tried before the two-argument one.
            var m = AccessTools.Method(rmType, "FinishProject",
                new Type[] { typeof(ResearchProjectDef), typeof(bool), typeof(Pawn) });
            if (m != null) return m;

            m = AccessTools.Method(rmType, "FinishProject",
                new Type[] { typeof(ResearchProjectDef), typeof(bool) });
            return m;
        }

        public static void ApplyMultiplier(float newMultiplier)
        {
            if (Current.Game == null)
                return; // Guard: avoid NRE when no game/world loaded

            // Clamped to the settings minimum, because this value becomes the divisor on the next
            // call.
            if (newMultiplier <= 0f) newMultiplier = 0.01f;

            var rm = Find.ResearchManager;
            if (rm == null)
            {
                Log.Warning("[CustomResearchSpeed] ResearchManager not ready; try again in-game.");
                return;
            }

            // Snapshot which projects are already complete (so they remain complete after scaling)
            var alreadyFinished = DefDatabase<ResearchProjectDef>.AllDefsListForReading
                                    .Where(d => d.IsFinished)
                                    .ToList();

            // 1) Static costs
            foreach (var def in DefDatabase<ResearchProjectDef>.AllDefsListForReading)
                def.baseCost = (def.baseCost / currentAppliedMultiplier) * newMultiplier;

            // 2) Runtime progress container. It is saved already scaled, so it is divided by the
            // multiplier that its game keeps in the save.
            var component = Current.Game.GetComponent<CustomResearchSpeed_GameComponent>();
            var progressField = FindProgressField();
            object container = progressField?.GetValue(rm);

            if (container is Dictionary<ResearchProjectDef, float> dictD)
            {
                // Keys are copied first, because assigning while enumerating Keys throws.
                var keys = dictD.Keys.ToList();
                foreach (var def in keys)
                    dictD[def] = (dictD[def] / component.appliedCostMultiplier) * newMultiplier;
            }
            else if (container is DefMap<ResearchProjectDef, float> defMap)
            {
                // A DefMap is indexed by def rather than enumerated, so every def is visited.
                foreach (var def in DefDatabase<ResearchProjectDef>.AllDefsListForReading)
                    defMap[def] = (defMap[def] / component.appliedCostMultiplier) * newMultiplier;
            }
            else if (container is IDictionary idict)
            {
                var keys = new List<object>();
                foreach (var k in idict.Keys) keys.Add(k);

                foreach (var kObj in keys)
                {
                    // This unboxing cast requires the stored values to be floats.
                    float v = (float)idict[kObj];
                    idict[kObj] = (v / component.appliedCostMultiplier) * newMultiplier;
                }
            }

            // 3) Re-run FinishProject for any project that was complete before scaling but no longer is
            var finishMethod = FindFinishProject();
            if (finishMethod != null)
            {
                foreach (var def in alreadyFinished)
                {
                    if (!def.IsFinished)
                    {
                        // The parameter count decides the argument list; false and null fill the
                        // optional parameters.
                        var mparams = finishMethod.GetParameters();
                        if (mparams.Length == 3)
                            finishMethod.Invoke(rm, new object[] { def, false, null });
                        else if (mparams.Length == 2)
                            finishMethod.Invoke(rm, new object[] { def, false });
                    }
                }
            }
            else
            {
                Log.Warning("[CustomResearchSpeed] Could not locate ResearchManager.FinishProject via reflection.");
            }

            // Recorded only after scaling. For example, going from 2 to 0.5 turns a cost of 2000
            // into 2000 / 2 * 0.5 = 500.
            currentAppliedMultiplier = newMultiplier;
            component.appliedCostMultiplier = newMultiplier;

            // Nudge any systems that cache derived values
            rm.ReapplyAllMods();
        }

        public static void EnsureAppliedFromSettings(float desired)
        {
            // The tolerance absorbs float noise from the settings round-trip. A loaded game's progress
            // may be scaled by another multiplier than the costs.
            var component = Current.Game.GetComponent<CustomResearchSpeed_GameComponent>();
            if (Math.Abs(desired - currentAppliedMultiplier) > 0.0001f || Math.Abs(desired - component.appliedCostMultiplier) > 0.0001f)
                ApplyMultiplier(desired);
        }
    }
}
