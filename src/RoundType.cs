/// <summary>
/// 回合类型枚举
/// </summary>
public enum RoundType
{
    /// <summary>
    /// Numbering starts at 1, so default(RoundType) is 0 and matches no named round.
    /// </summary>
    CollectJewelry = 1,  // 收集首饰
    BuyStones = 2,       // 购买原石
    ProcessStones = 3    // 加工原石
}
