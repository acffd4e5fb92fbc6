/*
 * Implements three skill states: a grounded secondary that launches the user upward and carries
 * hit enemies along, an airborne secondary that glides and dives with speed-scaled damage before a
 * landing strike, and an aiming state that marks an enemy and, on release, interrupts the body
 * state machine with AllDead. The two secondaries configure the SlayerBodyAttack base through
 * overridden properties and react through hooks such as HoldAnimation, OnHolding, ModifyHits and
 * OnEffectPlayed. Tuning values come from Balance lookups that run on every property access. Only
 * the authority instance moves the motor, changes collisions, blocks recharge or runs the target
 * searches.
 */
using EntityStates;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SlayerMod
{
    /// <summary>Secondary on the ground — Eternal Wings: burst up with both wings.</summary>
    public class EternalWings : SlayerBodyAttack
    {
        /// <summary>
        /// Negative means the rise has not started, so Hitting stays false until OnWindowBegin
        /// stores a time.
        /// </summary>
        private float _riseStart = -1f;

        /// <summary>
        /// The hit window runs from RisePose to LastHitPose, and both rise sounds play at RisePose.
        /// </summary>
        private const int RisePose = 8;
        private const int LastHitPose = 11;
        private static readonly (string Sound, int Pose)[] Rise =
        {
            ("SE_BTL_SLY_05", RisePose),
            ("SE_BTL_CMN_Swing_Grap_Heavy_L", RisePose),
        };

        /// <summary>
        /// Launch is the push speed for ordinary targets; LargeLaunch is used for bosses and any
        /// hull other than Human.
        /// </summary>
        private static float Launch => Balance.Number("secondary_options[1].on_ground.launch_speed", 34f);
        private static float LargeLaunch => Balance.Number("secondary_options[1].on_ground.large_launch_speed", 22f);
        private static float RiseSpeed => Balance.Number("secondary_options[1].on_ground.rise_speed", 35f);
        private static float HitSeconds =>
            Balance.Number("secondary_options[1].on_ground.hit_seconds_while_rising", 0.5f);
        /// <summary>
        /// True for HitSeconds after the window began; e.g. a rise starting at fixedTime 10.0 with
        /// 0.5 seconds keeps it true until 10.5.
        /// </summary>
        private bool Hitting => _riseStart >= 0f && UnityEngine.Time.fixedTime - _riseStart < HitSeconds;

        private const float Forward = 0.35f;
        private const float WingScale = 0.9f;

        /// <summary>
        /// Freezes the clip at the last hit pose while the hit window is still open, so with
        /// HitsWhileHolding the wings keep hitting during the climb.
        /// </summary>
        protected override bool HoldAnimation(float frame) =>
            frame >= ClipInfo.FrameOfPose(LastHitPose) && Hitting;

        protected override bool HitsWhileHolding => true;
        protected override string Clip => "wings";
        protected override float Damage =>
            Balance.Percent("secondary_options[1].on_ground.damage_percent", 4f);
        protected override float StunSeconds =>
            Balance.Number("secondary_options[1].on_ground.stun_seconds", 1f);
        protected override (int First, int Last)[] HitPoses => new[] { (RisePose, LastHitPose) };
        protected override string HitBoxGroup => "Wings";
        protected override float MaxHitboxPitch => 0f;
        protected override string Voice => "vsly207";
        protected override (string Sound, int Pose)[] Sounds => Rise;
        protected override string SwingSound => null;
        protected override string HitSound => "SE_BTL_CMN_Hit_Grap_L";
        protected override string HitEffect => "cmn_hit_l";
        protected override float HitStop => 0.08f;
        protected override bool ScaleWithAttackSpeed => false;
        protected override bool MoveCancels => true;
        /// <summary>
        /// The cancel point depends on Hitting, so it changes once the rise's hit window closes.
        /// </summary>
        protected override float CancelFraction => Hitting ? 1f : 0.6f;
        protected override Vector3 Force => Vector3.zero;
        protected override float PushAway => 1f;
        protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne | PhysForceFlags.disableAirControlUntilCollision;
        protected override DamageTypeCombo DamageType =>
            new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        protected override int CrackPose => RisePose;
        protected override float CrackReach => 0f;

        protected override (string Name, int Pose, float Scale, bool Follow)[] Effects =>
            new[] { ("sly_233_attack01", RisePose, 1.5f, false) };

        public override void OnEnter()
        {
            base.OnEnter();
            // Fixed once on entry: mostly straight up with a small lean along the flat aim, and
            // reused both for the rise velocity and the push on hits.
            AttackDirection = (Vector3.up + FlatAim() * Forward).normalized;
        }

        protected override void OnWindowBegin(int window)
        {
            // Stored before the authority check so Hitting and HoldAnimation agree on every
            // instance; only the authority moves the motor.
            _riseStart = UnityEngine.Time.fixedTime;
            if (!isAuthority || !characterMotor) return;

            // Ungrounding briefly keeps the motor from snapping back to the floor on the first
            // frame of upward velocity.
            characterMotor.Motor.ForceUnground(0.1f);
            // Dividing by the y component makes the vertical speed exactly RiseSpeed; e.g. y ≈
            // 0.944 gives a total of about 37.1 with 35 of it upward.
            characterMotor.velocity = AttackDirection * (RiseSpeed / AttackDirection.y);
        }

        /// <summary>
        /// Each hit is pushed along the rise direction so enemies travel up with the user; bosses
        /// and non-Human hulls get the smaller speed.
        /// </summary>
        protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits)
        {
            for (int i = 0; i < hits.Count; i++)
            {
                var info = hits[i];
                var body = info.hurtBox && info.hurtBox.healthComponent
                    ? info.hurtBox.healthComponent.body : null;
                var large = body && (body.isBoss || body.hullClassification != HullClassification.Human);
                info.pushDirection = AttackDirection * (large ? LargeLaunch : Launch);
                // The list element is copied into info, so the changed copy must be written back.
                hits[i] = info;
            }
        }

        /// <summary>
        /// Drops the wing parts from the played effect, then adds a bat burst and the wing effect
        /// on the rig root at WingScale.
        /// </summary>
        protected override void OnEffectPlayed(string name, VfxInstance effect)
        {
            if (effect) effect.Drop(SlayerVfx.WingParts);
            BatSwarm.Burst(transform, 22);
            if (Rig) SlayerVfx.PlayWings(Rig.Root, WingScale);
        }
    }

    /// <summary>
    /// Secondary in the air — Straight Down Dandy: a dive that carries its height.
    /// </summary>
    public class StraightDownDandy : SlayerBodyAttack
    {
        /// <summary>
        /// Set by Land; it switches crack pose, animation hold and hit push from flight to landing
        /// behaviour.
        /// </summary>
        private bool _landed;
        /// <summary>
        /// False until the first OnHolding call, which sets the starting flight velocity.
        /// </summary>
        private bool _diving;
        /// <summary>
        /// Seconds spent in the glide, compared against MaxFlight.
        /// </summary>
        private float _dived;
        /// <summary>
        /// The glide velocity kept between frames; the motor velocity is overwritten from it each
        /// frame.
        /// </summary>
        private Vector3 _flight;
        /// <summary>
        /// The speed damage factor last applied, so the next ScaleDamage call can pass only the
        /// change from it.
        /// </summary>
        private float _flightScale = 1f;
        /// <summary>
        /// Enemies whose colliders the motor currently ignores; each is added once and restored in
        /// CollideAgain.
        /// </summary>
        private readonly HashSet<CharacterBody> _passing = new HashSet<CharacterBody>();
        private GlideLook _look;
        /// <summary>
        /// The dive hitbox and its original local position and scale, restored by RestoreBox.
        /// </summary>
        private Transform _box;
        private Vector3 _boxPosition;
        private Vector3 _boxScale;

        private static readonly Quaternion GlidePose = new Quaternion(
            -0.142f, -0.4126f, 0.2831f, 0.8541f);
        private static readonly Vector3 GlidePivot = new Vector3(0f, 1.3f, 0f);

        private const int DivePose = 9;
        private const int LandPose = 11;
        private const float LandCarry = 0.1f; // of horizontal speed kept on landing
        /// <summary>
        /// Metres added to one frame of travel when looking for enemies to pass through.
        /// </summary>
        private const float PassReach = 6f;

        private const float FlightBoxHeight = 0.3f;
        /// <summary>
        /// The flight box scale is divided by this and the landing ring radius is multiplied by it.
        /// </summary>
        private const float BoxOuter = 1.08f;
        private const float WallReach = 0.3f;

        private static float DiveSpeed =>
            Balance.Number("secondary_options[1].in_air.dive_speed", 55f);
        /// <summary>
        /// Above this speed only the GainPastCap share of any speed gain is kept; losses apply in
        /// full.
        /// </summary>
        private static float SpeedSoftCap =>
            Balance.Number("secondary_options[1].in_air.speed_soft_cap", 110f);
        private static float GainPastCap =>
            Balance.Number("secondary_options[1].in_air.speed_gain_kept_past_soft_cap", 0.25f);
        private static float DamagePerSpeed =>
            Balance.Percent("secondary_options[1].in_air.landing_damage_bonus_percent_per_speed", 0.013f);
        private static float FlightDamagePerSpeed =>
            Balance.Percent("secondary_options[1].in_air.flight_damage_bonus_percent_per_speed", 0.013f);
        private static float RadiusPerSpeed =>
            Balance.Number("secondary_options[1].in_air.landing_radius_metres_per_speed", 0.25f);
        private static float DivePull =>
            Balance.Number("secondary_options[1].in_air.speed_gained_per_second_diving_straight_down", 40f);
        private static float AirDrag =>
            Balance.Percent("secondary_options[1].in_air.speed_lost_per_second_percent", 0.2f);
        private static float TurnRate =>
            Balance.Number("secondary_options[1].in_air.turn_degrees_per_second", 150f);
        private static float SteepestClimb =>
            Balance.Number("secondary_options[1].in_air.steepest_climb_degrees", 50f);
        private static float StallSpeed =>
            Balance.Number("secondary_options[1].in_air.stall_speed", 15f);
        private static float MaxFlight =>
            Balance.Number("secondary_options[1].in_air.max_flight_seconds", 6f);
        private static float Drag =>
            Balance.Number("secondary_options[1].in_air.drag_enemies_down_speed", 30f);
        private static float LargeDrag =>
            Balance.Number("secondary_options[1].in_air.large_drag_enemies_down_speed", 22f);
        private static float FlightBox =>
            Balance.Number("secondary_options[1].in_air.hitbox_metres_while_flying", 4f);
        private static float LandingDamage =>
            Balance.Percent("secondary_options[1].in_air.damage_percent_on_landing", 4.5f);
        // Slower landings hit less, down to a capped penalty; a full-speed dive lands clean.
        private static float SlowPenalty =>
            Balance.Percent("secondary_options[1].in_air.landing_damage_penalty_percent_per_speed_below_dive_speed", 0.015f);
        /// <summary>
        /// Caps the slow-landing penalty applied in SpeedScale.
        /// </summary>
        private static float MaxSlowPenalty =>
            Balance.Percent("secondary_options[1].in_air.landing_damage_penalty_max_percent", 0.6f);
        /// <summary>
        /// Handed to Passive while diving and cleared in EndFlight; separate strengths for small,
        /// large and boss targets.
        /// </summary>
        private static CarryHold Carry =>
            new CarryHold(
                Balance.Number("secondary_options[1].in_air.carry_strength_small", 1f),
                Balance.Number("secondary_options[1].in_air.carry_strength_large", 0.5f),
                Balance.Number("secondary_options[1].in_air.carry_strength_boss", 0.15f),
                false);

        protected override string Clip => "dive";
        protected override float Damage =>
            Balance.Percent("secondary_options[1].in_air.damage_percent_on_the_way_down", 3f);
        protected override float StunSeconds =>
            Balance.Number("secondary_options[1].in_air.stun_seconds", 1f);
        /// <summary>
        /// One hit at the dive pose and one at the landing poses, LandPose through LandPose + 1.
        /// </summary>
        protected override (int First, int Last)[] HitPoses =>
            new[] { (DivePose, DivePose), (LandPose, LandPose + 1) };
        protected override string HitBoxGroup => "Dive";
        protected override float MaxHitboxPitch => 0f;
        protected override string Voice => "vsly208";
        protected override string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_L";
        protected override string HitSound => "SE_BTL_CMN_Hit_Grap_XL";
        protected override string HitEffect => "cmn_hit_l";
        protected override float HitStop => 0.06f;
        protected override bool ScaleWithAttackSpeed => false;
        protected override bool HitsWhileHolding => true;
        protected override float CancelFraction => 0.92f;
        protected override Vector3 Force => Vector3.zero;
        protected override float PushAway => 1f;
        protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne | PhysForceFlags.disableAirControlUntilCollision;
        protected override DamageTypeCombo DamageType =>
            new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);

        /// <summary>
        /// No crack is requested until the dive has landed.
        /// </summary>
        protected override int CrackPose => _landed ? LandPose : -1;
        protected override float CrackScale => 1f;
        protected override float CrackReach => 0f;

        public override void OnEnter()
        {
            base.OnEnter();

            // Swaps the first Dive hitbox to a raised, enlarged flight box and saves its
            // originals; without the group _box stays null and RestoreBox does nothing.
            var group = FindHitBoxGroup(HitBoxGroup);
            if (!group) return;
            _box = group.hitBoxes[0].transform;
            _boxPosition = _box.localPosition;
            _boxScale = _box.localScale;
            _box.localPosition = Vector3.up * FlightBoxHeight;
            _box.localScale = Vector3.one * (FlightBox / BoxOuter);
        }

        /// <summary>
        /// Small enemies near the flight path stop colliding with the body so the dive
        /// passes through them; bosses, champions and larger hulls stay solid.
        /// </summary>
        private void PassSmallEnemies(float dt)
        {
            if (!isAuthority || !characterMotor) return;

            // One frame of travel plus PassReach; e.g. 60 m/s at dt 0.02 gives 1.2 + 6 = 7.2 m.
            float reach = _flight.magnitude * dt + PassReach;

            foreach (var candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!candidate || candidate == characterBody) continue;
                // Bodies already passed are skipped and are not removed when they leave range, so
                // they stay ignored until the glide ends.
                if (_passing.Contains(candidate)) continue;
                if (candidate.isBoss || candidate.isChampion) continue;
                if (candidate.hullClassification != HullClassification.Human) continue;
                if (!candidate.teamComponent
                    || !TeamManager.IsTeamEnemy(teamComponent.teamIndex, candidate.teamComponent.teamIndex))
                    continue;
                // Squared distances avoid a square root per candidate.
                if ((candidate.corePosition - characterBody.corePosition).sqrMagnitude > reach * reach)
                    continue;

                _passing.Add(candidate);
                SlayerAttack.Ignore(characterMotor, SlayerAttack.PartsOf(candidate), true);
            }
        }

        /// <summary>Every glide ends: collide with the passed enemies again.</summary>
        private void CollideAgain()
        {
            // Destroyed bodies are skipped; the set is then emptied, so a second call does nothing
            // per body.
            foreach (var body in _passing)
                if (body) SlayerAttack.Ignore(characterMotor, SlayerAttack.PartsOf(body), false);
            _passing.Clear();
            SlayerAttack.Ignore(characterMotor, System.Array.Empty<Rigidbody>(), false); // restore
        }

        private void RestoreBox()
        {
            // Clearing _box makes a later call from OnExit a no-op after Land already restored the
            // box.
            if (!_box) return;
            _box.localPosition = _boxPosition;
            _box.localScale = _boxScale;
            _box = null;
        }

        /// <summary>
        /// Before landing, the clip holds at the dive pose while OnHolding steers the flight.
        /// </summary>
        protected override bool HoldAnimation(float frame) =>
            !_landed && frame >= ClipInfo.FrameOfPose(DivePose);

        public override void FixedUpdate()
        {
            // During the wind-up before the dive pose the user is held still in the air.
            if (isAuthority && characterMotor && !_landed && Frame < ClipInfo.FrameOfPose(DivePose))
                characterMotor.velocity = Vector3.zero;
            // Recharge is blocked on every fixed frame until landing; EndFlight unblocks it.
            if (isAuthority && !_landed) BlockRecharge(true);
            base.FixedUpdate();
        }

        private void BlockRecharge(bool blocked)
        {
            if (!isAuthority || !skillLocator || !skillLocator.secondary) return;
            skillLocator.secondary.SetBlockedCooldownSkillState(blocked);
        }

        protected override void OnHolding(float dt)
        {
            // On the first holding frame the glide starts at DiveSpeed along FlightAim and the
            // carry strengths are set.
            if (!_diving)
            {
                _diving = true;
                _flight = FlightAim() * DiveSpeed;
                if (Passive) Passive.Carrying = Carry;
            }
            PassSmallEnemies(dt);
            // The look helper is spawned lazily; its pitch, clamped to ±85°, tilts the rig on top
            // of GlidePose around GlidePivot.
            if (!_look) _look = GlideLook.Spawn(GetModelTransform());
            if (_look) Rig?.SetTilt(Quaternion.Euler(
                -(UnityEngine.Mathf.Clamp(_look.Pitch, -85f, 85f)), 0f, 0f) * GlidePose, GlidePivot);

            _dived += dt;
            // Checked before the authority test, so every instance lands on touching ground or
            // after MaxFlight seconds.
            if (base.isGrounded || _dived >= MaxFlight) { Land(); return; }
            if (!isAuthority || !characterMotor) return;

            float speed = _flight.magnitude;
            // Falls back to the aim when the flight has almost no speed and its direction is
            // unusable.
            Vector3 dir = speed > 0.01f ? _flight / speed : FlightAim();
            // Turning is rate-limited; 150°/s at dt 0.02 allows 3° per step toward the aim.
            dir = Vector3.RotateTowards(dir, FlightAim(), TurnRate * Mathf.Deg2Rad * dt, 0f);
            // Pull scales with how far the direction points down, minus drag proportional to
            // speed; straight down gains up to DivePull per second, climbing loses speed.
            float change = (-dir.y * DivePull - speed * AirDrag) * dt;
            // Past the soft cap gains shrink; e.g. at 120 a gain of 2 becomes 0.5 with GainPastCap
            // 0.25.
            if (change > 0f && speed > SpeedSoftCap) change *= GainPastCap;
            // Speed never goes negative.
            speed = Mathf.Max(speed + change, 0f);
            _flight = dir * speed;
            // Into a steep surface the flight runs along it instead of into it.
            Vector3 from = characterBody.corePosition;
            float reach = speed * dt + characterBody.radius + WallReach;
            // Looks one frame of travel plus body radius plus WallReach ahead; a normal with y
            // below 0.7 (steeper than about 45.6°) removes the part of the flight going into the
            // surface.
            if (Physics.Raycast(from, dir, out var hit, reach, LayerIndex.world.mask)
                && hit.normal.y < 0.7f)
                _flight = Vector3.ProjectOnPlane(_flight, hit.normal);
            // Below the stall speed the glide starts losing height.
            if (speed < StallSpeed) _flight += Physics.gravity * dt;
            characterMotor.velocity = _flight;
            // Dividing by the previous factor applies only the change since the last frame, then
            // the new factor is remembered.
            float factor = SpeedScale(_flight.magnitude, FlightDamagePerSpeed);
            ScaleDamage(factor / _flightScale);
            _flightScale = factor;
            // The model turns into the horizontal part of the flight.
            var lateral = new Vector3(_flight.x, 0f, _flight.z);
            // Near-vertical flight leaves the facing unchanged.
            if (lateral.sqrMagnitude > 0.01f) characterDirection.forward = lateral.normalized;
        }

        /// <summary>Damage multiplier from flying speed, reduced for speeds below the dive speed.</summary>
        private static float SpeedScale(float speed, float perSpeed) =>
            (1f + perSpeed * speed)
            * (1f - Mathf.Min(SlowPenalty * Mathf.Max(DiveSpeed - speed, 0f), MaxSlowPenalty));

        /// <summary>
        /// The direction the glide flies along: the aim, pitched up to at most
        /// SteepestClimb above level along the aim's own heading.
        /// </summary>
        private Vector3 FlightAim()
        {
            // SteepestClimb 50° gives rise sin 50° ≈ 0.766; any steeper aim is replaced by the
            // flat heading times cos 50° ≈ 0.643 plus that rise.
            Vector3 aim = GetAimRay().direction.normalized;
            float rise = Mathf.Sin(SteepestClimb * Mathf.Deg2Rad);
            if (aim.y <= rise) return aim;
            return (FlatAim() * Mathf.Cos(SteepestClimb * Mathf.Deg2Rad) + Vector3.up * rise).normalized;
        }

        private void Land()
        {
            // Set first so hit push, crack pose and animation hold switch to the landing
            // behaviour.
            _landed = true;
            EndFlight();
            RestoreBox();
            float speed = _flight.magnitude;
            // LandingDamage / Damage turns the dive damage into landing damage, the speed factor
            // is applied, and dividing by _flightScale removes the last flight scaling.
            ScaleDamage((LandingDamage / Damage) * SpeedScale(speed, DamagePerSpeed) / _flightScale);
            // The hitbox widens with landing speed; e.g. 80 m/s at 0.25 m per speed adds 20 m.
            float bonus = RadiusPerSpeed * speed;
            WidenHitBox(bonus);
            // Jumps the clip to the landing hit.
            SkipToPose(LandPose);

            if (isAuthority && characterMotor)
            {
                var carry = characterMotor.velocity;
                // Vertical speed is dropped and only LandCarry of the horizontal speed is kept.
                characterMotor.velocity = new Vector3(carry.x, 0f, carry.z) * LandCarry;
            }
            if (Rig) SlayerVfx.Play("sly_406_floor_impact01", Rig.Root.position, Rig.Root.rotation, 1.3f, null);
            PlaySound("SE_BTL_SLY_18", AttackVolume);
            BatSwarm.Burst(transform, 14);
            // The ring is drawn only if ground is found within 4 m below a point 1 m above the
            // user, sized to the widened box.
            if (Physics.Raycast(transform.position + Vector3.up, Vector3.down,
                out var ring, 4f, LayerIndex.world.mask))
                SlayerVfx.PlayAreaRing(ring.point, ring.normal,
                    SlayerContent.DiveRadius * BoxOuter + bonus);
        }

        protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits)
        {
            for (int i = 0; i < hits.Count; i++)
            {
                var info = hits[i];
                var body = info.hurtBox && info.hurtBox.healthComponent
                    ? info.hurtBox.healthComponent.body : null;
                var large = body && (body.isBoss || body.hullClassification != HullClassification.Human);
                // No push during flight; after landing, hit enemies are driven down, bosses and
                // non-Human hulls at the lower speed.
                info.pushDirection = _landed ? Vector3.down * (large ? LargeDrag : Drag) : Vector3.zero;
                hits[i] = info;
            }
        }

        /// <summary>
        /// Called from both Land and OnExit; repeating it leaves nothing further to undo.
        /// </summary>
        private void EndFlight()
        {
            if (Passive) Passive.Carrying = null;
            CollideAgain();
            BlockRecharge(false);
            if (_look) _look.Release();
            _look = null;
            Rig?.SetTilt(0f);
        }

        /// <summary>
        /// Guarantees collisions, recharge, tilt and hitbox are restored even when the state is
        /// interrupted mid-flight.
        /// </summary>
        public override void OnExit() { EndFlight(); RestoreBox(); base.OnExit(); }
    }

    /// <summary>All Dead, aiming: a small marker on the enemy that will be cut if the button is let go.</summary>
    public class AllDeadAim : BaseSkillState
    {
        /// <summary>
        /// All set only on the authority in OnEnter.
        /// </summary>
        private Indicator _indicator;
        private BullseyeSearch _search;
        private BullseyeSearch _nearSearch;
        private HurtBox _target;

        private const float NearRange = 5f;
        private const float NearCone = 90f;

        private static float Range => Balance.Number("super_options[1].target_range_metres", 30f);
        private static float Cone => Balance.Number("super_options[1].target_cone_degrees", 20f);

        /// <summary>
        /// Shared template for every instance, built once by Marker.
        /// </summary>
        private static GameObject _marker;

        /// <summary>
        /// The indicator prefab, instantiated once under an inactive holder kept across
        /// scene loads, with its text and input binding display removed.
        /// </summary>
        private static GameObject Marker()
        {
            if (_marker) return _marker;
            var holder = new GameObject("SlayerMarkerHolder");
            // The holder is inactive, so the template under it never shows or runs in the scene.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            _marker = UnityEngine.Object.Instantiate(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/LightningIndicator"), holder.transform);
            _marker.name = "SlayerTargetIndicator";
            // Text and input binding renderers are removed immediately so the cached template no
            // longer shows them.
            foreach (var r in _marker.GetComponentsInChildren<Renderer>(true))
                if (r.name.StartsWith("TextMeshPro")
                    || r.GetComponent<InputBindingDisplayController>())
                    UnityEngine.Object.DestroyImmediate(r.gameObject);
            return _marker;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Other instances create nothing; FixedUpdate also returns early for them.
            if (!isAuthority) return;
            _indicator = new Indicator(gameObject, Marker()) { active = false };
            _search = NewSearch(BullseyeSearch.SortMode.Angle, Range, Cone);
            // A short, wide search catches enemies right under the aim when the main cone finds none.
            _nearSearch = NewSearch(BullseyeSearch.SortMode.Distance, NearRange, NearCone);
        }

        private BullseyeSearch NewSearch(BullseyeSearch.SortMode sort, float range, float cone) =>
            new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetUnprotectedTeams(GetTeam()),
                sortMode = sort, filterByLoS = true, filterByDistinctEntity = true,
                maxDistanceFilter = range, maxAngleFilter = cone,
            };

        /// <summary>
        /// Returns the first result in the search's sort order, or null when nothing matches.
        /// </summary>
        private static HurtBox Search(BullseyeSearch search, Ray aim)
        {
            search.searchOrigin = aim.origin;
            search.searchDirection = aim.direction;
            search.RefreshCandidates();
            return search.GetResults().FirstOrDefault();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Keeps the body facing its aim while targeting.
            characterBody.SetAimTimer(1f);

            var aim = GetAimRay();
            _target = Search(_search, aim);
            // The near search is used only when the main cone finds nothing.
            if (!_target) _target = Search(_nearSearch, aim);
            _indicator.targetTransform = _target ? _target.transform : null;
            _indicator.active = _target;

            // Searches repeat every frame while the button stays held.
            if (IsKeyDownAuthority()) return; // keep aiming

            // On release a found target interrupts the Body machine with AllDead; with no target
            // nothing fires, and this state returns to main either way.
            var targetBody = _target && _target.healthComponent ? _target.healthComponent.body : null;
            if (targetBody)
            {
                EntityStateMachine.FindByCustomName(gameObject, "Body")
                    ?.SetInterruptState(new AllDead { Target = targetBody }, InterruptPriority.PrioritySkill);
            }
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Null on non-authority instances, where no indicator was built.
            if (_indicator != null) _indicator.active = false;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
