using System.Collections.Generic;
using UnityEngine;

namespace SlayerMod {
    /// <summary>Rest geometry of one swappable part — bone names, rest pose, mesh with its material sections.</summary>
    public class PartData {
        public string Name;
        public string[] BoneNames;
        /// <summary>
        /// BoneNames, BindT, BindR and BindPoses share one index per bone, the same index
        /// BoneWeight refers to.
        /// </summary>
        public Vector3[] BindT;
        public Quaternion[] BindR;
        /// <summary>Inverses of the bone TRS.</summary>
        public Matrix4x4[] BindPoses;
        public Vector3[] Positions;
        public Vector3[] Normals;
        public Vector4[] Tangents;
        public Vector2[] Uv0;
        public Vector2[] Uv1;
        public Color32[] Colors;
        public BoneWeight[] Weights;
        /// <summary>
        /// Each section is a flat triangle list indexing the shared vertex arrays above.
        /// </summary>
        public List<(string material, int[] indices)> Sections = new List<(string, int[])>();
    }
}
