using System.Collections.Generic;
using UnityEngine;

namespace SlayerMod
{
    // The look of the in-air glide: energy wings over the back, or jets at the hands, as
    // balance.json's glide_effect chooses. It follows the body and turns to its heading over
    // the ground, staying upright.
    [DefaultExecutionOrder(1000)]    // late, so the body has already moved this frame
    public abstract class GlideLook : MonoBehaviour
    {
        protected static readonly Vector4 Energy = new(30f, 3f, 24f, 1f);   // the one colour both looks use
        // short enough that the look doesn't trail the body
        private const float Smoothing = 0.15f;

        protected Transform Body;
        public float Pitch { get; private set; }    // degrees up of the heading
        protected Vector3 Heading;          // the way it's going over the ground
        protected Vector3 Up;               // its own up
        protected bool Closing;
        protected float Age;

        /// <summary>
        /// Read afresh on every spawn. Anything but "boost" gives wings, including a missing value,
        /// which comes back as the path.
        /// </summary>
        private static string Kind => Balance.Text("secondary_options[1].in_air.glide_effect");


        protected abstract bool Build();

        // Moves itself onto the body and reports whether it should still be there.
        protected abstract bool Show(float dt);


        public static GlideLook Spawn(Transform body)
        {
            if (!body) return null;

            var go = new GameObject("GlideLook");
            GlideLook look = Kind == "boost" ? go.AddComponent<HandBoost>() : go.AddComponent<EnergyWings>();
            look.Body = body;
            look._last = body.position;      // so the first frame doesn't read as moving fast
            look.Heading = body.forward;

            // A look that can't build removes its own object, and the caller gets null.
            if (!look.Build()) { Destroy(go); return null; }
            // Placed before it is first drawn.
            look.LateUpdate();
            return look;
        }


        // Going out: the look winds down on its own rather than vanishing at once.
        public void Release()
        {
            Closing = true;
        }
        private Vector3 _last;
        private Vector3 _velocity;


        private void LateUpdate()
        {
            if (!Body) { Destroy(gameObject); return; }

            // A floor, so a paused frame with zero deltaTime doesn't divide by zero.
            var dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Age += dt;

            // The body's velocity from one frame to the next, smoothed.
            var position = Body.position;
            // The blend is dt/0.15: about 0.11 a frame at 60 fps. A frame of 0.15 s or longer
            // takes the raw velocity outright.
            _velocity = Vector3.Lerp(_velocity, (position - _last) / dt,
                                     Mathf.Clamp01(dt / Smoothing));
            _last = position;

            // A slow body keeps the heading it had.
            var speed = _velocity.magnitude;
            if (speed > 1f) Heading = _velocity / speed;

            // Heading is unit length, so its y is the sine of the pitch. The clamp absorbs
            // rounding past ±1.
            Pitch = Mathf.Asin(Mathf.Clamp(Heading.y, -1f, 1f)) * Mathf.Rad2Deg;

            var side = Vector3.Cross(Vector3.up, Heading);
            // A sqrMagnitude under 0.01 means the heading's level part is shorter than 0.1.
            if (side.sqrMagnitude < 0.01f) side = Body.right;   // straight up or down
            // Up comes out perpendicular to Heading, as LookRotation in the looks expects.
            Up = Vector3.Cross(Heading, side.normalized);

            if (!Show(dt)) Destroy(gameObject);
        }
    }


    // Jets of energy at both hands, pointed along the heading.
    public class HandBoost : GlideLook
    {
        private const float Linger = 0.4f;   // after going out, for the last particles to finish

        private readonly List<(Transform, ParticleSystem)> _jets = new();
        private float _closedAt = -1f;


        protected override bool Build()
        {
            var locator = Body.GetComponent<ChildLocator>();
            if (!locator) return false;

            foreach (var name in new[] { "HandL", "HandR" })
            {
                var hand = locator.FindChild(name);
                var root = new GameObject("jet_" + name).transform;
                root.SetParent(transform, false);

                var jet = SlayerVfx.NewJet(root, Energy);
                if (hand && jet) _jets.Add((hand, jet));
            }

            // A hand is kept only if it was found and its jet was made. With none kept, there is
            // no look.
            if (_jets.Count == 0) return false;

            BatSwarm.Burst(Body, 12);
            foreach (var (_, jet) in _jets) jet.Emit(14);   // a burst out of the hands
            return true;
        }


        protected override bool Show(float dt)
        {
            // Going out stops emitting; the particles already out finish on their own
            // lifetime before this goes.
            if (Closing && _closedAt < 0f)
            {
                _closedAt = Age;
                foreach (var (_, jet) in _jets) jet.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Lingers 0.4 s from the first frame Show sees Closing.
            if (Closing && Age - _closedAt > Linger) return false;

            var aim = Quaternion.LookRotation(Heading, Up);
            foreach (var (hand, jet) in _jets)
            {
                // Position and rotation set together.
                if (hand) jet.transform.parent.SetPositionAndRotation(hand.position, aim);
            }

            return true;
        }
    }
}
