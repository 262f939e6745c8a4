/*
 * Exposes two player settings: a pawn research speed multiplier applied by a Harmony postfix on
 * StatWorker.GetValue, and a global research cost multiplier that ResearchCostUtil applies to
 * project costs and progress. The static settings field is loaded in the mod's constructor and
 * read by the settings window, the game component and the postfix. Saving settings during play
 * rescales at once. Otherwise the game component brings each new or loaded game to the saved cost
 * multiplier.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;
using HarmonyLib;
using System.Linq;

namespace CustomResearchSpeed
{
    public class CustomResearchSpeedMod : Mod
    {
        public static ResearchSpeedSettings settings;

        private float lastAppliedCostMult = 1.0f;

        public CustomResearchSpeedMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<ResearchSpeedSettings>();
            // Track what the game currently has; start from default = 1.0
            lastAppliedCostMult = 1.0f;
        }

        public override string SettingsCategory()
        {
            return "Custom Research Speed";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);

            listingStandard.Label($"Global Research Cost Multiplier: {settings.researchCostMultiplier:F3}");
            // The buffer keeps the field's raw text, and entries are held to at least 0.01, so a
            // zero or negative multiplier cannot be entered here.
            listingStandard.TextFieldNumeric(ref settings.researchCostMultiplier, ref settings.researchCostMultiplierBuffer, 0.01f, float.MaxValue);

            listingStandard.Label($"Pawn Research Speed Multiplier: {settings.researchMultiplier:F3}");
            listingStandard.TextFieldNumeric(ref settings.researchMultiplier, ref settings.researchMultiplierBuffer, 0.01f, float.MaxValue);

            listingStandard.End();
        }

        // Apply uniform cost change while keeping % complete identical.
        public override void WriteSettings()
        {
            // Persist XML first
            base.WriteSettings();

            // Only apply if a game/world is loaded.
            if (Current.ProgramState == ProgramState.Playing && Current.Game != null)
            {
                // Rescales from the previous multiplier rather than from base values: a cost of
                // 1000 at 1.0 changed to 2.0 becomes 2000, and stored progress doubles too, so
                // percent complete is kept.
                ResearchCostUtil.ApplyMultiplier(settings.researchCostMultiplier);
            }
            // If in the mod settings UI outside a game, we'll apply later when GameComponent or new game starts.
        }
    }

    public class CustomResearchSpeed_GameComponent : GameComponent
    {
        public CustomResearchSpeed_GameComponent(Game game) { }

        // The cost multiplier this game's research progress is scaled by, kept in the save.
        public float appliedCostMultiplier = 1f;

        public override void ExposeData()
        {
            // Saves without this key load as 1, meaning their progress has not been scaled.
            Scribe_Values.Look(ref appliedCostMultiplier, "appliedCostMultiplier", 1f);
        }

        public override void FinalizeInit()
        {
            // New sessions / load flows should ensure the intended multiplier is applied.
            ResearchCostUtil.EnsureAppliedFromSettings(CustomResearchSpeedMod.settings?.researchCostMultiplier ?? 1f);
        }

        public override void LoadedGame()
        {
            // If an earlier hook already applied the setting, both trackers match within 0.0001
            // and this call does nothing.
            ResearchCostUtil.EnsureAppliedFromSettings(CustomResearchSpeedMod.settings?.researchCostMultiplier ?? 1f);
        }

        public override void StartedNewGame()
        {
            ResearchCostUtil.EnsureAppliedFromSettings(CustomResearchSpeedMod.settings?.researchCostMultiplier ?? 1f);
        }
    }

    [StaticConstructorOnStartup]
    public static class CustomResearchSpeedPatch
    {
        static CustomResearchSpeedPatch()
        {
            var harmony = new Harmony("jalbevik.rimworld.mod.customresearchspeed");
            var methodInfo = AccessTools.Method(typeof(StatWorker), "GetValue", new Type[]
            {
                typeof(StatRequest),
                typeof(bool)
            });
            harmony.Patch(methodInfo, postfix: new HarmonyMethod(typeof(CustomResearchSpeedPatch), "Postfix_GetValue"));
        }

        public static void Postfix_GetValue(StatWorker __instance, ref float __result, StatRequest req, bool applyPostProcess)
        {
            // The stat is read from the worker's private field through reflection on every call.
            var stat = (StatDef)AccessTools.Field(typeof(StatWorker), "stat").GetValue(__instance);
            // Only pawn requests are scaled, whether or not post-processing is applied. For
            // example, a computed speed of 1.2 with the default multiplier of 2.0 returns 2.4.
            if (stat == StatDefOf.ResearchSpeed && req.HasThing && req.Thing is Pawn)
            {
                __result *= CustomResearchSpeedMod.settings.researchMultiplier;
            }
        }
    }
}
