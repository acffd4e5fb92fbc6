using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SlayerMod {
    /// <summary>One baked character folder: parts/*.bin (rest geometry), anims/<set>.bin (poses), clips.txt binding them together.</summary>
    public class CharacterData {
        public readonly Dictionary<string, PartData> Parts = new Dictionary<string, PartData>();
        public readonly Dictionary<string, ClipData> Clips = new Dictionary<string, ClipData>();
        /// <summary>
        /// Shared by every loaded character, so a part name loaded twice points to the character
        /// loaded last.
        /// </summary>
        private static readonly Dictionary<string, CharacterData> ByPart = new Dictionary<string, CharacterData>();

        /// <summary>Which loaded character carries this part.</summary>
        public static CharacterData OfPart(string part) => ByPart[part];

        public static CharacterData Load(string dataDir) {
            var data = new CharacterData();
            data.Read(dataDir);
            foreach (var part in data.Parts.Keys) ByPart[part] = data;
            return data;
        }

        private void Read(string dataDir) {
            foreach (var file in Directory.GetFiles(Path.Combine(dataDir, "parts"), "*.bin")) {
                var part = ReadPart(file);
                Parts[part.Name] = part;
            }

            var animSets = new Dictionary<string, Dictionary<string, (int frames, float[] pose)>>();
            foreach (var line in File.ReadAllLines(Path.Combine(dataDir, "clips.txt"))) {
                var f = line.Split(' ');
                if (f.Length < 3) continue;
                // Anim sets are cached by name during this Read, so clips that share a set read
                // its file once and share the same pose arrays.
                if (!animSets.TryGetValue(f[1], out var parts)) animSets[f[1]] = parts = ReadAnim(Path.Combine(dataDir, "anims", f[1] + ".bin"));
                // A line reads "<clip> <set> pose:frames ...", and every field after the second is
                // one timeline row.
                var clip = new ClipData { Name = f[0], TimelinePose = new int[f.Length - 2], TimelineEnd = new int[f.Length - 2] };
                var end = 0;
                for (var i = 2; i < f.Length; i++) {
                    var t = f[i].Split(':');
                    clip.TimelinePose[i - 2] = int.Parse(t[0]);
                    // Ends are running sums: "3:10 5:6" gives TimelinePose [3, 5] and TimelineEnd
                    // [10, 16].
                    end += int.Parse(t[1]);
                    clip.TimelineEnd[i - 2] = end;
                }
                // Each part's pose array is stored by reference, and the frame count read with it
                // is not kept.
                foreach (var kv in parts) clip.PartPoses[kv.Key] = kv.Value.pose;
                // A repeated clip name replaces the earlier clip.
                Clips[clip.Name] = clip;
            }
        }

        private static float[] ReadFloats(BinaryReader r, int count) {
            var raw = r.ReadBytes(count * 4);
            var data = new float[count];
            // Floats are copied byte for byte, so the file must hold them in this machine's byte
            // order. A short read leaves the tail of the array zero.
            Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
            return data;
        }

        /// <summary>One shared pose base: every pose of the set as raw floats (frame, bone, 10 floats) per part.</summary>
        private Dictionary<string, (int frames, float[] pose)> ReadAnim(string path) {
            using (var r = new BinaryReader(File.OpenRead(path))) {
                r.ReadString();
                var parts = new Dictionary<string, (int frames, float[] pose)>();
                // Each entry is a part name, a frame count and that many frames of 10 floats per
                // bone.
                var count = r.ReadInt32();
                for (var i = 0; i < count; i++) {
                    var part = r.ReadString();
                    var frames = r.ReadInt32();
                    // Throws if the set names a part that is not in Parts.
                    var bones = Parts[part].BoneNames.Length;
                    parts[part] = (frames, ReadFloats(r, frames * bones * 10));
                }
                return parts;
            }
        }

        /// <summary>Rest geometry straight off the disk: bones, mesh data and the triangle lists of each material section.</summary>
        private static PartData ReadPart(string path) {
            using (var r = new BinaryReader(File.OpenRead(path))) {
                var part = new PartData { Name = r.ReadString() };
                var bones = r.ReadInt32();
                part.BoneNames = new string[bones];
                part.BindT = new Vector3[bones];
                part.BindR = new Quaternion[bones];
                part.BindPoses = new Matrix4x4[bones];
                for (var i = 0; i < bones; i++) {
                    part.BoneNames[i] = r.ReadString();
                    // Per bone: translation (3 floats), rotation as x, y, z, w (4 floats) and
                    // scale (3 floats).
                    var f = ReadFloats(r, 10);
                    part.BindT[i] = new Vector3(f[0], f[1], f[2]);
                    part.BindR[i] = new Quaternion(f[3], f[4], f[5], f[6]);
                    // The inverse of the bone's rest transform, which is the form Unity's
                    // Mesh.bindposes expects.
                    part.BindPoses[i] = Matrix4x4.TRS(part.BindT[i], part.BindR[i], new Vector3(f[7], f[8], f[9])).inverse;
                }
                // The vertex attributes follow as whole blocks, one attribute after another, all
                // sized by this count.
                var n = r.ReadInt32();
                var p = ReadFloats(r, n * 3);
                var nm = ReadFloats(r, n * 3);
                var t = ReadFloats(r, n * 4);
                var u0 = ReadFloats(r, n * 2);
                var u1 = ReadFloats(r, n * 2);
                // Colours take four bytes per vertex in r, g, b, a order.
                var c = r.ReadBytes(n * 4);
                part.Positions = new Vector3[n]; part.Normals = new Vector3[n]; part.Tangents = new Vector4[n];
                part.Uv0 = new Vector2[n]; part.Uv1 = new Vector2[n]; part.Colors = new Color32[n];
                for (var i = 0; i < n; i++) {
                    part.Positions[i] = new Vector3(p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
                    part.Normals[i] = new Vector3(nm[i * 3], nm[i * 3 + 1], nm[i * 3 + 2]);
                    part.Tangents[i] = new Vector4(t[i * 4], t[i * 4 + 1], t[i * 4 + 2], t[i * 4 + 3]);
                    part.Uv0[i] = new Vector2(u0[i * 2], u0[i * 2 + 1]);
                    part.Uv1[i] = new Vector2(u1[i * 2], u1[i * 2 + 1]);
                    part.Colors[i] = new Color32(c[i * 4], c[i * 4 + 1], c[i * 4 + 2], c[i * 4 + 3]);
                }
                part.Weights = new BoneWeight[n];
                for (var i = 0; i < n; i++) {
                    var w = default(BoneWeight);
                    // Weights are interleaved per vertex as four pairs of a 16-bit bone index and
                    // a float weight.
                    w.boneIndex0 = r.ReadUInt16(); w.weight0 = r.ReadSingle();
                    w.boneIndex1 = r.ReadUInt16(); w.weight1 = r.ReadSingle();
                    w.boneIndex2 = r.ReadUInt16(); w.weight2 = r.ReadSingle();
                    w.boneIndex3 = r.ReadUInt16(); w.weight3 = r.ReadSingle();
                    part.Weights[i] = w;
                }
                // Each section is a material name and its triangle index list of 32-bit ints.
                var sections = r.ReadInt32();
                for (var i = 0; i < sections; i++) {
                    var name = r.ReadString();
                    var len = r.ReadInt32();
                    var bytes = r.ReadBytes(len * 4);
                    var tris = new int[len];
                    Buffer.BlockCopy(bytes, 0, tris, 0, bytes.Length);
                    part.Sections.Add((name, tris));
                }
                return part;
            }
        }
    }
}
