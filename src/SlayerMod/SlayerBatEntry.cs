using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SlayerMod {

// Entry drop: the body is lifted up (staying clear of any ceiling), held in
// bat form until the screen fade clears, then falls straight down and is
// invincible until it lands.
public class SlayerBatEntry : EntityStates.BaseState {
    const float Height = 35f;     // where the drop begins, at the most
    const float Clearance = 3f;   // keep off whatever is above
    const float Speed = 22f;
    /// <summary>
    /// Counted from entry, not from the fall: after the longest hang of 2.5 s, 3.5 s of falling
    /// remain, about 77 m at Speed.
    /// </summary>
    const float MaxTime = 6f;     // give up on the fall after this
    const float ShowsBelow = 0.95f; // the fall starts once the fade drops below this
    const float MaxHang = 2.5f;   // safety: never wait longer than this
    private SlayerRig _rig;
    /// <summary>
    /// Negative means the fall has not begun. It is set once and never reset, so the drop cannot
    /// restart.
    /// </summary>
    private float _fallStart = -1f;

    public override void OnEnter() {
        base.OnEnter();
        _rig = GetModelTransform()?.GetComponent<SlayerRig>();
        // invincible for the whole entry, the fall included
        if (NetworkServer.active)
            characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
        if (isAuthority && characterMotor) {
            // drop from above where you are, below any ceiling
            float lift = Physics.Raycast(transform.position + Vector3.up, Vector3.up, out var hit, Height, LayerIndex.world.mask)
                ? Mathf.Max(hit.distance - Clearance, 0f) : Height;
            // The ray starts 1 above the feet, so a ceiling hit 10 away lifts the body 7. A hit
            // within 3 gives no lift, and no hit gives the full 35.
            characterMotor.Motor.SetPosition(transform.position + Vector3.up * lift, true);
            // Keeps the motor from snapping the raised body back to the ground.
            characterMotor.Motor.ForceUnground();
        }
        _rig?.SetBatForm(true);  // to bat while hidden — never a body on screen
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!isAuthority || !characterMotor) return;

        // the drop waits for the screen to clear, or MaxHang at most
        if (_fallStart < 0 && (FadeToBlackManager.GetFadeAmount() < ShowsBelow || fixedAge > MaxHang))
            _fallStart = fixedAge;
        bool falling = _fallStart >= 0;
        // Zero velocity on every tick holds the body in the air while it waits.
        characterMotor.velocity = falling ? Vector3.down * Speed : Vector3.zero;
        // 0.1s grace before a landing counts
        if ((falling && isGrounded && fixedAge > _fallStart + 0.1f)
            || fixedAge > MaxTime) outer.SetNextStateToMain();
    }

    public override void OnExit() {
        if (characterMotor) characterMotor.velocity = Vector3.zero;
        if (NetworkServer.active) characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
        _rig?.SetBatForm(false);  // Sly takes shape only once settled
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority()
        => (InterruptPriority)9;  // counters and knockback can't stop it
}

}
