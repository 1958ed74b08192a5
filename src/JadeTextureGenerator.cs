/*
 * Builds a square, repeat-wrapped RGBA texture of jade by sampling three offset Perlin fields per
 * pixel: a fractal base that drives hue, saturation, value and alpha, a thresholded cotton field
 * that blends toward off-white and lowers alpha, and a ridged vein field that darkens the colour.
 * Generate combines the caller's Config with fixed per-type TypeParams from ParamsFor, seeds
 * UnityEngine.Random only to pick the noise offsets, and restores the global random state
 * afterwards. GenerateAllTypes copies one Config into each JadeType with consecutive seeds.
 */
using UnityEngine;
using System;
using Random = UnityEngine.Random;

/// <summary>
/// 翡翠种水纹理生成器 — 4 档全白→全绿渐变模型
///
/// 特点：
///   ① 清晰度参数完全可控（FBM 持久度、石纹锐度、棉絮锐度）
///   ② 种子为 -1 时每次生成自动随机种子
///
/// 用法：
///   var tex = JadeTextureGenerator.Generate();                                // 默认玻璃种
///   var tex = JadeTextureGenerator.Generate(new JadeTextureGenerator.Config { jadeType = JadeTextureGenerator.JadeType.Ice }); // 冰种
///   var texs = JadeTextureGenerator.GenerateAllTypes();                       // 4种一键生成
/// </summary>
public static class JadeTextureGenerator
{
    /// <summary>
    /// 种水类型
    /// </summary>
    public enum JadeType
    {
        Glass,
        Ice,
        Glutinous,
        Bean
    }

    /// <summary>
    /// 生成配置 — 可序列化，可在 Inspector 调参
    /// </summary>
    [System.Serializable]
    public class Config
    {
        [Header("种水类型")]
        public JadeType jadeType = JadeType.Glass;

        [Header("纹理尺寸")]
        [Range(64, 1024)] public int textureSize = 256;

        [Header("颜色范围 (Hue 0-360)")]
        [Tooltip("色调下限，绿色系大约 100-160")]
        [Range(0, 360)] public float hueMin = 100f;
        [Tooltip("色调上限")]
        [Range(0, 360)] public float hueMax = 155f;

        [Header("饱和度")]
        [Range(0f, 1f)] public float saturationMin = 0.25f;
        [Range(0f, 1f)] public float saturationMax = 0.65f;

        [Header("亮度")]
        [Range(0f, 1f)] public float brightnessMin = 0.45f;
        [Range(0f, 1f)] public float brightnessMax = 0.92f;

        [Header("清晰度")]
        [Tooltip("FBM 高频衰减比，越大边缘越锐利。0.5=柔和，0.75=清晰")]
        [Range(0.4f, 0.85f)] public float fbmPersistence = 0.5f;
        [Tooltip("棉絮边缘锐度，越大棉絮边界越清晰")]
        [Range(0.5f, 8f)] public float cottonSharpness = 2f;
        [Tooltip("石纹锐度倍数，乘以种水默认值")]
        [Range(0.5f, 4f)] public float veinSharpnessMul = 1f;

        [Header("密度")]
        [Tooltip("底纹频率倍数，越大颗粒越密。1=默认")]
        [Range(0.1f, 5f)] public float grainFreqMul = 1f;
        [Tooltip("棉絮频率倍数，越大棉絮越密。1=默认")]
        [Range(0.1f, 5f)] public float cottonFreqMul = 1f;
        [Tooltip("石纹频率倍数，越大裂纹越密。1=默认")]
        [Range(0.1f, 5f)] public float veinFreqMul = 1f;

        [Header("随机种子")]
        [Tooltip("-1 = 每次随机")]
        public int seed = -1;
    }

    // ========================
    //  种水类型默认参数（按此区间生成，确保全白→全绿渐变）
    // ========================

