using System.Collections.Generic;
using UnityEngine;

namespace SlayerMod
{
    // Bats circling above a model until dismissed: then each one flies off in a direction of
    // its own and shrinks away. One static mesh shared by every bat.
    public class BatSwarm : MonoBehaviour
    {
        private const int Count = 32;
        private const float Height = 1.35f;       // above the model's origin
        private const float Radius = 0.7f;        // of the widest circle a bat flies
        private const float Length = 1.25f;       // circles stretched this much along z
        private const float Bob = 0.45f;          // of up and down in a circle
        public const float WingSpan = 0.31f;      // one bat, body to wing tip
        private const float FormTime = 0.15f;     // out of nothing
        private const float FlyAwayTime = 0.7f;   // from being dismissed to gone
        private const float ShrinkTime = 0.3f;    // the last part of flying away, shrinking
        // A wing drawn from above, from where it leaves the body round to the tip and back.
        public static readonly Vector2[] WingOutline =
        {
            new(0.035f,  0.055f),   // where the wing springs from the body
            new(0.13f,   0.085f),
            new(0.21f,   0.060f),
            new(0.31f,  -0.020f),   // the tip
            new(0.20f,  -0.030f),
            new(0.175f, -0.095f),
            new(0.115f, -0.050f),
            new(0.085f, -0.125f),
            new(0.035f, -0.065f),
        };

        private static readonly Color32 Fur = new(7, 4, 5, 255);
        private static readonly Color32 WingInner = new(16, 4, 6, 255);
        private static readonly Color32 WingMiddle = new(34, 5, 8, 255);
        private static readonly Color32 WingTip = new(56, 6, 11, 255);  // farthest from the body

        /// <summary>
        /// Built by the first swarm and shared by every later one.
        /// </summary>
        private static Mesh _mesh;

        private struct Bat
        {
            public Transform Transform;
            public float Speed;     // around the swarm, and which way round
            public float Phase;     // where round it it starts
            public float Radius;    // of its own circle
            public float Bob;
            public float Size;
            public Vector3 Away;    // set when it goes
        }

        private Bat[] _bats;
        private float _form;        // 0 to 1 as the swarm forms
        private float _awayLeft;
        private bool _leaving;


        // Under the model, so the swarm moves and turns with it.
        public static BatSwarm Spawn(Transform model, int count = Count)
        {
            if (!SlayerVfx.BatMaterial) return null;    // no material, no swarm

            var go = new GameObject("BatSwarm");
            go.transform.SetParent(model, false);
            var swarm = go.AddComponent<BatSwarm>();
            swarm.Build(count);
            return swarm;
        }


        // A swarm that scatters as soon as it appears.
        public static void Burst(Transform model, int count)
        {
            var swarm = Spawn(model, count);
            if (swarm) swarm.Dismiss();
        }


        // The same from a point in the world rather than from a model.
        public static void BurstAt(Vector3 feet, int count)
        {
            // With no model the swarm sits at the scene root. It is moved to the feet before
            // Dismiss takes its centre from there.
            var swarm = Spawn(null, count);
            if (!swarm) return;

            swarm.transform.position = feet;
            swarm.Dismiss();
        }


        // The hold is over: each bat gets a direction of its own and goes and fades there.
        public void Dismiss()
        {
            _leaving = true;
            _awayLeft = FlyAwayTime;

            // Burst dismisses straight after Build, while _form is still near zero. From here
            // FlyAway keeps full size until the last 0.3 s.
            foreach (var bat in _bats) bat.Transform.localScale = Vector3.one * bat.Size;  // start at full size, not at nothing

            // Measured before unparenting. SetParent with true keeps world positions, so no bat
            // jumps.
            var middle = transform.TransformPoint(Vector3.up * Height);  // the centre of the swarm
            transform.SetParent(null, true);                             // off the model, so they don't follow it

            for (var i = 0; i < _bats.Length; i++)
            {
                // Outward from the centre plus a lift of 0.1 to 0.9, so every bat climbs. A bat
                // exactly at the centre has no outward part and goes straight up.
                var away = (_bats[i].Transform.position - middle).normalized + Vector3.up * Random.Range(0.1f, 0.9f);
                // 5 to 11 units a second, so each bat covers 3.5 to 7.7 units in the 0.7 seconds.
                _bats[i].Away = away.normalized * Random.Range(5.0f, 11f);
            }
        }


