// Stand-in for Jotunn, the Valheim modding library: its GUID, logger and the skill manager that registers custom skills.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine($"[Info   :Jotunn] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error  :Jotunn] {data}");
    }
}

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public float IncreaseStep { get; set; }
        /// <summary>The skill type the manager gave this skill.</summary>
        public Skills.SkillType UID { get; internal set; }
    }
}

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        readonly Dictionary<string, SkillConfig> _skills = new Dictionary<string, SkillConfig>();

        /// <summary>Registers the skill under a type derived from its identifier, so it is the same on every run.</summary>
        public Skills.SkillType AddSkill(SkillConfig config)
        {
            int hash = 17;
            foreach (char c in config.Identifier) hash = unchecked(hash * 31 + c);
            // Kept clear of the game's own skill numbers.
            config.UID = (Skills.SkillType)(1000 + (hash & 0x7fffffff) % 1000000);
            _skills[config.Identifier] = config;
            return config.UID;
        }

        public SkillConfig GetSkill(string identifier) => _skills.TryGetValue(identifier, out var config) ? config : null;
    }
}
