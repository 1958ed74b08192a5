/// <summary>
/// 种水类型
/// </summary>
public enum JadeZhongShui
{
    /// <summary>
    /// Values are 0, 1, 2 in declared order, and reordering changes them.
    /// </summary>
    Bo,     // 波性
    Nuo,    // 糯性
    Dou     // 豆性
}
