/*
 * Decides which items the Slayer patches act on. It returns true only for a two-handed weapon
 * whose skill is axes, polearms, clubs or swords, and false for everything else, including null.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Slayer
{
    internal static class SlayerWeapons
    {
        public static bool IsSlayerWeapon(ItemDrop.ItemData weapon)
        {

            if (weapon == null)
                return false;

            if (weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            {
                return false;
            }

            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Axes:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Swords:
                    return true;

                default:
                    return false;
            }
        }
    }
}
