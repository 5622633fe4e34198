// Stand-in for UnityEngine (not Unity): AnimationCurve, Keyframe, Gradient and its keys.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public AnimationCurve() : this(Array.Empty<Keyframe>()) { }
        public Keyframe[] keys
        {
            get => (Keyframe[])k.Clone();
            set { k = (Keyframe[])(value ?? Array.Empty<Keyframe>()).Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }
        }

        // Cubic Hermite between the two keys around t; clamped outside.
        public float Evaluate(float t)
        {
            if (k.Length == 0) return 0f;
            // This curve has no wrap modes: times outside the keys always take the end values,
            // where Unity's pre- and post-wrap modes can also loop or ping-pong.
            if (t <= k[0].time) return k[0].value;
            if (t >= k[^1].time) return k[^1].value;
            int i = 1;
            while (k[i].time < t) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float slope = t1 == t0 ? 0f : (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, slope), new Keyframe(t1, v1, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1)
            => new(new Keyframe(t0, v0), new Keyframe(t1, v1));
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] ck = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] ak = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])ck.Clone();
            set { ck = (GradientColorKey[])value.Clone(); Array.Sort(ck, (a, b) => a.time.CompareTo(b.time)); }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])ak.Clone();
            set { ak = (GradientAlphaKey[])value.Clone(); Array.Sort(ak, (a, b) => a.time.CompareTo(b.time)); }
        }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float t)
        {
            Color c = Pick(ck.Length, i => ck[i].time, i => ck[i].color, t, Color.white);
            c.a = Pick(ak.Length, i => ak[i].time, i => new Color(ak[i].alpha, 0, 0, 0), t, Color.white).r;
            return c;
        }
        Color Pick(int n, Func<int, float> time, Func<int, Color> val, float t, Color none)
        {
            if (n == 0) return none;
            if (t <= time(0)) return val(0);
            for (int i = 1; i < n; i++)
                if (t <= time(i))
                    return mode == GradientMode.Fixed ? val(i)
                        : Color.Lerp(val(i - 1), val(i), (t - time(i - 1)) / Math.Max(1e-6f, time(i) - time(i - 1)));
            return val(n - 1);
        }
    }
}
