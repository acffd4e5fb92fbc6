/*
 * Runs a melee attack state frame by frame against an animation clip. OnEnter resolves the rig,
 * clip data and playback speed, captures the attack direction, and on the authority builds a
 * single OverlapAttack. Each FixedUpdate then does one of four things: counts down hitstop, holds
 * for an added lunge, holds for a charge, or advances clip time and fires whatever cues, hit
 * windows and dash are due. Effect, sound and sequence cues are consumed through indices that only
 * move forward, so each one fires once as the frame passes its pose. OnExit restores the layer,
 * invulnerability, hitbox scale and aim pivot, and passes leftover momentum on. SlayerBodyAttack
 * adds passive bookkeeping and late-clip cancelling into other skills.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SlayerMod {
    /// <summary>
    /// One Slayer attack, timed against its clip at 60fps.
    ///
    /// Hits are declared by the clip's poses: each hit window opens the <see cref="OverlapAttack"/>, and the lunge poses drive a dash.
    ///
    /// Hitstop pauses the rig and the state together, so momentum and the dash are held back and released, not discarded.
    /// </summary>
    public abstract class SlayerAttack : BaseSkillState {
        /// <summary>
        /// Exponential bleed rate per second for _momentum: each step multiplies it by exp(-5 *
        /// dt), so at dt = 1/60 s about 92% survives a step.
        /// </summary>
        const float MomentumDecay = 5f;
        /// <summary>
        /// Added on top of HitStop for Universe hits, so the default pause grows from 0.05 s to
        /// 0.14 s.
        /// </summary>
        protected const float UniverseHitStop = 0.09f;
        const float VoiceVolume = 0.8f;

        /// <summary>
        /// May be null when the model has no SlayerRig, so every use goes through a null check.
        /// </summary>
        protected SlayerRig Rig;
        protected SlayerPassive Passive;
        protected StriveFighter Fighter;
        protected ClipData ClipInfo;
        protected Vector3 AttackDirection;
        protected bool Universe;
        /// <summary>
        /// Clip playback multiplier. Frame scales elapsed seconds by it, and SkipToPose divides by
        /// it.
        /// </summary>
        protected float Speed = 1f;

        /// <summary>
        /// Built only on the authority, when the hit box group exists and Damage is positive;
        /// everywhere else it stays null, so every use guards for that.
        /// </summary>
        OverlapAttack _attack;
        Transform _pivot;
        /// <summary>
        /// Velocity fed into root motion on each lunge update and decayed by MomentumDecay; it can
        /// come from the Fighter or from the post-lunge carry.
        /// </summary>
        Vector3 _momentum;
        /// <summary>
        /// Velocity saved at the first hit of a hitstop and restored when the pause runs out.
        /// </summary>
        Vector3 _resumeVelocity;
        /// <summary>
        /// Seconds of clip actually played; it does not grow during hitstop, added-lunge holds or
        /// charge holds.
        /// </summary>
        float _animTime;
        float _pause;
        /// <summary>
        /// Remaining hold time earned by hits during the dash. _lungeAddedTotal counts all hold
        /// time granted, which MaxLungeAdded caps.
        /// </summary>
        float _lungeAdded;
        float _lungeAddedTotal;
        /// <summary>
        /// -1 means no hit window is open.
        /// </summary>
        int _activeWindow = -1;
        /// <summary>
        /// Forward-only cursors into HitPoses, _effects, _sounds and _sequences. Entries must be in
        /// ascending pose order, because each loop stops at the first entry not yet due.
        /// </summary>
        int _nextWindow;
        int _nextEffect;
        int _nextSound;
        int _nextSequence;
        /// <summary>
        /// One-shot latches: the ground crack, the Universe hit flourish, the post-lunge carry.
        /// </summary>
        bool _cracked;
        bool _universeShown;
        bool _invulnerable;
        bool _lungeStopped;
        bool _lunged;
        bool _carried;
        (string Name, int Pose, float Scale, bool Follow)[] _effects;
        (string Name, int Pose)[] _sounds;
        (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] _sequences;
        /// <summary>
        /// Sequences started by this state, kept so EndSequences can end them.
        /// </summary>
        readonly List<VfxSequence> _running = new List<VfxSequence>();
        /// <summary>
        /// Shared by every instance and cleared before each Fire, so the list handed to
        /// OnHitAuthority is only valid until the next Fire.
        /// </summary>
        static readonly List<HurtBox> Hits = new List<HurtBox>();

        protected const int WholeMove = 999;

        protected abstract string Clip { get; }
        /// <summary>
        /// Coefficient, multiplied by damageStat when the attack is built.
        /// </summary>
        protected abstract float Damage { get; }

        /// <summary>(first pose, last pose) - one window per Hit pose, lasting between the two.</summary>
        protected abstract (int First, int Last)[] HitPoses { get; }

        /// <summary>
        /// Effects, Sounds and Sequences are read once in OnEnter and copied into fields.
        /// </summary>
        protected virtual (string Name, int Pose, float Scale, bool Follow)[] Effects => Array.Empty<(string, int, float, bool)>();
        protected virtual (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] Sequences => Array.Empty<(int, Vector3, (string, int)[])>();
        protected virtual string HitBoxGroup => "Melee";
        protected virtual string Voice => null;
        protected virtual string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_M";
        protected virtual string HitSound => "SE_BTL_CMN_Hit_Grap_M";
        protected virtual string HitEffect => "cmn_hit_m";
        protected virtual float HitEffectScale => 1f;
        protected virtual int MaxHitEffects => 3;

        /// <summary>
        /// Read once in OnEnter, so the force follows the aim at the moment the attack starts.
        /// </summary>
        protected virtual Vector3 Force => GetAimRay().direction * 300f;
        protected virtual PhysForceFlags ForceFlags => default;
        protected virtual float HitStop => 0.05f;

        protected virtual float PushAway => 0f;
        protected virtual DamageTypeCombo DamageType => new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);

        protected virtual float StunSeconds => 0f;
        /// <summary>
        /// Example: StunSeconds 0.5 with Universe gives the larger of 0.5 and
        /// SlayerContent.UniverseStun.
        /// </summary>
        protected virtual float TotalStun => Mathf.Max(StunSeconds, Universe ? SlayerContent.UniverseStun : 0f);
        protected virtual bool ScaleWithAttackSpeed => true;

        /// <summary>(first pose, last pose) of the dash, or (-1, -1) if the move doesn't lunge.</summary>
        protected virtual (int First, int Last) LungePoses => (-1, -1);
        /// <summary>
        /// Multiplied by moveSpeedStat; it drives root motion per second during the dash.
        /// </summary>
        protected virtual float LungeSpeed => 0f;
        /// <summary>
        /// Zeroes velocity on every dash step, so gravity doesn't build up while lunging.
        /// </summary>
        protected virtual bool Hover => false;

        /// <summary>Dash along the camera's aim rather than flat along the ground.</summary>
        protected virtual bool AimedLunge => false;

        /// <summary>How far the hitbox may tilt with the aim - the pitch it leans is clamped to this.</summary>
        protected virtual float MaxHitboxPitch => 45f;

        /// <summary>
        /// When true, the first landed hit ends the dash.
        /// </summary>
        protected virtual bool StopLungeOnHit => false;

        /// <summary>
        /// Seconds of hold added per hurt box hit during the dash. Example: 0.05 with 3 hits gives
        /// 0.15 s, limited to what MaxLungeAdded still allows.
        /// </summary>
        protected virtual float LungeAddedPerHit => 0f;

        /// <summary>
        /// With the default of 0 the remaining allowance is never positive, so no hold time is ever
        /// granted.
        /// </summary>
        protected virtual float MaxLungeAdded => 0f;

        /// <summary>
        /// Fraction of dash speed stored in the Fighter on exit, for the next attack to take.
        /// </summary>
        protected virtual float MomentumKept => 0f;
        /// <summary>
        /// Fraction of dash speed added to _momentum when the dash ends; on exit any remaining
        /// momentum is added to velocity.
        /// </summary>
        protected virtual float CarryAfterLunge => 0f;

        /// <summary>
        /// When positive and airborne at the end of the dash, velocity is set along AttackDirection
        /// instead of adding momentum.
        /// </summary>
        protected virtual float AirCarry => 0f;

        protected virtual float ClipRate => 1f;

        /// <summary>
        /// Values above 0 make OnEnter jump straight to that pose.
        /// </summary>
        protected virtual int StartPose => 0;

        /// <summary>
        /// Momentum is taken from the Fighter either way; false simply discards it.
        /// </summary>
        protected virtual bool KeepsMomentum => true;
        protected virtual float AttackVolume => .7f;

        /// <summary>
        /// Lets hit windows keep firing while HoldAnimation freezes the clip.
        /// </summary>
        protected virtual bool HitsWhileHolding => false;
        /// <summary>
        /// Pose at which a ground crack is placed; -1 means no crack.
        /// </summary>
        protected virtual int CrackPose => -1;
        protected virtual float CrackScale => .55f;
        protected virtual float CrackReach => 1.6f;

        /// <summary>
        /// GrantsUniverse overrides this: a move that grants Universe never strikes with it.
        /// </summary>
        protected virtual bool ForceUniverse => false;

        protected virtual bool GrantsUniverse => false;

        protected virtual UniverseHitLook UniverseLook => ForceUniverse ? UniverseHitLook.Super : UniverseHitLook.Attack;
        protected virtual (string Sound, int Pose)[] Sounds => Array.Empty<(string, int)>();
        /// <summary>
        /// Invulnerable from entry through the last frame of this pose; -1 means never.
        /// </summary>
        protected virtual int InvulnerableUntilPose => -1;
        /// <summary>
        /// Example: with 120 total frames, the state becomes interruptible by anything from frame
        /// 84.
        /// </summary>
        protected virtual float CancelFraction => .7f;
        protected virtual InterruptPriority Priority => InterruptPriority.Skill;

        /// <summary>Returning true freezes the animation at this frame - a charge.</summary>
        protected virtual bool HoldAnimation(float frame) => false;

        /// <summary>The attack's damage as actually declared, crit included.</summary>
        protected float HitDamage => _attack == null ? 0f : _attack.damage * (_attack.isCrit ? characterBody.critMultiplier : 1f);

        /// <summary>
        /// Clip frame at 60 fps. Example: 0.5 s played at Speed 1.2 is frame 36.
        /// </summary>
        protected float Frame => _animTime * 60f * Speed;
        /// <summary>
        /// The order matters. The cue arrays must be copied before SkipToPose moves their cursors,
        /// and Universe and stun must be known before the OverlapAttack is built.
        /// </summary>
        public override void OnEnter() {
            base.OnEnter();
            var model = GetModelTransform();
            Rig = model?.GetComponent<SlayerRig>();
            _pivot = model?.Find("AimPivot");
            Fighter = GetComponent<StriveFighter>();
            Passive = Fighter as SlayerPassive;

            // Without a rig, clip timing falls back to the default Slayer data.
            ClipInfo = (Rig ? Rig.Data : SlayerData.Slayer).Clips[Clip];
            // Example: attack speed 1.5 with ClipRate 1 plays the clip at 1.5x.
            Speed = (ScaleWithAttackSpeed ? attackSpeedStat : 1f) * ClipRate;

            Rig?.PlayAction(Clip, Speed, false, this);
            // Aim mode covers the clip's duration at this speed, plus half a second.
            StartAimMode(ClipInfo.BaseDuration / Speed + .5f);
            // Captured before the turn.
            AttackDirection = AimedLunge ? AimLunge() : FlatAim();

            // Only the authority turns the body to face the flat aim.
            if (isAuthority && characterDirection) characterDirection.forward = FlatAim();
            if (Voice != null) PlaySound(Voice, VoiceVolume);

            _effects = Effects;
            _sounds = Sounds;
            _sequences = Sequences;

            if (StartPose > 0) SkipToPose(StartPose);

            if (Fighter) {
                // Taken unconditionally, so stored momentum is used up even by moves that don't
                // keep it.
                var momentum = Fighter.TakeMomentum();
                if (KeepsMomentum) _momentum = momentum;
            }

            // Universe comes from the buff or ForceUniverse, but never applies on a move that
            // grants it.
            Universe = !GrantsUniverse && (ForceUniverse || characterBody.HasBuff(SlayerContent.UniverseBuff));
            float stun = TotalStun;
            // A stun of exactly 1 second goes through the Stun1s damage type below instead of
            // HitStun.
            if (Fighter && stun > 0f && stun != 1f) Fighter.HitStun = stun;

            var group = FindHitBoxGroup(HitBoxGroup);
            bool crit = Universe && SlayerContent.UniverseCrits;
            // Example: Damage 2 with damageStat 12 gives 24, then the Universe damage and crit
            // factors multiply in.
            if (isAuthority && group && Damage > 0f) _attack = new OverlapAttack {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                damage = Damage * damageStat * (Universe ? SlayerContent.UniverseDamage : 1f) * (crit ? SlayerContent.UniverseCritFactor(characterBody) : 1f),
                procCoefficient = 1f,
                forceVector = Force,
                physForceFlags = ForceFlags,
                pushAwayForce = PushAway,
                hitBoxGroup = group,
                isCrit = crit || RollCrit(),
                damageType = stun == 1f ? DamageType | (DamageTypeCombo)RoR2.DamageType.Stun1s : DamageType,
                modifyOutgoingOverlapInfoCallback = ModifyHits
            };

            if (InvulnerableUntilPose >= 0) SetInvulnerable(true);
            // Sets the hitbox lean immediately, before the first FixedUpdate.
            UpdateHitboxAim();
        }
        /// <summary>
        /// Falls back to the body's forward when the aim is nearly vertical, that is when its
        /// horizontal length is at most about 0.03.
        /// </summary>
        protected Vector3 FlatAim() {
            var aim = GetAimRay().direction;
            aim.y = 0f;
            return aim.sqrMagnitude > .001f ? aim.normalized : transform.forward;
        }

        /// <summary>Where the Slayer is aimed at the moment of striking - out along the ground, or up into the air.</summary>
        protected Vector3 AimLunge() {
            var aim = GetAimRay().direction.normalized;
            // A grounded strike can't head into the floor.
            if (isGrounded && aim.y < 0f) aim = FlatAim();
            return aim;
        }
        /// <summary>Leans the hitbox with the camera's pitch.</summary>
        void UpdateHitboxAim() {
            if (!_pivot) return;
            var aim = GetAimRay().direction;
            // Clamping guards Asin against rounding past ±1. Example: aim y = 0.5 gives 30°, which
            // is then clamped to ±MaxHitboxPitch.
            var pitch = Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f));
            var degrees = Mathf.Clamp(pitch * Mathf.Rad2Deg, -MaxHitboxPitch, MaxHitboxPitch);
            // Negative X rotation tilts the pivot upward for a positive pitch.
            _pivot.localRotation = Quaternion.Euler(-degrees, 0f, 0f);
        }
        /// <summary>
        /// Idempotent. The flag is tracked on every peer, but the buff is only changed on the
        /// server.
        /// </summary>
        void SetInvulnerable(bool on) {
            if (on == _invulnerable) return;
            _invulnerable = on;
            if (NetworkServer.active) {
                if (on) characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                else characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
        }
        /// <summary>
        /// Each step checks in order: hitstop, then added-lunge hold, then charge hold, then normal
        /// advance. Only the last one moves clip time.
        /// </summary>
        public override void FixedUpdate() {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;

            if (_pause > 0f) {
                _pause -= dt;
                // The state is held still while the pause runs; on the step it runs out, the
                // velocity from before the first hit comes back.
                if (isAuthority && characterMotor) characterMotor.velocity = _pause > 0f ? Vector3.zero : _resumeVelocity;
                return;
            }

            // The hit is declared even while the added lunge holds the animation still.
            if (_lungeAdded > 0f) {
                // Frame stays fixed, so UpdateLunge keeps pushing at the same point inside the
                // dash window.
                _lungeAdded -= dt;
                Rig?.Freeze(0.05f);
                UpdateWindows(Frame);
                if (isAuthority) UpdateLunge(Frame, dt);
                return;
            }

            // While holding, cues, hitbox aim and the dash are not advanced.
            if (HoldAnimation(Frame)) {
                Rig?.Freeze(0.05f);
                OnHolding(dt);
                if (HitsWhileHolding) UpdateWindows(Frame);
                return;
            }

            _animTime += dt;
            float frame = Frame;

            // Ends at the first frame of the pose after InvulnerableUntilPose.
            if (_invulnerable && frame >= ClipInfo.FrameOfPose(InvulnerableUntilPose + 1)) SetInvulnerable(false);

            UpdateEffects(frame);
            UpdateHitboxAim();
            UpdateWindows(frame);

            if (isAuthority) {
                UpdateLunge(frame, dt);
                // Only the authority returns to the main state when the clip ends.
                if (frame >= ClipInfo.TotalFrames) outer.SetNextStateToMain();
            }
        }
        protected virtual void OnHolding(float dt) { }
        void UpdateEffects(float frame) {
            // Several cues can fire in one step if their poses fall within it.
            while (_nextEffect < _effects.Length && frame >= ClipInfo.FrameOfPose(_effects[_nextEffect].Pose)) {
                var (name, _, scale, follow) = _effects[_nextEffect++];
                // Without a rig the effect is skipped, but its cursor still advances.
                if (Rig) OnEffectPlayed(name, SlayerVfx.Play(name, Rig.Root, scale, follow));
            }
            // Sounds due in this step are played in order, each once, at AttackVolume.
            while (_nextSound < _sounds.Length && frame >= ClipInfo.FrameOfPose(_sounds[_nextSound].Pose))
                PlaySound(_sounds[_nextSound++].Name, AttackVolume);
            // Sequences are started from the rig root and kept in _running so EndSequences can
            // stop them.
            while (_nextSequence < _sequences.Length && frame >= ClipInfo.FrameOfPose(_sequences[_nextSequence].Pose)) {
                var sequence = _sequences[_nextSequence++];
                if (Rig) _running.Add(SlayerVfx.PlaySequence(Rig.Root, sequence.Direction, sequence.Effects));
            }
            // Fires at most once per state.
            if (!_cracked && CrackPose >= 0 && frame >= ClipInfo.FrameOfPose(CrackPose)) {
                _cracked = true;
                // The ray starts CrackReach ahead and 1 m up, and looks 4 m down, so it finds
                // ground up to 3 m below the feet.
                var from = transform.position + FlatAim() * CrackReach + Vector3.up;
                if (Physics.Raycast(from, Vector3.down, out var hit, 4f, LayerIndex.world.mask))
                    SlayerVfx.PlayGroundCrack(hit.point, hit.normal, CrackScale);
            }
        }

        /// <summary>A capped per-metre damage factor for a strike that scales with fall distance.</summary>
        protected float DropDamage(float metres, float perMetre) => 1f + perMetre * (Mathf.Min(metres, DropSoftCap) + DropPastCap * Mathf.Max(metres - DropSoftCap, 0f));

        /// <summary>Extra reach a drop-growing strike sweeps beyond the base hitbox, in metres.</summary>
        protected float DropReach(float metres) => ReachPerMetre * Mathf.Max(metres, 0f);

        /// <summary>How far the drop has to be before a drop-growing strike's damage grows more slowly with it.</summary>
        protected virtual float DropSoftCap => 20f;
        /// <summary>The fraction kept of a further fall past <see cref="DropSoftCap"/>.</summary>
        protected virtual float DropPastCap => .25f;
        /// <summary>Reach added per metre of the fall.</summary>
        protected virtual float ReachPerMetre => .7f;

        /// <summary>
        /// Repeated calls compound; it does nothing when no attack was built.
        /// </summary>
        protected void ScaleDamage(float factor) {
            if (_attack != null) _attack.damage *= factor;
        }

        /// <summary>Widens this state's own hit box group along its first box.</summary>
        protected void WidenHitBox(float radius) {
            // Example: radius 1 adds 2 / ModelScale to the first box's local X and Z. The old
            // scale is kept for OnExit.
            var group = FindHitBoxGroup(HitBoxGroup);
            if (!group) return;
            _widened = group.hitBoxes[0].transform;
            _unwidened = _widened.localScale;
            float grow = 2f * radius / SlayerContent.ModelScale;
            _widened.localScale = _unwidened + new Vector3(grow, 0f, grow);
        }

        /// <summary>
        /// The buff is removed on the server; the Super is spent on the authority.
        /// </summary>
        protected void SpendUniverse() {
            if (NetworkServer.active && characterBody.HasBuff(SlayerContent.UniverseBuff))
                characterBody.RemoveBuff(SlayerContent.UniverseBuff);
            if (isAuthority && Passive) Passive.SpendSuper();
        }

        /// <summary>Repoints this state's hits onto another hitbox group.</summary>
        protected void UseHitBoxGroup(string name) {
            // Changes where the existing OverlapAttack hits; damage and settings stay as they are.
            if (_attack != null) _attack.hitBoxGroup = FindHitBoxGroup(name);
        }
        /// <summary>Sequence effects that outlive the strike do end with it.</summary>
        protected void EndSequences() {
            // Skips sequences that were already destroyed.
            foreach (var sequence in _running) if (sequence) sequence.End();
            _running.Clear();
        }

        /// <summary>
        /// Starting here has to move the effect, sound and sequence indices with it - otherwise the skipped poses' cues would all fire at once.
        /// </summary>
        protected void SkipToPose(int pose) {
            // Inverts Frame. Example: pose frame 30 at Speed 1.5 gives 0.333 s, and 0.333 × 60 ×
            // 1.5 is 30 again.
            int frame = ClipInfo.FrameOfPose(pose);
            _animTime = frame / 60f / Speed;
            Rig?.SetActionFrame(frame);
            while (_nextEffect < _effects.Length && _effects[_nextEffect].Pose < pose) _nextEffect++;
            while (_nextSound < _sounds.Length && _sounds[_nextSound].Pose < pose) _nextSound++;
            while (_nextSequence < _sequences.Length && _sequences[_nextSequence].Pose < pose) _nextSequence++;
        }

        /// <summary>Ends the dash at the next fixed update - for a move whose hit lands mid-dash rather than carrying through it.</summary>
        protected void StopLunge() => _lungeStopped = true;

        /// <summary>The dash over <see cref="LungePoses"/> is still running.</summary>
        protected bool Lunging => _lunged && !_lungeStopped && Frame < ClipInfo.FrameOfPose(LungePoses.Last + 1);

        /// <summary>
        /// At most one window opens per call, and only while none is open. Opening clears the
        /// ignore list, so each window can hit the same targets again. It stays open until the
        /// first frame of the pose after Last, firing every step. Non-authority peers still open
        /// and close windows for the swing sound and OnWindowBegin.
        /// </summary>
        void UpdateWindows(float frame) {
            var windows = HitPoses;

            if (_activeWindow < 0 && _nextWindow < windows.Length && frame >= ClipInfo.FrameOfPose(windows[_nextWindow].First)) {
                _activeWindow = _nextWindow++;
                if (SwingSound != null) PlaySound(SwingSound, AttackVolume);
                _attack?.ResetIgnoredHealthComponents();
                OnWindowBegin(_activeWindow);
            }
            if (_activeWindow < 0) return;
            if (frame >= ClipInfo.FrameOfPose(windows[_activeWindow].Last + 1)) { _activeWindow = -1; return; }

            if (isAuthority && _attack != null) {
                Hits.Clear();
                // Fire returns true when at least one hurt box was hit.
                if (_attack.Fire(Hits)) OnHitAuthority(Hits);
            }
        }
        /// <summary>
        /// Momentum is applied before the dash checks, so it also moves moves that don't lunge, and
        /// keeps moving after the dash ends.
        /// </summary>
        void UpdateLunge(float frame, float dt) {
            if (!characterMotor) return;

            // Momentum doesn't stop just because the move keeps running - bleed it off between the fixed updates.
            if (_momentum.sqrMagnitude > .01f) {
                characterMotor.rootMotion += _momentum * dt;
                _momentum *= Mathf.Exp(-MomentumDecay * dt);
            }

            var (first, last) = LungePoses;
            if (first < 0) return;

            // The carry is applied once, and only if the dash actually ran.
            if (_lungeStopped || frame >= ClipInfo.FrameOfPose(last + 1)) {
                if (_lunged && !_carried) {
                    _carried = true;
                    float speed = LungeSpeed * moveSpeedStat;
                    if (AirCarry > 0f && !characterMotor.isGrounded) {
                        // An airborne dash carries on along the way the Slayer is aimed.
                        characterMotor.velocity = AttackDirection * (speed * AirCarry);
                        characterMotor.disableAirControlUntilCollision = true;
                    } else _momentum += AttackDirection * (speed * CarryAfterLunge);
                }
                return;
            }
            // Nothing happens before the dash's first pose.
            if (frame < ClipInfo.FrameOfPose(first)) return;

            _lunged = true;
            if (characterDirection) {
                var direction = new Vector3(AttackDirection.x, 0f, AttackDirection.z);
                // Faces the horizontal part of the dash; a purely vertical dash keeps the current
                // facing.
                characterDirection.forward = direction.sqrMagnitude > .001f ? direction.normalized : characterDirection.forward;
            }
            // A rising dash has to unground the motor first, or ground snapping would hold it
            // down.
            if (AttackDirection.y > .05f) characterMotor.Motor.ForceUnground();
            // Example: LungeSpeed 2, moveSpeedStat 7 and dt 1/60 move the body about 0.23 m this
            // step.
            characterMotor.rootMotion += AttackDirection * (LungeSpeed * moveSpeedStat * dt);
            if (Hover) characterMotor.velocity = Vector3.zero;
        }
        protected virtual void OnWindowBegin(int window) { }
        /// <summary>
        /// Plays at the body's position unless a point is given, with volume scaled by the
        /// Fighter's SoundVolume.
        /// </summary>
        protected void PlaySound(string name, float volume = 1f, Vector3? at = null) =>
            SlayerAudio.Play(name, at ?? transform.position, volume * (Fighter ? Fighter.SoundVolume : 1f));
        protected virtual void OnEffectPlayed(string name, VfxInstance effect) { }
        protected virtual void ModifyHits(List<OverlapAttack.OverlapInfo> hits) { }
        /// <summary>
        /// The velocity is saved only when no pause is running, so chained hits still restore the
        /// velocity from before the first one. _pause is overwritten, not extended.
        /// </summary>
        protected virtual void OnHitAuthority(List<HurtBox> hits) {
            float stop = HitStop + (Universe ? UniverseHitStop : 0f);
            if (_pause <= 0f && characterMotor) _resumeVelocity = characterMotor.velocity;
            _pause = stop;
            Rig?.Freeze(stop);

            PlaySound(Universe ? "SE_BTL_CMN_Hit_Grap_Counter" : HitSound, Universe ? .8f : AttackVolume);

            if (LungeAddedPerHit > 0f && Lunging) {
                // Limited to the allowance left under MaxLungeAdded; no hold time is granted once
                // the dash has stopped or finished.
                float add = Mathf.Min(LungeAddedPerHit * hits.Count, MaxLungeAdded - _lungeAddedTotal);
                _lungeAdded += add;
                _lungeAddedTotal += add;
            }
            if (StopLungeOnHit) _lungeStopped = true;

            var rotation = SparkRotation();
            // At most MaxHitEffects sparks. A hurt box that is gone falls back to the body's
            // position.
            for (int i = 0; i < hits.Count && i < MaxHitEffects; i++)
                SlayerVfx.Play(HitEffect, hits[i] ? hits[i].transform.position : transform.position, rotation, HitEffectScale);
            // Shown once per state, on the first hit that lands while Universe is active.
            if (Universe && !_universeShown && hits.Count > 0) {
                _universeShown = true;
                SlayerVfx.PlayUniverseHit(hits[0] ? hits[0].transform.position : transform.position, rotation, UniverseLook);
                PlaySound("vsly603", VoiceVolume);
                ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave { amplitude = 2.5f, frequency = 28f, cycleOffset = 0f }, .25f, 25f, true);
            }
        }

        /// <summary>A spark standing across the camera's view.</summary>
        protected static Quaternion SparkRotation() {
            var cam = Camera.main;
            if (!cam) return Quaternion.identity;
            // The cross product of the camera's forward and world up lies flat and across the
            // view. When the camera looks straight up or down it vanishes, so the camera's own
            // rotation is used instead.
            var across = Vector3.Cross(cam.transform.forward, Vector3.up);
            return across.sqrMagnitude > .001f ? Quaternion.LookRotation(across, Vector3.up) : cam.transform.rotation;
        }
        /// <summary>Every rigidbody that rides with the body - the model's own parts included.</summary>
        protected static Rigidbody[] PartsOf(CharacterBody body) {
            // Includes inactive children, plus the body's own rigidbody.
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var parts = new List<Rigidbody>(model ? model.GetComponentsInChildren<Rigidbody>(true) : Array.Empty<Rigidbody>());
            if (body.rigidbody) parts.Add(body.rigidbody);
            return parts.ToArray();
        }
        /// <summary>
        /// Rebuilds the list without destroyed bodies and without the given ones, then adds them
        /// back if ignoring. Repeated calls therefore never duplicate entries, and passing false
        /// removes them.
        /// </summary>
        protected static void Ignore(CharacterMotor motor, Rigidbody[] others, bool ignore) {
            if (!motor) return;
            var list = new List<Rigidbody>(motor.ignoredRigidbodies);
            list.RemoveAll(body => !body || Array.IndexOf(others, body) >= 0);
            if (ignore) list.AddRange(others);
            motor.ignoredRigidbodies = list.ToArray();
        }

        /// <summary>
        /// -1 means not passing through; otherwise it holds the layer to restore.
        /// </summary>
        int _solidLayer = -1;
        /// <summary>Layers the player out of collision with enemies for the dash, and back again.</summary>
        protected void PassThroughEnemies(bool on) {
            // Returns early when already in the requested mode, so the saved layer is never
            // overwritten.
            if (on == _solidLayer >= 0) return;
            if (on) _solidLayer = gameObject.layer;
            gameObject.layer = on ? LayerIndex.fakeActor.intVal : _solidLayer;
            if (!on) _solidLayer = -1;
            // The motor's collision layers must be rebuilt to pick up the layer change.
            characterMotor?.Motor.RebuildCollidableLayers();
        }
        /// <summary>
        /// Every temporary change from the state is reverted here, whichever way it ends.
        /// </summary>
        public override void OnExit() {
            PassThroughEnemies(false);
            SetInvulnerable(false);
            if (Fighter) Fighter.HitStun = 0f;
            if (_widened) _widened.localScale = _unwidened;
            EndSequences();
            Rig?.StopAction(this);
            if (_pivot) _pivot.localRotation = Quaternion.identity;
            // Stored for the next attack, which takes it in its OnEnter.
            if (isAuthority && _lunged && MomentumKept > 0f && Fighter)
                Fighter.StoreMomentum(AttackDirection * (LungeSpeed * moveSpeedStat * MomentumKept));
            // Hands the remaining momentum to physics so the carry continues after the state ends.
            if (isAuthority && CarryAfterLunge > 0f && characterMotor) characterMotor.velocity += _momentum;
            base.OnExit();
        }
        /// <summary>
        /// Anything may interrupt once the cancel fraction of the clip has played; before that,
        /// Priority applies.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() =>
            Frame >= ClipInfo.TotalFrames * CancelFraction ? InterruptPriority.Any : Priority;
        /// <summary>
        /// First hit box's transform and original scale, set by WidenHitBox and restored in OnExit.
        /// </summary>
        Transform _widened;
        Vector3 _unwidened;
    }

    /// <summary>
    /// A Slayer skill attack that can be cancelled into another skill late in its clip.
    /// </summary>
    public abstract class SlayerBodyAttack : SlayerAttack {
        protected virtual bool UsesRisc => true;
        protected virtual int RiscStacks => 0;
        protected virtual float BossDamage => 1f;
        /// <summary>
        /// Passive bookkeeping runs on every peer. Only the authority resets the Weapon machine and
        /// clears move input.
        /// </summary>
        public override void OnEnter() {
            base.OnEnter();
            if (Passive) {
                Passive.AbilityUse++;
                Passive.UsesRisc = UsesRisc;
                Passive.RiscPerHit = RiscStacks;
                Passive.BossDamage = BossDamage;
                // Keeps only the bits of this move's damage source that are also in
                // Risc.SkillSources.
                Passive.BossDamageSource = DamageType.damageSource & Risc.SkillSources;
            }
            if (!isAuthority) return;
            // Returns the separate Weapon state machine to its main state when this move begins.
            EntityStateMachine.FindByCustomName(gameObject, "Weapon")?.SetNextStateToMain();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }
        protected override InterruptPriority Priority => InterruptPriority.PrioritySkill;
        /// <summary>
        /// Body attacks count as Secondary-sourced damage unless a subclass overrides this.
        /// </summary>
        protected override DamageTypeCombo DamageType => new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        protected virtual bool ActsAfterCancel => true;
        protected virtual bool MoveCancels => false;

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only checked on the authority, after the cancel fraction, and only while
            // ActsAfterCancel is set.
            if (!isAuthority || !ActsAfterCancel || Frame < ClipInfo.TotalFrames * CancelFraction) return;
            // The first just-pressed skill button wins, checked in order from primary to special.
            var skill =
                inputBank.skill1.justPressed ? skillLocator.primary :
                inputBank.skill2.justPressed ? skillLocator.secondary :
                inputBank.skill3.justPressed ? skillLocator.utility :
                inputBank.skill4.justPressed ? skillLocator.special : null;
            if (skill) skill.ExecuteIfReady();

            // A primary press, a jump, or (with MoveCancels) any movement input returns this state
            // to main.
            if (skill == skillLocator.primary && skill || inputBank.jump.justPressed || (MoveCancels && inputBank.moveVector.sqrMagnitude > 0.01f)) outer.SetNextStateToMain();
        }
    }
}
