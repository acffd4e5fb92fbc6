// Stand-in for UnityEngine.AnimationCurve and Gradient: keyed curves (added keys get smooth tangents) and gradient keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        // Keys added with AddKey get smooth tangents: the slope between their neighbours (one-sided at the ends).
        List<Keyframe> list = new List<Keyframe>();
        List<bool> smooth = new List<bool>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => list.ToArray();
            set
            {
                list = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                list.Sort((a, b) => a.time.CompareTo(b.time));
                smooth = new List<bool>(new bool[list.Count]);
            }
        }
        public int length => list.Count;
        public Keyframe this[int index] => list[index];

        public int AddKey(float time, float value)
        {
            int i = 0;
            while (i < list.Count && list[i].time < time) i++;
            if (i < list.Count && list[i].time == time) return -1;
            list.Insert(i, new Keyframe(time, value));
            smooth.Insert(i, true);
            for (int k = Math.Max(0, i - 1); k <= Math.Min(list.Count - 1, i + 1); k++) if (smooth[k]) SmoothTangent(k);
            return i;
        }

        void SmoothTangent(int k)
        {
            int a = Math.Max(0, k - 1), b = Math.Min(list.Count - 1, k + 1);
            float slope = a == b ? 0f : (list[b].value - list[a].value) / (list[b].time - list[a].time);
            var key = list[k];
            key.inTangent = key.outTangent = slope;
            list[k] = key;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null || alphaKeys == null || colorKeys.Length > 8 || alphaKeys.Length > 8)
                throw new ArgumentException("Gradients take 1 to 8 colour keys and 1 to 8 alpha keys.");
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }
    }
}