        private void Build(int count)
        {
            _mesh = _mesh ? _mesh : BuildMesh();
            _bats = new Bat[count];

            var properties = new MaterialPropertyBlock();
            for (var i = 0; i < count; i++)
            {
                var bat = new GameObject("Bat");
                bat.transform.SetParent(transform, false);
                bat.AddComponent<MeshFilter>().sharedMesh = _mesh;

                var renderer = bat.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = SlayerVfx.BatMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                properties.SetFloat("_Phase", Random.value * Mathf.PI * 2f);   // every bat has its own beat
                renderer.SetPropertyBlock(properties);

                // Speed is in radians a second, and its sign is the direction. The square root of
                // an even random spreads bats evenly over the disc's area rather than bunching
                // them at the middle. Radii run from about 0.16 to 0.7, bob from 0.18 to 0.45.
                _bats[i] = new Bat
                {
                    Transform = bat.transform,
                    Speed = Random.Range(2.5f, 4.5f) * (Random.value < 0.5f ? -1f : 1f),
                    Phase = Random.value * Mathf.PI * 2f,
                    Radius = Radius * Mathf.Sqrt(Random.Range(0.05f, 1f)),
                    Bob = Bob * Random.Range(0.4f, 1f),
                    Size = Random.Range(0.75f, 1.15f),
                };
            }

            Update();   // in the right place before the first frame is drawn
        }


        private void Update()
        {
            var dt = Time.deltaTime;
            if (_leaving) { FlyAway(dt); return; }

            // Fully formed 0.15 s after spawning.
            _form = Mathf.MoveTowards(_form, 1f, dt / FormTime);
            var now = Time.time;

            foreach (var bat in _bats)
            {
                // Time.time is shared by every bat, so only Phase keeps them apart. At 2.5 to 4.5
                // radians a second, a lap takes 1.4 to 2.5 s.
                var angle = now * bat.Speed + bat.Phase;

                // An ellipse 1.25 times as long in z as it is wide. The bob runs at 1.7 times the
                // circling rate, so bob and lap drift apart. The offset is scaled by _form, so
                // bats spread out from the centre as the swarm forms.
                var offset = new Vector3(Mathf.Cos(angle) * bat.Radius,
                                         Mathf.Sin(angle * 1.7f + bat.Phase) * bat.Bob,
                                         Mathf.Sin(angle) * bat.Radius * Length);

                // Facing partly along its circle, partly forward.
                var turn = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Mathf.Sign(bat.Speed);

                bat.Transform.localPosition = Vector3.up * Height + offset * _form;
                // Forward is weighted 1.2 against a tangent of length 1, so the look direction is
                // never zero.
                bat.Transform.localRotation = Quaternion.LookRotation(Vector3.forward * 1.2f + turn, Vector3.up);
                bat.Transform.localScale = Vector3.one * (bat.Size * _form);
            }
        }


        // Each bat flies along its own direction and shrinks away over the last of the time.
        private void FlyAway(float dt)
        {
            _awayLeft -= dt;
            // Destroying the swarm's object takes every bat with it, as they are its children.
            if (_awayLeft <= 0f) { Destroy(gameObject); return; }

            // Full size until 0.3 s are left, then shrinking linearly: with 0.15 s left a bat is
            // half its size.
            var form = Mathf.Clamp01(_awayLeft / ShrinkTime);

            foreach (var bat in _bats)
            {
                bat.Transform.position += bat.Away * dt;
                bat.Transform.rotation = Quaternion.LookRotation(bat.Away, Vector3.up);
                bat.Transform.localScale = Vector3.one * (bat.Size * form);
            }
        }