    private struct TypeParams
    {
        public float baseAlpha;        // 底色透明度
        public float alphaVariation;   // 透明度波动
        public float grainFreq;        // 底纹频率
        public int grainOctaves;       // FBM 层数
        public float grainAmp;         // 底纹饱和度削弱量
        public float cottonThreshold;  // 棉絮阈值
        public float cottonFreq;       // 棉絮频率
        public float cottonIntensity;  // 棉絮最大浓度
        public float veinSharpness;    // 石纹锐度
        public float veinFreq;         // 石纹频率
        public float veinStrength;     // 石纹强度
        public float colorSpread;      // 色调扩散
    }

    /// <summary>
    /// Maps each type to fixed presets that step from Glass to Bean: base alpha falls from 0.92 to
    /// 0.18 while grain amplitude, cotton intensity, vein strength and hue spread rise and the
    /// cotton threshold drops, so more pixels get cotton. Enum values not listed fall back to
    /// Glass.
    /// </summary>
    private static TypeParams ParamsFor(JadeType type)
    {
        return type switch
        {
            JadeType.Glass => new TypeParams
            {
                baseAlpha = 0.92f, alphaVariation = 0.04f,
                grainFreq = 10f, grainOctaves = 1, grainAmp = 0.04f,
                cottonThreshold = 0.95f, cottonFreq = 5f, cottonIntensity = 0.08f,
                veinSharpness = 12f, veinFreq = 4f, veinStrength = 0.02f,
                colorSpread = 8f,
            },
            JadeType.Ice => new TypeParams
            {
                baseAlpha = 0.72f, alphaVariation = 0.10f,
                grainFreq = 6f, grainOctaves = 2, grainAmp = 0.10f,
                cottonThreshold = 0.78f, cottonFreq = 3.5f, cottonIntensity = 0.28f,
                veinSharpness = 10f, veinFreq = 5f, veinStrength = 0.08f,
                colorSpread = 15f,
            },
            JadeType.Glutinous => new TypeParams
            {
                baseAlpha = 0.42f, alphaVariation = 0.14f,
                grainFreq = 3.5f, grainOctaves = 3, grainAmp = 0.20f,
                cottonThreshold = 0.55f, cottonFreq = 2.2f, cottonIntensity = 0.48f,
                veinSharpness = 7f, veinFreq = 3f, veinStrength = 0.12f,
                colorSpread = 25f,
            },
            JadeType.Bean => new TypeParams
            {
                baseAlpha = 0.18f, alphaVariation = 0.08f,
                grainFreq = 1.8f, grainOctaves = 4, grainAmp = 0.35f,
                cottonThreshold = 0.38f, cottonFreq = 1.4f, cottonIntensity = 0.58f,
                veinSharpness = 5f, veinFreq = 2f, veinStrength = 0.18f,
                colorSpread = 40f,
            },
            _ => ParamsFor(JadeType.Glass),
        };
    }

    // ========================
    //  公共方法
    // ========================

    /// <summary>
    /// 生成一张种水底纹纹理（使用 Glass 档默认参数）
    /// </summary>
    public static Texture2D Generate()
    {
        return Generate(new Config());
    }

