/*
 * Skill states for three follow-up attacks built on DandyFollowUp, and a grab-then-bite pair built
 * on SlayerBodyAttack. Each class tunes its base class mostly through property overrides, many
 * read from Balance with a default as fallback. Each also overrides ModifyHits to reshape
 * per-target knockback before hits are applied. Flags and values on Passive are set in OnEnter and
 * cleared in OnExit, before base.OnExit, so they only hold while the state runs. DandySweep chains
 * into CrosswiseHeel after connecting, and BloodsuckingUniverse hands the nearest body it hit to
 * UniverseBite, which on the server drags that body beside the attacker each tick.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SlayerMod
{
  /// <summary>
  /// Slam follow-up that drives every hit target straight down and plays a one-time crossed swing
  /// effect once the clip reaches pose 3.
  /// </summary>
  public class ItsLate : DandyFollowUp
  {
    const int SwingPose = 3;

    static readonly Vector3 SwingPivot = new Vector3(0, 0, 3f), SwingCentre = new Vector3(0.63f, 0, 0.63f),
      SwingScale = new Vector3(2.5f, 7, 2.5f);

    /// <summary>
    /// Latches the swing effect, because the frame check in FixedUpdate stays true on every later
    /// tick.
    /// </summary>
    bool _swung;

    protected override string Clip => "late";
    protected override float Damage => Balance.Percent("utility.follow_ups[1].damage_percent", 6);
    protected override float StunSeconds => Balance.Number("utility.follow_ups[1].stun_seconds", 0);
    protected override (int First, int Last)[] HitPoses { get; } = { (4, 9) };
    protected override string HitBoxGroup => "Tall";
    protected override float MaxHitboxPitch => 0;
    protected override string Voice => "vsly206";
    protected override (int First, int Last) LungePoses => (0, 5);
    protected override float LungeSpeed => 0.7f;
    static float SlamSpeed => Balance.Number("utility.follow_ups[1].slam_speed", 45);
    static float LargeSlamSpeed => Balance.Number("utility.follow_ups[1].large_slam_speed", 40);
    static float BossSlamSpeed => Balance.Number("utility.follow_ups[1].boss_slam_speed", 28);
    static float AirborneStun => Balance.Number("utility.follow_ups[1].stun_seconds_airborne", 1);
    protected override Vector3 Force => Vector3.zero;
    protected override float PushAway => 1;
    protected override bool KeepsMomentum => false;
    protected override int CrackPose => 4;
    protected override float CrackScale => 0.8f;
    protected override float CrackReach => 3;
    protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne;

    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects { get; } =
      { ("sly_406_floor_impact01", 4, 1, false) };

    /// <summary>
    /// The push is replaced by a pure downward vector, so any sideways push the base computed is
    /// discarded. The boss test comes first, so a boss with a non-human hull gets BossSlamSpeed
    /// (default 28), not LargeSlamSpeed (40). A hurt box with no health component or body falls
    /// through to SlamSpeed (45).
    /// </summary>
    protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits)
    {
      for(int i = 0; i < hits.Count; i++)
      {
        var info = hits[i];
        var target = info.hurtBox && info.hurtBox.healthComponent ? info.hurtBox.healthComponent.body : null;
        bool large = target && (target.isBoss || target.hullClassification != HullClassification.Human);
        info.pushDirection = Vector3.down * (target && target.isBoss ?
          BossSlamSpeed : large ? LargeSlamSpeed : SlamSpeed);
        // The edited copy is stored back into the list so the change takes effect when the element
        // is a value type.
        hits[i] = info;
      }
    }

    public override void OnEnter()
    {
      base.OnEnter();
      // Airborne stun applies only while this state runs; OnExit resets it to 0 before the base
      // exit.
      if(Passive) Passive.AirborneHitStun = AirborneStun;
    }

    public override void OnExit()
    {
      if(Passive) Passive.AirborneHitStun = 0;
      base.OnExit();
    }

    public override void FixedUpdate()
    {
      base.FixedUpdate();
      if(_swung || Frame < ClipInfo.FrameOfPose(SwingPose)) return;
      _swung = true;

      // _swung is already set, so a missing Rig skips the effect for the rest of the state rather
      // than retrying it.
      if(Rig) SlayerVfx.PlayCrossed(Rig.Root, SwingPivot, SwingCentre, SwingScale, Vector3.up, 3,
        new[] { ("sly_406_bake01", 3), ("sly_406_bake02", 3), ("sly_406_bake03", 3), ("sly_406_bake04", 0) });
    }
  }

  /// <summary>
  /// Sliding sweep that passes through enemies, removes knockback and sets a carry strength on
  /// Passive while it runs. Once it lands a hit, the authority moves on to CrosswiseHeel just after
  /// the lunge poses end.
  /// </summary>
  public class DandySweep : DandyFollowUp
  {
    const int LastLungePose = 8;

    /// <summary>
    /// Set by the first authority-side hit; it switches CancelFraction to 1 and arms the chain in
    /// FixedUpdate.
    /// </summary>
    bool _connected;

    protected override int RiscStacks => Balance.Count("utility.follow_ups[2].risc_stacks_per_hit", 2);
    protected override float LungeAddedPerHit => Balance.Number("utility.follow_ups[2].lunge_seconds_added_per_enemy_hit", 0.04f);
    protected override float MaxLungeAdded => Balance.Number("utility.follow_ups[2].max_lunge_seconds_added", 0.25f);
    protected override float PushAway => 1;
    protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne;
    protected override float CancelFraction => _connected ? 1 : base.CancelFraction;

    protected override string Clip => "slide";
    protected override float Damage => Balance.Percent("utility.follow_ups[2].damage_percent", 3);
    protected override float StunSeconds => Balance.Number("utility.follow_ups[2].stun_seconds", 0);
    protected override (int First, int Last)[] HitPoses { get; } = { (2, 8) };
    protected override string HitBoxGroup => "Sweep";
    protected override float MaxHitboxPitch => 0;
    protected override string Voice => "vsly205";
    protected override (int First, int Last) LungePoses => (1, LastLungePose);
    protected override float LungeSpeed => Balance.Number("utility.follow_ups[2].lunge_speed", 7.5f);
    protected override float MomentumKept => 0.3f;
    protected override float CarryAfterLunge => 0.2f;
    protected override float AirCarry => 0.3f;
    protected override float HitStop => 0.06f;
    protected override Vector3 Force => Vector3.zero;

    protected override DamageTypeCombo DamageType =>
      new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);

    /// <summary>
    /// A new CarryHold is built on each read, so Balance values are picked up again at every
    /// OnEnter. Strengths are ordered small, large, boss, with defaults 1, 0.5 and 0.15.
    /// </summary>
    internal static CarryHold Carry => new CarryHold(
      Balance.Number("utility.follow_ups[2].carry_strength_small", 1),
      Balance.Number("utility.follow_ups[2].carry_strength_large", 0.5f),
      Balance.Number("utility.follow_ups[2].carry_strength_boss", 0.15f),
      false);

    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects { get; } =
      { ("sly_234_bat_atk", 0, 1, true), ("sly_234_bat_sliding", 2, 1, true) };

    public override void OnEnter()
    {
      base.OnEnter();
      BatSwarm.Burst(transform, 10);
      // Lets the slide move through enemy bodies instead of stopping on the first one it meets.
      PassThroughEnemies(true);
      if(Passive) Passive.Carrying = Carry;
    }

    public override void OnExit()
    {
      // Carrying is cleared before base.OnExit so no carry strength outlives the slide.
      if(Passive) Passive.Carrying = null;
      base.OnExit();
    }

    public override void FixedUpdate()
    {
      base.FixedUpdate();
      // Only the authority changes state. With LastLungePose 8, the chain waits for the first
      // frame of pose 9, so a hit early in the slide still lets the full lunge play out.
      if(isAuthority && _connected && Frame >= ClipInfo.FrameOfPose(LastLungePose + 1))
        outer.SetNextState(new CrosswiseHeel());
    }

    protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits)
    {
      // Push is zeroed for every hit, leaving target movement to the carry set in OnEnter rather
      // than to knockback.
      for(int i = 0; i < hits.Count; i++) { var info = hits[i]; info.pushDirection = Vector3.zero; hits[i] = info; }
    }
    protected override void OnHitAuthority(List<HurtBox> hits)
    {
      // The base handler runs before the flag is set.
      base.OnHitAuthority(hits);
      _connected = true;
    }
  }

  /// <summary>
  /// Leap-and-slam follow-up that jumps at pose 3 and freezes the clip at pose 8 while falling
  /// faster than normal. On landing it skips to strike pose 9, with damage and hit box scaled by
  /// the height fallen. Hits pull targets toward the landing point instead of knocking them away.
  /// </summary>
  public class MastersHammer : DandyFollowUp
  {
    const int JumpPose = 3, AirPose = 8, StrikePose = 9;
    /// <summary>
    /// FallAcceleration is extra downward speed per second added while held. MaxAirTime caps the
    /// hold in seconds. SpeedLinesAfter is the metres below the peak before speed lines appear.
    /// PullLift is the upward speed given to grounded targets.
    /// </summary>
    const float FallAcceleration = 45, MaxAirTime = 2.5f, SpeedLinesAfter = 10, PullLift = 7;

    /// <summary>
    /// The flags advance in order: jumped, then airborne, then landed. _airborne keeps the landing
    /// branch from firing on a tick where the body is still grounded right after the jump.
    /// </summary>
    bool _jumped, _airborne, _landed;
    /// <summary>
    /// Starts at float.MinValue so the first Mathf.Max takes the current height as the peak.
    /// </summary>
    float _airTime, _peak = float.MinValue;
    VfxInstance _speedLines;

    static float DropRate => Balance.Percent("utility.follow_ups[3].damage_bonus_percent_per_metre", 0.0444f);
    static float JumpSpeed => Balance.Number("utility.follow_ups[3].jump_speed", 23);
    /// <summary>
    /// Defaults to 2.5 of pull speed per metre of distance.
    /// </summary>
    static float PullPerMetre => Balance.Number("utility.follow_ups[3].pull_per_metre_of_distance", 2.5f);
    static float MaxPull => Balance.Number("utility.follow_ups[3].max_pull_speed", 60);
    static float LargePull => Balance.Number("utility.follow_ups[3].large_pull_multiplier", 0.7f);
    protected override float DropSoftCap => Balance.Number("utility.follow_ups[3].damage_soft_cap_metres", 20);
    protected override float DropPastCap => Balance.Number("utility.follow_ups[3].rate_past_soft_cap", 0.25f);
    protected override float ReachPerMetre => Balance.Number("utility.follow_ups[3].radius_per_metre_fallen", 0.7f);

    protected override string Clip => "hammer";
    protected override float Damage => Balance.Percent("utility.follow_ups[3].damage_percent", 7);
    protected override float StunSeconds => Balance.Number("utility.follow_ups[3].stun_seconds", 0.5f);
    protected override (int First, int Last)[] HitPoses { get; } = { (StrikePose, 13) };
    protected override string HitBoxGroup => "Huge";
    protected override float MaxHitboxPitch => 0;
    protected override string Voice => "vsly207";
    protected override (int First, int Last) LungePoses => (JumpPose, AirPose);
    protected override float LungeSpeed => 1.3f;
    protected override Vector3 Force => Vector3.zero;
    protected override float PushAway => 1;
    protected override PhysForceFlags ForceFlags => PhysForceFlags.massIsOne;
    protected override float HitStop => 0.16f;
    protected override int CrackPose => StrikePose;
    protected override float CrackScale => 2;
    protected override float CrackReach => 0;
    protected override string HitEffect => "cmn_hit_m";
    protected override string HitSound => "SE_BTL_CMN_Hit_Grap_XL";

    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects { get; } =
      { ("sly_407_floor_impact01", StrikePose, 2.4f, false) };

    protected override (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] Sequences { get; } = {
      (7, Vector3.one, new[] { ("sly_407_bake01", 3), ("sly_407_bake02", 60) }),
      (StrikePose, Vector3.one, new[] { ("sly_407_bake03", 3), ("sly_407_bake04", 0) }),
    };

    /// <summary>
    /// Freezes the clip at the air pose only while falling and not yet landed. The 2.5 s air-time
    /// cap ends the hold even if the body never touches ground.
    /// </summary>
    protected override bool HoldAnimation(float frame) => !_landed && frame >= ClipInfo.FrameOfPose(AirPose) &&
      characterMotor && !characterMotor.isGrounded && _airTime < MaxAirTime;

    /// <summary>
    /// Air time is counted on every peer so HoldAnimation gives the same answer everywhere, but
    /// motion is applied only by the authority. With dt 0.02, each tick adds 0.9 m/s of downward
    /// speed.
    /// </summary>
    protected override void OnHolding(float dt)
    {
      _airTime += dt;
      if(!isAuthority || !characterMotor) return;
      characterMotor.velocity += Vector3.down * (FallAcceleration * dt);
      characterMotor.rootMotion += AttackDirection * (LungeSpeed * moveSpeedStat * dt);
    }

    public override void FixedUpdate()
    {
      // Jump and landing handling run before base.FixedUpdate, so the skip to the strike pose and
      // the scaled damage are in place when the base runs for this tick.
      if(!_jumped && Frame >= ClipInfo.FrameOfPose(JumpPose))
      {
        _jumped = true;
        PlaySound("SE_BTL_SLY_05");
        if(isAuthority && characterMotor)
        {
          characterMotor.Motor.ForceUnground();
          characterMotor.velocity = Vector3.up * JumpSpeed;
        }
      }
      if(_jumped && !_landed && characterMotor)
      {
        _peak = Mathf.Max(_peak, transform.position.y);
        if(!characterMotor.isGrounded)
        {
          _airborne = true;
          // Speed lines start once, after the body is more than 10 m below its peak.
          if(!_speedLines && _peak - transform.position.y > SpeedLinesAfter)
            _speedLines = SlayerVfx.PlaySpeedLines(transform);
        }
        else if(_airborne)
        {
          // Landing ends the lunge and the air sequences, then jumps to the strike pose. It feeds
          // the measured drop (peak minus current height) to the base damage and reach helpers
          // before the strike pose's hits are taken.
          _landed = true;
          if(_speedLines) _speedLines.Stop();
          StopLunge();
          EndSequences();
          SkipToPose(StrikePose);
          float height = _peak - transform.position.y;
          ScaleDamage(DropDamage(height, DropRate));
          WidenHitBox(DropReach(height));
          Vector3 origin = transform.position + Vector3.up;
          // Looks for ground from 1 m above the body down 4 m on the world layer. The ring is
          // drawn only if ground is found, sized to the hammer radius in model scale plus the
          // extra reach from the fall.
          if(Physics.Raycast(origin, Vector3.down, out var ground, 4, LayerIndex.world.mask))
            SlayerVfx.PlayAreaRing(ground.point, ground.normal, SlayerContent.HammerRadius * SlayerContent.ModelScale + DropReach(height));
        }
      }
      base.FixedUpdate();
    }

    /// <summary>
    /// Pull speed is distance times PullPerMetre, capped at MaxPull, then scaled for large targets.
    /// Example: a grounded non-human target 10 m away gives 10 × 2.5 = 25, then × 0.7 = 17.5 toward
    /// the attacker, plus 7 up. At 30 m it gives 75, capped to 60.
    /// </summary>
    protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits)
    {
      for(int i = 0; i < hits.Count; i++)
      {
        var info = hits[i];
        var target = info.hurtBox && info.hurtBox.healthComponent ? info.hurtBox.healthComponent.body : null;
        // Hits without a body keep the push the base gave them.
        if(!target) continue;
        bool large = target.isBoss || target.hullClassification != HullClassification.Human;
        Vector3 pull = transform.position - target.corePosition;
        bool grounded = target.characterMotor && target.characterMotor.isGrounded;
        // Grounded targets are pulled flat along the ground and given PullLift instead of a
        // vertical pull. A target exactly at the attacker's position gets only the lift, since the
        // normalized zero vector adds nothing.
        if(grounded) pull.y = 0;
        float speed = Mathf.Min(pull.magnitude * PullPerMetre, MaxPull) * (large ? LargePull : 1);
        info.pushDirection = pull.normalized * speed + (grounded ? Vector3.up * PullLift : Vector3.zero);
        hits[i] = info;
      }
    }

    public override void OnExit()
    {
      // Stops the speed lines if the state ends mid-fall, before any landing.
      if(_speedLines) _speedLines.Stop();
      base.OnExit();
    }
  }

  /// <summary>
  /// Lunging grab that does no lethal damage unless the grab_can_kill flag is set. On its first
  /// authority-side hit it hands off to UniverseBite with the nearest body it hit.
  /// </summary>
  public class BloodsuckingUniverse : SlayerBodyAttack
  {
    protected override string Clip => "grab";
    protected override bool UsesRisc => false;
    protected override bool GrantsUniverse => true;
    protected override Vector3 Force => Vector3.zero;
    protected override float Damage => Balance.Percent("special.grab_damage_percent", 1.5f);
    protected override float StunSeconds => Balance.Number("special.grab_stun_seconds", 1);
    protected override (int First, int Last)[] HitPoses { get; } = { (3, 8) };
    protected override string Voice => "vsly209";
    protected override (int First, int Last) LungePoses => (1, 6);
    protected override float LungeSpeed => Balance.Number("special.grab_lunge_speed", 2.2f);
    protected override bool Hover => true;
    protected override string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_S";

    protected override DamageTypeCombo DamageType => new DamageTypeCombo(Balance.Flag("special.grab_can_kill", false) ?
      RoR2.DamageType.Generic : RoR2.DamageType.NonLethal, DamageTypeExtended.Generic, DamageSource.Special);

    protected override bool ScaleWithAttackSpeed => false;

    protected override (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] Sequences { get; } = {
      (3, Vector3.one, new[] { ("sly_408_bake01", 4), ("sly_408_bake02", 4), ("sly_408_bake03", 4) }),
    };

    public override void OnEnter()
    {
      base.OnEnter();
      if(Passive) Passive.Grabbing = true;
    }

    public override void OnExit()
    {
      if(Passive) Passive.Grabbing = false;
      base.OnExit();
    }

    protected override void OnHitAuthority(List<HurtBox> hits)
    {
      base.OnHitAuthority(hits);
      // Closest can return null when no hit box has a body; UniverseBite checks Grabbed for null
      // before using it.
      outer.SetNextState(new UniverseBite { Grabbed = Closest(hits) });
    }

    /// <summary>
    /// Compares squared core distances to skip square roots. Ties keep the earlier hit, and an
    /// empty list or one with no bodies returns null.
    /// </summary>
    CharacterBody Closest(List<HurtBox> hits)
    {
      CharacterBody closest = null;
      float closestSqr = float.MaxValue;
      foreach(var hit in hits)
      {
        var body = hit && hit.healthComponent ? hit.healthComponent.body : null;
        if(!body) continue;
        float sqrDistance = (body.corePosition - characterBody.corePosition).sqrMagnitude;
        if(sqrDistance < closestSqr) { closestSqr = sqrDistance; closest = body; }
      }
      return closest;
    }
  }

  /// <summary>
  /// Bite that damages only the grabbed body. For non-bosses it turns off collision between
  /// attacker and target, and on the server it holds the target beside the attacker each tick.
  /// Grabbed is sent in the state's network data so every peer filters hits against the same body.
  /// </summary>
  public class UniverseBite : SlayerBodyAttack
  {
    const int BitePose = 11;

    protected override string Clip => "bite";
    protected override float Damage => Balance.Percent("special.bite_damage_percent", 5);
    protected override float StunSeconds => Balance.Number("special.bite_stun_seconds", 1);
    protected override (int First, int Last)[] HitPoses { get; } = { (BitePose, 12) };
    protected override string Voice => "vsly208";

    protected override string SwingSound => null;
    protected override string HitSound => "SE_BTL_SLY_14";
    protected override string HitEffect => "cmn_hit_l";
    protected override float HitStop => 0.12f;
    protected override Vector3 Force => Vector3.zero;
    protected override DamageTypeCombo DamageType =>
      new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);
    protected override bool ScaleWithAttackSpeed => false;

    protected override float CancelFraction => 0.95f;
    protected override bool UsesRisc => false;
    protected override bool GrantsUniverse => true;
    protected override (string Sound, int Pose)[] Sounds { get; } = {
      ("SE_BTL_CMN_Impact_Catch", 0), ("SE_BTL_SLY_13", 2), ("SE_BTL_SLY_12", BitePose) };
    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects { get; } = {
      ("sly_409_attack01", BitePose, BloodScale, true) };

    const float BloodScale = 1.5f, BloodDrops = 2.5f, BloodRise = 1, BloodAhead = 0.6f, BloodTurn = 45;

    /// <summary>
    /// Only the blood effect is adjusted: its drops are grown, and it is lifted 1 m, moved 0.6 m
    /// ahead along the facing and turned 45° about the up axis.
    /// </summary>
    protected override void OnEffectPlayed(string name, VfxInstance effect)
    {
      if(name != "sly_409_attack01" || !effect) return;
      effect.Grow(BloodDrops, "nag_drop01");
      Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
      effect.transform.SetPositionAndRotation(effect.transform.position + Vector3.up * BloodRise + forward * BloodAhead,
        Quaternion.AngleAxis(BloodTurn, Vector3.up) * effect.transform.rotation);
    }

    /// <summary>
    /// Set by BloodsuckingUniverse before the state starts, and rebuilt on other peers from
    /// OnDeserialize.
    /// </summary>
    public CharacterBody Grabbed;

    public static float Heal => Balance.Percent("special.bite_heal_percent_of_max_health", 0.2f);

    public override void OnEnter()
    {
      base.OnEnter();
      if(Passive) Passive.Biting = true;
      if(Grabbed && !Grabbed.isBoss) Collide(false);
      // Holding is server-only and skips bosses and BeetleQueen hulls. The side offset and the
      // feet-height difference are captured once here and kept for the whole bite.
      if(NetworkServer.active && Grabbed && !Grabbed.isBoss && Grabbed.hullClassification != HullClassification.BeetleQueen)
      {
        _held = Grabbed;
        _heldSide = _held.transform.position - transform.position;
        _heldRise = FeetOf(_held) - FeetOf(characterBody);
      }
    }

    /// <summary>
    /// Turning collision off caches the grabbed body's parts in _ignored and sets ignoring both
    /// ways. Turning it back on reuses that cache, so it must follow an off call.
    /// </summary>
    void Collide(bool on)
    {
      _ignoring = !on;
      if(!on) _ignored = SlayerAttack.PartsOf(Grabbed);
      SlayerAttack.Ignore(characterMotor, _ignored, !on);
      if(Grabbed) SlayerAttack.Ignore(Grabbed.characterMotor, SlayerAttack.PartsOf(characterBody), !on);
    }

    /// <summary>
    /// Uses the bottom of the body's collision shape, falling back to the transform height when
    /// there is no shape.
    /// </summary>
    static float FeetOf(CharacterBody body)
    {
      var shape = HorizonBounce.ShapeOf(body);
      return shape ? shape.bounds.min.y : body.transform.position.y;
    }

    CharacterBody _held;
    Vector3 _heldSide;
    float _heldRise;
    Rigidbody[] _ignored;
    bool _ignoring;
    const float HoldGap = 0.3f, HoldSpeed = 40, MaxHeldHeight = 1.5f;
    const float HoldSkin = 0.1f;

    /// <summary>
    /// With no Grabbed body every hit is removed, so the bite then damages nothing.
    /// </summary>
    protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits) =>
      hits.RemoveAll(hit => !IsGrabbed(hit.hurtBox));

    protected override void OnHitAuthority(List<HurtBox> hits)
    {
      // Filters the authority hit list the same way, so the base handler sees only the grabbed
      // body.
      hits.RemoveAll(hurtBox => !IsGrabbed(hurtBox));
      base.OnHitAuthority(hits);
    }

    bool IsGrabbed(HurtBox hurtBox) => Grabbed && hurtBox && hurtBox.healthComponent == Grabbed.healthComponent;

    public override void OnSerialize(NetworkWriter writer)
    {
      base.OnSerialize(writer);
      writer.Write(Grabbed ? Grabbed.gameObject : null);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
      base.OnDeserialize(reader);
      var held = reader.ReadGameObject();
      Grabbed = held ? held.GetComponent<CharacterBody>() : null;
    }

    public override void OnExit()
    {
      if(Passive) Passive.Biting = false;
      if(_ignoring) Collide(true);
      base.OnExit();
    }

    public override void FixedUpdate()
    {
      base.FixedUpdate();
      // Restores collision early once the grabbed body or any cached part has been destroyed,
      // instead of waiting for OnExit.
      if(_ignoring && (!Grabbed || System.Array.Exists(_ignored, part => !part))) Collide(true);
      if(NetworkServer.active) HoldTarget(Time.fixedDeltaTime);
    }

    /// <summary>
    /// The target is placed at radii plus 0.3 m out along the entry side, or along FlatAim if that
    /// side is nearly zero. Its height is the attacker's feet plus the clamped rise (±1.5 m),
    /// shifted by the target's own feet-to-origin offset. With radii 1 and 0.5 the gap is 1.8 m. At
    /// dt 0.02 the target moves at most 0.8 m per tick.
    /// </summary>
    void HoldTarget(float dt)
    {
      if(!_held || !_held.healthComponent.alive) return;
      var side = new Vector3(_heldSide.x, 0, _heldSide.z);
      float gap = _held.radius + characterBody.radius + HoldGap;
      side = (side.sqrMagnitude > 0.001f ? side.normalized : FlatAim()) * gap;
      var from = _held.transform.position;
      var to = transform.position + side;
      to.y = FeetOf(characterBody) + Mathf.Clamp(_heldRise, -MaxHeldHeight, MaxHeldHeight) + from.y - FeetOf(_held);
      var next = from + Blocked(Vector3.MoveTowards(from, to, HoldSpeed * dt) - from);
      var motor = _held.characterMotor;
      if(motor)
      {
        motor.Motor.SetPosition(next);
        motor.velocity = Vector3.zero;
      }
      else if(_held.rigidbody)
      {
        _held.rigidbody.position = next;
        _held.rigidbody.velocity = Vector3.zero;
      }
    }

    /// <summary>
    /// Makes at most two sweeps. On the first hit the move stops 0.1 m short of contact and the
    /// rest slides along the surface; on a second hit it just stops short. Example: a 1 m move
    /// hitting at 0.5 m keeps 0.4 m and projects the remaining 0.6 m onto the hit plane.
    /// </summary>
    Vector3 Blocked(Vector3 move)
    {
      var shape = HorizonBounce.ShapeOf(_held);
      for(int pass = 0; pass < 2 && move.sqrMagnitude > 0.000001f; pass++)
      {
        if(!HorizonBounce.Sweep(_held, shape, move, out var hit)) return move;
        var close = move.normalized * Mathf.Max(hit.distance - HoldSkin, 0);
        if(pass == 1) return close;
        move = close + Vector3.ProjectOnPlane(move - close, hit.normal);
      }
      return move;
    }
  }
}
