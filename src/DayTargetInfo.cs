/// <summary>
/// 玩家当前日期的相关目标信息。
/// </summary>
public struct DayTargetInfo
{
    /// <summary>
    /// default(DayTargetInfo) has every flag false and both numbers 0, meaning no target.
    /// </summary>
    public bool hasTarget;         // 当日是否有借款目标
    public int targetAmount;      // 目标额度
    public int targetDay;         // 目标偿还第几天
    public bool isRepaymentToday; // 今日是否为偿还日
    public bool isLastTarget;    // 是否大目标
}