    /// <summary>
    /// 生成一张种水底纹纹理
    /// </summary>
    public static Texture2D Generate(Config config)
    {
        // A null config means all defaults: Glass, 256 pixels, random seed.
        if (config == null) config = new Config();

        // The global Random state is saved here and restored before returning, so seeding for this
        // texture doesn't change the sequence other code sees.
        Random.State oldState = Random.state;

        // A negative seed takes the tick count, which is also written into the texture name; a
        // seed of zero or above gives the same offsets and so the same texture every time.
        int seed = config.seed >= 0 ? config.seed : System.Environment.TickCount;
        Random.InitState(seed);

        int w = config.textureSize;
        Texture2D tex = new Texture2D(w, w, TextureFormat.RGBA32, true);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.name = $"JadeTex_{config.jadeType}_{seed}";

        TypeParams tp = ParamsFor(config.jadeType);

        // 清晰度参数
        float fbmPersist = config.fbmPersistence;
        float cottonSharp = config.cottonSharpness;
        float veinSharpMul = config.veinSharpnessMul;

        // Each layer gets its own offset in 0..10000, moving it to an unrelated area of Perlin
        // space; these six offsets are the only use of the seed.
        float offGrainX = Random.Range(0f, 10000f);
        float offGrainY = Random.Range(0f, 10000f);
        float offCottonX = Random.Range(0f, 10000f);
        float offCottonY = Random.Range(0f, 10000f);
        float offVeinX = Random.Range(0f, 10000f);
        float offVeinY = Random.Range(0f, 10000f);

        Color[] pixels = new Color[w * w];
        for (int i = 0; i < w; i++)
        {
            // u follows the row i and v the column j, and noise is sampled at (v, u), matching
            // SetPixels' row-by-row order where index i * w + j is x = j, y = i.
            float u = (float)i / w;
            for (int j = 0; j < w; j++)
            {
                float v = (float)j / w;

                // ① 底纹 FBM
                float noiseFBM = FBM(v + offGrainX, u + offGrainY,
                    tp.grainFreq * config.grainFreqMul, tp.grainOctaves, fbmPersist);

                // ② 棉絮（高频噪声 + 低频调制：锐利边缘 × 柔和整体）
                float cottonFreq = tp.cottonFreq * config.cottonFreqMul;
                // The sample at five times the cotton frequency sets the sharp blob edges; the one
                // at the base frequency later scales each blob's strength.
                float noiseCottonHigh = Mathf.PerlinNoise(
                    (v + offCottonX) * cottonFreq * 5f,
                    (u + offCottonY) * cottonFreq * 5f);
                float noiseCottonLow = Mathf.PerlinNoise(
                    (v + offCottonX) * cottonFreq,
                    (u + offCottonY) * cottonFreq);
                float cottonStrength = 0f;
                // Only values above the threshold form cotton; the excess is rescaled to 0..1,
                // bent by the 1/cottonSharpness power, then multiplied by the low sample and the
                // type's intensity. Ice example: threshold 0.78, high 0.89 gives 0.11 / 0.22 =
                // 0.5; with sharpness 2, 0.5^0.5 ≈ 0.707; low 0.6 gives 0.424; times 0.28 ≈ 0.119.
                if (noiseCottonHigh > tp.cottonThreshold)
                {
                    cottonStrength = (noiseCottonHigh - tp.cottonThreshold) / (1f - tp.cottonThreshold);
                    cottonStrength = Mathf.Pow(cottonStrength, 1f / cottonSharp);
                    cottonStrength *= noiseCottonLow;
                    cottonStrength *= tp.cottonIntensity;
                }

                // ③ 石纹（高频脊状裂纹）
                float veinFreq = tp.veinFreq * config.veinFreqMul;
                float noiseVeinHigh = Mathf.PerlinNoise(
                    (v + offVeinX) * veinFreq * 7f,
                    (u + offVeinY) * veinFreq * 7f);
                // Folding the noise around 0.5 gives a ridge that reaches 1 where the noise
                // crosses 0.5 and 0 at its extremes; the high power keeps only the crest as thin
                // lines. Glass example: noise 0.55 gives 0.9, 0.9^12 ≈ 0.28, times 0.02 ≈ 0.006.
                float veinRaw = 1f - Mathf.Abs(noiseVeinHigh - 0.5f) * 2f;
                float veinStrength = Mathf.Pow(veinRaw, tp.veinSharpness * veinSharpMul);
                veinStrength *= tp.veinStrength;

                // ④ 颜色合成
                float hue = Mathf.Lerp(config.hueMin, config.hueMax, noiseFBM) + (noiseFBM - 0.5f) * tp.colorSpread;
                // Hue is the Config range lerped by the base noise plus a spread term centred on
                // noise 0.5, wrapped into 0..360 before the division below. Glass example: noise
                // 0.7 gives 100 + 0.7 × 55 = 138.5, plus 0.2 × 8 = 1.6, so 140.1.
                hue = Mathf.Repeat(hue, 360f);

                // Saturation falls as the base noise rises, by at most grainAmp of the Config
                // range. Bean example: noise 0.6 gives 1 − 0.21 = 0.79, so 0.25 + 0.79 × 0.40 ≈
                // 0.566.
                float sat = Mathf.Lerp(config.saturationMin, config.saturationMax,
                    1f - noiseFBM * tp.grainAmp);

                float val = Mathf.Lerp(config.brightnessMin, config.brightnessMax, noiseFBM);

                Color color = Color.HSVToRGB(hue / 360f, sat, val);

                // 棉絮叠加——偏白
                color = Color.Lerp(color, new Color(0.95f, 0.96f, 0.93f) * val, cottonStrength);

                // 石纹叠加——偏暗绿
                color = Color.Lerp(color, color * 0.75f + new Color(0.12f, 0.14f, 0.10f), veinStrength);

                // 透明度（棉絮处降低透明度）
                float alpha = tp.baseAlpha + (noiseFBM - 0.5f) * tp.alphaVariation * 2f - cottonStrength * 0.15f;
                // Alpha moves by up to ±alphaVariation around baseAlpha with the base noise, drops
                // by 0.15 per unit of cotton strength, and is clamped to 0..1. Glass example:
                // noise 0.7 and no cotton gives 0.92 + 0.2 × 0.04 × 2 = 0.936.
                alpha = Mathf.Clamp01(alpha);

                color.a = alpha;

                pixels[i * w + j] = color;
            }
        }

        tex.SetPixels(pixels);
        tex.Apply(true);

        Random.state = oldState;
        return tex;
    }

