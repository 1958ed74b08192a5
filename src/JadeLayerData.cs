/*
 * Serializable snapshot of one jade layer with no Unity object references: its layout
 * classification, name-based visual references, placement, value points and tint, kept so a
 * jewelry piece can rebuild the layer later.
 */
using UnityEngine;
using System;

/// <summary>
/// 翡翠层子物体的运行时数据快照。
/// 在切割翡翠时，将 Jade 组上当前激活的每个内层视觉子物体
/// 对应的 JadeLayout 数据和坐标转换结果提取到此结构中，
/// 挂载到生成的首饰物体上，供首饰根组件运行时使用。
/// </summary>
[Serializable]
public class JadeLayerData
{
#region 布局数据

    /// <summary>
    /// Classification copied from a layout. zhongShui and crackSize only carry meaning for their
    /// matching layoutType, and JadeJewelry's reconstruction reads none of the three.
    /// </summary>
    [Header("布局数据")]
    [Tooltip("布局类型（Crack/SeedWater/ColorBand）")]
    public JadeLayoutType layoutType;

    [Tooltip("种水等级（仅 SeedWater 有效，其他类型忽略此字段）")]
    public JadeZhongShui zhongShui;

    [Tooltip("裂大小（仅 Crack 有效，其他类型忽略此字段）")]
    public CrackSize crackSize;

#endregion

#region 视觉标识（字符串名称，由 ConfigManager 解析）

    /// <summary>
    /// Resources are stored as names rather than references, so the snapshot survives serialization
    /// and is resolved at rebuild time.
    /// </summary>
    [Header("视觉标识（字符串，由 ConfigManager 查找加载）")]
    [Tooltip("Sprite 名称，用于通过 ConfigManager 查找对应 Sprite 资源")]
    public string spriteName;

    [Tooltip("材质名称，用于通过 ConfigManager 查找对应 Material 资源")]
    public string materialName;

    [Tooltip("相对组根节点的本地坐标")]
    public Vector2 localPosition;

    [Tooltip("本地 Z 轴旋转角度")]
    public float localRotationZ;

    [Tooltip("排序序号")]
    public int sortingOrder;

#endregion

#region 价值点

    [Tooltip("价值点快照数组，坐标和半径已转换到 Shape 局部空间")]
    public ValuePointSnapshot[] valuePoints = Array.Empty<ValuePointSnapshot>();

#endregion

#region 视觉重建参数

    /// <summary>
    /// The defaults, white and "Default", leave a layer untinted on the default sorting layer when
    /// a snapshot does not set them.
    /// </summary>
    [Header("视觉重建参数")]
    [Tooltip("从 SpriteRenderer.color 读取的染色颜色")]
    public Color tint = Color.white;

    [Tooltip("排序层名称")]
    public string sortingLayerName = "Default";

#endregion
}
