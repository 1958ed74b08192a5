using UnityEngine;

/// <summary>
/// 音效类型枚举 - 定义所有可用的音效类型
/// </summary>
public enum SfxType
{
    /// <summary>
    /// None is 0, so default and unassigned values are None. The rest count up from 1, and
    /// inserting a value mid-list shifts everything after it.
    /// </summary>
    None = 0,   // 无音效
    
    UIclick,    // UI点击
    Talk, // 对话
    Income, // 入账
    Pay, // 支付
    Blueprint_Open,    // 打开图纸
    Blueprint_Click,  // 选中图纸块
    Blueprint_Close,    // 关闭图纸
    Blueprint_Move,   //移动零件
    Machine_Working_LP,    // 机器工作中
    CutStone,    // 切割玉石
    GetStone,  // 拿起玉石
    ClickStone,  // 点击玉石
    SetStone,   // 放下玉石
    StartGame,    // 开始游戏
    OpenStore,    // 打开店铺
    CloseStore,    // 关闭店铺
    GuideClick,    // 点击新手引导

}
