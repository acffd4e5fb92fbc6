// Stand-in for the game's asset files: code-built bodies, master, material and effect prefabs, put behind Addressables keys.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    /// <summary>
    /// Builds the game assets the plug-in loads (and the enemy bodies a host spawns) once, as
    /// inactive prefabs under a hidden holder, and registers each under its key.
    /// </summary>
    public static class StandInAssets
    {
        public const string MercBodyKey = "RoR2/Base/Merc/MercBody.prefab";
        public const string LoaderBodyKey = "RoR2/Base/Loader/LoaderBody.prefab";
        public const string MercMasterKey = "RoR2/Base/Merc/MercMonsterMaster.prefab";
        public const string MercMaterialKey = "RoR2/Base/Merc/matMerc.mat";
        public const string GroundSlamKey = "RoR2/Base/BeetleGuard/BeetleGuardGroundSlam.prefab";
        public const string LightningIndicatorKey = "Prefabs/LightningIndicator";

        /// <summary>Enemy body prefabs by kind: small, large, boss, elite, flyer (also under "StandIn/Enemies/&lt;kind&gt;").</summary>
        public static readonly Dictionary<string, GameObject> EnemyBodies = new();

        static Transform _holder;

        public static void RegisterAll()
        {
            if (_holder) return;
            var holder = new GameObject("StandInAssets");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);
            _holder = holder.transform;

            var material = NewMaterial("matMerc", new Color(0.55f, 0.6f, 0.7f));
            Addressables.Register(MercMaterialKey, material);

            // Only the base stats are set on these bodies. The game's Merc and Loader prefabs also
            // carry an Animator on the model, real meshes, and skill families with their skills,
            // and none of these are built here.
            var merc = Body(new Spec { name = "MercBody", token = "MERC_BODY_NAME", health = 110f, healthPerLevel = 33f, regen = 1f, damage = 12f,
                damagePerLevel = 2.4f, moveSpeed = 7f, jumpPower = 15f, jumps = 2, crit = 1f, team = TeamIndex.Player, skills = true }, material);
            Addressables.Register(MercBodyKey, merc);

            var loader = Body(new Spec { name = "LoaderBody", token = "LOADER_BODY_NAME", health = 160f, healthPerLevel = 48f, regen = 2.5f, damage = 12f,
                damagePerLevel = 2.4f, armor = 20f, moveSpeed = 7f, jumpPower = 15f, jumps = 1, crit = 1f, team = TeamIndex.Player, skills = true }, material);
            loader.GetComponent<CharacterBody>().spreadBloomCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
            Addressables.Register(LoaderBodyKey, loader);

            var master = Child(null, "MercMonsterMaster");
            master.AddComponent<NetworkIdentity>();
            var characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = merc;
            characterMaster.teamIndex = TeamIndex.Monster;
            master.AddComponent<Inventory>();
            Addressables.Register(MercMasterKey, master);

            Addressables.Register(GroundSlamKey, GroundSlam());
            Addressables.Register(LightningIndicatorKey, LightningIndicator());
            // An empty object takes the place of the Loader's charge crosshair, which in the game
            // carries crosshair UI components.
            EntityStates.Loader.BaseChargeFist.crosshairOverridePrefab = Child(null, "LoaderChargeCrosshair");

            var enemyMaterial = NewMaterial("matEnemy", new Color(0.5f, 0.35f, 0.3f));
            AddEnemy("small", new Spec { name = "StandInSmallBody", health = 120f, damage = 12f, moveSpeed = 6f, jumpPower = 12f }, enemyMaterial);
            AddEnemy("large", new Spec { name = "StandInLargeBody", health = 480f, damage = 20f, moveSpeed = 5f, hull = HullClassification.Golem,
                radius = 1.2f, height = 4f }, enemyMaterial);
            AddEnemy("boss", new Spec { name = "StandInBossBody", health = 2100f, damage = 30f, moveSpeed = 4f, hull = HullClassification.BeetleQueen,
                radius = 2.5f, height = 6f, champion = true, boss = true }, enemyMaterial);
            AddEnemy("elite", new Spec { name = "StandInEliteBody", health = 480f, damage = 24f, moveSpeed = 7f, elite = true }, enemyMaterial);
            AddEnemy("flyer", new Spec { name = "StandInFlyerBody", health = 100f, damage = 10f, moveSpeed = 5f, radius = 0.6f, height = 1.2f, flying = true }, enemyMaterial);
        }

        static void AddEnemy(string kind, Spec spec, Material material)
        {
            spec.token = spec.name.ToUpperInvariant() + "_NAME";
            spec.team = TeamIndex.Monster;
            spec.armor = 0f;
            var prefab = Body(spec, material);
            EnemyBodies[kind] = prefab;
            Addressables.Register("StandIn/Enemies/" + kind, prefab);
        }

        class Spec
        {
            public string name, token;
            public float health, healthPerLevel, regen, damage, damagePerLevel, armor, moveSpeed, jumpPower, crit;
            public int jumps = 1;
            public float radius = 0.5f, height = 1.8f;
            public HullClassification hull;
            public TeamIndex team;
            public bool champion, boss, elite, flying, skills;
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ? parent : _holder, false);
            return go;
        }

        static Material NewMaterial(string name, Color color)
        {
            // Unity's Standard shader is used, where the game's character materials use the game's
            // own shaders.
            var material = new Material(Shader.Find("Standard")) { name = name };
            material.SetColor("_Color", color);
            return material;
        }

        /// <summary>
        /// A body standing with its feet at its origin: motor or flying rigidbody, collider,
        /// Body and Weapon machines, death and stun handling, and a model with one renderer and
        /// one capsule hurt box.
        /// </summary>
        static GameObject Body(Spec spec, Material material)
        {
            var go = Child(null, spec.name);
            go.layer = LayerMask.NameToLayer("Body");
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = spec.token;
            body.hullClassification = spec.hull;
            body.isChampion = spec.champion;
            body.isBoss = spec.boss;
            body.isElite = spec.elite;
            body.baseMaxHealth = spec.health;
            body.levelMaxHealth = spec.healthPerLevel;
            body.baseRegen = spec.regen;
            body.baseDamage = spec.damage;
            body.levelDamage = spec.damagePerLevel;
            body.baseArmor = spec.armor;
            body.baseMoveSpeed = spec.moveSpeed;
            body.baseJumpPower = spec.jumpPower;
            body.baseJumpCount = spec.jumps;
            body.baseCrit = spec.crit;
            body.baseAttackSpeed = 1f;
            body.baseAcceleration = 80f;

            var core = Child(go.transform, "Core");
            core.transform.localPosition = new Vector3(0f, spec.height * 0.5f, 0f);
            body.coreTransform = core.transform;

            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = spec.team;
            go.AddComponent<InputBankTest>();

            var collider = go.AddComponent<CapsuleCollider>();
            collider.radius = spec.radius;
            collider.height = spec.height;
            collider.center = new Vector3(0f, spec.height * 0.5f, 0f);

            var rigidbody = go.AddComponent<Rigidbody>();
            rigidbody.mass = spec.flying ? 50f : 100f;
            if (spec.flying)
            {
                var flyer = go.AddComponent<RigidbodyMotor>();
                flyer.rigid = rigidbody;
            }
            else
            {
                var kinematic = go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
                var motor = go.AddComponent<CharacterMotor>();
                motor.Motor = kinematic;
                motor.mass = rigidbody.mass;
            }

            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = go.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            if (spec.skills)
            {
                var locator = go.AddComponent<SkillLocator>();
                // Each slot gets only a name and no skill family or skill, unlike the game's
                // survivor prefabs, whose slots each hold a family of variants.
                GenericSkill Slot(string slot) { var s = go.AddComponent<GenericSkill>(); s.skillName = spec.name + slot; return s; }
                locator.primary = Slot("Primary");
                locator.secondary = Slot("Secondary");
                locator.utility = Slot("Utility");
                locator.special = Slot("Special");
                Slot("Passive");
            }

            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            go.AddComponent<SetStateOnHurt>().targetStateMachine = bodyMachine;

            var modelBase = Child(go.transform, "ModelBase");
            var model = Child(modelBase.transform, "mdl" + spec.name.Replace("Body", ""));
            var mesh = Child(model.transform, spec.name.Replace("Body", "") + "Mesh");
            // The mesh filter is left without a mesh, so the model draws nothing; the game's
            // character models use skinned mesh renderers with meshes.
            mesh.AddComponent<MeshFilter>();
            var renderer = mesh.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            model.AddComponent<ChildLocator>();

            var group = model.AddComponent<HurtBoxGroup>();
            var hurtObject = Child(model.transform, "MainHurtBox");
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            hurtObject.transform.localPosition = new Vector3(0f, spec.height * 0.5f, 0f);
            var hurtCapsule = hurtObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = spec.radius;
            hurtCapsule.height = spec.height;
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;

            var modelLocator = go.AddComponent<ModelLocator>();
            modelLocator.modelBaseTransform = modelBase.transform;
            modelLocator.modelTransform = model.transform;
            go.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            return go;
        }

        /// <summary>The beetle guard's slam: dust and debris particle systems, the crack decal, and the effect parts.</summary>
        static GameObject GroundSlam()
        {
            var root = Child(null, "BeetleGuardGroundSlam");
            root.AddComponent<EffectComponent>();
            root.AddComponent<EffectManagerHelper>();
            root.AddComponent<DestroyOnParticleEnd>();
            root.AddComponent<AlignToNormal>();
            var shake = root.AddComponent<ShakeEmitter>();
            shake.wave = new Wave { amplitude = 3f, frequency = 20f };
            shake.duration = 0.4f;
            shake.radius = 30f;

            foreach (var (name, lifetime, color) in new[] { ("Dust", 1.5f, new Color(0.6f, 0.55f, 0.45f)), ("Debris", 1f, new Color(0.35f, 0.3f, 0.25f)) })
            {
                var part = Child(root.transform, name);
                var system = part.AddComponent<ParticleSystem>();
                var main = system.main;
                main.loop = false;
                main.duration = 0.5f;
                main.startLifetime = lifetime;
                var particleRenderer = part.GetComponent<ParticleSystemRenderer>() ?? part.AddComponent<ParticleSystemRenderer>();
                particleRenderer.sharedMaterial = NewMaterial("matSlam" + name, color);
            }

            var decal = Child(root.transform, "Decal");
            decal.transform.localScale = new Vector3(6f, 1f, 6f);
            decal.AddComponent<MeshFilter>();
            decal.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial("matSlamCrack", new Color(0.1f, 0.08f, 0.07f));
            return root;
        }

        /// <summary>The target marker: its picture, a text label and a key prompt.</summary>
        static GameObject LightningIndicator()
        {
            var root = Child(null, "LightningIndicator");
            var picture = Child(root.transform, "Sprite");
            picture.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial("matLightningIndicator", new Color(0.4f, 0.8f, 1f));
            var label = Child(root.transform, "TextMeshPro");
            label.AddComponent<MeshRenderer>();
            var prompt = Child(root.transform, "InputBindingDisplay");
            prompt.AddComponent<MeshRenderer>();
            prompt.AddComponent<InputBindingDisplayController>();
            return root;
        }
    }
}