        // The body as a few triangles along +z from the mouth to the tail, and each wing as the
        // outline given a little thickness, mirrored for the other side. The body is fur; the
        // wings get lighter towards the tips.
        private static Mesh BuildMesh()
        {
            var outline = WingOutline;

            var vertices = new List<Vector3>
            {
                new(0f,    0.012f,  0.125f),   // mouth
                new(-0.03f, 0.065f, 0.095f),
                new(0.03f,  0.065f, 0.095f),
                new(-0.045f, 0.03f, 0.05f),
                new(0.045f,  0.03f, 0.05f),
                new(0f,    0.05f,   0.03f),    // top of the back
                new(-0.045f, -0.025f, 0.05f),  // belly
                new(0.045f,  -0.025f, 0.05f),
                new(0f,    -0.04f,   0f),      // underside of the chest
                new(0f,    0f,      -0.13f),  // tail
            };

            var triangles = new List<int>
            {
                0, 1, 3,      0, 4, 2,      0, 3, 5,      0, 5, 4,
                3, 9, 5,      4, 5, 9,
                0, 6, 3,      0, 4, 7,
                0, 7, 8,      0, 8, 6,
                6, 8, 9,      7, 9, 8,      3, 6, 9,      4, 9, 7,
            };

            // Each outline point adds a pair, even index on top and odd below. The face and edge
            // loops below rely on that order.
            foreach (var side in new[] { 1f, -1f })
            {
                var start = vertices.Count;
                var first = triangles.Count;

                foreach (var point in outline)
                {
                    // Thicker at the root than at the tip.
                    var depth = Mathf.Lerp(0.02f, 0.004f, point.x / WingSpan);
                    vertices.Add(new Vector3(point.x * side, depth, point.y));
                    vertices.Add(new Vector3(point.x * side, -depth, point.y));
                }

                // Top and bottom faces, fanned from the first outline point.
                for (var i = 1; i < outline.Length - 1; i++)
                {
                    var top = start + i * 2;
                    var bottom = top + 1;

                    triangles.AddRange(new[] { start, top, top + 2,    start + 1, bottom + 2, bottom });
                }

                // The edge all the way round.
                for (var i = 0; i < outline.Length; i++)
                {
                    var from = start + i * 2;
                    var to = start + (i + 1) % outline.Length * 2;   // the last edge wraps back to the first point
                    triangles.AddRange(new[] { from, to, from + 1,   to, to + 1, from + 1 });
                }

                // Mirroring turns the winding round, so the other wing's triangles are turned
                // back to face outwards.
                if (side < 0f)
                {
                    for (var i = first; i < triangles.Count; i += 3)
                    {
                        (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]);
                    }
                }
            }

            var colours = new Color32[vertices.Count];
            for (var i = 0; i < colours.Length; i++)
            {
                var distance = Mathf.Abs(vertices[i].x);

                // The first ten vertices are the body and stay fur, so adding body vertices means
                // changing the 10. Wing shades go by distance from the middle: the tip at 0.31 is
                // WingTip, points from 0.175 to 0.21 are WingMiddle, and the rest are WingInner.
                colours[i] = i < 10                        ? Fur
                           : distance > 0.25f              ? WingTip
                           : distance > 0.14f              ? WingMiddle
                           :                                 WingInner;
            }

            var mesh = new Mesh { name = "meshSlayerBat" };
            mesh.SetVertices(vertices);
            mesh.colors32 = colours;
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // The box grows 0.6 in height, 0.3 above and below the modelled shape, and culling
            // goes by that box.
            mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.up * 0.6f);
            // Passing true frees the CPU copy, so the mesh can't be read back from script
            // afterwards.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