    /// <summary>
    /// 一键生成 4 种种水各 1 张纹理
    /// </summary>
    public static Texture2D[] GenerateAllTypes(Config baseConfig = null)
    {
        if (baseConfig == null) baseConfig = new Config();

        // One seed is fixed for the batch and each type uses seed + i, so the textures differ from
        // each other yet the whole set repeats for a fixed base seed.
        int seed = baseConfig.seed >= 0 ? baseConfig.seed : System.Environment.TickCount;
        JadeType[] types = (JadeType[])Enum.GetValues(typeof(JadeType));
        Texture2D[] textures = new Texture2D[types.Length];

        for (int i = 0; i < types.Length; i++)
        {
            // Every Config field except jadeType and seed is copied from baseConfig by hand; a
            // field added to Config stays at its default in this batch unless it is also added
            // here.
            var cfg = new Config
            {
                jadeType = types[i],
                textureSize = baseConfig.textureSize,
                hueMin = baseConfig.hueMin,
                hueMax = baseConfig.hueMax,
                saturationMin = baseConfig.saturationMin,
                saturationMax = baseConfig.saturationMax,
                brightnessMin = baseConfig.brightnessMin,
                brightnessMax = baseConfig.brightnessMax,
                fbmPersistence = baseConfig.fbmPersistence,
                cottonSharpness = baseConfig.cottonSharpness,
                veinSharpnessMul = baseConfig.veinSharpnessMul,
                grainFreqMul = baseConfig.grainFreqMul,
                cottonFreqMul = baseConfig.cottonFreqMul,
                veinFreqMul = baseConfig.veinFreqMul,
                seed = seed + i
            };
            textures[i] = Generate(cfg);
        }
        return textures;
    }

    // ========================
    //  核心算法
    // ========================

    /// <summary>
    /// 分形布朗运动（FBM）
    /// 持久度 persistence 越大 = 高频越强 = 边缘越锐利
    /// </summary>
    private static float FBM(float x, float y, float baseFreq, int octaves, float persistence = 0.5f)
    {
        // Sums octaves of Perlin noise, each at double the frequency and persistence times the
        // previous amplitude, then divides by the summed amplitude so the result stays on the
        // single-noise scale. Example: 3 octaves at 0.5 weigh 1, 0.5 and 0.25 and divide by 1.75;
        // with one octave, as Glass uses, it is plain Perlin noise.
        float value = 0f;
        float amplitude = 1f;
        float maxAmp = 0f;
        float freq = baseFreq;

        for (int i = 0; i < octaves; i++)
        {
            value += Mathf.PerlinNoise(x * freq, y * freq) * amplitude;
            maxAmp += amplitude;
            amplitude *= persistence;
            freq *= 2f;
        }

        return value / maxAmp;
    }
}
