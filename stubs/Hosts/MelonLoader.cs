// Stand-in for the mod loader (MelonLoader): the mod base with its logger and Harmony instance,
// logging, preferences kept in a file, coroutines, and the frame loop with which the host calls a mod.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        private MelonLogger.Instance logger;
        private HarmonyLib.Harmony harmony;

        public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(GetType().Name);
        public HarmonyLib.Harmony HarmonyInstance => harmony ??= new HarmonyLib.Harmony(GetType().FullName);

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }

        /// <summary>
        /// One frame of the game, as the loader runs it for a mod: time advanced by the real
        /// seconds scaled by timeScale, update, fixed update, one step of every coroutine, late update.
        /// </summary>
        public void RunFrame(float realSeconds)
        {
            Time.deltaTime = realSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += realSeconds;
            OnUpdate();
            OnFixedUpdate();
            MelonCoroutines.Step();
            OnLateUpdate();
        }
    }

    public static class MelonLogger
    {
        private static readonly Instance loose = new Instance(null);

        public static void Msg(string text) => loose.Msg(text);
        public static void Warning(string text) => loose.Warning(text);
        public static void Error(string text) => loose.Error(text);

        public class Instance
        {
            private readonly string prefix;

            public Instance(string name)
            {
                prefix = name == null ? "" : "[" + name + "] ";
            }

            public void Msg(string text) => Console.WriteLine(prefix + text);
            public void Warning(string text) => Console.WriteLine(prefix + "[WARNING] " + text);
            public void Error(string text) => Console.WriteLine(prefix + "[ERROR] " + text);
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// In the working directory, one [Category] section each, one "Name = value" line an entry.
        /// </summary>
        public const string FilePath = "MelonPreferences.cfg";
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category cat = categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat == null) categories.Add(cat = new MelonPreferences_Category(identifier));
            return cat;
        }

        public static void Save()
        {
            File.WriteAllLines(FilePath, categories.SelectMany(c => new[] { "[" + c.Identifier + "]" }
                .Concat(c.Entries.Select(e => e.Identifier + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture).ToLowerInvariant()))));
        }

        /// <summary>
        /// The value the file holds for an entry, or null when the file or the entry is missing.
        /// </summary>
        internal static string Stored(string category, string entry)
        {
            if (!File.Exists(FilePath)) return null;
            string section = null;
            foreach (string line in File.ReadAllLines(FilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == category && line.Split('=')[0].Trim() == entry) return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return null;
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        public MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// Takes the stored value when the file has one, else the default; replaces an entry of
        /// the same name.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            string stored = MelonPreferences.Stored(Identifier, identifier);
            var entry = new MelonPreferences_Entry<T>
            {
                Identifier = identifier,
                Value = stored == null ? default_value : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture)
            };
            Entries.RemoveAll(e => e.Identifier == identifier);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; set; }
        public abstract object BoxedValue { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        /// <summary>
        /// Queued: its first step runs with the next frame's coroutines.
        /// </summary>
        public static object Start(IEnumerator routine)
        {
            running.Add(routine);
            return routine;
        }

        /// <summary>
        /// One step of every running coroutine; one that ends is dropped, one started meanwhile
        /// waits for the next frame.
        /// </summary>
        internal static void Step()
        {
            foreach (IEnumerator routine in running.ToArray())
                if (!routine.MoveNext()) running.Remove(routine);
        }
    }
}
