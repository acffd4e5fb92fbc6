using EntityStates;
using UnityEngine;

namespace SlayerMod
{
    /// <summary>
    /// Main state: picks the rig's locomotion clip from movement each frame, and turns
    /// sprinting into bat form.
    /// </summary>
    public class SlayerMain : GenericCharacterMain
    {
        /// <summary>
        /// The lerp factor is 10 * dt: about 0.17 per frame at 60 fps, and the raw delta outright
        /// once dt reaches 0.1 s.
        /// </summary>
        const float ObservedSmoothing = 10f;

        // Speed is observed from displacement and smoothed exponentially; a zero dt holds the
        // last value instead of folding in a zero delta.
        SlayerRig _rig;
        bool _airForward;             // forward leap, captured at takeoff
        float _airTime;
        float _landTimer;             // the airborne->ground transition, so a landing reads as one
        Vector3 _lastPosition;
        Vector3 _observed;            // low-pass speed

        protected virtual float RealWalkSpeed => 3.2f;     // the walk clip's world speed
        protected virtual bool SprintsAsBats => true;

        public override void OnEnter()
        {
            base.OnEnter();
            _rig = GetModelTransform()?.GetComponent<SlayerRig>();
            _lastPosition = transform.position;
        }

        Vector3 CurrentVelocity(float dt)
        {
            if (dt > 0f)
            {
                _observed = Vector3.Lerp(_observed, (transform.position - _lastPosition) / dt,
                    Mathf.Clamp01(ObservedSmoothing * dt));
                _lastPosition = transform.position;
            }
            // The authority's motor velocity is used when there is a motor.
            if (!isAuthority || !characterMotor) return _observed;
            return characterMotor.velocity;
        }

        public override void OnExit()
        {
            // Not instant, so the rig reappears behind the mist 0.08 s later in its own
            // LateUpdate.
            _rig?.SetBatForm(false);
            base.OnExit();
        }

        public override void Update()
        {
            base.Update();
            if (_rig == null) return;

            // No motor counts as grounded.
            bool grounded = !characterMotor || characterMotor.isGrounded;
            float dt = Time.deltaTime;
            Vector3 velocity = CurrentVelocity(dt);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            // 0.25 on the squared value means a horizontal speed above 0.5.
            bool moving = flat.sqrMagnitude > 0.25f;

            // Sprinting while moving turns into bat form, unless an action is playing.
            bool batForm = SprintsAsBats && moving && characterBody.isSprinting && !_rig.ActionPlaying;
            // This is set before the airborne branch, so bat form also holds in the air.
            _rig.SetBatForm(batForm);

            // Airborne: rise or fall clip, forward or neutral as captured at takeoff.
            if (!grounded)
            {
                // Only the first airborne frame sees _wasGrounded true; a horizontal speed above 1
                // at takeoff marks a forward leap.
                if (_wasGrounded) _airForward = flat.sqrMagnitude > 1f;
                _airTime += dt;
                string clip = _airForward ? "jumpF" : "jumpN";
                // A vertical speed of exactly zero picks the Fall clip.
                _rig.SetLocomotion(clip + (velocity.y > 0f ? "Rise" : "Fall"), speed: 1f, loop: false);
                _wasGrounded = grounded;
                return;
            }

            // The landing completes over a beat instead of snapping back to a run.
            if (!_wasGrounded && _airTime > 0.3f) _landTimer = 0.2f;
            // Falls of 0.3 s or less skip the land clip; the check above must read _airTime before
            // this reset.
            _airTime = 0f;
            _landTimer -= dt;

            if (batForm)
            {
                _rig.SetLocomotion("dash", speed: 1f);
            }
            else if (moving)
            {
                // Backpedal is judged against facing, not world travel.
                Vector3 facing = characterDirection ? characterDirection.forward : transform.forward;
                // flat is not normalized, so the -0.1 threshold scales with speed rather than
                // marking a fixed angle.
                bool backpedal = Vector3.Dot(flat, facing) < -0.1f;
                // Example: 6.4 plays at 2x; 1.6 is clamped up to 1x; beyond 10.24 the rate stays
                // at 3.2x.
                _rig.SetLocomotion(backpedal ? "walkback" : "walk",
                    Mathf.Clamp(flat.magnitude / RealWalkSpeed, 1f, 3.2f));
            }
            else if (_landTimer > 0f)
            {
                // Moving or bat form takes priority over the land clip.
                _rig.SetLocomotion("land", speed: 1f, loop: false);
            }
            else
            {
                _rig.SetLocomotion("idle");
            }
            _wasGrounded = grounded;
        }

        /// <summary>
        /// Starting true lets a state entered mid-air capture the takeoff direction on its first
        /// frame.
        /// </summary>
        bool _wasGrounded = true;
    }

    /// <summary>Death state: plays the held death clip and the death sound.</summary>
    public class SlayerDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var rig = GetModelTransform()?.GetComponent<SlayerRig>();
            // Held so the body stays in the final death pose; PlayAction also drops bat form
            // instantly.
            rig?.PlayAction("death", hold: true);
            SlayerAudio.Play("vsly408demo", transform.position, SlayerPassive.Loudness);
        }
    }
}
