namespace GalreMex.Utils
{
    /// <summary>
    /// 日志分类
    /// </summary>
    public enum LogCategory
    {
        General,        // 通用
        Plant,          // 植物
        Cat,            // 猫
        UI,             // 界面
        Steamworks,     // Steam
        Localization,   // 本地化
        AI,             // AI
        Physics,        // 物理
        Audio,          // 音频
        Network,        // 网络
        Performance,    // 性能
        Save,           // 存档
        Test            // 测试
    }
}
