/*
 * Holds one log record — level, category, message and optional stack trace — and stamps it with
 * the local time of creation.
 */
using System;

namespace GalreMex.Utils
{
    /// <summary>
    /// 一条日志记录，创建时记下时间戳
    /// </summary>
    public class LogEntry
    {
        public DateTime timestamp;  // 创建时间
        public LogLevel level;      // 等级
        public LogCategory category; // 分类
        public string message;      // 内容
        public string stackTrace;   // 调用栈（可为空）

        public LogEntry(LogLevel level, LogCategory category, string message, string stackTrace, UnityEngine.Object context)
        {
            // DateTime.Now gives local time, taken once when the entry is constructed.
            timestamp = DateTime.Now;
            this.level = level;
            this.category = category;
            this.message = message;
            this.stackTrace = stackTrace;
        }
    }
}
