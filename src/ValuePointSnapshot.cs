using UnityEngine;

/// <summary>
/// 价值点快照：坐标和半径已换算到 Shape 局部空间
/// </summary>
[System.Serializable]
public struct ValuePointSnapshot
{
    public Vector2 localPosition; // Shape 局部坐标
    public float localRadius;     // Shape 局部半径
}
