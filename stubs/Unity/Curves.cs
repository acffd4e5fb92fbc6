// Stand-in for UnityEngine.AnimationCurve and Gradient: keyed curves evaluated by Hermite splines, gradients by linear blends.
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

        public float Evaluate(float time)
        {
            if (list.Count == 0) return 0f;
            if (time <= list[0].time) return list[0].value;
            if (time >= list[list.Count - 1].time) return list[list.Count - 1].value;
            int i = 1;
            while (list[i].time < time) i++;
            var k0 = list[i - 1]; var k1 = list[i];
            float dt = k1.time - k0.time;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * k0.outTangent * dt
                 + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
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

        // At most eight keys of each kind, as in Unity.
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null || alphaKeys == null || colorKeys.Length > 8 || alphaKeys.Length > 8)
                throw new ArgumentException("Gradients take 1 to 8 colour keys and 1 to 8 alpha keys.");
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colors.Length > 0)
            {
                int i = 0;
                while (i < colors.Length && colors[i].time < time) i++;
                if (i == 0) c = colors[0].color;
                else if (i == colors.Length) c = colors[i - 1].color;
                else { var a = colors[i - 1]; var b = colors[i]; c = Color.Lerp(a.color, b.color, (time - a.time) / (b.time - a.time)); }
            }
            float alpha = 1f;
            if (alphas.Length > 0)
            {
                int i = 0;
                while (i < alphas.Length && alphas[i].time < time) i++;
                if (i == 0) alpha = alphas[0].alpha;
                else if (i == alphas.Length) alpha = alphas[i - 1].alpha;
                else { var a = alphas[i - 1]; var b = alphas[i]; alpha = Mathf.Lerp(a.alpha, b.alpha, (time - a.time) / (b.time - a.time)); }
            }
            c.a = alpha;
            return c;
        }
    }
}
