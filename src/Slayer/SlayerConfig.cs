/*
 * Declares the plugin's settings as static BepInEx config entries. The Harmony patches read each
 * entry through .Value every time they run, so a changed setting applies to the next hit without
 * binding again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Slayer
{
    internal static class SlayerConfig
    {
        public static ConfigEntry<float> DamageAmount;
        public static ConfigEntry<bool> DamageEnabled;
        public static ConfigEntry<float> PushbackResistanceAmount;
        public static ConfigEntry<bool> PushbackResistanceEnabled;
        public static ConfigEntry<float> StaggerDamageAmount;
        public static ConfigEntry<bool> StaggerDamageEnabled;

        /// <summary>
        /// Must run before anything reads these fields, which stay null until then, and
        /// Slayer.Awake calls it first. Each Bind reads the saved value from the plugin's config
        /// file, or writes the default if there is none.
        /// </summary>
        public static void Initialize(BaseUnityPlugin plugin)
        {
            DamageAmount = plugin.Config.Bind(
                "Damage",
                "Value",
                25f,
                "The percentage by which two-handed weapon damage is increased at level 100");

            DamageEnabled = plugin.Config.Bind(
                "Damage Increase Enabled",
                "Value",
                true,
                "Enable or disable the damage increase");

            // The patch multiplies this value by the skill factor without dividing by 100. With
            // the default of 2, resistance is clamped to 1 once the skill factor reaches 0.5.
            PushbackResistanceAmount = plugin.Config.Bind(
                "Pushback Resistance Amount",
                "Value",
                2f,
                "Percentage of pushback resistance gained with each level of the skill");

            PushbackResistanceEnabled = plugin.Config.Bind(
                "Pushback Resistance Enabled",
                "Value",
                true,
                "Enable or disable the pushback resistance");

            StaggerDamageEnabled = plugin.Config.Bind("Stagger Damage",
             "Enabled",
             true,
             "Enable Slayer's bonus stagger damage.");

            StaggerDamageAmount = plugin.Config.Bind("Stagger Damage",
            "Bonus",
            50f,
            "Maximum stagger damage bonus at Slayer skill level 100.");
        }
    }
}
