using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SlayerMod
{
    public class EnergyWings : GlideLook
    {
        private const string Effect = "sly_233_attack01";
        private const string Texture = "sly_233_attack01";
        private const int Columns = 3, Rows = 4;
        private const int Frame = 4;
        private const int CellsX = 100, CellsY = 75;  // the sprite's cell sampled on this grid
        private const float Span = 1.7f;
        private const float ChordScale = 0.8f;
        // Each wing is a slab this thick rather than a flat sheet.
        private const float Thickness = 0.08f;
        // Each wing bows up towards its tip, by a quadratic.
        private const float Bend = 0.55f;
        // Where along the chord the wing is rooted.
        private const float RootAt = 0.45f;
        // The whole wing tilted by this much.
        private const float AttackAngle = 12f;
        private const float Shoulders = 0.25f;       // along the heading
        private const float Back = 0.22f;     // along the body's up
        private const float Height = 1.25f;   // up off the feet
        private const float Unfold = 0.16f;   // opening
        private const float FoldAway = 0.2f;  // away
        // Brighter for a beat at the start.
        private const float Flash = 0.35f;
        private const float FlashLevel = 4f;
        protected override bool Build()
        {
            // Material and mesh are static, made by the first wings and shared by every later one.
            if (!_material) _material = SlayerVfx.EmitterMaterial(Effect, Texture);
            if (!_material) return false;
            if (!_mesh) _mesh = BuildMesh();

            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            _block = new MaterialPropertyBlock();
            _tint = Energy;
            BatSwarm.Burst(Body, 12);   // a burst of bats where the wings open
            return true;
        }


        protected override bool Show(float dt)
        {
            // Opening from shut takes 0.16 s; closing from fully open takes 0.2 s.
            _open = Mathf.MoveTowards(_open, Closing ? 0f : 1f, dt / (Closing ? FoldAway : Unfold));
            if (Closing && _open <= 0f) return false;

            // Eased out, so half open shows as 0.75.
            var eased = 1f - (1f - _open) * (1f - _open);
            // While opening, a sine bump over the first 0.32 s of Age makes the wings peak 15%
            // larger at 0.16 s.
            var swell = Closing ? eased
                : eased * (1f + 0.15f * Mathf.Sin(Mathf.Clamp01(Age / 0.32f) * Mathf.PI));   // swells once as the wings open

            transform.SetPositionAndRotation(
                Body.position + Vector3.up * Height + Heading * Shoulders + Up * Back,
                Quaternion.LookRotation(Heading, Up));

            // Span follows swell all the way down, but height and chord never shrink below 0.2.
            transform.localScale = new Vector3(swell,
                Mathf.Max(swell, 0.2f), Mathf.Max(swell, 0.2f));

            // Four times as bright at Age 0, falling linearly to normal by 0.35 s: 2.5 at 0.175 s.
            var boost = 1f + 3f * Mathf.Clamp01(1f - Age / Flash);
            _block.SetVector("_Tint", new Vector4(_tint.x * boost, _tint.y * boost, _tint.z * boost, 1f));
            _renderer.SetPropertyBlock(_block);
            return true;
        }

        private static Mesh _mesh;
        private static Material _material;
        private MeshRenderer _renderer;
        private MaterialPropertyBlock _block;
        private Vector4 _tint;
        private float _open;

        // The sprite's outline read from alpha on a grid, then built up as slabs: a top and a
        // bottom face for each run of solid cells in a row, and a wall on every edge of a solid
        // cell that has no solid neighbour. Both wings, mirrored.
        private static Mesh BuildMesh()
        {
            var texture = SlayerVfx.ReadTexture(Texture);
            var (sheetWidth, sheetHeight) = ((float)texture.width, (float)texture.height);
            int width = texture.width / Columns, height = texture.height / Rows;
            // The cell at column 1, row 2 of the 3-by-4 sheet. GetPixels32 runs from the bottom
            // row up, so rows count from the bottom.
            int left = width, bottom = 2 * height;   // cell (1, 2) of the sheet
            var pixels = texture.GetPixels32();

            var solid = new bool[CellsX, CellsY];
            for (int x = 0; x < CellsX; x++)
                for (int y = 0; y < CellsY; y++)
                {
                    // Each grid cell reads the pixel under its centre: with a 300-pixel-wide cell,
                    // x 0 reads column left + 1.
                    var row = bottom + (int)((y + 0.5f) * height / CellsY);
                    var column = left + (int)((x + 0.5f) * width / CellsX);
                    // Alpha over 128 counts as solid.
                    solid[x, y] = pixels[row * texture.width + column].a > 128;
                }
            // Only the pixel copy is used from here on.
            Destroy(texture);

            // The chord follows the cell's shape: a square cell gives 1.36.
            float chord = 1.36f * width / height;

            var pitch = Quaternion.Euler(-AttackAngle, 0f, 0f);

            var uvs = new List<Vector4>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();


            Vector2 Uv(float u, float v)
            {
                return new((left + u * width / CellsX) / sheetWidth,
                            (bottom + v * height / CellsY) / sheetHeight);
            }
            Vector3 Point(float u, float v, float face, float side)
            {
                var t = v / CellsY;
                // Rows run along the span: at the last row t is 1, so the tip sits 1.7 out and
                // 0.55 up. Columns run along the chord, from 0.45 of it ahead of the root to 0.55
                // behind. The whole wing is then tilted 12 degrees.
                return pitch * new Vector3(side * t * Span, Bend * t * t + face * Thickness / 2, (RootAt - u / CellsX) * chord);
            }
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                      Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
            {
                var i = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                foreach (var uv in new[] { uvA, uvB, uvC, uvD })
                    uvs.Add(new Vector4(uv.x, uv.y, 0f, 1f));
                // Two triangles per quad, a-b-c and a-c-d, so the corners must be given in order
                // round the quad.
                triangles.AddRange(new[] { i, i + 1, i + 2,    i, i + 2, i + 3 });
            }
            bool Solid(int x, int y)
            {
                return x >= 0 && y >= 0 && x < CellsX && y < CellsY && solid[x, y];
            }


            foreach (var side in new[] { 1f, -1f })
            {
                for (int row = 0; row < CellsY; row++)
                {
                    for (int col = 0; col < CellsX; col++)
                    {
                        if (!solid[col, row]) continue;

                        // A run of solid cells starts here: one quad on each face for all of it.
                        if (!Solid(col - 1, row))
                        {
                            int end = col;
                            while (Solid(end + 1, row)) end++;

                            foreach (var face in new[] { 1f, -1f })
                                Quad(Point(col, row, face, side), Point(end + 1, row, face, side),
                                     Point(end + 1, row + 1, face, side), Point(col, row + 1, face, side),
                                     Uv(col, row),     Uv(end + 1, row),
                                     Uv(end + 1, row + 1), Uv(col, row + 1));
                        }

                        // Walls on the open edges, coloured from the cell's centre.
                        var centre = Uv(col + 0.5f, row + 0.5f);
                        void Wall(float ax, float ay, float bx, float by)
                        {
                            Quad(Point(ax, ay, 1f, side), Point(bx, by, 1f, side),
                                 Point(bx, by, -1f, side), Point(ax, ay, -1f, side),
                                 centre, centre, centre, centre);
                        }

                        // Beyond the grid counts as open, so cells on the border get walls there.
                        if (!Solid(col - 1, row)) Wall(col, row, col, row + 1);
                        if (!Solid(col + 1, row)) Wall(col + 1, row, col + 1, row + 1);
                        if (!Solid(col, row - 1)) Wall(col, row, col + 1, row);
                        if (!Solid(col, row + 1)) Wall(col, row + 1, col + 1, row + 1);
                    }
                }
            }


            // Up to 100 by 75 cells per wing, each face or wall adding four vertices, for both
            // wings: more than a 16-bit index reaches.
            var mesh = new Mesh
            {
                name = "meshSlayerEnergyWings",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, Enumerable.Repeat(new Vector2(1f, 0f), vertices.Count).ToList());
            mesh.SetColors(Enumerable.Repeat(Color.white, vertices.Count).ToList());
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
