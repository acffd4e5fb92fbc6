/*
 * Increases the stagger damage from a player's hit with a two-handed Slayer weapon. It scales
 * AddStaggerDamage's damage argument before the original method uses it.
 */
using HarmonyLib;
using UnityEngine;

namespace Slayer
{




    internal static class SlayerStagger
    {
        public static void Initialize()
        {
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        private static class AddStaggerDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, ref float damage, Vector3 forceDirection, HitData hit)
            {
                if (!SlayerConfig.StaggerDamageEnabled.Value)
                    return;

                // Hits with no HitData or no attacker, and hits whose attacker isn't a player, are
                // left untouched.
                if (hit == null)
                    return;

                Character attacker = hit.GetAttacker();
                if (attacker == null)
                    return;

                // Only player attacks
                Player player = attacker as Player;
                if (player == null)
                    return;

                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon == null)
                    return;

                // Must be a Slayer weapon
                if (!SlayerWeapons.IsSlayerWeapon(weapon))
                    return;

                // Only 2H attacks
                if (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    return;

                // Calculate bonus
                float skillFactor = player.GetSkillFactor(Slayer.SlayerType);
                // Example: a skill factor of 0.5 with the default bonus of 50 gives 0.25, so a
                // stagger of 40 becomes 50. At a skill factor of 1, stagger grows by half.
                float bonus = skillFactor * SlayerConfig.StaggerDamageAmount.Value / 100f;

                // Apply bonus
                damage = damage * (1f + bonus);

            }
        }




    }
}
