// Stand-in for the game's movement: input bank, facing, and motors that integrate velocity over the ground plane at y = 0.
using System;
using RoR2;
using UnityEngine;

namespace RoR2
{
    [Flags] public enum PhysForceFlags { massIsOne = 4, disableAirControlUntilCollision = 8 }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public PhysForceFlags flags;
    }

    public interface IPhysMotor
    {
        Vector3 velocity { get; }
        Vector3 velocityAuthority { get; set; }
        float mass { get; }
        /// <summary>A push: the force over the mass (or as it is, with massIsOne) joins the velocity.</summary>
        void ApplyForceImpulse(in PhysForceInfo forceInfo);
    }

    /// <summary>Held buttons, the move wish and the aim, as the controller pushes them each tick.</summary>
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool justPressed;

            /// <summary>Takes this tick's held state; the edges compare it to the last one.</summary>
            public void PushState(bool newState)
            {
                justPressed = newState && !down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;

        /// <summary>Aims from the middle of the body.</summary>
        public Vector3 aimOrigin
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                return body ? body.corePosition : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection.sqrMagnitude > 0f ? aimDirection.normalized : transform.forward);
    }

    /// <summary>The body's facing: a yaw turned toward the move wish and applied to the model base.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public Vector3 moveVector;
        float _yaw;
        bool _yawRead;

        public Vector3 forward
        {
            get { ReadYaw(); return Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward; }
            set
            {
                ReadYaw();
                var flat = new Vector3(value.x, 0f, value.z);
                if (flat.sqrMagnitude < 1e-6f) return;
                _yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        void ReadYaw()
        {
            if (_yawRead) return;
            _yawRead = true;
            var t = targetTransform ? targetTransform : transform;
            var f = t.forward;
            _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }

        void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, _yaw, 0f); }

        void FixedUpdate()
        {
            ReadYaw();
            var flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude < 1e-4f) return;
            // The shorter way round, at most turnSpeed degrees a second.
            float delta = Mathf.Repeat(Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg - _yaw + 180f, 360f) - 180f;
            _yaw += Mathf.Clamp(delta, -turnSpeed * Time.fixedDeltaTime, turnSpeed * Time.fixedDeltaTime);
            Apply();
        }
    }

    /// <summary>
    /// Walks toward moveDirection at the body's speed, falls under gravity, adds root motion, and
    /// stands on the ground at y = 0 unless ForceUnground holds it off.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public KinematicCharacterController.KinematicCharacterMotor Motor;
        public float mass = 100f;
        public float airControl = 0.25f;
        public Rigidbody[] ignoredRigidbodies = Array.Empty<Rigidbody>();

        public Vector3 velocity { get; set; }
        public Vector3 rootMotion { get; set; }
        public Vector3 moveDirection { get; set; }
        public bool disableAirControlUntilCollision { get; set; }
        public int jumpCount { get; set; }
        public bool isGrounded { get; private set; }

        float IPhysMotor.mass => mass;
        public Vector3 velocityAuthority { get => velocity; set => velocity = value; }

        void Awake() => isGrounded = transform.position.y <= 0.001f;

        public void ApplyForceImpulse(in PhysForceInfo forceInfo)
        {
            var change = (forceInfo.flags & PhysForceFlags.massIsOne) != 0 ? forceInfo.force : forceInfo.force / Mathf.Max(mass, 0.0001f);
            if ((forceInfo.flags & PhysForceFlags.disableAirControlUntilCollision) != 0) disableAirControlUntilCollision = true;
            if (change.y > 0f && Motor) Motor.ForceUnground();
            velocity += change;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            var v = velocity;

            // Walking: the flat velocity eases toward the wish at the body's acceleration.
            if (!disableAirControlUntilCollision || isGrounded)
            {
                float speed = body ? body.moveSpeed : 0f;
                float accel = (body ? body.acceleration : 0f) * (isGrounded ? 1f : airControl);
                var flat = new Vector3(v.x, 0f, v.z);
                var wish = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed;
                flat = Vector3.MoveTowards(flat, wish, accel * dt);
                v = new Vector3(flat.x, v.y, flat.z);
            }

            bool heldOff = Motor && Motor.ungroundSeconds > 0f;
            if (Motor) Motor.ungroundSeconds -= dt;
            if (!isGrounded || heldOff) v.y += Physics.gravity.y * dt;

            var position = transform.position + v * dt + rootMotion;
            rootMotion = Vector3.zero;

            if (position.y <= 0f)
            {
                // The ground is solid; the body stands on it unless ForceUnground holds it off.
                position.y = 0f;
                if (v.y < 0f) v.y = 0f;
                isGrounded = !heldOff;
                if (isGrounded) { jumpCount = 0; disableAirControlUntilCollision = false; }
            }
            else isGrounded = false;
            transform.position = position;
            velocity = v;
        }
    }

    /// <summary>A flying body: its rigidbody's velocity moves it, easing toward the move wish, kept above the ground.</summary>
    public class RigidbodyMotor : MonoBehaviour, IPhysMotor
    {
        public Rigidbody rigid;
        public bool canTakeImpactDamage = true;
        public Vector3 moveVector;
        public float acceleration = 20f;

        public Vector3 velocity => rigid ? rigid.velocity : Vector3.zero;
        public Vector3 velocityAuthority { get => velocity; set { if (rigid) rigid.velocity = value; } }
        public float mass => rigid ? rigid.mass : 1f;

        public void ApplyForceImpulse(in PhysForceInfo forceInfo)
        {
            if (!rigid) return;
            rigid.velocity += (forceInfo.flags & PhysForceFlags.massIsOne) != 0 ? forceInfo.force : forceInfo.force / Mathf.Max(rigid.mass, 0.0001f);
        }

        void FixedUpdate()
        {
            if (!rigid) return;
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            var wish = moveVector * (body ? body.moveSpeed : 0f);
            var v = Vector3.MoveTowards(rigid.velocity, wish, acceleration * dt);
            var position = transform.position + v * dt;
            if (position.y < 0f) { position.y = 0f; if (v.y < 0f) v.y = 0f; }
            transform.position = position;
            rigid.velocity = v;
        }
    }
}

namespace KinematicCharacterController
{
    /// <summary>The low-level mover under CharacterMotor: placement and ungrounding.</summary>
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>While positive, the motor keeps off the ground.</summary>
        public float ungroundSeconds;

        public void ForceUnground(float time = 0.1f) => ungroundSeconds = Mathf.Max(ungroundSeconds, time);

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        /// <summary>Only the ground is solid here, so there are no layers to rebuild.</summary>
        public void RebuildCollidableLayers() { }
    }
}
