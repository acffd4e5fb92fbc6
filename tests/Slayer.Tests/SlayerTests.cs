/*
 * Loads the Slayer plug-in once from Slayer.dll and checks what it does to game calls. The static
 * Loaded class first writes a cfg with a damage value of 50, then creates the plug-in, and finds
 * the registered skill type and the config class by reflection. Each test builds a local player at
 * a chosen Slayer level holding a weapon, then calls GetDamage, Damage, ApplyPushback or
 * AddStaggerDamage and checks the numbers that come out. The loaded plug-in, Player.m_localPlayer
 * and the config entries are shared static state, so parallel test runs are turned off and With
 * puts back any setting it changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Slayer.Tests
{
    /// <summary>The plug-in loaded once, as BepInEx loads it, from a cfg file that raises the damage bonus to 50.</summary>
    static class Loaded
    {
        /// <summary>
        /// Set in the static constructor, so the first test that touches Loaded loads the plug-in
        /// for every test after it.
        /// </summary>
        public static readonly BaseUnityPlugin Plugin;
        public static readonly Skills.SkillType SlayerType;
        static readonly Type Config;

        static Loaded()
        {
            // The cfg is in place before the assembly loads and the plug-in component is added,
            // because the start test expects the bound DamageAmount to hold its 50.
            var cfg = Path.Combine(Paths.ConfigPath, "zennetro.Slayer.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(cfg, "[Damage]\nValue = 50\n");
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Slayer.dll"));
            // Single throws unless the assembly holds exactly one BaseUnityPlugin subclass.
            var type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(BaseUnityPlugin)));
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx").AddComponent(type);
            // If the plug-in did not register this identifier, GetSkill gives null and .UID
            // throws, which fails this type initializer and with it every test that uses Loaded.
            SlayerType = SkillManager.Instance.GetSkill("zennetro.Slayer").UID;
            Config = assembly.GetType("Slayer.SlayerConfig");
        }

        /// <summary>
        /// An unknown name makes GetField give null and throws NullReferenceException; a T that
        /// differs from the field's entry type throws InvalidCastException.
        /// </summary>
        public static ConfigEntry<T> Setting<T>(string name) => (ConfigEntry<T>)Config.GetField(name).GetValue(null);

        /// <summary>
        /// By default a two-handed axe with 40 slash and 20 blunt, a total of 60, the base every
        /// damage test compares against.
        /// </summary>
        public static ItemDrop.ItemData Weapon(ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            Skills.SkillType skill = Skills.SkillType.Axes)
        {
            var weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_itemType = type;
            weapon.m_shared.m_skillType = skill;
            weapon.m_shared.m_damages = new HitData.DamageTypes { m_slash = 40f, m_blunt = 20f };
            return weapon;
        }

        /// <summary>A local player at the given Slayer level holding the weapon.</summary>
        public static Player LocalPlayer(float level, ItemDrop.ItemData weapon = null)
        {
            var player = new GameObject("Player").AddComponent<Player>();
            // Player.GetSkillFactor divides this level by 100, so level 50 gives factor 0.5 and
            // 100 gives 1.
            player.m_skillLevels[SlayerType] = level;
            player.m_currentWeapon = weapon ?? Weapon();
            // Each call replaces the shared local player, so a player made earlier stops being the
            // local one; the pushback test relies on this.
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>Runs the action with a setting changed, then puts it back.</summary>
        public static void With<T>(string setting, T value, Action action)
        {
            var entry = Setting<T>(setting);
            // The old value goes back in finally, so a failed assertion inside the action cannot
            // leave the shared setting changed for later tests.
            var old = entry.Value;
            entry.Value = value;
            try { action(); }
            finally { entry.Value = old; }
        }
    }

    public class StartTests
    {
        [Fact]
        public void AwakeBindsTheConfigRegistersTheSkillAndPatches()
        {
            var plugin = Loaded.Plugin;
            var text = File.ReadAllText(plugin.Config.ConfigFilePath);
            // Bonus = 50 shows that the 50 from the cfg written at load, under the key Value,
            // appears in the plug-in's config file under the key Bonus.
            foreach (var key in new[] { "[Damage]", "[Damage Increase Enabled]", "[Pushback Resistance Amount]",
                         "[Pushback Resistance Enabled]", "[Stagger Damage]", "Enabled = True", "Bonus = 50" })
                Assert.Contains(key, text);
            Assert.Equal(50f, Loaded.Setting<float>("DamageAmount").Value);

            var skill = SkillManager.Instance.GetSkill("zennetro.Slayer");
            Assert.Equal("Slayer", skill.Name);
            Assert.Equal(new Rect(0, 0, skill.Icon.texture.width, skill.Icon.texture.height), skill.Icon.rect);
            Assert.True(skill.Icon.texture.width > 2);

            // Each name joins the declaring type's own name with the method's, so the nested
            // ItemDrop.ItemData shows as ItemData.GetDamage.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("ItemData.GetDamage", patched);
            Assert.Contains("Character.Damage", patched);
            Assert.Contains("Character.ApplyPushback", patched);
            Assert.Contains("Character.AddStaggerDamage", patched);
        }
    }

    public class DamageTests
    {
        [Fact]
        public void TwoHandedSlayerWeaponDealsMoreWithTheSkill()
        {
            var player = Loaded.LocalPlayer(50f);
            // Factor 0.5 with the cfg's 50 percent: 1.25 times 60.
            Assert.Equal(75f, player.GetCurrentWeapon().GetDamage(1, 0f).GetTotalDamage(), 3);
        }

        [Theory]
        [InlineData(ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords)]
        [InlineData(ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Spears)]
        public void OtherWeaponsAreUnchanged(ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
        {
            // Level 100 gives factor 1, yet a one-handed sword and a two-handed spear still deal
            // the base 60, so the bonus depends on the weapon and not only on the level.
            var player = Loaded.LocalPlayer(100f, Loaded.Weapon(type, skill));
            Assert.Equal(60f, player.GetCurrentWeapon().GetDamage(1, 0f).GetTotalDamage(), 3);
        }

        [Fact]
        public void NoLocalPlayerOtherWeaponOrDisabledLeavesDamage()
        {
            var weapon = Loaded.LocalPlayer(100f).GetCurrentWeapon();
            Loaded.With("DamageEnabled", false, () => Assert.Equal(60f, weapon.GetDamage(1, 0f).GetTotalDamage(), 3));
            // Another character's weapon of the same kind is not the local player's to boost.
            Assert.Equal(60f, Loaded.Weapon().GetDamage(1, 0f).GetTotalDamage(), 3);
            // Clearing the local player drops the bonus on the same weapon boosted above; it stays
            // null until the next test calls LocalPlayer.
            Player.m_localPlayer = null;
            Assert.Equal(60f, weapon.GetDamage(1, 0f).GetTotalDamage(), 3);
        }
    }

    public class ExperienceTests
    {
        static float Raised(Player player) => player.m_skillRaised.TryGetValue(Loaded.SlayerType, out var raised) ? raised : 0f;

        [Fact]
        public void HitWithSlayerWeaponRaisesTheSkill()
        {
            var player = Loaded.LocalPlayer(10f);
            var target = new GameObject("Troll").AddComponent<Character>();
            // 30 slash from the local player's default two-handed axe takes health from 100 to 70
            // and adds 0.5 to the Slayer skill's raised experience.
            target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 30f }, m_attacker = player });
            Assert.Equal(0.5f, Raised(player));
            Assert.Equal(70f, target.m_health);
        }

        [Fact]
        public void ZeroDamageOrOtherWeaponRaisesNothing()
        {
            var player = Loaded.LocalPlayer(10f);
            var target = new GameObject("Troll").AddComponent<Character>();
            // A HitData with no damage set totals 0 and raises nothing; the 30-slash hit after it,
            // made with a two-handed knife, raises nothing either.
            target.Damage(new HitData { m_attacker = player });
            player.m_currentWeapon = Loaded.Weapon(ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Knives);
            target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 30f }, m_attacker = player });
            Assert.Equal(0f, Raised(player));
        }
    }

    public class PushbackTests
    {
        static float Push(Player player)
        {
            // The push is Vector3.forward times 100, so its magnitude reads directly as the
            // percent of push kept.
            player.ApplyPushback(Vector3.forward, 100f);
            return player.m_pushForce.magnitude;
        }

        [Fact]
        public void AttackingResistsByTheSkill()
        {
            // Factor 0.3 with the default 2 resists 60 percent.
            var player = Loaded.LocalPlayer(30f);
            player.m_inAttack = true;
            player.m_blocking = true;
            // 100 × (1 − 0.6) = 40; with blocking also set, the attack's 60 percent applies alone,
            // since adding blocking's 30 percent on top would give 28.
            Assert.Equal(40f, Push(player), 3);
        }

        [Fact]
        public void BlockingResistsHalf()
        {
            var player = Loaded.LocalPlayer(30f);
            player.m_blocking = true;
            // Blocking alone at factor 0.3 resists half of 60 percent: 100 × 0.7 = 70.
            Assert.Equal(70f, Push(player), 3);
            player.m_blocking = false;
            Assert.Equal(100f, Push(player), 3);
        }

        [Fact]
        public void FullResistanceClearsThePush()
        {
            // Factor 0.8 times the default 2 is 1.6, past full resistance; the push must end
            // exactly zero and not reversed, because Assert.Equal uses Vector3's exact Equals.
            var player = Loaded.LocalPlayer(80f);
            player.m_inAttack = true;
            player.ApplyPushback(Vector3.forward, 100f);
            Assert.Equal(Vector3.zero, player.m_pushForce);
        }

        [Fact]
        public void DisabledOrAnotherCharacterKeepsThePush()
        {
            var player = Loaded.LocalPlayer(30f);
            player.m_inAttack = true;
            Loaded.With("PushbackResistanceEnabled", false, () => Assert.Equal(100f, Push(player), 3));
            // A new local player replaces this one, so the old player, still attacking, keeps the
            // full 100.
            Loaded.LocalPlayer(30f);
            Assert.Equal(100f, Push(player), 3);
        }
    }

    public class StaggerTests
    {
        static float Stagger(HitData hit)
        {
            // A fresh target each call starts at zero stagger, so the result is the 40 passed in,
            // after any change made to it on the way.
            var target = new GameObject("Troll").AddComponent<Character>();
            target.AddStaggerDamage(40f, Vector3.forward, hit);
            return target.m_staggerDamage;
        }

        [Fact]
        public void PlayerHitWithTwoHandedSlayerWeaponStaggersMore()
        {
            // Factor 0.5 with the default 50 percent: 1.25 times.
            Assert.Equal(50f, Stagger(new HitData { m_attacker = Loaded.LocalPlayer(50f) }), 3);
        }

        [Fact]
        public void NoAttackerCreatureOrOtherWeaponLeavesStagger()
        {
            // A null hit, a hit with no attacker, a creature as attacker and a player holding a
            // bow all leave the 40 unchanged.
            Assert.Equal(40f, Stagger(null));
            Assert.Equal(40f, Stagger(new HitData()));
            Assert.Equal(40f, Stagger(new HitData { m_attacker = new GameObject("Wolf").AddComponent<Character>() }));
            var player = Loaded.LocalPlayer(50f, Loaded.Weapon(skill: Skills.SkillType.Bows));
            Assert.Equal(40f, Stagger(new HitData { m_attacker = player }));
        }
    }
}
