using EntityStates;
using RoR2;
using UnityEngine;

namespace SlayerMod {

/// <summary>
/// Utility dash with no damage. It passes through enemies and is invulnerable until pose 9, the
/// last lunge pose. It opens the follow-up window and replays one buffered skill press at the
/// cancel point.
/// </summary>
public class DandyStep : SlayerBodyAttack {
    bool _windowOpened;
    // a held utility key must be released before it counts as a new press
    bool _utilityReleased;
    /// <summary>
    /// -1 means nothing is buffered; 0 to 3 are primary, secondary, utility and special.
    /// </summary>
    int _buffered = -1;
    protected override string Clip => "dandy";
    protected override float Damage => 0f;  // a dash
    protected override (int First, int Last)[] HitPoses => System.Array.Empty<(int, int)>();
    protected override (int First, int Last) LungePoses => (0, 9);
    protected override float LungeSpeed => Balance.Number("utility.lunge_speed", 3.2f);
    protected override bool Hover => true;  // it's a dash: the feet never reach the floor
    protected override string Voice => "vsly203";
    protected override int InvulnerableUntilPose => 9;
    // buffered skills fire once this fraction of the clip has played
    protected override float CancelFraction => 0.2f;
    // 25% of the momentum is lost on dash entry, once
    protected override float MomentumKept => 0.75f;
    protected override bool ScaleWithAttackSpeed => false;
    protected override bool ActsAfterCancel => false;
    protected override (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] Sequences => new[] { (1, Vector3.one, new[] { ("sly_403_bake01", 3), ("sly_403_bake02", 4), ("sly_403_bake03", 2), ("sly_403_bake04", 2) }), (7, Vector3.one, new[] { ("sly_403_bake05", 2), ("sly_403_bake06", 3) }) };

    public override void OnEnter() {
        base.OnEnter();
        // direction = the move input at activation
        var mv = inputBank ? inputBank.moveVector : Vector3.zero;
        // Under a move input of 0.1, the direction set by base.OnEnter is kept. Height is dropped
        // so the dash stays level.
        if (mv.sqrMagnitude > .01f)
            AttackDirection = new Vector3(mv.x, 0f, mv.z).normalized;
        PlaySound("SE_BTL_SLY_04", 1f);
        PassThroughEnemies(true);  // phases through everything
    }

    // opens the follow-up window once, and buffers the last skill pressed;
    // it fires once the cancel point of the clip is reached
    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!isAuthority) return;
        // Opened on the first authority tick, not in OnEnter, and only once per dash.
        if (!_windowOpened) {
            _windowOpened = true;
            Passive?.OpenDandyWindow();
        }

        // Must run before the checks below and is never cleared. A utility key still held when the
        // dash begins can't buffer a second dash until the key has been seen up.
        _utilityReleased |= !inputBank.skill3.down;

        // On a tick with several presses, the first match in this order wins. A press on a later
        // tick replaces an earlier buffer.
        if (inputBank.skill1.justPressed) _buffered = 0;
        else if (inputBank.skill2.justPressed) _buffered = 1;
        else if (inputBank.skill3.justPressed && _utilityReleased) _buffered = 2;
        else if (inputBank.skill4.justPressed) _buffered = 3;
        // Nothing fires before the cancel point. With a 50-frame clip, a buffered skill waits
        // until frame 10.
        if (_buffered < 0 || Frame < ClipInfo.TotalFrames * CancelFraction) return;
        (_buffered == 0 ? skillLocator.primary
            : _buffered == 1 ? skillLocator.secondary
            : _buffered == 2 ? skillLocator.utility : skillLocator.special)
            .ExecuteIfReady();
        // Cleared whether or not the skill fired, so a press made while the skill isn't ready is
        // used up and not retried.
        _buffered = -1;
    }
}

// Both follow-up classes inherit from this parent class so that the shared window handling and hit feel cannot drift between them.
public abstract class DandyFollowUp : SlayerBodyAttack {
    public override void OnEnter() {
        base.OnEnter();
        // Only the authority opens and closes the window, on both sides.
        if (isAuthority) Passive?.CloseDandyWindow();  // the follow-up takes the window
    }

    protected override string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_L";
    protected override string HitSound => "SE_BTL_CMN_Hit_Grap_L";
    protected override string HitEffect => "cmn_hit_l";
    protected override bool ScaleWithAttackSpeed => false;
    /// <summary>
    /// Pilebunker overrides this with its own value.
    /// </summary>
    protected override float HitStop => 0.14f;
}

/// <summary>
/// Heavy follow-up. Universe changes the damage, the stun, the launch and which Passive flag is on.
/// </summary>
public class Pilebunker : DandyFollowUp {
    const float KillPush = 10000f;
    const float SurvivorPush = 0.18f;
    const float Lift = 0.17f;

    bool _shot;
    const int ShotPose = 1;
    static readonly Vector3 ShotPivot = new Vector3(0, 1.2f, 0.4f), ShotCentre = new Vector3(0.4f, 1.2f, 0f), ShotScale = new Vector3(1.6f, 1.6f, 1.6f);

