namespace GalreMex.Utils
{
    /// <summary>
    /// 日志等级（由低到高）
    /// </summary>
    public enum LogLevel
    {
        Debug,      // 调试
        Info,       // 信息
        Warning,    // 警告
        Error,      // 错误
        Fatal       // 致命
    }
}
