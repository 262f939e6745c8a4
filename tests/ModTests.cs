/*
 * Tests the mod on the stubbed game. xUnit builds a new instance for each test, so each test gets
 * a new temp settings folder and a newly loaded mod. The def database holds only a finished
 * project at 1000 of 1000 and a part-done one at 100 of 500, and a game is started. The tests
 * change settings through the console window or the static settings, write them, start or load
 * games, and check the rescaled costs and progress. Dispose resets the applied cost multiplier to
 * 1 and removes the folder.
 */
using System;
using System.IO;
using CustomResearchSpeed;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace CustomResearchSpeed.Tests
{
    /// <summary>Sets up as the game does: the mod loaded, start-up constructors run, a game started.</summary>
    public class ModTests : IDisposable
    {
        /// <summary>
        /// The folder is random and new, so no settings file exists at first and the defaults, 1.0
        /// for cost and 2.0 for speed, are loaded.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly ResearchProjectDef finished = new ResearchProjectDef { defName = "Finished", baseCost = 1000f };
        private readonly ResearchProjectDef partDone = new ResearchProjectDef { defName = "PartDone", baseCost = 500f };
        private readonly Game game = new Game();
        private CustomResearchSpeedMod mod;

        private static ResearchSpeedSettings Settings => CustomResearchSpeedMod.settings;

        public ModTests()
        {
            Mod.SettingsFolder = folder;
            mod = new CustomResearchSpeedMod(new ModContentPack("CustomResearchSpeed"));
            StaticConstructorOnStartup.RunAll();
            DefDatabase<ResearchProjectDef>.AllDefsListForReading.Clear();
            DefDatabase<ResearchProjectDef>.Add(finished);
            DefDatabase<ResearchProjectDef>.Add(partDone);
            game.researchManager.FinishProject(finished);
            game.researchManager.AddProgress(partDone, 100f);
            game.InitNewGame();
        }

        public void Dispose()
        {
            ResearchCostUtil.EnsureAppliedFromSettings(1f);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void SettingsWindowTakesTypedMultipliers()
        {
            var window = new StringWriter();
            Console.SetOut(window);
            // The first line sets the cost multiplier and the second the pawn multiplier; 0 is
            // clamped up to the minimum of 0.01.
            Console.SetIn(new StringReader("0\n3.5\n"));
            mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));

            Assert.Equal("Custom Research Speed", mod.SettingsCategory());
            Assert.Contains("Global Research Cost Multiplier: 1.000", window.ToString());
            Assert.Contains("Pawn Research Speed Multiplier: 2.000", window.ToString());
            Assert.Equal(0.01f, Settings.researchCostMultiplier);
            Assert.Equal(3.5f, Settings.researchMultiplier);
            Assert.Equal(1000f, finished.baseCost);

            // An empty line makes TextFieldNumeric return before parsing, so 3.5 stays.
            Console.SetIn(new StringReader("\n\n"));
            mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));
            Assert.Equal(3.5f, Settings.researchMultiplier);
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            Assert.Equal(1.0f, Settings.researchCostMultiplier);
            Assert.Equal(2.0f, Settings.researchMultiplier);

            Settings.researchCostMultiplier = 1.5f;
            Settings.researchMultiplier = 4f;
            mod.WriteSettings();
            // A new mod instance reads the file again, because the stub's GetSettings caches per
            // instance, and the static settings then hold 1.5 and 4.
            mod = new CustomResearchSpeedMod(new ModContentPack("CustomResearchSpeed"));

            Assert.Equal(1.5f, Settings.researchCostMultiplier);
            Assert.Equal(4f, Settings.researchMultiplier);
        }

        [Fact]
        public void WritingSettingsRescalesTheRunningGame()
        {
            // At 2.5, the cost 1000 becomes 2500 and its progress is scaled with it, so the
            // project stays finished; 100 of 500 becomes 250 of 1250.
            Settings.researchCostMultiplier = 2.5f;
            mod.WriteSettings();
            Assert.Equal(2500f, finished.baseCost);
            Assert.True(finished.IsFinished);
            Assert.Equal(1250f, partDone.baseCost);
            Assert.Equal(250f, game.researchManager.GetProgress(partDone));

            // The multiplier applies to the defs' own costs, not the current ones: 0.5 gives 500
            // rather than 1250, and the progress of 100 becomes 50.
            Settings.researchCostMultiplier = 0.5f;
            mod.WriteSettings();
            Assert.Equal(500f, finished.baseCost);
            Assert.Equal(50f, game.researchManager.GetProgress(partDone));

            // Outside play, writing settings leaves the costs as they are.
            Current.ProgramState = ProgramState.Entry;
            Settings.researchCostMultiplier = 3f;
            mod.WriteSettings();
            Assert.Equal(500f, finished.baseCost);
        }

        [Fact]
        public void CostMultiplierIsAppliedOnlyInAGameAndNeverBelowTheMinimum()
        {
            Current.Game = null;
            ResearchCostUtil.ApplyMultiplier(3f);
            Assert.Equal(1000f, finished.baseCost);

            Current.Game = game;
            // 0 is raised to the 0.01 minimum, so 1000 becomes 10 and the project still counts as
            // finished.
            ResearchCostUtil.ApplyMultiplier(0f);
            Assert.Equal(10f, finished.baseCost, 3);
            Assert.True(finished.IsFinished);
        }

        [Fact]
        public void StartedGameTakesSavedCostMultiplierOnce()
        {
            var savedAt1 = game.Save();
            // At the entry screen, writing 2 changes only the saved settings and not the costs.
            Current.ProgramState = ProgramState.Entry;
            Settings.researchCostMultiplier = 2f;
            mod.WriteSettings();
            mod = new CustomResearchSpeedMod(new ModContentPack("CustomResearchSpeed"));

            var started = new Game();
            started.InitNewGame();
            Assert.Equal(2000f, finished.baseCost);
            // LoadGame without a save must not apply the multiplier a second time: 2000 stays 2000
            // rather than 4000.
            started.LoadGame();
            Assert.Equal(2000f, finished.baseCost);

            var loaded = new Game();
            // Progress of 100, saved at multiplier 1, comes back as 200 at the current multiplier
            // of 2.
            loaded.LoadGame(savedAt1);
            Assert.Equal(200f, loaded.researchManager.GetProgress(partDone));

            // Loaded after a restart, when the costs are the defs' own again.
            var savedAt2 = loaded.Save();
            ResearchCostUtil.EnsureAppliedFromSettings(1f);
            // The saved progress of 200 is already at multiplier 2, so only the cost is rescaled:
            // 500 becomes 1000 and progress stays 200.
            new Game().LoadGame(savedAt2);
            Assert.Equal(1000f, partDone.baseCost);
            Assert.Equal(200f, Find.ResearchManager.GetProgress(partDone));
        }

        [Fact]
        public void PawnResearchSpeedIsMultiplied()
        {
            Settings.researchMultiplier = 3f;
            var pawn = StatRequest.For(new Pawn());

            // With multiplier 3, the pawn's base of 1 becomes 3; a plain Thing and a separate
            // StatDef keep the stub's base value of 1.
            Assert.Equal(3f, StatDefOf.ResearchSpeed.Worker.GetValue(pawn, true));
            Assert.Equal(1f, StatDefOf.ResearchSpeed.Worker.GetValue(StatRequest.For(new Thing()), true));
            Assert.Equal(1f, new StatDef(1f).Worker.GetValue(pawn, true));
        }
    }
}
