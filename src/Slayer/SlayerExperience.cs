using HarmonyLib;
using Jotunn.Managers;


namespace Slayer
{
    internal static class SlayerExperience
    {
        public static void Initialize()
        {
            Slayer.DebugLog("Experience system initialized.");
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class ExperiencePatch
        {
            /// <summary>
            /// Runs before the hit is applied, so the skill is raised before the target takes the
            /// damage.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                // Check if the attacker is a player    
                if (!(hit.GetAttacker() is Player attacker))
                    return;

                // Check if the player is using a Slayer weapon
                ItemDrop.ItemData weapon = attacker.GetCurrentWeapon();
                if (weapon == null)
                    return;

                // Check if the weapon is a slayer weapon
                if (!SlayerWeapons.IsSlayerWeapon(weapon))
                {
                    return;
                }

                // Check if the attack is hitting the target
                if (hit.m_damage.GetTotalDamage() <= 0f)
                    return;

                // Raise the skill
                attacker.RaiseSkill(Slayer.SlayerType, 0.5f);
            }
        }
    }
}
