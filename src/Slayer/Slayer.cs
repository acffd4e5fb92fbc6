/*
 * Sets up the plugin when BepInEx loads it. It binds the settings, registers a skill through
 * Jotunn's SkillManager with an icon read from an embedded PNG, and applies every Harmony patch in
 * the assembly. The skill type it gets back is kept in the static SlayerType, which the patches
 * use to look up the player's skill.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using System.IO;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Slayer
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class Slayer : BaseUnityPlugin
    {
        public const string PluginGUID = "zennetro.Slayer";
        public const string PluginName = "Slayer";
        public const string PluginVersion = "1.0.2";

        public static Skills.SkillType SlayerType;
        public const bool DebugLogging = false;
            

        /// <summary>
        /// Order matters: the config entries must be bound and SlayerType set before the patches go
        /// live, because the patches read both.
        /// </summary>
        private void Awake()
        {
            // Initialize config first
            SlayerConfig.Initialize(this);

            // Create skill
            CreateSkill();

            // Initialize Harmony
            var harmony = new Harmony(PluginGUID);
            // PatchAll applies every [HarmonyPatch] class in this assembly under the PluginGUID
            // id, including the nested patch classes of the damage, experience, pushback and
            // stagger code.
            harmony.PatchAll();

            // Initialize systems
            SlayerDamage.Initialize();
            // These calls only log, if anything; the patches are already active through PatchAll.
            SlayerPushback.Initialize();
            SlayerExperience.Initialize();

            DebugLog("Slayer initialized.");
        }

        public static void DebugLog(string message)
        {
            if (DebugLogging)
            {
                Jotunn.Logger.LogInfo($"[DEBUG] {message}");
            }
        }

        private void CreateSkill()
        {
            // Load embedded texture
            var icon = LoadEmbeddedTexture("Slayer.Assets.krom_no_bg.png");
            // If the icon can't be loaded, no skill is added and SlayerType keeps its default
            // value.
            if (icon == null)
            {
                Jotunn.Logger.LogError("Texture load failed!");
                return;
            }

            var sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f));

            var skillConfig = new SkillConfig
            {
                Identifier = PluginGUID,
                Name = PluginName,
                Description = "Deal more damage with two-handed and dual weapons",
                Icon = sprite,
                IncreaseStep = 1f
            };

            SlayerType = SkillManager.Instance.AddSkill(skillConfig);

            // Skill will be automatically registered through SkillManager
        }



        /// <summary>
        /// Logs an error and returns null when the resource name isn't in the assembly or when
        /// Unity can't decode the bytes as an image.
        /// </summary>
        private Texture2D LoadEmbeddedTexture(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Jotunn.Logger.LogError($"Resource not found: {resourceName}");
                    return null;
                }

                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);

                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the size
                // of the decoded image.
                Texture2D tex = new Texture2D(2, 2);
                if (!tex.LoadImage(data))
                {
                    Jotunn.Logger.LogError("Failed to load image data into texture");
                    return null;
                }

                return tex;
            }
        }
    }
}
