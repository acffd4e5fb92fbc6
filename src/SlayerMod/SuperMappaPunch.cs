using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;


namespace SlayerMod;


/// <summary>
/// Mappa Punch. Sly throws a punch and flies towards the target, covering
/// 25 to 130m depending on how long R was held. The first hit keeps 40% of
/// whatever distance was left.
/// </summary>
public class SuperMappaPunch : SlayerBodyAttack
{
    /// <summary>Start of the lunge, so the flight covers a set distance rather than a set time.</summary>
    public const int ReleasePose = 18;

    const int FlightPose = 22;

    const float DustPerMetre = 3.5f;
    const float DustRadius = 1.4f;

    /// <summary>
    /// When the body makes less than this fraction of its expected progress
    /// for StallTime seconds, the lunge counts as finished.
    /// </summary>
    const float StallFraction = 0.1f;
    const float StallTime = 0.1f;
    static readonly Vector3 DustCentre = new Vector3(0, 1.1f, 0);
    const float ShockRadius = 5;

    /// <summary>
    /// How long R was held, from 0 to 1. At zero the lunge runs for 25m and
    /// deals 10% damage, by almost full charge it is 90m and 25%, and a full
    /// charge is 130m and 35%.
    /// </summary>
    public float Charge;

    Vector3 _start;
    Vector3 _last;
    float _stalled;
    bool _arrived;
    VfxInstance _smoke;

    /// <summary>How far the lunge reaches, fixed on release rather than scaled every frame.</summary>
    float _distance;

    /// <summary>Whether the lunge has hit something.</summary>
    bool _connected;

    static float MinDamage => Balance.Percent("super_options[0].damage_percent_no_charge", 10);
    static float MaxDamage => Balance.Percent("super_options[0].damage_percent_almost_full_charge", 25);
    static float FullChargeDamage => Balance.Percent("super_options[0].damage_percent_full_charge", 35);

    static float MinDistance => Balance.Number("super_options[0].distance_metres_no_charge", 25);
    static float MaxDistance => Balance.Number("super_options[0].distance_metres_almost_full_charge", 90);
    static float FullChargeDistance => Balance.Number("super_options[0].distance_metres_full_charge", 130);

    /// <summary>How much of the remaining distance survives the first hit, 40%.</summary>
    static float AfterHit => Balance.Number("super_options[0].remaining_distance_kept_after_first_hit", 0.4f);

    protected override string Clip => "super";
    protected override string Voice => "vsly259";
    protected override int StartPose => ReleasePose;
    protected override bool ForceUniverse => true;

    protected override (string Sound, int Pose)[] Sounds => new (string, int)[]
    {
        ("SE_BTL_SLY_05", ReleasePose),
        ("SE_BTL_CMN_Swing_Grap_Heavy_L", ReleasePose)
    };

    protected override bool HitsWhileHolding => true;

    /// <summary>
    /// This has the same shape as the distance. Example: a charge of 0.5 gives 17.5%, and a full
    /// charge steps to 35%.
    /// </summary>
    protected override float Damage => Charge >= 1 ? FullChargeDamage : Mathf.Lerp(MinDamage, MaxDamage, Charge);

    /// <summary>Only the punch on the way in, not the extra tap at the end.</summary>
    protected override (int First, int Last)[] HitPoses => new[] { (19, 25) };

    protected override (int First, int Last) LungePoses => (ReleasePose, 23);
    protected override float LungeSpeed => Balance.Number("super_options[0].flight_lunge_speed", 16);

    protected override bool Hover => true;

    /// <summary>
    /// The lunge follows the aim while it runs rather than committing to
    /// the direction it started in.
    /// </summary>
    protected override bool AimedLunge => true;

    protected override float MaxHitboxPitch => 85;

    /// <summary>
    /// How much of the body's travel survives once the lunge has stopped,
    /// less once the punch has connected.
    /// </summary>
    protected override float CarryAfterLunge => _connected ? 0.07f : 0.2f;

    /// <summary>
    /// Air control during the flight, the same idea as CarryAfterLunge.
    /// </summary>
    protected override float AirCarry => _connected ? 0.07f : 0.2f;

    protected override string HitBoxGroup => "Massive";

    protected override float CancelFraction => 0.9f;

