// The start: does the game's part, on the stand-in in stubs/, with the mod's own classes.
using System;
using System.IO;
using CustomResearchSpeed;
using RimWorld;
using UnityEngine;
using Verse;

// Settings are read from and written to settings/CustomResearchSpeed.xml under the working
// directory, so a run starts from whatever the previous run saved.
Mod.SettingsFolder = Path.Combine(Directory.GetCurrentDirectory(), "settings");
var mod = new CustomResearchSpeedMod(new ModContentPack("CustomResearchSpeed"));
StaticConstructorOnStartup.RunAll();

DefDatabase<ResearchProjectDef>.Add(new ResearchProjectDef { defName = "Electricity", baseCost = 1600f });
DefDatabase<ResearchProjectDef>.Add(new ResearchProjectDef { defName = "Batteries", baseCost = 800f });
DefDatabase<ResearchProjectDef>.Add(new ResearchProjectDef { defName = "Microelectronics", baseCost = 3000f });
var projects = DefDatabase<ResearchProjectDef>.AllDefsListForReading;
var game = new Game();
// Electricity starts finished at its full cost of 1600, Batteries at 200 of 800, and
// Microelectronics with no progress.
game.researchManager.FinishProject(projects[0]);
game.researchManager.AddProgress(projects[1], 200f);
// InitNewGame sets Current.Game, which IsFinished in Print reaches through Find.ResearchManager,
// so it has to come before the first Print.
game.InitNewGame();
Print();

Console.WriteLine($"== {mod.SettingsCategory()} ==");
mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 400f));
mod.WriteSettings();
Print();

void Print()
{
    foreach (var project in projects)
        Console.WriteLine($"{project.defName}: cost {project.baseCost}, progress {game.researchManager.GetProgress(project)}, finished {project.IsFinished}");
    Console.WriteLine($"Pawn research speed: {StatDefOf.ResearchSpeed.Worker.GetValue(StatRequest.For(new Pawn()), true)}");
}
