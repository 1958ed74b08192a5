/*
 * Builds random colour gradients and bakes them into textures one pixel high, for shaders that
 * look a colour up by position. GenerateRandomGradient spreads a random number of colour keys
 * across [0, 1], adds start and end keys, and colours every key through GenerateRandomColor
 * according to the Config's mode, saturation and brightness. GenerateTextureFromGradient then
 * samples the gradient once per column. ApplyToMaterial chains both steps, and the overloads
 * without parameters use a fresh default Config.
 */
using System;
using UnityEngine;
using System.Linq;

/// <summary>
/// 程序化渐变纹理生成工具 - 纯Unity实现
/// 生成随机渐变色的Texture2D，适用于Shader渐变效果
/// </summary>
public static class GradientTextureGenerator
{
    /// <summary>
    /// 渐变配置参数
    /// </summary>
    [Serializable]
    public class Config
    {
        [Header("颜色设置")]
        [Tooltip("颜色模式")]
        public ColorMode colorMode = ColorMode.Jade;

        [Tooltip("最少颜色关键点数")]
        [Range(2, 8)]
        public int minColorKeys = 2;

        [Tooltip("最多颜色关键点数")]
        [Range(2, 8)]
        public int maxColorKeys = 4;

        [Header("纹理设置")]
        [Tooltip("纹理宽度（像素）")]
        [Range(16, 1024)]
        public int textureWidth = 256;


        [Header("高级设置")]
        [Tooltip("饱和度倍数")]
        [Range(0f, 2f)]
        public float saturation = 1f;

        [Tooltip("亮度倍数")]
        [Range(0f, 2f)]
        public float brightness = 1f;
    }

    /// <summary>
    /// 颜色模式枚举
    /// </summary>
    public enum ColorMode
    {
        FullRGB,      // 完全随机RGB
        WarmTones,    // 暖色调（红橙黄）
        CoolTones,    // 冷色调（蓝绿）
        Grayscale,    // 灰度
        Pastel,       // 柔和色调
        Vibrant,      // 鲜艳色调
        Jade          // 玉质色调（适配于翡翠着色器）
    }

    /// <summary>
    /// 生成随机渐变纹理（使用默认配置）
    /// </summary>
    public static Texture2D GenerateRandomGradientTexture()
    {
        return GenerateRandomGradientTexture(new Config());
    }

    /// <summary>
    /// 生成随机渐变纹理（使用自定义配置）
    /// </summary>
    public static Texture2D GenerateRandomGradientTexture(Config config)
    {
        Gradient gradient = GenerateRandomGradient(config);
        return GenerateTextureFromGradient(gradient, config.textureWidth);
    }

    /// <summary>
    /// 从 Gradient 生成纹理
    /// </summary>
    public static Texture2D GenerateTextureFromGradient(Gradient gradient, int textureWidth = 256)
    {
        if (gradient == null)
        {
            Debug.LogWarning("[GradientTextureGenerator] Gradient is null!");
            return null;
        }

        // A width of 1 would divide by zero in the mapping below, so it is raised to 2; at width
        // 256, column 255 samples 255 / 255 = 1, the gradient's exact end.
        textureWidth = Mathf.Max(2, textureWidth);

        // 创建 1D 横向纹理
        Texture2D texture = new Texture2D(textureWidth, 1, TextureFormat.RGBA32, false);
        // Clamp keeps bilinear sampling near the edges from blending the first and last colours
        // together.
        texture.wrapMode = TextureWrapMode.Clamp;

        for (int x = 0; x < textureWidth; x++)
        {
            float normalizedPosition = (float)x / (textureWidth - 1);
            Color color = gradient.Evaluate(normalizedPosition);
            texture.SetPixel(x, 0, color);
        }

        texture.Apply();
        return texture;
    }

    /// <summary>
    /// 为材质设置随机渐变纹理（便捷方法）
    /// </summary>
    public static void ApplyToMaterial(Material material, string propertyName, Config config)
    {
        if (material == null)
        {
            Debug.LogWarning("[GradientTextureGenerator] Material is null!");
            return;
        }

        Texture2D gradientTexture = GenerateRandomGradientTexture(config);
        // The gradient only shows if propertyName matches a texture property of the material's
        // shader.
        material.SetTexture(propertyName, gradientTexture);
    }

    /// <summary>
    /// 生成随机 Gradient
    /// </summary>
    public static Gradient GenerateRandomGradient()
    {
        return GenerateRandomGradient(new Config());
    }

