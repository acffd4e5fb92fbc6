using HarmonyLib;
using Jotunn.Managers;

namespace Slayer
{
    internal static class SlayerDamage
    {
        public static void Initialize()
        {
            Slayer.DebugLog("Damage system initialized.");
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) })]
        private static class DamagePatch
        {
            // Scales the damage returned by GetDamage for the Slayer weapon the local player
            // wields; it runs on every GetDamage call, so the change lands wherever damage is
            // read.
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                if (!SlayerConfig.DamageEnabled.Value)
                    return;

                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null || localPlayer.GetCurrentWeapon() != __instance)
                    return;

                // Check if weapon is a Slayer weapon
                if (!SlayerWeapons.IsSlayerWeapon(__instance))
                {
                    return;
                }

                float skillFactor = localPlayer.GetSkillFactor(Slayer.SlayerType);
                // Skill factor times the configured percent; e.g. factor 0.5 with 25 gives a
                // multiplier of 1.125, and factor 0 leaves damage unchanged.
                float damageMultiplier = 1f + (skillFactor * SlayerConfig.DamageAmount.Value / 100f);
                __result.Modify(damageMultiplier);
            }
        }

    }
}
