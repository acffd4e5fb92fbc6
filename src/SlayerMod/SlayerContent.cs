/*
 * Builds one playable survivor for the game's content system and hands it over as a content pack.
 * LoadStaticContentAsync runs the build in stages: data, audio and effects load first, then the
 * Merc body and master prefabs are cloned and given a new model, stats from Balance lookups,
 * buffs, skills, skins and a SurvivorDef. Every built asset is collected into _pack, which
 * GenerateContentPackAsync copies out. The Build methods must run in their listed order, because
 * each reads prefabs that earlier ones set. The static fields and SuperOffers expose the results
 * to the rest of the mod.
 */
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using EntityStates;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace SlayerMod;

/// <summary>
/// _pack is filled only inside LoadStaticContentAsync, so GenerateContentPackAsync copies whatever
/// the pack holds when it is called.
/// </summary>
public class SlayerContent : IContentPackProvider
{
    /// <summary>
    /// Matched against a GenericSkill's skillName: BuildSkills gives this name to the extra slot it
    /// adds for the three super choices.
    /// </summary>
    public const string SuperSlotName = "SlayerSuperChoice";
    /// <summary>
    /// Hitboxes sit under the model, which is scaled by this factor, so world radii are divided by
    /// it to get local sizes. With the default hammer radius, 12.12 / 1.08 ≈ 11.22 local units,
    /// which the model scale turns back into 12.12 m.
    /// </summary>
    public const float ModelScale = 1.08f;
    /// <summary>
    /// These properties read Balance on every access rather than caching it, and only at the moment
    /// AddModelComponents sizes the hitboxes does their value shape the prefab.
    /// </summary>
    public static float HammerRadius => Balance.Number("utility.follow_ups[3].radius_metres", 12.12f) / ModelScale;
    public static float DiveRadius => Balance.Number("secondary_options[1].in_air.landing_radius_metres", 5f) / ModelScale;
    public static float BlastRadius => LastHorizon.BlastRadiusMetres / ModelScale;
    /// <summary>
    /// A damage multiplier: with the default 0.3 this is 1.3.
    /// </summary>
    public static float UniverseDamage => 1 + Balance.Percent("universe_buff.damage_bonus_percent", 0.3f);
    public static float UniverseStun => Balance.Number("universe_buff.stun_seconds", 1);
    public static bool UniverseCrits => Balance.Flag("universe_buff.always_critical", true);

    /// <summary>
    /// Turns crit chance into extra damage divided by the crit multiplier. With crit 25,
    /// critMultiplier 2 and the default percent of 1, the result is 1 + 25 × 0.01 × 1 / 2 = 1.125.
    /// A multiplier of zero or below returns 1 rather than dividing by it.
    /// </summary>
    public static float UniverseCritFactor(CharacterBody body) => body.critMultiplier > 0
        ? 1 + body.crit * 0.01f * Balance.Percent("universe_buff.crit_chance_to_crit_damage_percent", 1f) / body.critMultiplier
        : 1;

    /// <summary>
    /// Set once the prefab holder exists and the effects have loaded; nothing in this class sets it
    /// back to false.
    /// </summary>
    public static bool EngineReady { get; private set; }

    /// <summary>
    /// All three are null until LoadStaticContentAsync reaches BuildBody, BuildDisplay and
    /// BuildMaster.
    /// </summary>
    public static GameObject BodyPrefab, DisplayPrefab, MasterPrefab;
    public static BuffDef UniverseBuff, RiscBuff;
    /// <summary>
    /// Every one is assigned in BuildSkills. The first five are zero-cost temporary skills that are
    /// not put into any family there.
    /// </summary>
    public static SkillDef PilebunkerSkill, ItsLateSkill, SweepSkill, MastersHammerSkill, SuperSkill, WingsSkill;
    /// <summary>
    /// Inactive, hidden and kept across scene loads, so clones parented here stay inactive and do
    /// not run as live scene objects.
    /// </summary>
    static Transform _holder;
    string _dataDir;

    public string identifier => "com.garnenor.slayer";

    readonly ContentPack _pack = new();
    readonly List<SkillDef> _skills = [];
    readonly List<SkillFamily> _families = [];
    /// <summary>
    /// Static and keyed by the pick def that sits on the skill bar; SuperPick fills it and
    /// SuperOffer reads it.
    /// </summary>
    static readonly Dictionary<SkillDef, SkillDef> SuperOffers = new();