    /// <summary>
    /// 生成随机 Gradient（使用自定义配置）
    /// </summary>
    public static Gradient GenerateRandomGradient(Config config)
    {
        Gradient gradient = new Gradient();

        // 随机颜色关键点数量（最多 6 个，留出起点和终点，Unity Gradient 最多 8 个颜色关键点）
        int colorKeyCount = Mathf.Min(UnityEngine.Random.Range(config.minColorKeys, config.maxColorKeys + 1), 6);

        // 生成颜色关键点
        GradientColorKey[] colorKeys = new GradientColorKey[colorKeyCount];
        // Each key gets its own equal slice of [0, 1] and a random time inside it, so the times
        // come out nondecreasing; with 4 keys, key 2 lands between 0.5 and 0.75.
        float step = 1f / colorKeyCount;

        for (int i = 0; i < colorKeyCount; i++)
        {
            float minTime = i * step;
            float maxTime = (i + 1) * step;
            float time = UnityEngine.Random.Range(minTime, maxTime);

            Color color = GenerateRandomColor(config, time);
            colorKeys[i] = new GradientColorKey(color, time);
        }

        // 确保至少有起点和终点
        Array.Sort(colorKeys, (a, b) => a.time.CompareTo(b.time));

        // Random times almost never hit 0 or 1 exactly, so endpoint keys are usually added, giving
        // up to 8 keys in total, the most a Unity Gradient keeps.
        bool hasStart = colorKeys.Any(k => Mathf.Approximately(k.time, 0f));
        bool hasEnd = colorKeys.Any(k => Mathf.Approximately(k.time, 1f));

        if (!hasStart)
        {
            var list = colorKeys.ToList();
            // Inserted at the front to keep the keys ordered by time; the endpoint colour is drawn
            // independently of its neighbours, as is the end key below.
            list.Insert(0, new GradientColorKey(GenerateRandomColor(config, 0f), 0f));
            colorKeys = list.ToArray();
        }

        if (!hasEnd)
        {
            var list = colorKeys.ToList();
            list.Add(new GradientColorKey(GenerateRandomColor(config, 1f), 1f));
            colorKeys = list.ToArray();
        }

        gradient.colorKeys = colorKeys;

        // Alpha 固定为 1（全不透明）
        gradient.alphaKeys = new GradientAlphaKey[]
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        // 设置渐变模式为平滑过渡
        gradient.mode = GradientMode.Blend;

        return gradient;
    }

    /// <summary>
    /// 生成随机颜色（基于模式）
    /// </summary>
    private static Color GenerateRandomColor(Config config, float position)
    {
        switch (config.colorMode)
        {
            // Half the time the hue is 0 to 60 degrees and otherwise 300 to 360, so the picks sit
            // on either side of red; with the default config every warm key has full saturation
            // and full value.
            case ColorMode.WarmTones:
                // 暖色调（红橙黄）
                return ColorFromHSV(
                    UnityEngine.Random.value > 0.5f ? UnityEngine.Random.Range(0f, 60f) : UnityEngine.Random.Range(300f, 360f),
                    config.saturation,
                    config.brightness
                );

            case ColorMode.CoolTones:
                // 冷色调（蓝绿）
                return ColorFromHSV(
                    UnityEngine.Random.Range(180f, 270f),
                    config.saturation,
                    config.brightness
                );

            case ColorMode.Grayscale:
                // 灰度
                float gray = UnityEngine.Random.value;
                // Multiplying a Color also scales alpha, but the gradient takes its alpha from the
                // separate alpha keys, so the texture stays opaque.
                return new Color(gray, gray, gray) * config.brightness;

            case ColorMode.Pastel:
                // 柔和色调
                return ColorFromHSV(
                    UnityEngine.Random.Range(0f, 360f),
                    config.saturation * 0.3f,
                    0.9f * config.brightness
                );

            case ColorMode.Vibrant:
                // 鲜艳色调
                return ColorFromHSV(
                    UnityEngine.Random.Range(0f, 360f),
                    config.saturation,
                    0.8f * config.brightness
                );
            case ColorMode.Jade:
                // A hue between 60 and 180 degrees, from yellow through green to cyan; saturation
                // and brightness are each drawn at random first and then scaled by the config.
                float jadeHue = UnityEngine.Random.Range(60f, 180f);
                float jadeSat = UnityEngine.Random.Range(0.3f, 0.7f) * config.saturation;
                float jadeBright = UnityEngine.Random.Range(0.4f, 0.9f) * config.brightness;
                return ColorFromHSV(jadeHue, jadeSat, jadeBright);
            // Reached for FullRGB and any other unlisted value; each channel is drawn on its own,
            // and the config's saturation and brightness are not read.
            default: // FullRGB
                return new Color(
                    UnityEngine.Random.value,
                    UnityEngine.Random.value,
                    UnityEngine.Random.value
                );
        }
    }

    /// <summary>
    /// HSV 转 RGB（Unity Color.HSVToRGB 便捷封装）
    /// </summary>
    private static Color ColorFromHSV(float h, float s, float v)
    {
        // Every caller passes hue in degrees, so 300 becomes about 0.833 here.
        return Color.HSVToRGB(h / 360f, s, v);   // Unity 的 HSVToRGB 接受 [0,1] 范围
    }
}
