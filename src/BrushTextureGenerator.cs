/*
 * Builds square white brush textures whose alpha channel holds one of five shapes, and writes such
 * a texture to disk as a PNG. Generate maps each pixel to coordinates normalized around the
 * texture centre and picks an alpha per shape, with hardness setting where the two soft shapes
 * start to fade. SaveAsAsset is independent of Generate and accepts any texture.
 */
using System.IO;
using UnityEngine;

/// <summary>
/// 程序化笔刷纹理生成器
/// 
/// 1. 纹理生成与形状计算：
///    - 支持 5 种形状：圆形、软圆形（渐变）、方形、软方形、菱形
///    - 软边缘效果通过 hardness 参数控制（硬边界 vs 渐变过渡）
///    
/// 2. 资源导出：
///    - SaveAsAsset 将纹理编码为 PNG 写入 Assets/Generated/Brushes
///    
/// 使用示例：
///    Texture2D tex = BrushTextureGenerator.Generate(BrushTextureGenerator.BrushShape.Circle, 64);
/// </summary>
public static class BrushTextureGenerator
{
    public enum BrushShape
    {
        Circle,
        SoftCircle,
        Square,
        SoftSquare,
        Diamond
    }

    /// <summary>
    /// A relative path, so it resolves against the process working directory; SaveAsAsset creates
    /// the folder the first time it is missing.
    /// </summary>
    private const string OutputFolder = "Assets/Generated/Brushes";
    
    
    public static Texture2D Generate(BrushShape shape, int size = 64, float hardness = 0.5f)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        Color[] pixels = new Color[size * size];
        // center and radius are both size/2, so pixel index 0 maps to -1 and the last index maps
        // to 1 - 2/size; for size 64, x = 0 gives dx = -1 and x = 63 gives dx = (63 - 32) / 32 =
        // 0.96875.
        float center = size * 0.5f;
        float radius = center;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // 中心归一化到 [-1, 1]：dx = 列偏离中心，dy = 行偏离中心
                float dx = (x - center) / radius;
                float dy = (y - center) / radius;
                float alpha = 0f;

                switch (shape)
                {
                    case BrushShape.Circle:
                        // 圆形：距离 <= 1 则完全不透明，否则透明
                        alpha = (Mathf.Sqrt(dx * dx + dy * dy) <= 1f) ? 1f : 0f;
                        break;

                    case BrushShape.SoftCircle:
                        {
                            float dist = Mathf.Sqrt(dx * dx + dy * dy);
                            // hardness is the normalized radius of the fully opaque core, and
                            // alpha falls linearly from there to 0 at distance 1; with hardness
                            // 0.5, a pixel at distance 0.75 gets 1 - 0.25 / 0.5 = 0.5. A hardness
                            // of 1 or more never reaches the ramp, because the first branch
                            // already catches every distance up to hardness.
                            float innerRadius = hardness;
                            if (dist <= innerRadius)
                                alpha = 1f;
                            else if (dist <= 1f)
                                alpha = 1f - (dist - innerRadius) / (1f - innerRadius);
                            else
                                alpha = 0f;
                            break;
                        }

                    case BrushShape.Square:
                        // Every normalized coordinate lies between -1 and just under 1, so this
                        // test passes for every pixel and the whole texture comes out opaque.
                        alpha = (Mathf.Abs(dx) <= 1f && Mathf.Abs(dy) <= 1f) ? 1f : 0f;
                        break;

                    case BrushShape.SoftSquare:
                        {
                            // Uses the larger of |dx| and |dy|, so lines of equal alpha are
                            // squares; the ramp follows the same hardness rule as SoftCircle.
                            float maxDist = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
                            float innerSquare = hardness;
                            if (maxDist <= innerSquare)
                                alpha = 1f;
                            else if (maxDist <= 1f)
                                alpha = 1f - ((maxDist - innerSquare) / (1f - innerSquare));
                            else
                                alpha = 0f;
                            break;
                        }

                    case BrushShape.Diamond:
                        // |dx| + |dy| <= 1 gives a square turned 45 degrees whose corners touch
                        // the midpoints of the texture edges.
                        alpha = (Mathf.Abs(dx) + Mathf.Abs(dy)) <= 1f ? 1f : 0f;
                        break;
                }

                // RGB is always white and only alpha carries the shape; the row-major index y *
                // size + x is the layout SetPixels reads.
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        // Apply uploads the CPU-side pixel array to the GPU; without it the returned texture would
        // not show the generated shape.
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }
    
    public static string SaveAsAsset(Texture2D tex, string filename)
    {
        if (!Directory.Exists(OutputFolder))
            Directory.CreateDirectory(OutputFolder);

        string path = Path.Combine(OutputFolder, filename + ".png");
        byte[] png = tex.EncodeToPNG();
        // WriteAllBytes overwrites any existing file with the same name, and the returned path is
        // the relative one built above.
        File.WriteAllBytes(path, png);
        return path;
    }
}