    public SlayerContent(string dataDir) => _dataDir = dataDir;

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        // The sections run in separate frames so the main thread keeps turning while the
        // game initialises us, which is what keeps its load watchdog fed.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Each stage ends by reporting progress and yielding one frame before the next begins.
        SlayerData.Load(_dataDir);
        long data = clock.ElapsedMilliseconds;
        args.ReportProgress(0.2f);
        // The stopwatch is stopped across each yield, so the logged times exclude frames spent
        // waiting.
        clock.Stop();
        yield return null;
        clock.Start();

        SlayerAudio.LoadAll(Path.Combine(_dataDir, "audio"));
        long audio = clock.ElapsedMilliseconds;
        args.ReportProgress(0.5f);
        clock.Stop();
        yield return null;
        clock.Start();

        // The holder has to exist before SlayerVfx.Load and every ClonePrefab call, because both
        // parent objects to it.
        _holder = new GameObject("SlayerPrefabs").transform;
        _holder.gameObject.SetActive(false);
        _holder.gameObject.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_holder.gameObject);

        SlayerVfx.Load(Path.Combine(_dataDir, "vfx"), _holder);
        EngineReady = true;
        long vfx = clock.ElapsedMilliseconds;
        args.ReportProgress(0.65f);
        clock.Stop();
        yield return null;
        clock.Start();

        // WaitForCompletion blocks until the asset is loaded, so this stage finishes within its
        // own frame.
        var merc = Load("RoR2/Base/Merc/MercBody.prefab");
        SlayerModel.Init(_dataDir, Addressables.LoadAssetAsync<Material>("RoR2/Base/Merc/matMerc.mat").WaitForCompletion());

        // UniverseBuff is a single non-stacking buff, while RiscBuff below is a debuff that can
        // stack.
        UniverseBuff = ScriptableObject.CreateInstance<BuffDef>();
        UniverseBuff.name = "bdSlayerUniverse";
        UniverseBuff.buffColor = new Color(0.9f, 0.1f, 0.2f);
        UniverseBuff.canStack = false;
        UniverseBuff.isDebuff = false;
        UniverseBuff.iconSprite = SlayerModel.LoadSprite("icon_buff");

        RiscBuff = ScriptableObject.CreateInstance<BuffDef>();
        RiscBuff.name = "bdSlayerRisc";
        RiscBuff.buffColor = new Color(1f, 0.55f, 0.1f);
        RiscBuff.canStack = true;
        RiscBuff.isDebuff = true;
        RiscBuff.iconSprite = SlayerModel.LoadSprite("icon_risc");

        _pack.buffDefs.Add([UniverseBuff, RiscBuff]);

        // The body goes first because the master, skills, skins and survivor all read BodyPrefab.
        BuildBody(merc);
        args.ReportProgress(0.8f);
        clock.Stop();
        yield return null;
        clock.Start();

        // BuildSkins needs both the body and the display model, and BuildSurvivor needs both
        // prefabs, so this order must hold.
        BuildDisplay();
        BuildMaster();
        BuildSkills();
        BuildSkins();
        BuildSurvivor();

        _pack.bodyPrefabs.Add([BodyPrefab]);
        _pack.masterPrefabs.Add([MasterPrefab]);
        _pack.skillDefs.Add(_skills.ToArray());
        _pack.skillFamilies.Add(_families.ToArray());
        // Each entity state the skills and prefabs point to is listed here so it is registered
        // along with the pack.
        _pack.entityStateTypes.Add([
            typeof(SlayerMain), typeof(SlayerDeath), typeof(Gentleman), typeof(MappaHunch), typeof(DandyStep),
            typeof(Pilebunker), typeof(ItsLate), typeof(DandySweep), typeof(MastersHammer), typeof(BloodsuckingUniverse),
            typeof(UniverseBite), typeof(SuperMappaCharge), typeof(SuperMappaPunch), typeof(WingsOrDive), typeof(EternalWings),
            typeof(StraightDownDandy), typeof(CrosswiseHeel), typeof(AllDeadAim), typeof(AllDead), typeof(LastHorizon),
            typeof(SlayerBatEntry)
        ]);
        // The stage figures are differences of cumulative readings. If data is 100, audio 300 and
        // vfx 450, then audio took 200 ms and effects 150 ms.
        SlayerPlugin.Log.LogInfo($"loaded in {clock.ElapsedMilliseconds} ms: data {data}, audio {audio - data}, "
            + $"effects {vfx - audio}, character {clock.ElapsedMilliseconds - vfx}");
        args.ReportProgress(1f);
    }

    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        // Only copies the pack that was built; no new content is made at this point.
        ContentPack.Copy(_pack, args.output);
        yield break;
    }

    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
    {
        args.ReportProgress(1f);
        yield break;
    }

    static GameObject Load(string path) => Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();

    /// <summary>Makes a runtime prefab survive being copied again: clones keep the source's AssetId.</summary>
    static GameObject ClonePrefab(GameObject source, string name) => ClonePrefab(source, name, _holder, "com.garnenor.slayer");

    /// <summary>Makes a runtime prefab survive being copied again: clones keep the source's AssetId.</summary>
    public static GameObject ClonePrefab(GameObject source, string name, Transform holder, string owner)
    {
        // Instantiating under the inactive holder keeps the clone inactive.
        var clone = Object.Instantiate(source, holder);
        clone.name = name;

        // A clone without a NetworkIdentity keeps no asset id and is returned as is.
        if (clone.GetComponent<NetworkIdentity>() is { } identity)
        {
            // The id is the MD5 hex of owner plus name, 16 bytes written as 32 hex digits. The
            // same owner and name give the same id on each machine and each load, and different
            // names give different ids.
            string text = string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(owner + name)).Select(b => b.ToString("x2")));
            // m_AssetId is private, so it is set through reflection.
            AccessTools.Field(typeof(NetworkIdentity), "m_AssetId")
                .SetValue(identity, NetworkHash128.Parse(text));
        }
        return clone;
    }

    void BuildBody(GameObject merc)
    {
        // Everything below edits this clone, so the Merc prefab it came from is left unchanged.
        BodyPrefab = ClonePrefab(merc, "SlayerBody");

        var body = BodyPrefab.GetComponent<CharacterBody>();
        body.baseNameToken = "SLAYER_BODY_NAME";
        body.subtitleNameToken = "SLAYER_BODY_SUBTITLE";
        body.bodyColor = new Color(0.62f, 0.09f, 0.14f);
        body.portraitIcon = SlayerModel.LoadTexture("portrait");

        // Each stat reads Balance with a built-in default. Lines that pass body.levelArmor,
        // body.levelMoveSpeed or body.baseMaxShield as the default fall back to the cloned Merc
        // value.
        body.baseMaxHealth = Balance.Number("character.stats.max_health", 125f);
        body.levelMaxHealth = Balance.Number("character.stats.max_health_per_level", 38f);
        body.baseRegen = Balance.Number("character.stats.regen", 1.5f);
        body.levelRegen = Balance.Number("character.stats.regen_per_level", 0.3f);
        body.baseDamage = Balance.Number("character.stats.damage", 13f);
        body.levelDamage = Balance.Number("character.stats.damage_per_level", 2.6f);
        body.baseArmor = Balance.Number("character.stats.armor", 15f);
        body.baseMoveSpeed = Balance.Number("character.stats.move_speed", 7f);
        body.baseCrit = Balance.Number("character.stats_inherited_from_mercenary.crit_percent", 1f);
        body.baseAttackSpeed = Balance.Number("character.stats_inherited_from_mercenary.attack_speed", 1f);
        body.levelArmor = Balance.Number("character.stats_inherited_from_mercenary.armor_per_level", body.levelArmor);
        body.levelMoveSpeed = Balance.Number("character.stats_inherited_from_mercenary.move_speed_per_level", body.levelMoveSpeed);
        body.sprintingSpeedMultiplier = Balance.Number("character.stats_inherited_from_mercenary.sprint_multiplier", 1.45f);
        body.baseJumpPower = Balance.Number("character.stats_inherited_from_mercenary.jump_power", 15);
        body.baseJumpCount = Balance.Count("character.stats_inherited_from_mercenary.jumps", 2);
        body.baseAcceleration = Balance.Number("character.stats_inherited_from_mercenary.acceleration", 80);
        body.baseMaxShield = Balance.Number("character.stats_inherited_from_mercenary.shield", body.baseMaxShield);
        // Both flags are only ever added here, never removed, so any flags the Merc clone already
        // had are kept.
        if (Balance.Flag("character.immune_to_executes", true))
            body.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes;
        if (Balance.Flag("character.immune_to_fall_damage", true))
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        // Borrows the Loader body's spread bloom curve.
        body.spreadBloomCurve = Load("RoR2/Base/Loader/LoaderBody.prefab")
            .GetComponent<CharacterBody>().spreadBloomCurve;

        // Only the state machine named "Body" gets the new main state; others keep Merc's.
        foreach (var machine in BodyPrefab.GetComponents<EntityStateMachine>())
            if (machine.customName == "Body")
                machine.mainStateType = new SerializableEntityStateType(typeof(SlayerMain));
        BodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(SlayerDeath));
        BodyPrefab.AddComponent<SlayerPassive>();

        // No pod, just the entry state through the character's own framework.
        body.preferredPodPrefab = null;
        body.preferredInitialStateType = new SerializableEntityStateType(typeof(SlayerBatEntry));

        // The new model is built under the same base transform, and the locator is pointed at it
        // before Merc's model is removed.
        var locator = BodyPrefab.GetComponent<ModelLocator>();
        var mercModel = locator.modelTransform;
        var infos = new List<CharacterModel.RendererInfo>();
        var slayer = SlayerModel.Build("mdlSlayer", locator.modelBaseTransform, infos);
        locator.modelTransform = slayer.transform;
        slayer.transform.localScale = Vector3.one * ModelScale;
        // DestroyImmediate removes Merc's model at once instead of at the end of the frame, so
        // later lookups on the prefab cannot find it.
        Object.DestroyImmediate(mercModel.gameObject);

        AddModelComponents(slayer, infos, BodyPrefab.GetComponent<HealthComponent>());
    }

    /// <summary>
    /// Shared by the body and the display model. A null health means the display model, which then
    /// gets only the rig, CharacterModel and ChildLocator, with no hitboxes or hurtbox.
    /// </summary>
    static void AddModelComponents(GameObject model, List<CharacterModel.RendererInfo> infos, HealthComponent health)
    {
        model.AddComponent<SlayerRig>();
        var characterModel = model.AddComponent<CharacterModel>();
        characterModel.baseRendererInfos = infos.ToArray();
        characterModel.baseLightInfos = System.Array.Empty<CharacterModel.LightInfo>();
        characterModel.autoPopulateLightInfos = false;
        // An empty rule set, so no item displays are attached to the model.
        characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
        if (health) characterModel.body = health.GetComponent<CharacterBody>();

        var locator = model.AddComponent<ChildLocator>();
        var pairs = new List<ChildLocator.NameTransformPair>();
        // A bone that is not found is skipped without error, so the ChildLocator lists only the
        // names whose bones exist.
        void Map(string name, string bone)
        {
            var t = SlayerModel.FindBone(model, "sly_body." + bone);
            if (t) pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = t });
        }
        foreach (var (name, bone) in new[]
        {
            ("Base", "G_body_root"), ("Pelvis", "G_pelvis"), ("Stomach", "G_stomach"), ("Chest", "G_chest"), ("Head", "G_Head_Attach"),
            ("HandL", "G_hand_L"), ("HandR", "G_hand_R"), ("MuzzleHandL", "G_fist_L"), ("MuzzleHandR", "G_fist_R"),
            ("UpperArmL", "G_uparm_L"), ("UpperArmR", "G_uparm_R"), ("LowerArmL", "G_lowarm_L"), ("LowerArmR", "G_lowarm_R"),
            ("ThighL", "G_thigh_L"), ("ThighR", "G_thigh_R"), ("CalfL", "G_calf_L"), ("CalfR", "G_calf_R"),
            ("FootL", "G_foot_L"), ("FootR", "G_foot_R"),
        })
            Map(name, bone);
        // transformPairs is not public, so the filled array is set through reflection.
        AccessTools.Field(typeof(ChildLocator), "transformPairs").SetValue(locator, pairs.ToArray());

        if (!health) return;
        // Every hitbox hangs from this pivot, one unit above the model origin, and so scales with
        // the model.
        var pivot = new GameObject("AimPivot").transform;
        pivot.SetParent(model.transform, false);
        pivot.localPosition = Vector3.up;
        // A HitBox treats its transform as a unit box, so localScale is the box size. Take the
        // dive: the default 5 m radius gives DiveRadius ≈ 4.63, a 9.26 local width, which is 10 m
        // across in the world.
        AddHitBoxGroup(model, pivot, "Melee", new Vector3(0, 0, 1.6f), new Vector3(4, 4f, 4.2f));
        AddHitBoxGroup(model, pivot, "Long", new Vector3(0, 0, 2.6f), new Vector3(5, 4.5f, 6.5f));
        AddHitBoxGroup(model, pivot, "Reach", new Vector3(0, 0, 3.4f), new Vector3(7, 5f, 8.5f));
        AddHitBoxGroup(model, pivot, "Stomp", new Vector3(0, -0.2f, 2.6f), new Vector3(7, 5f, 7f));
        AddHitBoxGroup(model, pivot, "Wings", new Vector3(0, 2f, 1.5f), new Vector3(8, 9f, 7f));
        AddHitBoxGroup(model, pivot, "Dive", new Vector3(0, -0.5f, 0f), new Vector3(DiveRadius * 2, 6, DiveRadius * 2));
        AddHitBoxGroup(model, pivot, "Pile", new Vector3(0, 0, 3.6f), new Vector3(7, 6f, 9f));  // charge lane
        AddHitBoxGroup(model, pivot, "Sweep", new Vector3(0, -0.3f, 1.8f), new Vector3(6f, 3f, 6f));
        AddHitBoxGroup(model, pivot, "Tall", new Vector3(0, 7.5f, 5.5f), new Vector3(16, 21f, 14f));
        AddHitBoxGroup(model, pivot, "Huge", Vector3.zero, new Vector3(HammerRadius * 2, 10f, HammerRadius * 2));
        AddHitBoxGroup(model, pivot, "Massive", new Vector3(0, 0, 4f), new Vector3(12f, 8f, 13f));
        AddHitBoxGroup(model, pivot, "Blast", Vector3.zero, new Vector3(BlastRadius * 2, 14f, BlastRadius * 2));

        // A single capsule, 1.9 tall and centred 0.95 up, so its bottom sits at the model origin.
        // It is both the main hurtbox and the only bullseye.
        var group = model.AddComponent<HurtBoxGroup>();
        var hurtObj = new GameObject("MainHurtBox");
        hurtObj.transform.SetParent(model.transform, false);
        hurtObj.transform.localPosition = new Vector3(0f, 0.95f, 0f);
        hurtObj.layer = LayerIndex.entityPrecise.intVal;
        var capsule = hurtObj.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f;
        capsule.height = 1.9f;
        var hurtBox = hurtObj.AddComponent<HurtBox>();
        hurtBox.healthComponent = health;
        hurtBox.hurtBoxGroup = group;
        hurtBox.isBullseye = true;
        hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
        hurtBox.indexInGroup = 0;
        group.hurtBoxes = [hurtBox];
        group.mainHurtBox = hurtBox;
        group.bullseyeCount = 1;
    }

    /// <summary>
    /// Each call adds a separate HitBoxGroup component holding one box, which attacks find by
    /// groupName.
    /// </summary>
    public static void AddHitBoxGroup(GameObject model, Transform pivot, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject("HitBox" + name);
        go.transform.SetParent(pivot, false);
        go.transform.localPosition = center;
        go.transform.localScale = size;
        var group = model.AddComponent<HitBoxGroup>();
        group.groupName = name;
        group.hitBoxes = [go.AddComponent<HitBox>()];
    }

    /// <summary>
    /// Built from scratch rather than cloned, so it has no NetworkIdentity. It is turned 300° about
    /// the vertical axis and parented to the inactive holder.
    /// </summary>
    void BuildDisplay()
    {
        DisplayPrefab = new GameObject("SlayerDisplay");
        DisplayPrefab.transform.SetParent(_holder, false);
        var infos = new List<CharacterModel.RendererInfo>();
        var model = SlayerModel.Build("mdlSlayer", DisplayPrefab.transform, infos);
        model.transform.localRotation = Quaternion.Euler(0, 300, 0);
        model.transform.localScale = Vector3.one * 1.0098f;
        AddModelComponents(model, infos, null);
        model.AddComponent<SlayerDisplayIntro>();
    }

    void BuildMaster()
    {
        // Cloning Merc's master and pointing it at the new body gives AI-controlled copies the
        // right body.
        MasterPrefab = ClonePrefab(Load("RoR2/Base/Merc/MercMonsterMaster.prefab"), "SlayerMonsterMaster");
        MasterPrefab.GetComponent<CharacterMaster>().bodyPrefab = BodyPrefab;
    }

    /// <summary>
    /// Names are derived from name. For "Mappa" the def is "SlayerMappa", the tokens are
    /// SLAYER_MAPPA_NAME and SLAYER_MAPPA_DESC, and the sprite is "icon_mappa" unless an icon is
    /// passed. Passing def lets a subclass such as SteppedSkillDef be filled in.
    /// </summary>
    SkillDef NewSkill(string name, Type state, string machine, float cooldown, int stocks = 1,
        bool mustPress = false, Sprite icon = null, SkillDef def = null)
    {
        def ??= ScriptableObject.CreateInstance<SkillDef>();
        def.name = "Slayer" + name;
        def.skillName = "Slayer" + name;
        def.skillNameToken = "SLAYER_" + name.ToUpperInvariant() + "_NAME";
        def.skillDescriptionToken = "SLAYER_" + name.ToUpperInvariant() + "_DESC";
        def.icon = icon ?? SlayerModel.LoadSprite("icon_" + name.ToLowerInvariant());
        def.activationState = new SerializableEntityStateType(state);
        def.activationStateMachineName = machine;
        def.baseRechargeInterval = cooldown;
        def.baseMaxStock = stocks;
        def.rechargeStock = 1;
        def.requiredStock = 1;
        def.stockToConsume = 1;
        def.fullRestockOnAssign = false;
        def.mustKeyPress = mustPress;
        // Skills on the "Body" machine get PrioritySkill; all others get Any.
        def.interruptPriority = machine == "Body" ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        def.cancelSprintingOnActivation = true;
        def.isCombatSkill = true;
        // The cooldown starts on skill end only when there is a cooldown; a zero-cooldown skill
        // keeps the default start.
        def.beginSkillCooldownOnSkillEnd = cooldown > 0;
        // Every def made here ends up in the pack through _skills.
        _skills.Add(def);
        return def;
    }

    /// <summary>
    /// Variant 0 becomes the default, so the first def passed is what a new loadout gets.
    /// </summary>
    void BindFamily(GenericSkill slot, string name, params SkillDef[] variants)
    {
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = "SlayerBody" + name + "Family";
        family.variants = variants.Select(v => new SkillFamily.Variant
        {
            skillDef = v,
            viewableNode = new(v.skillNameToken, false, null)
        }).ToArray();
        family.defaultVariantIndex = 0;
        _families.Add(family);
        // _skillFamily is private on GenericSkill and is set through reflection.
        AccessTools.Field(typeof(GenericSkill), "_skillFamily").SetValue(slot, family);
    }

    void BuildSkills()
    {
        var locator = BodyPrefab.GetComponent<SkillLocator>();
        // Removes every GenericSkill the Merc clone has beyond the four locator slots, leaving
        // only the slots rebound below plus the super slot added later.
        foreach (var skill in BodyPrefab.GetComponents<GenericSkill>())
            if (skill != locator.primary && skill != locator.secondary && skill != locator.utility && skill != locator.special)
                Object.DestroyImmediate(skill);

        locator.passiveSkill = new SkillLocator.PassiveSkill
        {
            enabled = true,
            skillNameToken = "SLAYER_PASSIVE_NAME",
            skillDescriptionToken = "SLAYER_PASSIVE_DESC",
            icon = SlayerModel.LoadSprite("icon_passive")
        };

        // The cast holds because NewSkill fills in and returns the SteppedSkillDef passed as def.
        var primary = (SteppedSkillDef)NewSkill("Gentleman", typeof(Gentleman), "Weapon",
            Balance.Number("primary.cooldown_seconds", 0f), def: ScriptableObject.CreateInstance<SteppedSkillDef>());
        // A three-step combo. The grace duration is how long a follow-up press still counts as the
        // next step.
        primary.stepCount = 3;
        primary.stepGraceDuration = Balance.Number("primary.seconds_to_continue_combo", 0.4f);
        primary.interruptPriority = InterruptPriority.Any;
        primary.beginSkillCooldownOnSkillEnd = false;
        primary.isCombatSkill = true;
        primary.hideStockCount = true;
        var hunch = NewSkill("Mappa", typeof(MappaHunch), "Body", Balance.Number("secondary_options[0].cooldown_seconds", 5f), Balance.Count("secondary_options[0].charges", 2));
        var step = NewSkill("Dandy", typeof(DandyStep), "Body", Balance.Number("utility.cooldown_seconds", 7f), Balance.Count("utility.charges", 1), true);
        // The dash is marked non-combat, unlike every other skill NewSkill makes.
        step.isCombatSkill = false;
        var universe = NewSkill("Universe", typeof(BloodsuckingUniverse), "Body", Balance.Number("special.cooldown_seconds", 14f), Balance.Count("special.charges", 1), true);

        BindFamily(locator.primary, "Primary", primary);
        WingsSkill = NewSkill("Wings", typeof(WingsOrDive), "Body", Balance.Number("secondary_options[1].cooldown_seconds", 5f), Balance.Count("secondary_options[1].charges", 2));
        BindFamily(locator.secondary, "Secondary", hunch, WingsSkill);
        BindFamily(locator.utility, "Utility", step);
        BindFamily(locator.special, "Special", universe);

        // These defs get no family here. They reach other code only through the static fields, and
        // allDead and lastHorizon only through SuperPick.
        PilebunkerSkill = TemporarySkill("Pilebunker", typeof(Pilebunker), "Body");
        ItsLateSkill = TemporarySkill("ItsLate", typeof(ItsLate), "Body");
        SweepSkill = TemporarySkill("Sweep", typeof(DandySweep), "Body");
        MastersHammerSkill = TemporarySkill("Hammer", typeof(MastersHammer), "Body");
        SuperSkill = TemporarySkill("Super", typeof(SuperMappaCharge), "Body");
        var allDead = TemporarySkill("AllDead", typeof(AllDeadAim), "Weapon");
        allDead.interruptPriority = InterruptPriority.PrioritySkill;
        var lastHorizon = TemporarySkill("LastHorizon", typeof(LastHorizon), "Body");

        // Keywords must be set before the SuperPick calls below, since each pick takes the offered
        // skill's keyword tokens at the moment it is made.
        primary.keywordTokens = ["SLAYER_KEYWORD_RISC"];
        step.keywordTokens = ["SLAYER_KEYWORD_PILEBUNKER", "SLAYER_KEYWORD_ITSLATE",
            "SLAYER_KEYWORD_SWEEP", "SLAYER_KEYWORD_HAMMER"];
        universe.keywordTokens = ["KEYWORD_STUNNING", "SLAYER_KEYWORD_UNIVERSE"];
        WingsSkill.keywordTokens = ["KEYWORD_STUNNING"];
        allDead.keywordTokens = ["KEYWORD_STUNNING"];
        lastHorizon.keywordTokens = ["KEYWORD_STUNNING"];

        // The three super choices share one slot.
        var super = BodyPrefab.AddComponent<GenericSkill>();
        super.skillName = SuperSlotName;
        super.loadoutTitleToken = "SLAYER_LOADOUT_SUPER";

        // Three picks share this one slot, and the SuperMappa pick is the default.
        BindFamily(super, "Super",
            SuperPick(SuperSkill, Balance.Number("super_options[0].cooldown_seconds", 20f), Balance.Count("super_options[0].charges", 1)),
            SuperPick(allDead, Balance.Number("super_options[1].cooldown_seconds", 15f), Balance.Count("super_options[1].charges", 1)),
            SuperPick(lastHorizon, Balance.Number("super_options[2].cooldown_seconds", 20f), Balance.Count("super_options[2].charges", 1)));
    }

    /// <summary>
    /// Makes the def shown on the bar for one super choice. For SuperSkill, "SlayerSuper" loses its
    /// "Slayer" prefix and becomes "SuperPick", and the icon is passed in so no "icon_superpick"
    /// sprite is looked up.
    /// </summary>
    SkillDef SuperPick(SkillDef offered, float cooldown, int charges)
    {
        var pick = NewSkill(offered.skillName["Slayer".Length..] + "Pick", offered.activationState.stateType,
            offered.activationStateMachineName, cooldown, charges, icon: offered.icon);
        // These overwrite the tokens NewSkill derived, so the pick shows the offered skill's name
        // and text.
        pick.skillNameToken = offered.skillNameToken;
        pick.skillDescriptionToken = offered.skillDescriptionToken;
        pick.keywordTokens = offered.keywordTokens;
        pick.fullRestockOnAssign = true;
        pick.beginSkillCooldownOnSkillEnd = false;
        // The offered def came from TemporarySkill with zero cost. Here it gets the same cooldown
        // and charges as its pick, and its stock count is hidden when there is one charge or
        // fewer.
        offered.requiredStock = 1;
        offered.baseMaxStock = charges;
        offered.baseRechargeInterval = cooldown;
        offered.rechargeStock = 1;
        offered.hideCooldown = false;
        offered.hideStockCount = charges <= 1;
        SuperOffers[pick] = offered;
        return pick;
    }

    // The skill run when this pick is used. The pick stays on the bar so the slot keeps
    // one shared recharge and one stock count, whichever of the three it picks.
    public static SkillDef SuperOffer(SkillDef pick) => SuperOffers.TryGetValue(pick, out var offer) ? offer : SuperSkill;

    /// <summary>
    /// No cooldown, and no stock is required, consumed or recharged. The cooldown and stock count
    /// are both hidden.
    /// </summary>
    SkillDef TemporarySkill(string name, Type state, string machine = "Body")
    {
        var def = NewSkill(name, state, machine, 0, mustPress: true, icon: null);
        def.requiredStock = 0;
        def.stockToConsume = 0;
        def.rechargeStock = 0;
        def.beginSkillCooldownOnSkillEnd = false;
        def.hideCooldown = true;
        def.hideStockCount = true;
        return def;
    }

    void BuildSkins()
    {
        // The inactive-inclusive search matters because the display prefab sits under the inactive
        // holder.
        foreach (var model in new[] { BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject,
                                      DisplayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject })
            AddSkins(model);
    }

    /// <summary>
    /// Makes one SkinDef per palette, each on its own params object.
    /// </summary>
    static void AddSkins(GameObject model)
    {
        var characterModel = model.GetComponent<CharacterModel>();
        model.AddComponent<ModelSkinController>().skins = SlayerModel.Palettes.Select(palette =>
        {
            var material = SlayerModel.Skin(palette.tag);
            var infos = characterModel.baseRendererInfos.Select(info =>
            {
                // Only materials whose name starts with "matSlayer_" are swapped for the palette's
                // material; the others keep their defaults.
                if (info.defaultMaterial.name.StartsWith("matSlayer_")) info.defaultMaterial = material;
                return info;
            }).ToArray();

            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = "params" + palette.tag;
            parameters.rendererInfos = infos;

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinSlayer_" + palette.tag;
            skin.nameToken = palette.nameToken;
            // The icon name drops "albedo_" from the tag, so a tag "albedo_x" loads "icon_skin_x".
            skin.icon = SlayerModel.LoadSprite("icon_skin_" + palette.tag.Replace("albedo_", ""));
            skin.rootObject = model;
            skin.skinDefParams = parameters;
            return skin;
        }).ToArray();
    }

    void BuildSurvivor()
    {
        var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.cachedName = "Slayer";
        survivor.bodyPrefab = BodyPrefab;
        survivor.displayPrefab = DisplayPrefab;
        survivor.displayNameToken = "SLAYER_BODY_NAME";
        survivor.descriptionToken = "SLAYER_DESCRIPTION";
        survivor.outroFlavorToken = "SLAYER_OUTRO_FLAVOR";
        survivor.mainEndingEscapeFailureFlavorToken = "SLAYER_OUTRO_FAILURE";
        // The survivor's colour reuses the body colour set in BuildBody, and sort position 100
        // places it in the selection list.
        survivor.primaryColor = BodyPrefab.GetComponent<CharacterBody>().bodyColor;
        survivor.desiredSortPosition = 100;
        _pack.survivorDefs.Add([survivor]);
    }
}
