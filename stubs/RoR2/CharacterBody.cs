// Stand-in for the game's bodies and masters: stats from base and level values, buffs by index, teams, items.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1, ImmuneToExecutes = 2 }

        static readonly List<CharacterBody> instancesList = new();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new(instancesList);

        public string baseNameToken;
        public string subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;
        public bool isChampion;
        public bool isBoss;
        public bool isElite;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public AnimationCurve spreadBloomCurve;
        /// <summary>Where the middle of the body is; the transform itself stands at the feet.</summary>
        public Transform coreTransform;

        public float baseMaxHealth, levelMaxHealth;
        public float baseRegen, levelRegen;
        public float baseMaxShield;
        public float baseMoveSpeed, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower;
        public int baseJumpCount = 1;
        public float baseDamage, levelDamage;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit;
        public float baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;

        // Current values, made by RecalculateStats.
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; } = 2f;

        public event Action<CharacterBody> onRecalculateStats;

        float _level = 1f;
        bool _sprinting;
        public bool isSprinting { get => _sprinting; set { if (_sprinting != value) { _sprinting = value; _statsDirty = true; } } }
        public float aimTimer { get; private set; }
        public float spreadBloomAngle { get; private set; }
        public CharacterMaster master { get; set; }

        int[] _buffs = Array.Empty<int>();
        bool _statsDirty = true;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public Inventory inventory => master ? master.inventory : null;

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition => transform.position;
        /// <summary>The body collider's radius in the world.</summary>
        public float radius
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                if (capsule) return capsule.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
                var sphere = GetComponent<SphereCollider>();
                return sphere ? sphere.radius * transform.lossyScale.x : 1f;
            }
        }

        public HurtBox mainHurtBox
        {
            get
            {
                var model = modelLocator ? modelLocator.modelTransform : null;
                var group = model ? model.GetComponent<HurtBoxGroup>() : null;
                return group ? group.mainHurtBox : null;
            }
        }

        /// <summary>The server acts for every body; a client only for the ones it owns.</summary>
        public bool hasEffectiveAuthority
        {
            get
            {
                var identity = GetComponent<NetworkIdentity>();
                return NetworkServer.active || !identity || identity.hasAuthority;
            }
        }

        void Awake()
        {
            instancesList.Add(this);
            RecalculateStats();
        }

        // Again once every component is awake, for the listeners they added.
        void Start() => RecalculateStats();

        void FixedUpdate()
        {
            aimTimer = Mathf.Max(0f, aimTimer - Time.fixedDeltaTime);
            if (_statsDirty) RecalculateStats();
        }

        void OnDestroy() => instancesList.Remove(this);

        /// <summary>Current stats are the base values plus the level values per level past the first.</summary>
        public void RecalculateStats()
        {
            _statsDirty = false;
            // Buffs only mark the stats dirty in this stub; no buff changes any value here, unlike
            // the game, where buffs feed into stats such as speed, damage and armor.
            float levels = _level - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levels) * (_sprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit;
            // Skill slots start over from the items: a Lysate Cell gives the special 0.67 of its cooldown and a charge per cell.
            var skills = skillLocator;
            int cells = inventory ? inventory.GetItemCountEffective(DLC1Content.Items.EquipmentMagazineVoid) : 0;
            if (skills)
                foreach (var slot in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                    if (slot) { slot.cooldownScale = slot == skills.special && cells > 0 ? 0.67f : 1f; slot.SetBonusStockFromBody(slot == skills.special ? cells : 0); }
            var health = healthComponent;
            if (health) health.OnMaxHealthChanged(oldMax, maxHealth);
            onRecalculateStats?.Invoke(this);
        }

        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        public void SetAimTimer(float duration) => aimTimer = duration;

        public void SetSpreadBloom(float value, bool canOnlyIncreaseBloom = true)
        {
            if (canOnlyIncreaseBloom && value < spreadBloomAngle) return;
            spreadBloomAngle = Mathf.Clamp01(value);
        }

        // Buffs, counted by catalog index.
        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < _buffs.Length ? _buffs[(int)buffIndex] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }

        public void AddBuff(BuffIndex buffIndex)
        {
            var def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def) return;
            SetBuffCount(buffIndex, def.canStack ? GetBuffCount(buffIndex) + 1 : 1);
        }

        public void RemoveBuff(BuffIndex buffIndex) => SetBuffCount(buffIndex, GetBuffCount(buffIndex) - 1);

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0) return;
            int i = (int)buffType;
            if (i >= _buffs.Length) Array.Resize(ref _buffs, Math.Max(i + 1, BuffCatalog.buffCount));
            newCount = Math.Max(0, newCount);
            if (_buffs[i] == newCount) return;
            _buffs[i] = newCount;
            _statsDirty = true;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        /// <summary>
        /// Makes a body from bodyPrefab at the place, on this master's team; its Body machine
        /// starts in the body's preferred initial state when it has one.
        /// </summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            body.master = this;
            if (isBoss) body.isBoss = true;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            if (body.preferredInitialStateType.stateType != null)
            {
                var machine = EntityStateMachine.FindByCustomName(go, "Body");
                if (machine) machine.initialStateType = body.preferredInitialStateType;
            }
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }

    public class NetworkUser : MonoBehaviour
    {
        public CameraRigController cameraRigController;
    }

    public class ItemDef : ScriptableObject { }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemDef, int> _counts = new();
        public int GetItemCountEffective(ItemDef itemDef) => itemDef && _counts.TryGetValue(itemDef, out int n) ? n : 0;
        /// <summary>The item joins the count, and the bodies of this inventory's master take it into their stats.</summary>
        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (!itemDef) return;
            _counts[itemDef] = Math.Max(0, GetItemCountEffective(itemDef) + count);
            foreach (var body in CharacterBody.readOnlyInstancesList) if (body.inventory == this) body.RecalculateStats();
        }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public Sprite iconSprite;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    /// <summary>Numbers every buff the game knows; a buff's index is its place in the list.</summary>
    public static class BuffCatalog
    {
        static BuffDef[] _defs = Array.Empty<BuffDef>();
        public static int buffCount => _defs.Length;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < _defs.Length ? _defs[(int)buffIndex] : null;

        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            foreach (var def in _defs) if (def) def.buffIndex = BuffIndex.None;
            _defs = (BuffDef[])newBuffDefs.Clone();
            for (int i = 0; i < _defs.Length; i++) _defs[i].buffIndex = (BuffIndex)i;
        }
    }

    /// <summary>The game's own content the plug-in refers to.</summary>
    public static class RoR2Content
    {
        public static class Buffs
        {
            /// <summary>Damage is refused while a body has it.</summary>
            public static readonly BuffDef HiddenInvincibility = New("bdHiddenInvincibility");
            static BuffDef New(string name) { var def = ScriptableObject.CreateInstance<BuffDef>(); def.name = name; return def; }
        }

        public static BuffDef[] buffDefs => new[] { Buffs.HiddenInvincibility };
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static readonly ItemDef EquipmentMagazineVoid = New("EquipmentMagazineVoid");
            static ItemDef New(string name) { var def = ScriptableObject.CreateInstance<ItemDef>(); def.name = name; return def; }
        }
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public struct TeamMask
    {
        public uint mask;
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (mask & (1u << (int)teamIndex)) != 0;
        public void AddTeam(TeamIndex teamIndex) { if (teamIndex >= 0) mask |= 1u << (int)teamIndex; }

        /// <summary>Every team but the given one.</summary>
        public static TeamMask GetUnprotectedTeams(TeamIndex teamIndex)
        {
            var result = new TeamMask();
            foreach (TeamIndex team in Enum.GetValues(typeof(TeamIndex)))
                if (team >= 0 && team != teamIndex) result.AddTeam(team);
            return result;
        }
    }

    public static class TeamManager
    {
        public static bool IsTeamEnemy(TeamIndex teamA, TeamIndex teamB) => teamA != teamB;
    }

    public interface ITeleportHandler
    {
        void OnTeleport(Vector3 oldPosition, Vector3 newPosition);
    }
}
