using RoR2;
using UnityEngine;

namespace SlayerMod {

// Secondary: an aimed, hovering lunge punch that stops on the first hit.
// The clip owns the body motion; the root is tilted along the aim's pitch.
public class MappaHunch : SlayerBodyAttack {
    protected override string Clip => "mappa";
    protected override float Damage => Balance.Percent("secondary_options[0].damage_percent", 4.50f);
    protected override float StunSeconds => Balance.Number("secondary_options[0].stun_seconds", 0f);
    protected override (int First, int Last)[] HitPoses => new[] { (4, 12) };
    protected override (int First, int Last) LungePoses => (1, 7);
    protected override float LungeSpeed => Balance.Number("secondary_options[0].lunge_speed", 7.5f);
    protected override bool Hover => true;
    protected override bool AimedLunge => true;
    protected override float MaxHitboxPitch => 85f;
    protected override bool StopLungeOnHit => true;
    protected override float CarryAfterLunge => Balance.Number("secondary_options[0].speed_kept_on_ground_afterwards", 0.3f);
    protected override float AirCarry => Balance.Number("secondary_options[0].speed_kept_in_air_afterwards", 0.75f);
    protected override string HitBoxGroup => "Long";
    protected override string Voice => "vsly201";
    protected override string SwingSound => "SE_BTL_CMN_Swing_Grap_Heavy_L";
    protected override string HitSound => "SE_BTL_CMN_Hit_Grap_L";
    protected override string HitEffect => "cmn_hit_l";
    protected override float HitStop => 0.1f;
    protected override float PushAway => 1600f;  // enough to launch a 100-mass body clear
    protected override bool ScaleWithAttackSpeed => false;
    // the stone burst only plays on the ground
    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects
        => isGrounded
        ? new[] { ("sly_400_bat_atk", 1, 1f, true), ("sly_stone_burst", 1, 1f, true), ("sly_400_punch_sub", 2, 1f, false), ("sly_400_punch_K", 5, 1f, false), ("sly_400_punch_K_ring", 5, 1f, false) }
        : new[] { ("sly_400_bat_atk", 1, 1f, true), ("sly_400_punch_sub", 2, 1f, false), ("sly_400_punch_K", 5, 1f, false), ("sly_400_punch_K_ring", 5, 1f, false) };

    /// <summary>
    /// The tilt is set once from the aim at entry and stays until OnExit resets it.
    /// </summary>
    public override void OnEnter() {
        base.OnEnter();
        // tilt the rig along the aim's pitch
        float tilt = Mathf.Asin(Mathf.Clamp(AttackDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
        Rig?.SetTilt (tilt);
        BatSwarm.Burst(transform, 8);
    }

    // the bat burst plays without its dust part
    protected override void OnEffectPlayed(string name, VfxInstance effect) {
        // The null check comes first, since a play can yield no effect.
        if (effect && name == "sly_400_bat_atk") effect.Drop("dust01");
    }

    // restore the rig's default tilt when the state ends
    public override void OnExit() {
        // OnExit runs on every way out of the state, so a cancelled punch also levels the rig.
        Rig?.SetTilt (0f);
        base.OnExit();
    }
}

}
