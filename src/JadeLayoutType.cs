/// <summary>
/// 玉石特殊分布类型
/// </summary>
public enum JadeLayoutType
{
    /// <summary>
    /// Values are 0, 1, 2 in declared order, and reordering changes them.
    /// </summary>
    Crack,      // 裂纹型 - 沿黄金线分布
    SeedWater,  // 种水型 - 核心区域高品质
    ColorBand   // 色带型 - 色彩带状分布
}