    /// <summary>
    /// Counted as special skill damage.
    /// </summary>
    protected override DamageTypeCombo DamageType =>
        new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);


    protected override string HitEffect => "cmn_hit_sp";
    protected override float HitEffectScale => 0.5f;
    protected override int MaxHitEffects => 2;

    protected override string SwingSound => "SE_BTL_SLY_KAKUSEI_02";
    protected override string HitSound => "SE_BTL_SLY_KAKUSEI_00";

    /// <summary>
    /// The rubble and floor stones appear only on the ground.
    /// </summary>
    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects
    {
        get
        {
            var fx = new List<(string Name, int Pose, float Scale, bool Follow)>
            {
                ("sly_502_wear_bat01", 19, 1, true),
                ("sly_502_wear_bat02", 19, 1, true),
                ("sly_502_cloth", 19, 1, true),
                ("sly_502_punch", 21, 1, false),
            };
            if (isGrounded)
            {
                fx.InsertRange(0, new[]
                {
                    ("sly_502_gareki_final", 19, 1f, false),
                    ("sly_502_floorstone01", 19, 1f, false),
                    ("sly_502_floorstone02", 19, 1f, false),
                    ("sly_502_floorstone03", 19, 1f, false),
                    ("sly_502_floorstone04", 19, 1f, false),
                });
            }
            return fx.ToArray();
        }
    }

    protected override (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] Sequences =>
        new[] { (19, Vector3.one, new[] { ("sly_502_wear", 30) }) };

    protected override float HitStop => 0.05f;
    protected override float PushAway => 8000;
    protected override Vector3 Force => FlatAim() * 6000;

    /// <summary>
    /// The lunge keeps its length regardless of attack speed.
    /// </summary>
    protected override bool ScaleWithAttackSpeed => false;

    public override void OnEnter()
    {
        base.OnEnter();

        // The distance is set by how long R was held.
        _start = _last = transform.position;
        // Below a full charge the distance runs from 25 to 90m, then steps to 130m at 1. Example:
        // a charge of 0.5 gives 57.5m.
        _distance = Charge >= 1
            ? FullChargeDistance
            : Mathf.Lerp(MinDistance, MaxDistance, Charge);

        BatSwarm.Burst(transform, 14);

        SpendUniverse();

        // The small debris ring around the same centre the dust rises from.
        SlayerVfx.PlayAreaRing(transform.position + DustCentre, AttackDirection, ShockRadius);

        // Tilt the mesh to the pitch of the attack direction.
        Rig?.SetTilt(Mathf.Asin(Mathf.Clamp(AttackDirection.y, -1, 1)) * Mathf.Rad2Deg);

        // A steady stream down the body while it covers distance.
        if (Rig)
        {
            _smoke = SlayerVfx.PlayDustTunnel(Rig.Root, DustCentre, DustPerMetre, DustRadius);
        }
    }

    protected override void OnHitAuthority(List<HurtBox> hits)
    {
        base.OnHitAuthority(hits);

        // Only the first hit trims the distance. Later hits while holding would otherwise shrink
        // it again each time.
        if (_connected)
        {
            return;
        }
        _connected = true;

        // 40% of whatever is left, out from where it has travelled so far.
        // It never extends the lunge, so a hit close to the end changes
        // nothing.
        float travelled = (transform.position - _start).magnitude;
        // Example: with a 90m lunge hit after 30m, the new reach is 30 + 60 × 0.4 = 54m. If the
        // body is already past its reach, Max keeps the remainder at zero, so the lunge ends at
        // once.
        _distance = travelled + Mathf.Max(_distance - travelled, 0) * AfterHit;
    }

    /// <summary>
    /// The clip freezes from FlightPose until the lunge arrives or stalls.
    /// </summary>
    protected override bool HoldAnimation(float frame) =>
        !_arrived && frame >= ClipInfo.FrameOfPose(FlightPose);

    protected override void OnHolding(float dt)
    {
        // The flight speed follows the move speed stat, while stall detection scales its expected
        // step to match.
        float speed = LungeSpeed * moveSpeedStat;
        float progress = (transform.position - _last).magnitude;
        _last = transform.position;

        // Stalled time builds only while each step covers under 10% of the expected step, and
        // resets on any normal step. Example: speed 16 and dt 0.02 expect 0.32m, so a step under
        // 0.032m counts; about five such frames in a row end the lunge.
        _stalled = progress < speed * dt * StallFraction ? _stalled + dt : 0;

        // This runs before the authority check so that every peer ends the held animation.
        _arrived = (transform.position - _start).magnitude >= _distance || _stalled >= StallTime;

        if (!isAuthority || !characterMotor)
        {
            return;
        }

        characterMotor.rootMotion += AttackDirection * (speed * dt);
        // Zeroing velocity each frame means root motion alone moves the body, and gravity or
        // earlier momentum can't build up during the flight.
        characterMotor.velocity = Vector3.zero;
    }

    public override void OnExit()
    {
        // Puts the mesh back upright and lets the dust finish on its own.
        Rig?.SetTilt(0);
        if (_smoke)
        {
            // Unparenting keeps the world position, so the dust stays where it is instead of
            // following the rig.
            _smoke.transform.SetParent(null, true);
            _smoke.Stop();
        }

        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        // Charge is written after the base data and must be read back in the same order.
        writer.Write(Charge);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        Charge = reader.ReadSingle();
    }
}
