/*
 * Runs the fighter's passive on its body. Server damage reports heal it, toggle the Universe buff
 * while grabbing or biting, add Risc to victims and start launch effects on landed hits.
 * FixedUpdate tracks kills in the all-dead window, counts down the follow-up window and recharges
 * the special's hidden base skill. While the Universe buff is on, it offers a super in place of
 * the special and shows an aura. ShareSpecialStats runs on each stat recalculation to copy the
 * special's cooldown settings onto the super choice slot.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SlayerMod
{
    public class SlayerPassive : StriveFighter
    {
        /// <summary>
        /// Cooldown factor for the item counted in ShareSpecialStats: dividing a cooldown scale of
        /// 1 by it gives about 1.49.
        /// </summary>
        private const float LysateCooldown = 0.67f;

        // 3s: a multihit that kills everything over several seconds counts,
        // while a wipe several seconds after your own cleave still doesn't.
        private const float AllDeadWindow = 3f;
        /// <summary>
        /// Time.time deadline; _allDeadVictims holds health components from WatchAllDead until they
        /// die or the deadline passes.
        /// </summary>
        private float _allDeadUntil;
        private int _allDeadShown;   // -1 none / 0 any / 1 elite / 2 boss or champion; raise only
        private readonly List<HealthComponent> _allDeadVictims = new List<HealthComponent>();

        /// <summary>
        /// HitBonus multiplies boss and champion hits by this when the hit's skill source equals
        /// BossDamageSource; 1 turns it off.
        /// </summary>
        public float BossDamage = 1f;
        public bool Grabbing;
        public bool Biting;
        /// <summary>
        /// Risc spends stacks once per distinct value of this counter, so it must change between
        /// ability uses.
        /// </summary>
        public int AbilityUse;
        public bool UsesRisc;
        /// <summary>
        /// Above zero: every skill hit adds this many Risc stacks and takes the bonus without
        /// spending any.
        /// </summary>
        public int RiscPerHit;
        public DamageSource BossDamageSource;
        public bool HorizonBlast;
        public bool PileLaunch;

        public CarryHold? Carrying;
        private CharacterBody _body;
        private SkillLocator _skills;
        private VfxInstance _aura;
        private float _windowTimer;
        private bool _windowOpen;
        private GenericSkill _superChoice;
        private SkillDef _offeredSuper;   // the skillDef the slot is currently offering
        private EntityStateMachine _bodyMachine;

        private static float DandyWindow => Balance.Number("utility.follow_up_window_seconds", 1.1f);
        private const float AuraScale = 1.25f;

        public static float Lifesteal => Balance.Percent("passive.lifesteal_percent", 0.01f);

        public static float Loudness => Balance.Percent("character.sound_volume_percent", 0.6f);
        public override float SoundVolume => Loudness;

        private static string LysateAffects => Balance.Text("special.lysate_cell_affects");
        private static float BossKillSeconds => Balance.Number("super_options[1].boss_kill_effect_seconds", 9f);
        private static float EliteKillSeconds => Balance.Number("super_options[1].elite_kill_effect_seconds", 5f);
        private static float EliteKillStrength => Balance.Percent("super_options[1].elite_kill_effect_strength_percent", 0.50f);

        public void WatchAllDead(List<HurtBox> hits)
        {
            foreach (var hit in hits)
                if (hit && hit.healthComponent) _allDeadVictims.Add(hit.healthComponent);
            _allDeadUntil = Time.time + AllDeadWindow;
            _allDeadShown = -1;
        }

        private void CheckAllDead()
        {
            if (_allDeadVictims.Count == 0) return;
            if (Time.time > _allDeadUntil) { _allDeadVictims.Clear(); return; }
            int highest = -1;
            // Walks backwards so RemoveAt keeps the remaining indices valid; a destroyed health
            // component counts as a plain kill (rank 0).
            for (int i = _allDeadVictims.Count - 1; i >= 0; i--)
            {
                var health = _allDeadVictims[i];
                if (health && health.alive) continue;
                _allDeadVictims.RemoveAt(i);
                var body = health ? health.body : null;
                highest = Mathf.Max(highest,
                    body && (body.isBoss || body.isChampion) ? 2 : body && body.isElite ? 1 : 0);
            }
            // Effects play only when a death ranks above what was shown. An elite death first
            // shows the haiku and a ding at EliteKillStrength. A later boss death adds a
            // full-strength ding without the haiku, and a plain kill after that does nothing.
            if (highest <= _allDeadShown) return;
            if (_allDeadShown < 0) SlayerHaiku.Show(0.3f);
            _allDeadShown = highest;
            if (highest == 0) return;
            bool boss = highest == 2;
            float strength = boss ? 1f : EliteKillStrength;
            float seconds = boss ? BossKillSeconds : EliteKillSeconds;
            var cam = Camera.main;
            SlayerAudio.Play("xIK_ding", cam ? cam.transform.position : transform.position, 0.8f * Loudness * strength);
            SlayerVfx.PlaySky(seconds, strength);
            SlayerVfx.PlayStars(seconds, strength);
        }

        protected override void OnServerDamageDealt(DamageReport report)
        {
            // Lifesteal lands on every hit.
            if (_body.healthComponent) _body.healthComponent.Heal(report.damageDealt * Lifesteal, default);

            // Own excludes projectile and zero-proc hits, so those still heal but leave the
            // Universe buff and Risc alone.
            bool own = OwnAttack(report);
            bool pinning = Grabbing || Biting;
            // The Universe buff follows the pin state on each own hit: added when one lands while
            // grabbing or biting, removed when one lands without.
            if (own && !pinning && _body.HasBuff(SlayerContent.UniverseBuff)) _body.RemoveBuff(SlayerContent.UniverseBuff);
            if (own && pinning && !_body.HasBuff(SlayerContent.UniverseBuff)) _body.AddBuff(SlayerContent.UniverseBuff);

            if (own && Biting) _body.healthComponent.HealFraction(UniverseBite.Heal, default);

            var victim = report.victimBody;
            if (own && PileLaunch && victim) SlayerNet.Dust(victim.gameObject);
            // Checking alive means a killing blow adds no stacks; primary hits add 1, other
            // building hits add RiscPerHit.
            if (own && victim && report.victim.alive && Risc.Builds(report.damageInfo, this))
                Risc.Add(victim, Risc.IsPrimary(report.damageInfo) ? 1 : RiscPerHit);
            // Called last; it applies stun, knockback braking and OnServerHitLanded for own hits
            // on live victims.
            base.OnServerDamageDealt(report);
        }

        protected override void OnServerHitLanded(CharacterBody victim)
        {
            if (HorizonBlast) HorizonBounce.Begin(victim, _body);
            if (PileLaunch) WallImpact.Begin(victim, _body);
            if (Carrying is CarryHold hold) FlightCarry.Begin(victim, this, hold);
        }

        protected override void Awake()
        {
            // base.Awake fills Body, which _body copies, so it must run first.
            base.Awake();
            _body = Body;
            _skills = GetComponent<SkillLocator>();
            foreach (var genericSkill in GetComponents<GenericSkill>())
                if (genericSkill.skillName == SlayerContent.SuperSlotName) _superChoice = genericSkill;
            _bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            _body.onRecalculateStats += ShareSpecialStats;
        }

        private void OnDestroy() => _body.onRecalculateStats -= ShareSpecialStats;

        private void ShareSpecialStats(CharacterBody body)
        {
            var special = _skills.special;
            if (!special) return;
            int stacks = body.inventory ? body.inventory.GetItemCountEffective(DLC1Content.Items.EquipmentMagazineVoid) : 0;
            // With item stacks the cooldown is slowed (scale / LysateCooldown, 1 becomes about
            // 1.49); with none it stays unchanged.
            float cooldown = stacks > 0 ? special.cooldownScale / LysateCooldown : special.cooldownScale;
            // With "super", the special itself takes the slower cooldown and loses one bonus stock
            // per item stack.
            if (stacks > 0 && LysateAffects == "super")
            {
                special.cooldownScale = cooldown;
                special.SetBonusStockFromBody(special.bonusStockFromBody - stacks);
            }
            if (!_superChoice) return;
            // Any text but "bite" makes the super slot wait: cooldown * LysateCooldown undoes the
            // division, so it keeps the original scale and gains a stock per item stack. With
            // "bite" it takes the slower cooldown and no extra stock.
            bool waits = stacks > 0 && LysateAffects != "bite";
            _superChoice.cooldownScale = waits ? cooldown * LysateCooldown : cooldown;
            _superChoice.flatCooldownReduction = special.flatCooldownReduction;
            _superChoice.SetBonusStockFromBody(waits ? stacks : 0);
        }

        public void OpenDandyWindow()
        {
            // Each call restarts the timer, but the four overrides are set only while closed, so
            // CloseDandyWindow unsets each exactly once.
            _windowTimer = DandyWindow;
            if (_windowOpen) return;
            _windowOpen = true;
            _skills.primary.SetSkillOverride(this, SlayerContent.PilebunkerSkill, GenericSkill.SkillOverridePriority.Contextual);
            _skills.secondary.SetSkillOverride(this, SlayerContent.ItsLateSkill, GenericSkill.SkillOverridePriority.Contextual);
            _skills.utility.SetSkillOverride(this, SlayerContent.SweepSkill, GenericSkill.SkillOverridePriority.Contextual);
            _skills.special.SetSkillOverride(this, SlayerContent.MastersHammerSkill, GenericSkill.SkillOverridePriority.Contextual);
        }

        public void CloseDandyWindow()
        {
            if (!_windowOpen) return;
            _windowOpen = false;
            _skills.primary.UnsetSkillOverride(this, SlayerContent.PilebunkerSkill, GenericSkill.SkillOverridePriority.Contextual);
            _skills.secondary.UnsetSkillOverride(this, SlayerContent.ItsLateSkill, GenericSkill.SkillOverridePriority.Contextual);
            _skills.utility.UnsetSkillOverride(this, SlayerContent.SweepSkill, GenericSkill.SkillOverridePriority.Contextual);
            _skills.special.UnsetSkillOverride(this, SlayerContent.MastersHammerSkill, GenericSkill.SkillOverridePriority.Contextual);
        }

        // The offer is remembered so expiry unsets exactly what was set.
        private void WithdrawSuper()
        {
            if (!_offeredSuper) return;
            // The priority must match the Upgrade used when FixedUpdate set the offer.
            _skills.special.UnsetSkillOverride(this, _offeredSuper, GenericSkill.SkillOverridePriority.Upgrade);
            _offeredSuper = null;
        }

        // Mirrors the super choice's stock and cooldown onto the offered skill.
        private void ShowSuperCooldown()
        {
            var special = _skills.special;
            if (!_superChoice || !_offeredSuper || special.skillDef != _offeredSuper) return;
            special.stock = _superChoice.stock;
            // Example: a final interval of 10 with 4 seconds left on the super choice gives a
            // stopwatch of 6, so the special's display matches.
            special.rechargeStopwatch = special.CalculateFinalRechargeInterval() - _superChoice.cooldownRemaining;
        }

        public void SpendSuper()
        {
            // Only the choice slot loses stock; ShowSuperCooldown copies it onto the special on
            // later authority ticks while the Universe buff lasts.
            if (_superChoice) _superChoice.DeductStock(1);
        }

        // Recharges the special's base skill while it is overridden, except
        // while the bite states are running.
        private void RechargeHiddenBite(float dt)
        {
            var special = _skills.special;
            var bite = special.baseSkill;
            int maxStock = bite ? bite.GetMaxStock(special) + special.bonusStockFromBody : 0;
            // Stops when the base skill is the one showing or its stock is full; max stock
            // includes the body's bonus stock.
            if (!bite || special.skillDef == bite || special.baseStock >= maxStock) return;
            var state = _bodyMachine ? _bodyMachine.state : null;
            if (state is BloodsuckingUniverse || state is UniverseBite) return;
            // Cooldown modifiers can only shorten the interval, down to 0.5 s: base 8, scale 0.5
            // and flat 1 give 3; a scale of 1.49 gives 11.9, capped back to 8.
            float interval = Mathf.Min(bite.baseRechargeInterval,
                Mathf.Max(0.5f, bite.baseRechargeInterval * special.cooldownScale - special.flatCooldownReduction));
            special.baseRechargeStopwatch += dt;
            if (special.baseRechargeStopwatch < interval) return;
            special.baseRechargeStopwatch = 0f;
            special.baseStock = Mathf.Min(maxStock, special.baseStock + bite.rechargeStock);
        }

        protected override void FixedUpdate()
        {
            base.FixedUpdate();
            // Kill tracking and the hidden recharge run only where the body has authority; the
            // window timer runs on every copy.
            if (_body.hasEffectiveAuthority) CheckAllDead();
            if (_windowOpen)
            {
                _windowTimer -= Time.fixedDeltaTime;
                if (_windowTimer <= 0f) CloseDandyWindow();
            }

            if (_body.hasEffectiveAuthority) RechargeHiddenBite(Time.fixedDeltaTime);

            if (_body.HasBuff(SlayerContent.UniverseBuff))
            {
                // Only the authority copy chooses and sets the offer; others keep _offeredSuper
                // null, so WithdrawSuper does nothing there.
                if (!_offeredSuper && _body.hasEffectiveAuthority)
                {
                    _offeredSuper = _superChoice ? SlayerContent.SuperOffer(_superChoice.skillDef) : SlayerContent.SuperSkill;
                    _skills.special.SetSkillOverride(this, _offeredSuper, GenericSkill.SkillOverridePriority.Upgrade);
                }
                if (_body.hasEffectiveAuthority) ShowSuperCooldown();
                // The aura plays on every copy; if the model is missing, PlayAura returns null and
                // is retried next tick.
                if (!_aura) _aura = PlayAura("sly_409_aura");
            }
            else
            {
                WithdrawSuper();
                if (_aura)
                {
                    _aura.Stop();
                    _aura = null;
                    PlayAura("sly_409_aura_end");
                }
            }
        }

        private VfxInstance PlayAura(string name)
        {
            var model = _body.modelLocator ? _body.modelLocator.modelTransform : null;
            var vfx = model ? SlayerVfx.Play(name, model, AuraScale, true) : null;
            if (!vfx) return null;
            vfx.Follow();
            vfx.Scroll(AuraRise, new[] { "ptn_noise04" });
            vfx.DropBlack();
            return vfx;
        }

        private static readonly Vector2 AuraRise = new Vector2(0f, -0.4f);
    }
}