    protected override string Clip => "pile";
    /// <summary>
    /// With the defaults, Universe raises the damage by half.
    /// </summary>
    protected override float Damage => Balance.Percent("utility.follow_ups[0].damage_percent", 15f)
        * (Universe ? Balance.Number("utility.follow_ups[0].damage_multiplier_under_universe", 1.5f) : 1f);
    protected override float StunSeconds => Balance.Number("utility.follow_ups[0].stun_seconds", 1f);
    protected override float BossDamage => 1f + Balance.Percent("utility.follow_ups[0].boss_damage_bonus_percent", 0.3f);
    protected override (int First, int Last)[] HitPoses => new[] { (2, 6) };
    protected override string HitBoxGroup => "Pile";
    protected override string Voice => "vsly204";
    protected override (int First, int Last) LungePoses => (0, 4);
    protected override float LungeSpeed => Balance.Number("utility.follow_ups[0].lunge_speed", 5.6f);
    /// <summary>
    /// With the defaults, 1 s of stun, or 2 s under Universe.
    /// </summary>
    protected override float TotalStun => StunSeconds + (Universe ? Balance.Number("utility.follow_ups[0].stun_seconds_added_under_universe", 1f) : 0f);
    protected override float MomentumKept => 0.5f;  // 50%, once
    protected override float CarryAfterLunge => 0.25f;
    protected override float AirCarry => 0.45f;

    protected override UniverseHitLook UniverseLook => UniverseHitLook.Pilebunker;
    protected override float LungeAddedPerHit => Balance.Number("utility.follow_ups[0].lunge_seconds_added_per_enemy_hit", 0.04f);
    protected override float MaxLungeAdded => Balance.Number("utility.follow_ups[0].max_lunge_seconds_added", 0.25f);
    static float UniverseLaunch => Balance.Number("utility.follow_ups[0].launch_speed_under_universe", 40f);
    static float UniverseLargeLaunch => Balance.Number("utility.follow_ups[0].large_launch_speed_under_universe", 20f);
    static float UniverseBossLaunch => Balance.Number("utility.follow_ups[0].boss_launch_speed_under_universe", 20f);

    // non-Universe: a huge push scaled down in ModifyHits; under Universe
    // the launch speeds are set there directly
    protected override float PushAway => Universe ? 1f : KillPush;
    protected override PhysForceFlags ForceFlags => Universe ? PhysForceFlags.massIsOne : default(PhysForceFlags);
    protected override Vector3 Force => Vector3.zero;
    protected override DamageTypeCombo DamageType => new DamageTypeCombo(RoR2.DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
    protected override string HitEffect => "cmn_hit_sp";
    protected override float HitEffectScale => 0.55f;
    protected override int MaxHitEffects => 1;
    protected override string HitSound => "SE_BTL_CMN_Hit_Grap_XL";
    protected override float HitStop => 0.18f;

    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects => new[] { ("sly_stone_burst", 1, 1.3f, true) };

    public override void FixedUpdate() {
        base.FixedUpdate();
        // Plays the shot once, on the first tick at or past the frame of pose 1. There is no
        // authority check here.
        if (!_shot && Frame >= ClipInfo.FrameOfPose(ShotPose)) {
            _shot = true;
            if (Rig) SlayerVfx.PlayCrossed(Rig.Root, ShotPivot, ShotCentre,
                ShotScale, Vector3.forward, 3, new[] { ("sly_404_shot", 0) });
        }
    }

    // non-Universe brakes the knockback; under Universe the pile launch is on instead
    public override void OnEnter() {
        base.OnEnter();
        if (!Passive) return;
        // Exactly one of the two flags is on, chosen by Universe.
        Passive.BrakeKnockback = !Universe;
        Passive.PileLaunch = Universe;
    }
    // a cancel must not leave either flag on
    public override void OnExit() {
        if (Passive) { Passive.BrakeKnockback = false; Passive.PileLaunch = false; }
        base.OnExit();
    }

    protected override void ModifyHits(System.Collections.Generic.List<OverlapAttack.OverlapInfo> hits) {
        // launches along the flat aim, lifted slightly
        var dir = FlatAim() + Vector3.up * Lift;
        for (int i = 0; i < hits.Count; i++) {
            var h = hits[i];
            var health = h.hurtBox ? h.hurtBox.healthComponent : null;
            // A predicted kill means combined health at or under this hit's damage times the
            // bonus. No health component means no kill.
            bool kill = health && health.combinedHealth <= HitDamage
                * Risc.Bonus (health.body);
            if (!Universe)
                h.pushDirection = kill ? dir : dir * SurvivorPush;
            else if (kill) {
                // a killing blow carries KillPush over the victim's mass (100 when unknown)
                var motor = health.GetComponent<IPhysMotor>();
                // A 200-mass victim gets 50 per unit of dir. Zero, negative or missing mass is
                // taken as 100.
                h.pushDirection = dir * (KillPush / (motor != null && motor.mass > 0f ? motor.mass : 100f));
            } else {
                var body = health ? health.body : null;
                bool boss = body && (body.isBoss || body.isChampion);
                bool large = body && body.hullClassification != HullClassification.Human;
                // Survivors launch at a fixed speed along the normalised dir: 20 for a boss or
                // champion, else 20 for a non-Human hull, else 40. A hit with no body takes 40.
                h.pushDirection = dir.normalized * (boss ? UniverseBossLaunch
                    : large ? UniverseLargeLaunch : UniverseLaunch);
            }
            hits[i] = h;
        }
    }
}

}
