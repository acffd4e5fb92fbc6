// The host's part for the Slayer skill plug-in: loads it as BepInEx would, then plays one fight as the game would,
// printing each value without the plug-in and with it.
// Usage: ValheimHost [itemType] [skillType] [slayerLevel], e.g. ValheimHost TwoHandedWeapon Axes 100
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

var itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(args.Length > 0 ? args[0] : "TwoHandedWeapon");
var skillType = Enum.Parse<Skills.SkillType>(args.Length > 1 ? args[1] : "Axes");
float level = args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 100f;

var weapon = new ItemDrop.ItemData();
weapon.m_shared.m_itemType = itemType;
weapon.m_shared.m_skillType = skillType;
weapon.m_shared.m_damages = new HitData.DamageTypes { m_slash = 60f, m_blunt = 20f };
var player = new GameObject("Player").AddComponent<Player>();
player.m_currentWeapon = weapon;
Player.m_localPlayer = player;

Console.WriteLine($"Fight: {itemType} {skillType}, Slayer level {level}");
var without = Fight();

// BepInEx finds the plug-in class in the assembly and puts it on a GameObject, which runs its Awake.
var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Slayer.dll"));
var pluginType = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BaseUnityPlugin)new GameObject(pluginType.Name).AddComponent(pluginType);
Console.WriteLine($"Loaded {plugin.Info.Metadata.GUID} {plugin.Info.Metadata.Version}; config {plugin.Config.ConfigFilePath}");
var skill = SkillManager.Instance.GetSkill(plugin.Info.Metadata.GUID);
Console.WriteLine($"Skill registered: {skill.Name} ({skill.UID}), icon {skill.Icon.rect.width}x{skill.Icon.rect.height}");
player.m_skillLevels[skill.UID] = level;
var with = Fight();

string[] names = { "weapon damage", "creature health after the hit", "push while attacking", "push while blocking", "stagger" };
for (int i = 0; i < names.Length; i++)
    Console.WriteLine($"{names[i],-30} without: {without[i],8:0.###}  with: {with[i],8:0.###}");
Console.WriteLine($"Slayer skill raised by {(player.m_skillRaised.TryGetValue(skill.UID, out var raised) ? raised : 0f)}");

float[] Fight()
{
    float damage = weapon.GetDamage(1, 0f).GetTotalDamage();
    var creature = new GameObject("Creature").AddComponent<Character>();
    var hit = new HitData { m_damage = weapon.GetDamage(1, 0f), m_attacker = player };
    creature.Damage(hit);

    player.m_inAttack = true;
    player.ApplyPushback(Vector3.forward, 100f);
    float attacking = player.m_pushForce.magnitude;
    player.m_inAttack = false;
    player.m_blocking = true;
    player.ApplyPushback(Vector3.forward, 100f);
    float blocking = player.m_pushForce.magnitude;
    player.m_blocking = false;

    creature.AddStaggerDamage(damage, Vector3.forward, hit);
    return new[] { damage, creature.m_health, attacking, blocking, creature.m_staggerDamage };
}
