using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

namespace SlayerMod
{
    // Tuned numbers live in data/balance.json, next to this DLL.
    //
    // Every accessor takes the path to the value and the number to use if that file is missing
    // or doesn't have it, so a file that can't be read changes nothing.
    public static class Balance
    {
        /// <summary>
        /// Read once, when Balance is first used. "Slayer" prefixes its log lines.
        /// </summary>
        public static readonly BalanceFile File =
            new(Path.Combine(Path.GetDirectoryName(typeof(Balance).Assembly.Location), "data", "balance.json"), "Slayer");

        public static float  Number(string path, float fallback) => File.Number(path, fallback);
        public static float  Percent(string path, float fallback) => File.Percent(path, fallback);
        public static int    Count(string path, int fallback) => File.Count(path, fallback);
        public static bool   Flag(string path, bool fallback) => File.Flag(path, fallback);
        public static string Text(string path) => File.Text(path);
    }


    // A set of values read from one JSON file
    public class BalanceFile
    {
        private readonly JSONNode _root;
        private readonly string _owner;
        public readonly Dictionary<string, float> Numbers = new();


        public BalanceFile(string path, string owner)
        {
            _owner = owner;

            // If the file can't be read, _root stays null and every lookup below falls back.
            try { _root = JSON.Parse(File.ReadAllText(path)); }
            catch (Exception e) { Debug.LogWarning($"[{owner}] couldn't read {path}, using built-in values: {e.Message}"); }
        }


        // "combat.base_regen": walks the dots in balance.json, and an index in [] for an item in an array ("steps[2]").
        // null if the file isn't there or has no value at that path.
        public JSONNode Find(string path)
        {
            JSONNode node = _root;
            foreach (string name in path.Split('.'))
            {
                if (node == null) return null;

                int bracket = name.IndexOf('[');
                node = bracket < 0 ? node[name] : node[name[..bracket]];
                // The text between '[' and the last character must be a whole number, so a
                // bracketed name has to end in ']'.
                if (bracket >= 0 && node != null) node = node[int.Parse(name[(bracket + 1)..^1], CultureInfo.InvariantCulture)];
            }
            return node;
        }


        public float Number(string path, float fallback)
        {
            // The cache is keyed by path alone, so the first fallback given for a path is the one
            // kept for every later call. A missing value is cached too, so its warning is logged
            // only once. For Percent the stored value is the percent, not the fraction.
            if (Numbers.TryGetValue(path, out float cached)) return cached;

            var node = Find(path);
            if (node == null || !float.TryParse(node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                Debug.LogWarning($"[{_owner}] balance.json has no number at {path}, using {fallback}");
                value = fallback;
            }

            Numbers[path] = value;
            return value;
        }


        // A chance or a fraction that's written as a percent: Percent("x", 0.5f) reads 50 and gives back 0.5.
        public float Percent(string path, float fallback) => Number(path, fallback * 100f) / 100f;


        // A whole number: the value is rounded.
        public int Count(string path, int fallback) => Mathf.RoundToInt(Number(path, fallback));


        public bool Flag(string path, bool fallback)
        {
            var node = Find(path);
            // Flags are not cached, so a missing flag warns on every call.
            if (node != null && bool.TryParse(node.Value, out var value)) return value;

            Debug.LogWarning($"[{_owner}] balance.json has no true/false at {path}, using {fallback}");
            return fallback;
        }


        public string Text(string path)
        {
            var node = Find(path);
            if (node != null) return node.Value;

            Debug.LogWarning($"[{_owner}] balance.json has no text at {path}");
            // A missing text gives back the path itself, never null, so a caller comparing it with
            // a word finds no match.
            return path;
        }
    }
}
