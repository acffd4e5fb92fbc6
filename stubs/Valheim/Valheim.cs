// Stand-in for Valheim's fighting types: characters that take hits, pushes and stagger, the player's skills and weapon, item damage.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None,
            OneHandedWeapon,
            TwoHandedWeapon,
        }

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();

        /// <summary>The weapon's damage as a hit deals it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => m_shared.m_damages;
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_staggerDamage;
    /// <summary>The last push taken: its direction scaled by its force.</summary>
    public Vector3 m_pushForce;

    /// <summary>
    /// Here Damage takes the hit's total straight off m_health; the game's Character.Damage passes
    /// the hit on through its network view instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce) => m_pushForce = dir.normalized * pushForce;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit) => m_staggerDamage += damage;
}

public class Player : Character
{
    public static Player m_localPlayer;

    public ItemDrop.ItemData m_currentWeapon;
    public bool m_inAttack;
    public bool m_blocking;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    /// <summary>Experience raised per skill.</summary>
    public readonly Dictionary<Skills.SkillType, float> m_skillRaised = new Dictionary<Skills.SkillType, float>();

    public float GetSkillFactor(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out var level) ? level / 100f : 0f;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) =>
        m_skillRaised[skill] = (m_skillRaised.TryGetValue(skill, out var raised) ? raised : 0f) + value;

    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;
    public bool InAttack() => m_inAttack;
    public bool IsBlocking() => m_blocking;
}
