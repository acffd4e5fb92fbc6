using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace SlayerMod
{
    // Slows a body's knockback over a short time, leaving its fall untouched.
    public class KnockbackBrake : MonoBehaviour
    {
        /// <summary>
        /// Per-second decay rate. Each step scales the speed by e^(-4·dt), so over the one-second
        /// life e^-4 ≈ 0.018 of it is left.
        /// </summary>
        private const float Rate = 4f;
        private const float Life = 1f;

        private IPhysMotor _motor;
        /// <summary>
        /// Starts at zero, so Restart must be called after the component is added, or the first
        /// step removes it.
        /// </summary>
        private float _left;

        // Applied again while already braking: the clock starts over.
        public void Restart() => _left = Life;

        private void Awake() => _motor = GetComponent<IPhysMotor>();

        private void FixedUpdate()
        {
            _left -= Time.fixedDeltaTime;
            if (_left <= 0f || _motor == null) { Destroy(this); return; }

            Vector3 velocity = _motor.velocityAuthority;
            Vector3 braked = velocity * Mathf.Exp(-Rate * Time.fixedDeltaTime);
            // Only a downward y is kept; upward speed is braked along with the sideways part.
            if (velocity.y < 0f) braked.y = velocity.y;   // keep the fall

            _motor.velocityAuthority = braked;
        }
    }

    // Launches a body away from the owner and bounces it off the world and off an
    // invisible arena around the owner, dealing damage on each hard bounce.
    public class HorizonBounce : MonoBehaviour
    {
        private const float Gravity = 30f;

        private static float Life => Balance.Number("super_options[2].bounce_seconds", 4.0f);
        private static float Speed => Balance.Number("super_options[2].launch_speed", 80.0f);
        private static float LargeSpeed => Balance.Number("super_options[2].large_launch_speed", 72.0f);

        /// <summary>
        /// Below this speed the bounce ends.
        /// </summary>
        private const float Stopped = 5f;

        private const float EffectScale = 0.7f;
        private static float Keep => Balance.Number("super_options[2].speed_kept_per_bounce", 0.9f);
        /// <summary>
        /// Each sweep reaches this far past the step. It is also the ungrounding time, in seconds,
        /// renewed every step.
        /// </summary>
        private const float Skin = 0.1f;
        // The cast shape is this much smaller than the body.
        private const float Shrink = 0.05f;
        private const float MinGap = 0.1f;
        private const float Graze = 4f;            // closing speed that is contact, not a rebound

        private const float EffectGap = 0.08f;     // least time between effects of bounces that deal nothing

        private bool _stunned;

        private static float BossArenaRadius => Balance.Number("super_options[2].boss_wall_radius_metres", 16.0f);
        private static float ArenaRadius => Balance.Number("super_options[2].wall_radius_metres", 16.0f);
        private static float ArenaHeight => Balance.Number("super_options[2].wall_height_metres", 18.0f);
        private static float BossArenaHeight => Balance.Number("super_options[2].boss_wall_height_metres", 16.0f);
        private static float LaunchAngle => Balance.Number("super_options[2].launch_angle_degrees", 20f);
        private static float FloorPop => Balance.Number("super_options[2].floor_bounce_up_speed", 18f);
        private static float ArenaDepth => Balance.Number("super_options[2].floor_depth_metres", 6f);
        private static float BounceDamage => Balance.Percent("super_options[2].bounce_damage_percent", 3f);
        private static int MaxBounces => Balance.Count("super_options[2].max_damaging_bounces", 15);
        private static float KeepWhenSpent => Balance.Number("super_options[2].speed_kept_per_bounce_after_max", 0.5f);

        // Launch a body and put its bounce on.
        //
        // `victim` is who bounces; `owner` deals the bounces' damage and is the centre
        // the arena is measured around.
        public static void Begin(CharacterBody victim, CharacterBody owner)
        {
            // Begin on a body that is already bouncing relaunches it, with every count reset.
            HorizonBounce b = victim.GetComponent<HorizonBounce>();
            (b ? b : victim.gameObject.AddComponent<HorizonBounce>()).Launch(victim, owner);
        }

        private void Launch(CharacterBody victim, CharacterBody owner)
        {
            _body = victim;
            _owner = owner;
            _motor = victim.GetComponent<IPhysMotor>();
            _flyer = victim.GetComponent<RigidbodyMotor>();
            // A rigid body takes no impact damage while it bounces.
            if (_flyer) _flyer.canTakeImpactDamage = false;
            _shape = ShapeOf(victim);
            // The arena centre is fixed at the owner's core position at launch and does not follow
            // the owner afterwards.
            _centre = owner.corePosition;

            _left = Life;
            _hurts = 0;
            _nextHurt = _nextEffect = 0f;
            _start = victim.corePosition;
            // Clearing _stunned makes the next step stun again for the time left.
            _moving = _stunned = false;

            // Multiplier on every bounce's damage, fixed at launch.
            _risc = Risc.CashedIn(victim, owner.GetComponent<SlayerPassive>());

            Vector3 outward = victim.corePosition - _centre;
            outward.y = 0f;
            // Within 0.1 m horizontally of the centre there is no outward direction, so the
            // owner's facing is used.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : owner.transform.forward;
            // With 20°, tan gives 0.364 up per unit outward, so after normalising the body leaves
            // 20° above level. Speed is 80 for human hulls and 72 for bosses or larger hulls.
            _velocity = (outward + Vector3.up * Mathf.Tan(LaunchAngle * Mathf.Deg2Rad)).normalized
                      * ((victim.isBoss || victim.hullClassification != HullClassification.Human)
                            ? LargeSpeed : Speed);

            // Bigger arena for bigger bodies.
            bool big = victim.isBoss || victim.isChampion;
            // Arena size goes by boss or champion, while launch speed goes by boss or hull.
            _radius = big ? BossArenaRadius : ArenaRadius;
            _height = big ? BossArenaHeight : ArenaHeight;

            // Stunned for the whole flight.
            victim.GetComponent<SetStateOnHurt>()?.SetStun(Life);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            _left -= dt;

            if (!_body || !_body.healthComponent.alive)
            {
                Destroy(this);
                return;
            }

            // Stunned once more for the time that is left.
            if (!_stunned)
            {
                _stunned = true;
                _body.GetComponent<SetStateOnHurt>()?.SetStun(_left);
            }

            // Shortly after the launch, a body that has not moved far from where it
            // started is stuck, and the bounce ends.
            bool settled = !_moving && (_motor == null || Life - _left >= StuckAfter);
            // This check runs only at the first step past StuckAfter. Less than one metre from the
            // start then ends the bounce, and once _moving is set it stays set. With no motor the
            // bounce ends on its first step, before the motor is written.
            if (settled) _moving = _motor != null && (_body.corePosition - _start).magnitude >= StuckDistance;

            // Out of time, too slow or stuck: the bounces not yet dealt land at once.
            if (_left <= 0f || _velocity.magnitude < Stopped || (settled && !_moving))
            {
                // With 15 allowed and 4 dealt, one hit worth 11 bounces lands and can kill. With
                // all dealt the count is zero and nothing lands.
                Hurt(MaxBounces - _hurts, _body.corePosition, true);
                Destroy(this);
                return;
            }

            // Gravity is added before the sweep so the cast follows this step's path.
            _velocity += Vector3.down * (Gravity * dt);

            // The arena checks use the position at the start of the step. Several rebounds can
            // land in one step.
            Vector3 before = _body.corePosition;

            // Whatever the body's shape is about to pass through is a rebound.
            if (Sweep(_body, _shape, _velocity * dt, out RaycastHit hit))
            {
                // A hit with a degenerate normal rebounds straight back along the travel.
                Rebound(hit.normal.sqrMagnitude > 0.5f ? hit.normal : -_velocity.normalized, hit.point);
            }

            // The arena's wall, ceiling and floor, checked only when travelling out of it.
            Vector3 fromCentre = before - _centre;
            fromCentre.y = 0f;
            // Measured flat from the centre. A body beyond the wall that is heading back in is
            // left alone. The effect point is the body's edge on the wall side.
            if (fromCentre.magnitude >= _radius && Vector3.Dot(_velocity, fromCentre) > 0f)
            {
                Rebound(-fromCentre.normalized, before + fromCentre.normalized * _body.radius);
            }
            // Ceiling and floor are measured from the owner's core height at launch, not from the
            // ground.
            if (before.y >= _centre.y + _height && _velocity.y > 0f)
            {
                Rebound(Vector3.down, before);
            }
            if (before.y <= _centre.y - ArenaDepth && _velocity.y < 0f)
            {
                Rebound(Vector3.up, before);
            }

            // Without this the motor would snap the body to the ground mid-flight.
            if (_body.characterMotor) _body.characterMotor.Motor.ForceUnground(Skin);

            _motor.velocityAuthority = _velocity;
        }

        private void OnDestroy()
        {
            // Always set back to true on removal, whatever it was before.
            if (_flyer) _flyer.canTakeImpactDamage = true;
        }

        // The body's capsule, or else its sphere.
        public static Collider ShapeOf(CharacterBody body)
        {
            CapsuleCollider capsule = body.GetComponent<CapsuleCollider>();
            // Null when the body has neither collider; Sweep then uses body.radius at
            // corePosition.
            return capsule ? (Collider)capsule : body.GetComponent<SphereCollider>();
        }

        // Casts the body's shape, a shade smaller than itself, along a move against the world.
        //
        // A capsule is swept as a capsule along its own axis. A sphere, or a shapeless
        // body, is swept as a sphere.
        public static bool Sweep(CharacterBody body, Collider shape, Vector3 move, out RaycastHit hit)
        {
            Vector3 direction = move.normalized;
            float distance = move.magnitude + Skin;

            if (shape is CapsuleCollider capsule)
            {
                Transform t = capsule.transform;
                float scale = t.lossyScale.y;
                float radius = capsule.radius * scale;
                // Distance from the centre to each end sphere's centre: height 2 and radius 0.5
                // give 0.5. Scale is taken from y only.
                float half = Mathf.Max(capsule.height * scale * 0.5f - radius, 0f);
                // Unity's capsule direction: 0 is x, 2 is z, anything else is y.
                Vector3 axis = capsule.direction == 0 ? t.right : capsule.direction == 2 ? t.forward : t.up;
                Vector3 centre = t.TransformPoint(capsule.center);

                // A cast that starts already touching reports a hit at zero distance, and the
                // shrunk radius (never below Shrink) keeps resting contact out. Only the world
                // layer is cast against, with triggers ignored, so bodies never rebound off each
                // other.
                return Physics.CapsuleCast(centre + axis * half, centre - axis * half,
                    Mathf.Max(radius - Shrink, Shrink), direction, out hit, distance,
                    RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }

            float sphere = shape is SphereCollider s ? s.radius * s.transform.lossyScale.y : body.radius;
            Vector3 at = shape ? shape.bounds.center : body.corePosition;

            return Physics.SphereCast(at, Mathf.Max(sphere - Shrink, Shrink),
                direction, out hit, distance, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // One rebound off a surface: reflected and slowed, pushed up off floors.
        private void Rebound(Vector3 normal, Vector3 point)
        {
            // Oncoming speed against this surface.
            float closing = -Vector3.Dot(_velocity, normal);
            // Example: moving at (10, -3, 0) onto a floor gives a closing speed of 3. The y
            // becomes 0 and the body slides on at 10, with no rebound, damage or effect.
            if (closing < Graze)
            {
                // Contact rather than a hit: deal nothing, and only the into-the-surface part goes.
                if (closing > 0f) _velocity += normal * closing;
                return;
            }

            // 80 m/s falls to about 28 after ten rebounds at 0.9, and the bounce ends below 5.
            _velocity = Vector3.Reflect(_velocity, normal)
                      * (_hurts >= MaxBounces ? KeepWhenSpent : Keep);

            // Floors only: gravity would drag the rebound straight back into them.
            if (normal.y > 0.5f && _hurts < MaxBounces) _velocity.y = Mathf.Max(_velocity.y, FloorPop);

            // A bounce deals only until the count is spent and once its cooldown is over.
            bool dealing = _hurts < MaxBounces && Time.fixedTime >= _nextHurt;

            // Bounces that deal always show their effect; others are rate limited and smaller.
            if (dealing || Time.fixedTime >= _nextEffect)
            {
                // A dealing bounce also restarts the effect gap. Effects from bounces that deal
                // nothing are drawn at 0.7 × 0.55 ≈ 0.39.
                _nextEffect = Time.fixedTime + EffectGap;
                SlayerNet.Broadcast("sly_wall_boundA", "SE_BTL_SLY_KAKUSEI_06",
                                    point, normal, dealing ? EffectScale : EffectScale * 0.55f, 0.5f * SlayerPassive.Loudness);
            }

            if (!dealing) return;

            _nextHurt = Time.fixedTime + HurtEvery;
            ++_hurts;
            Hurt(1, point, last: _hurts >= MaxBounces);

            // Stunned again for whatever is left of the flight.
            _body.GetComponent<SetStateOnHurt>()?.SetStun(_left);
        }

        private void Hurt(int bounces, Vector3 point, bool last)
        {
            // With no owner or a count of zero nothing is dealt. A proc coefficient of 0 triggers
            // no on-hit items.
            if (!_owner || bounces <= 0) return;

            _body.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = _owner.gameObject,
                damage = _owner.damage * BounceDamage * bounces * _risc,
                position = point,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Default,
                // Only the last hit can kill.
                damageType = last ? DamageType.Generic : DamageType.NonLethal
            });
        }

        private const float HurtEvery = 0.1f;
        private const float StuckAfter = 0.2f;
        private const float StuckDistance = 1f;

        private CharacterBody _body;
        private CharacterBody _owner;
        private IPhysMotor _motor;
        private RigidbodyMotor _flyer;
        private Collider _shape;
        private Vector3 _centre, _velocity, _start;
        private float _risc;
        private bool _moving;
        private float _left, _nextHurt, _nextEffect, _radius, _height;
        private int _hurts;
    }

    // How strongly each size of body is carried, from zero (not at all) to one.
    // A level carry leaves the body its own rising and falling.
    public readonly struct CarryHold
    {
        public readonly float Small, Large, Boss;
        public readonly bool Level;

        public CarryHold(float small, float large, float boss, bool level = false)
        {
            Small = small;
            Large = large;
            Boss = boss;
            Level = level;
        }

        // The same holds, carried level.
        public CarryHold Levelled => new CarryHold(Small, Large, Boss, true);
    }

    // Carries a body just ahead of the carrier while the carrier is carrying, then hands
    // its own velocity back to it.
    public class FlightCarry : MonoBehaviour
    {
        private const float Ahead = 2f;
        private const float Pull = 8f;
        private const float MaxPull = 20f;
        private const float StunEvery = 0.9f;
        private const float Smoothing = 0.1f;
        private const float SlipAway = 6f;
        private const float OwnSlowing = 2f;   // how fast the body's own sideways speed eases off

        private CharacterBody _body;
        private SlayerPassive _carrier;
        private IPhysMotor _motor;
        private RigidbodyMotor _flyer;
        private Vector3 _last, _carrierVelocity, _given, _own;
        private float _hold, _nextStun;
        private int _waited;
        private bool _level;

        public static void Begin(CharacterBody victim, SlayerPassive carrier, CarryHold holds)
        {
            // Picked by size: boss or champion first, then non-human hull, then everything else.
            float hold = victim.isBoss || victim.isChampion ? holds.Boss
                       : victim.hullClassification != HullClassification.Human ? holds.Large
                       : holds.Small;
            // A zero hold leaves the body alone, including any carry it already has.
            if (hold <= 0f) return;

            FlightCarry fc = victim.GetComponent<FlightCarry>();
            if (!fc)
            {
                fc = victim.gameObject.AddComponent<FlightCarry>();
                // The body's own velocity, which the hold eases off.
                fc._own = victim.GetComponent<IPhysMotor>()?.velocity ?? Vector3.zero;
            }
            // _own is captured only on first add, so a renewed carry keeps the eased-off velocity.
            fc._body = victim;
            fc._carrier = carrier;
            fc._motor = victim.GetComponent<IPhysMotor>();
            fc._flyer = victim.GetComponent<RigidbodyMotor>();
            if (fc._flyer) fc._flyer.canTakeImpactDamage = false;
            fc._hold = Mathf.Clamp01(hold);
            fc._waited = 0;
            // The current velocity counts as already given, so handing back before any carried
            // step changes nothing.
            fc._given = fc._motor != null ? fc._motor.velocity : Vector3.zero;
            // Reset so the first velocity estimate does not span a gap.
            fc._last = carrier.transform.position;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;

            if (!_carrier || _motor == null || !_body || !_body.healthComponent.alive)
            {
                Destroy(this);
                return;
            }

            // The carrier's velocity, read from how far it moved and smoothed.
            Vector3 carrierPosition = _carrier.transform.position;
            Vector3 instant = (carrierPosition - _last) / dt;
            // The lerp factor is dt/0.1, so with 0.02 s steps each step moves 20% of the way.
            _carrierVelocity = Vector3.Lerp(_carrierVelocity, instant, Mathf.Clamp01(dt / Smoothing));
            _last = carrierPosition;

            // _waited is reset only in Begin, so steps without carrying add up across short gaps,
            // and the third one hands back.
            if (!_carrier.Carrying.HasValue)
            {
                // Not carrying: after a few frames, hand the body back its own motion,
                // replacing what the hold last gave it.
                if (++_waited < 3) return;

                // A hold of 1 leaves with the carrier's raw velocity for this step; 0.5 leaves
                // halfway between that and the body's own.
                Vector3 give = Vector3.Lerp(_own, instant, _hold);
                if (_level) give.y = _given.y;

                // Only the part last given is swapped out, so anything the motor picked up since
                // is kept.
                _motor.velocityAuthority = _motor.velocity + give - _given;
                Destroy(this);
                return;
            }

            _level = _carrier.Carrying.Value.Level;
            Vector3 forward = _level ? Vector3.ProjectOnPlane(_carrierVelocity, Vector3.up) : _carrierVelocity;
            // Below 1 m/s the carrier's facing decides which side to hold on.
            Vector3 heading = forward.sqrMagnitude > 1f ? forward.normalized : _carrier.transform.forward;

            // Held just ahead of the carrier and a little above it.
            Vector3 place = carrierPosition + Vector3.up + heading * (Ahead + _body.radius);
            Vector3 pull = place - _body.corePosition;

            // Too far away: let go. A full hold never lets go.
            if (_hold < 1f && pull.magnitude > SlipAway + _body.radius)
            {
                Destroy(this);
                return;
            }

            CharacterMotor cm = _body.characterMotor;
            // The body's own fall builds under gravity while airborne and is zero on the ground.
            float fall = cm && !cm.isGrounded ? _own.y + Physics.gravity.y * dt : 0f;
            // The body's own sideways speed eases at e^(-2·dt), leaving about 14% after one
            // second.
            _own = new Vector3(_own.x, 0f, _own.z) * Mathf.Exp(-OwnSlowing * dt) + Vector3.up * fall;

            // The pull is 8 m/s per metre off target, capped at 20, which is reached 2.5 m away. A
            // hold of 0 gives only the body's own motion; a hold of 1 gives only the carrier's
            // velocity plus the pull.
            Vector3 given = Vector3.Lerp(_own, _carrierVelocity + Vector3.ClampMagnitude(pull * Pull, MaxPull), _hold);

            // Held level, the body keeps its own rising and falling.
            if (_level) given.y = _motor.velocity.y;
            else if (cm && given.y > 0f) cm.Motor.ForceUnground(0.1f);

            // Remembered so the hand-back can take it out again.
            _motor.velocityAuthority = _given = given;

            // Kept stunned while carried.
            if (Time.fixedTime < _nextStun) return;
            // A 1.1 s stun renewed every 0.9 s overlaps by 0.2 s, leaving no gap.
            _nextStun = Time.fixedTime + StunEvery;
            _body.GetComponent<SetStateOnHurt>()?.SetStun(1.1f);
        }

        private void OnDestroy()
        {
            if (_flyer) _flyer.canTakeImpactDamage = true;
        }
    }

    // Watches a thrown body: when it flies fast into a wall, it is pinned there for a
    // while, takes a share of the owner's damage once and is stunned.
    public class WallImpact : MonoBehaviour
    {
        private const float Life = 1.5f;         // give up and let go after this
        private static float Damage => Balance.Percent("utility.follow_ups[0].wall_impact_damage_percent_under_universe", 4f);
        private static float Stun => Balance.Number("utility.follow_ups[0].wall_impact_stun_seconds_under_universe", 1f);
        private static float StuckSeconds => Balance.Number("utility.follow_ups[0].wall_stick_seconds_under_universe", 1.5f);
        private const float Grace = 0.2f;       // don't give up before the flight gets going
        private const float MinSpeed = 10f;     // below this it isn't being thrown
        private const float Skin = 0.3f;        // the cast reaches this much further than the step
        private const float MaxSlope = 0.6f;    // steeper normals than this are floors or ceilings
        private const float EffectScale = 0.9f;
        private const float CrackScale = 0.8f;
        private const float Contact = 0.05f;    // kept this far off the surface

        private CharacterBody _body;            // who got thrown
        private CharacterBody _owner;           // who deals the damage
        private IPhysMotor _motor;
        private Collider _shape;
        private Vector3 _last;                  // velocity of the previous step
        private Vector3 _stuckAt;               // where the body is pinned
        private float _age;
        private float _stuckLeft;

        public static void Begin(CharacterBody victim, CharacterBody owner)
        {
            WallImpact impact = victim.GetComponent<WallImpact>();
            (impact ? impact : victim.gameObject.AddComponent<WallImpact>()).Restart(victim, owner);
        }

        /// <summary>
        /// Clearing _stuckLeft lets go of a pinned body and starts watching afresh.
        /// </summary>
        private void Restart(CharacterBody victim, CharacterBody owner)
        {
            _body = victim;
            _owner = owner;
            _motor = victim.GetComponent<IPhysMotor>();
            _shape = HorizonBounce.ShapeOf(victim);
            _age = _stuckLeft = 0f;
            _last = Vector3.zero;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            _age += dt;
            // An unpinned body is given up after Life; a pinned one stays until its stick time
            // runs out.
            if (_motor == null || !_body || !_body.healthComponent.alive || _stuckLeft <= 0f && _age > Life)
            {
                Destroy(this);
                return;
            }

            // Pinned against the wall until the stick time runs out.
            if (_stuckLeft > 0f)
            {
                _stuckLeft -= dt;
                // Destroy takes effect after the frame, so the body is still held on this last
                // step.
                if (_stuckLeft <= 0f) Destroy(this);
                Hold();
                return;
            }

            // The faster of this step's and the last step's velocity.
            Vector3 now = _motor.velocity;
            // A wall that already stopped the body this step still counts, at the speed it had the
            // step before.
            Vector3 fastest = _last.sqrMagnitude > now.sqrMagnitude ? _last : now;
            _last = now;

            // Below this speed the watch ends, except within the first Grace seconds, where it
            // waits.
            if (fastest.magnitude < MinSpeed)
            {
                // Holds for a grace period at the start before deciding it's done.
                if (_age > Grace) Destroy(this);
                return;
            }

            // The cast reaches one step plus Skin, with Sweep's own padding on top.
            if (!HorizonBounce.Sweep(_body, _shape, fastest * dt + fastest.normalized * Skin, out RaycastHit hit)) return;

            // Walls only, not floors or ceilings.
            if (Mathf.Abs(hit.normal.y) > MaxSlope) return;

            // Only a real collision counts.
            if (-Vector3.Dot(fastest, hit.normal) < MinSpeed) return;

            // A nonzero crack also draws a ground crack on clients.
            SlayerNet.Broadcast("sly_wall_boundA", "SE_BTL_CMN_Hit_Grap_XL",
                                hit.point, hit.normal, EffectScale, 0.5f * SlayerPassive.Loudness, CrackScale);

            // Where the body stands against the surface.
            _stuckAt = _body.transform.position + fastest.normalized * Mathf.Max(hit.distance - Contact, 0f);
            _stuckLeft = StuckSeconds;
            Hold();

            if (_owner)
            {
                _body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = _owner.gameObject,
                    damage = _owner.damage * Damage,
                    crit = _owner.RollCrit(),
                    position = hit.point,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic
                });

                // The stun lasts at least as long as the pin. Both damage and stun need the owner
                // to still exist.
                float stun = Mathf.Max(Stun, StuckSeconds);
                if (stun > 0f) _body.GetComponent<SetStateOnHurt>()?.SetStun(stun);
            }

            // A stick time of zero or less lets go right after the impact.
            if (_stuckLeft <= 0f) Destroy(this);
        }

        // Keeps the body still where the impact left it.
        private void Hold()
        {
            // A body with neither a character motor nor a rigidbody only has its velocity zeroed.
            _motor.velocityAuthority = Vector3.zero;

            if (_body.characterMotor)
            {
                _body.characterMotor.Motor.ForceUnground(0.1f);
                // Passing true bypasses interpolation, so the body jumps to the pin instead of
                // sliding there.
                _body.characterMotor.Motor.SetPosition(_stuckAt, true);
            }
            else if (_body.rigidbody)
            {
                _body.rigidbody.position = _stuckAt;
            }
        }
    }

    // A dust trail that follows a thrown body until it slows down or its time runs out.
    public class FlightDust : MonoBehaviour
    {
        private const float MinLife = .3f;
        private const float MaxLife = 2.5f;
        private const float Slow = 8f;
        private const float PerMetre = 2.5f;
        private const float Smoothing = 0.15f;  // how quickly the speed follows a change

        private Transform _follow;
        private Transform _carrier;
        private VfxInstance _dust;
        private Vector3 _last;
        /// <summary>
        /// _speed starts at 32, so the trail is not judged slow before any measurement.
        /// </summary>
        private float _age, _speed = Slow * 4f;

        public static void Begin(GameObject victim)
        {
            // A body that already has a trail keeps it; its time is not restarted.
            if (victim && !victim.GetComponent<FlightDust>()) victim.AddComponent<FlightDust>();
        }

        // The trail sits on a separate object that follows the body's hurt box.
        private void Start()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            _follow = body && body.mainHurtBox ? body.mainHurtBox.transform : transform;
            // Not parented to the body. It follows by position each frame and is removed in
            // OnDestroy.
            _carrier = new GameObject("SlayerFlightDust").transform;
            _carrier.position = _last = _follow.position;

            // The trail radius is at least 0.6, or 1 when there is no body.
            _dust = SlayerVfx.PlayDustTunnel(_carrier, Vector3.zero, PerMetre, body ? Mathf.Max(body.radius, 0.6f) : 1f);
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;

            // If the hurt box is gone, the carrier stays put, the speed decays and the trail ends
            // after MinLife.
            Vector3 at = _follow ? _follow.position : _last;
            Vector3 move = at - _last;
            // Movement under 1 cm keeps the last heading.
            if (move.sqrMagnitude > 1e-4f) _carrier.rotation = Quaternion.LookRotation(move);
            _carrier.position = at;

            _last = at;
            // The smoothing factor is 1 − e^(−dt/0.15), about 0.1 at 60 frames a second. Max keeps
            // a zero delta from dividing by zero.
            _speed = Mathf.Lerp(_speed, move.magnitude / Mathf.Max(Time.deltaTime, 0.001f), 1f - Mathf.Exp(-Time.deltaTime / Smoothing));
            // Ends after 2.5 s, or sooner once past 0.3 s and below 8 m/s.
            if (_age > MaxLife || _age > MinLife && _speed < Slow) Destroy(this);
        }

        private void OnDestroy()
        {
            // Detached and stopped, so the trail fades where it is.
            if (_dust)
            {
                // Detached before the carrier is destroyed, or it would be destroyed with it.
                _dust.transform.SetParent(null, true);
                _dust.Stop();
            }
            if (_carrier) Destroy(_carrier.gameObject);
        }
    }
}
