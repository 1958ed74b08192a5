// Stand-in for the engine's Color, Gradient and AnimationCurve: plain code so the game's scripts run here.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);

        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);

        /// <summary>Blends every channel, alpha included; t is clamped to [0, 1].</summary>
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        /// <summary>Hue, saturation and value in [0, 1] to an opaque colour.</summary>
        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = (h - MathF.Floor(h)) * 6f;
            int i = (int)sector % 6;
            float f = sector - MathF.Floor(sector);
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }
    }

    /// <summary>
    /// Only Blend exists here, and Evaluate never reads mode.
    /// </summary>
    public enum GradientMode { Blend }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour keys and alpha keys along 0..1; Evaluate blends linearly between neighbouring keys.</summary>
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set
            {
                _colorKeys = (GradientColorKey[])value.Clone();
                Array.Sort(_colorKeys, (k1, k2) => k1.time.CompareTo(k2.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set
            {
                _alphaKeys = (GradientAlphaKey[])value.Clone();
                Array.Sort(_alphaKeys, (k1, k2) => k1.time.CompareTo(k2.time));
            }
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = _colorKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _colorKeys[i].time < time) i++;
                if (i == 0) c = _colorKeys[0].color;
                else if (i == n) c = _colorKeys[n - 1].color;
                else
                {
                    GradientColorKey k0 = _colorKeys[i - 1], k1 = _colorKeys[i];
                    c = Color.Lerp(k0.color, k1.color, (time - k0.time) / (k1.time - k0.time));
                }
            }

            float alpha = 1f;
            n = _alphaKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _alphaKeys[i].time < time) i++;
                if (i == 0) alpha = _alphaKeys[0].alpha;
                else if (i == n) alpha = _alphaKeys[n - 1].alpha;
                else
                {
                    GradientAlphaKey k0 = _alphaKeys[i - 1], k1 = _alphaKeys[i];
                    alpha = Mathf.Lerp(k0.alpha, k1.alpha, (time - k0.time) / (k1.time - k0.time));
                }
            }

            c.a = alpha;
            return c;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>
    /// Keys made from (time, value) have flat tangents, so between two keys the curve eases in and
    /// out (a smoothstep); before the first key and after the last it holds their values.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve() : this(new Keyframe[0]) { }

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = (Keyframe[])keys.Clone();
            Array.Sort(_keys, (k1, k2) => k1.time.CompareTo(k2.time));
        }

        public float Evaluate(float time)
        {
            int n = _keys.Length;
            if (n == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[n - 1].time) return _keys[n - 1].value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe k0 = _keys[i - 1], k1 = _keys[i];
            float s = (time - k0.time) / (k1.time - k0.time);
            return k0.value + (k1.value - k0.value) * s * s * (3f - 2f * s);
        }
    }
}
