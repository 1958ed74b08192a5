using UnityEngine;

/// <summary>
/// Mathf 的补充计算
/// </summary>
public static class MathfEx
{
    /// <summary>
    /// 二维平均缩放：|x| 与 |y| 的平均值
    /// </summary>
    public static float AvgScale2D(Vector3 scale)
    {
        return (Mathf.Abs(scale.x) + Mathf.Abs(scale.y)) * 0.5f;
    }
}
