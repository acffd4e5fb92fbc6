using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SlayerMod {

/// <summary>
/// Primary combo. Every override switches on _step: 0 is the sweep, 1 the thrust, and any other
/// value takes the stomp branch.
/// </summary>
public class Gentleman : SlayerAttack, SteppedSkillDef.IStepSetter {
    const float LaunchForward = 0.7f;
    const float PullLift = 2f;
    const int BatBurst = 8;
    int _step;  // set by the stepped skill def, synced in OnSerialize
    static float LaunchSpeed => Balance.Number("primary.steps[2].launch_speed", 22f);
    static float LargeLaunchSpeed => Balance.Number("primary.steps[2].large_launch_speed", 16f);
    static float PullPerMetre => Balance.Number("primary.steps[1].pull_per_metre_of_distance", 2.5f);
    static float MaxPull => Balance.Number("primary.steps[1].max_pull_speed", 12f);
    /// <summary>
    /// Large victims get 70% of the pull unless the balance entry is set.
    /// </summary>
    static float LargePull => Balance.Number("primary.steps[1].large_pull_multiplier", 0.7f);
    public void SetStep(int i) => _step = i;

    // three steps: sweep, thrust, stomp
    protected override string Clip => _step == 0 ? "cs" : _step == 1 ? "2s" : "2h";
    protected override float Damage => _step == 0
        ? Balance.Percent("primary.steps[0].damage_percent", 1.8f)
        : _step == 1
        ? Balance.Percent("primary.steps[1].damage_percent", 2.4f)
        : Balance.Percent("primary.steps[2].damage_percent", 3.4f);
    protected override float StunSeconds => _step == 0
        ? Balance.Number("primary.steps[0].stun_seconds", 0f)
        : _step == 1
        ? Balance.Number("primary.steps[1].stun_seconds", 0f)
        : Balance.Number("primary.steps[2].stun_seconds", 0f);

    protected override bool ScaleWithAttackSpeed
        => Balance.Flag("primary.scales_with_attack_speed", true);
    protected override (int First, int Last)[] HitPoses => _step == 0
        ? new[] { (2, 4) }     // the sweep's rising arc
        : _step == 1
        ? new[] { (3, 5) }     // the thrust
        : new[] { (6, 7) };    // impact stomp
    protected override (string Name, int Pose, float Scale, bool Follow)[] Effects => _step == 0
        ? new[] { ("sly_202_floor_impact01", 2, 0.7f, false) } // sweep ground ring
        : _step == 1
        ? new[] { ("sly_232_kidou", 5, 1f, true) }  // thrust swing slash
        : new[] { ("sly_233_attack01", 6, 1f, false) }; // stomp impact shock
    /// <summary>
    /// The stomp has no baked sequence and returns an empty array, not null.
    /// </summary>
    protected override (int Pose, Vector3 Direction, (string Name, int Pose)[] Effects)[] Sequences
        => _step == 0
        ? new[] { (1, Vector3.one, new[] { ("sly_202_bake01", 3), ("sly_202_bake02", 3),
            ("sly_202_bake03", 3), ("sly_202_bake04", 3) }) }
        : _step == 1
        ? new[] { (3, Vector3.one, new[] { ("sly_232_bake01", 2), ("sly_232_bake02", 2),
            ("sly_232_bake03", 3), ("sly_232_bake04", 3), ("sly_232_bake05", 3) }) }
        : System.Array.Empty<(int, Vector3, (string, int)[])>();
    protected override (string Sound, int Pose)[] Sounds => _step == 0
        ? new[] { ("SE_BTL_SLY_08", 2) }
        : _step == 1
        ? new[] { ("SE_BTL_SLY_07", 1), ("SE_BTL_SLY_11", 3) }
        : new[] { ("SE_BTL_SLY_10", 0), ("SE_BTL_SLY_09", 6), ("SE_BTL_SLY_18", 6) };

    // the only step with a crack layer
    protected override int CrackPose => _step == 2 ? 6 : -1;
    protected override float CrackReach => 1f;

    // each step one box of its own
    protected override string HitBoxGroup => _step == 0 ? "Melee" : _step == 1 ? "Reach" : "Stomp";
    protected override string Voice => _step == 2 ? "vsly103" : null; // only the stomp speaks
    protected override (int First, int Last) LungePoses => (1, 4);
    protected override float LungeSpeed => 0.4f;
    // only the sweep keeps the base force
    protected override Vector3 Force => _step == 0 ? base.Force : Vector3.zero;
    // the sweep pushes nothing; steps 1-2 push through ModifyHits
    protected override float PushAway => _step == 0 ? 0f : 1f;
    protected override PhysForceFlags ForceFlags => _step == 0
        ? default(PhysForceFlags) : PhysForceFlags.massIsOne;
    protected override float HitStop => _step == 2 ? 0.1f : 0.075f;  // stomp heavier
    protected override float AttackVolume => 0.5f;
    protected override string HitEffect => _step == 2 ? "cmn_hit_l" : "cmn_hit_m";
    protected override string HitSound => _step == 2 ? "SE_BTL_CMN_Hit_Grap_L" : "SE_BTL_CMN_Hit_Grap_M";

    // step 2 launches up and forward; step 1 pulls its victims toward you
    protected override void ModifyHits(List<OverlapAttack.OverlapInfo> hits) {
        if (_step == 0) return;  // the sweep leaves its hits alone
        for (int i = 0; i < hits.Count; i++) {
            var h = hits[i];
            var b = h.hurtBox && h.hurtBox.healthComponent ? h.hurtBox.healthComponent.body : null;
            // Large means a boss or any hull other than Human.
            bool big = b && (b.isBoss || b.hullClassification != HullClassification.Human);
            if (_step == 2)
                h.pushDirection = (Vector3.up + FlatAim() * LaunchForward)
                    * (big ? LargeLaunchSpeed : LaunchSpeed);
            else if (h.hurtBox) {
                // pull: toward you, capped at MaxPull
                var to = transform.position - h.hurtBox.transform.position; to.y = 0f;
                // Height is dropped, so the pull is flat before PullLift is added. At 3 m the pull
                // is 7.5. At 6 m, 15 is capped to 12, and a large victim gets 8.4. A victim right
                // at your position gets only the upward 2.
                float pull = Mathf.Min(to.magnitude * PullPerMetre, MaxPull)
                    * (big ? LargePull : 1f);
                h.pushDirection = to.normalized * pull + Vector3.up * PullLift;
            }
            hits[i] = h;
        }
    }

    // a spark and a short shake on the first contact of the sweep and thrust
    protected override void OnHitAuthority(List<HurtBox> hits) {
        base.OnHitAuthority(hits);
        // The stomp gets no spark, and an empty list has no first contact to place one on.
        if (_step == 2 || hits.Count == 0) return;
        // A destroyed hurt box falls back to your own position.
        var at = hits[0] ? hits[0].transform.position : transform.position;
        SlayerVfx.Play("cmn_hit_sp", at, SparkRotation(), 0.3f);
        ShakeEmitter.CreateSimpleShakeEmitter(transform.position,
            new Wave { amplitude = 1f, frequency = 25f }, 0.12f, 20f, true);
    }

    public override void OnSerialize(NetworkWriter writer) {
        // The step is written after the base data as one byte, and OnDeserialize must read it back
        // in that same order.
        base.OnSerialize(writer); writer.Write((byte)_step);
    }
    public override void OnDeserialize(NetworkReader reader) {
        base.OnDeserialize(reader); _step = reader.ReadByte();
    }

    public override void OnEnter() {
        base.OnEnter();
        if (_step > 0) BatSwarm.Burst(transform, BatBurst);   // bats burst on the thrust and the stomp
    }
    protected override void OnEffectPlayed(string name, VfxInstance effect) {
        if (!effect) return;
        if (name == "sly_202_floor_impact01") {
            // on the ground keep only the stone and rectangle parts; in the air, drop it
            if (isGrounded) effect.Keep("stone01", "rectangle01");
            else effect.Kill();
        }
        // Every effect but the stomp shock stops here, the floor ring handled above included.
        if (name != "sly_233_attack01" || !Rig) return;
        // in the air only the main layer is kept
        if (!isGrounded) effect.Keep("sly_233_attack01");
        // two extra copies, turned about the rig's up axis
        foreach (float turn in new float[] { 60f, 120f })
            SlayerVfx.Play(name, Rig.Root.position, Rig.Root.rotation * Quaternion.Euler(0f, turn, 0f), 1f)
                ?.Keep("sly_233_attack01", "burst_anim04", "sly_233_burst01");
    }
}

}
