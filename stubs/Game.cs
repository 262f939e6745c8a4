// Stand-in for the game's types (Verse, RimWorld) and Unity's Rect: the game can't be had here.
// It holds what the mod calls, and what the game's part (tests, example/) needs to set a game up.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}

namespace Verse
{
    public class ModContentPack
    {
        public string FolderName;

        public ModContentPack(string folderName) { FolderName = folderName; }
    }

    public abstract class Mod
    {
        public static string SettingsFolder = "Config";

        private readonly ModContentPack content;
        private ModSettings modSettings;

        public Mod(ModContentPack content) { this.content = content; }

        private string SettingsFile => Path.Combine(SettingsFolder, content.FolderName + ".xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                Scribe_Values.loading = File.Exists(SettingsFile) ? XElement.Load(SettingsFile) : new XElement("settings");
                modSettings.ExposeData();
                Scribe_Values.loading = null;
            }
            return (T)modSettings;
        }

        /// <summary>
        /// This stub has no null check, so it throws if GetSettings was never called; the game's
        /// Mod.WriteSettings skips writing when there are no settings.
        /// </summary>
        public virtual void WriteSettings()
        {
            Scribe_Values.saving = new XElement("settings");
            modSettings.ExposeData();
            Directory.CreateDirectory(SettingsFolder);
            Scribe_Values.saving.Save(SettingsFile);
            Scribe_Values.saving = null;
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData() { }
    }

    public static class Scribe_Values
    {
        internal static XElement saving, loading;

        public static void Look<T>(ref T value, string label, T defaultValue)
        {
            // The value is written even when it equals defaultValue, and there is no forceSave
            // parameter; the game's Scribe_Values.Look skips a value equal to its default unless
            // forceSave is set.
            if (saving != null)
                saving.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            else if (loading != null)
            {
                var element = loading.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>The settings window, drawn as text on the console: each field reads one typed line.</summary>
    public class Listing_Standard
    {
        /// <summary>
        /// Begin and End do nothing here and no row is laid out in rect, while the game's
        /// Listing_Standard opens and closes a GUI area for its rows.
        /// </summary>
        public void Begin(Rect rect) { }

        public void End() { }

        public void Label(string label) => Console.WriteLine(label);

        public void TextFieldNumeric(ref float val, ref string buffer, float min, float max)
        {
            Console.Write("[" + buffer + "] > ");
            var line = Console.ReadLine();
            if (string.IsNullOrEmpty(line)) return;
            buffer = line;
            float typed;
            if (float.TryParse(buffer, NumberStyles.Float, CultureInfo.InvariantCulture, out typed))
                val = Math.Min(Math.Max(typed, min), max);
        }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState;
        public static Game Game;
    }

    public class Game
    {
        public ResearchManager researchManager = new ResearchManager();
        private readonly List<GameComponent> components;

        public Game()
        {
            components = StaticConstructorOnStartup.ModTypes()
                .Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract)
                .Select(t => (GameComponent)Activator.CreateInstance(t, this)).ToList();
        }

        public void InitNewGame() => Start(c => c.StartedNewGame());

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>What a save file holds: each project's progress and each component's data.</summary>
        public XElement Save()
        {
            Scribe_Values.saving = new XElement("savegame");
            foreach (var proj in DefDatabase<ResearchProjectDef>.AllDefsListForReading)
                Scribe_Values.saving.Add(new XElement(proj.defName, researchManager.GetProgress(proj)));
            components.ForEach(c => c.ExposeData());
            var save = Scribe_Values.saving;
            Scribe_Values.saving = null;
            return save;
        }

        /// <summary>Loads what Save wrote; without a save, the game keeps what it holds.</summary>
        public void LoadGame(XElement save = null)
        {
            if (save != null)
            {
                foreach (var proj in DefDatabase<ResearchProjectDef>.AllDefsListForReading)
                    researchManager.AddProgress(proj, (float?)save.Element(proj.defName) ?? 0f);
                Scribe_Values.loading = save;
                components.ForEach(c => c.ExposeData());
                Scribe_Values.loading = null;
            }
            Start(c => c.LoadedGame());
        }

        private void Start(Action<GameComponent> hook)
        {
            Current.Game = this;
            Current.ProgramState = ProgramState.Playing;
            components.ForEach(hook);
            components.ForEach(c => c.FinalizeInit());
        }
    }

    public abstract class GameComponent
    {
        public virtual void ExposeData() { }

        public virtual void FinalizeInit() { }

        public virtual void LoadedGame() { }

        public virtual void StartedNewGame() { }
    }

    public static class Find
    {
        public static ResearchManager ResearchManager => Current.Game.researchManager;
    }

    public class ResearchProjectDef
    {
        public string defName;
        public float baseCost;

        public bool IsFinished => Find.ResearchManager.GetProgress(this) >= baseCost;
    }

    public static class DefDatabase<T>
    {
        public static List<T> AllDefsListForReading = new List<T>();

        public static void Add(T def) => AllDefsListForReading.Add(def);
    }

    public class DefMap<K, V>
    {
        private readonly Dictionary<K, V> values = new Dictionary<K, V>();

        public V this[K def]
        {
            get { V value; return values.TryGetValue(def, out value) ? value : default(V); }
            set { values[def] = value; }
        }
    }

    public static class Log
    {
        public static void Warning(string text) => Console.WriteLine(text);
    }

    public class Thing { }

    public class Pawn : Thing { }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
        /// <summary>What the game does at start-up: runs the static constructor of every class that carries this.</summary>
        public static void RunAll()
        {
            foreach (var type in ModTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        /// <summary>The types of the loaded assemblies built against the game's.</summary>
        internal static IEnumerable<Type> ModTypes() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == typeof(Mod).Assembly.GetName().Name))
            .SelectMany(a => a.GetTypes());
    }
}

namespace RimWorld
{
    public class ResearchManager
    {
        private readonly Dictionary<ResearchProjectDef, float> progress = new Dictionary<ResearchProjectDef, float>();

        public float GetProgress(ResearchProjectDef proj)
        {
            float value;
            return progress.TryGetValue(proj, out value) ? value : 0f;
        }

        public void AddProgress(ResearchProjectDef proj, float amount) => progress[proj] = GetProgress(proj) + amount;

        /// <summary>
        /// This only sets progress to the cost and ignores the dialog and researcher arguments; the
        /// game's FinishProject also finishes prerequisites and runs the completion effects.
        /// </summary>
        public void FinishProject(ResearchProjectDef proj, bool doCompletionDialog = false, Pawn researcher = null) => progress[proj] = proj.baseCost;

        /// <summary>The stand-in has no research mods, so there is nothing to reapply.</summary>
        public void ReapplyAllMods() { }
    }

    public class StatDef
    {
        public float defaultBaseValue;
        public StatWorker Worker;

        public StatDef(float defaultBaseValue)
        {
            this.defaultBaseValue = defaultBaseValue;
            Worker = new StatWorker(this);
        }
    }

    public static class StatDefOf
    {
        public static StatDef ResearchSpeed = new StatDef(1f);
    }

    public struct StatRequest
    {
        public Thing Thing;

        public bool HasThing => Thing != null;

        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public class StatWorker
    {
        private readonly StatDef stat;

        public StatWorker(StatDef stat) { this.stat = stat; }

        /// <summary>
        /// Gives the stat's defaultBaseValue for every request and ignores applyPostProcess; the
        /// game's StatWorker works the value out from the thing's stats, offsets and factors.
        /// </summary>
        public virtual float GetValue(StatRequest req, bool applyPostProcess = true) => stat.defaultBaseValue;
    }
}
