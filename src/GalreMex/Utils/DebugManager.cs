/*
 * Static logger that drops messages below a minimum level or in a disabled category, keeps the
 * latest entries in memory, and writes formatted lines to the Unity console and, when switched on,
 * to a per-run log file. The static constructor enables every category, fixes the file path and
 * loads the minimum level from PlayerPrefs, falling back to Error. Every public Log method funnels
 * into the private Log, which filters, records history under a lock, then routes output. Error,
 * fatal and exception entries carry a stack trace that only the file output prints.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
namespace GalreMex.Utils
{
public static class DebugManager
{
    /// <summary>
    /// Initial value only: InitializeManager overwrites it on both branches, so a fresh install
    /// starts at Error, not Debug.
    /// </summary>
    private static LogLevel _minLogLevel = LogLevel.Debug;
    /// <summary>
    /// Field initializers run before the static constructor body, so this set exists when
    /// InitializeManager adds every category to it.
    /// </summary>
    private static HashSet<LogCategory> _enabledCategories = new HashSet<LogCategory>();
    /// <summary>
    /// Off by default; entries reach the file only after SetFileLoggingEnabled(true).
    /// </summary>
    private static bool _enableFileLogging = false;
    private static bool _enableUnityConsole = true;
    private static string _logFilePath = "";
    private static readonly object _lockObject = new object();
    private static readonly List<LogEntry> _logHistory = new List<LogEntry>();
    /// <summary>
    /// Log trims the oldest entry once the count passes this, so at most 1000 entries are kept.
    /// </summary>
    private static readonly int _maxHistoryCount = 1000;

    // 颜色映射
    private static readonly Dictionary<LogLevel, string> _levelColors = new Dictionary<LogLevel, string>
    {
        { LogLevel.Debug,   "white" },
        { LogLevel.Info,    "cyan" },
        { LogLevel.Warning, "yellow" },
        { LogLevel.Error,   "red" },
        { LogLevel.Fatal,   "magenta" }
    };

    private static readonly Dictionary<LogCategory, string> _categoryColors = new Dictionary<LogCategory, string>
    {
        { LogCategory.General,       "white" },
        { LogCategory.Plant,       "green" },
        { LogCategory.Cat,          "orange" },
        { LogCategory.UI,           "purple" },
        { LogCategory.Steamworks,   "gray" },
        { LogCategory.Localization, "brown" },
        { LogCategory.AI,           "lime" },
        { LogCategory.Physics,      "navy" },
        { LogCategory.Audio,        "teal" },
        { LogCategory.Network,      "olive" },
        { LogCategory.Performance,  "maroon" },
        { LogCategory.Save,         "blue" },
        { LogCategory.Test,         "silver" }
    };

    /// <summary>
    /// PlayerPrefs key read at static init and written by SetAndSaveLogLevel, so a saved level
    /// survives restarts.
    /// </summary>
    private const string LOG_LEVEL_KEY = "DebugManager_LogLevel";

    static DebugManager()
    {
        InitializeManager();
    }

    /// <summary>
    /// Builds the path as persistentDataPath/Logs/Meow_&lt;yyyyMMdd_HHmmss&gt;.log from the local
    /// start time, so each run gets its own file, and creates the Logs folder up front, which does
    /// nothing if it already exists.
    /// </summary>
    private static void InitializeManager()
    {

        // 默认启用所有分类
        foreach (LogCategory category in Enum.GetValues(typeof(LogCategory)))
        {
            _enabledCategories.Add(category);
        }

        // 设置文件路径
        _logFilePath = System.IO.Path.Combine(
            Application.persistentDataPath,
            "Logs",
            $"Meow_{DateTime.Now:yyyyMMdd_HHmmss}.log"
        );

        // 确保日志目录存在
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_logFilePath));

        // Without a saved key the minimum falls back to Error; with one, the stored integer is
        // cast straight back to LogLevel.
        if (PlayerPrefs.HasKey(LOG_LEVEL_KEY))
        {
            _minLogLevel = (LogLevel)PlayerPrefs.GetInt(LOG_LEVEL_KEY, (int)LogLevel.Error);
        }
        else
        {
            _minLogLevel = LogLevel.Error;
        }
    }

    /// <summary>
    /// Changes the filter for this session only; the next run reloads the PlayerPrefs value.
    /// </summary>
    public static void SetMinLogLevel(LogLevel level)
    {
        _minLogLevel = level;
    }
    /// <summary>
    /// Persists the integer value at once with PlayerPrefs.Save so the static constructor restores
    /// this level on the next launch.
    /// </summary>
    public static void SetAndSaveLogLevel(LogLevel level)
    {
        _minLogLevel = level;
        PlayerPrefs.SetInt(LOG_LEVEL_KEY, (int)level);
        PlayerPrefs.Save();
    }
    public static LogLevel GetLogLevel()
    {
        return _minLogLevel;
    }
    public static int GetLogLevelIndex()
    {
        return (int)_minLogLevel;
    }

    /// <summary>
    /// Backed by a HashSet, so enabling an enabled category or disabling a disabled one changes
    /// nothing.
    /// </summary>
    public static void SetCategoryEnabled(LogCategory category, bool enabled)
    {
        if (enabled)
        {
            _enabledCategories.Add(category);
        }
        else
        {
            _enabledCategories.Remove(category);
        }
    }

    public static void SetFileLoggingEnabled(bool enabled)
    {
        _enableFileLogging = enabled;
    }

    /// <summary>
    /// When off, entries are still filtered, kept in history and, if enabled, written to file.
    /// </summary>
    public static void SetUnityConsoleEnabled(bool enabled)
    {
        _enableUnityConsole = enabled;
    }

    /// <summary>
    /// 清空日志历史
    /// </summary>
    public static void ClearHistory()
    {
        lock (_lockObject)
        {
            _logHistory.Clear();
        }
    }

    /// <summary>
    /// 获取日志历史
    /// </summary>
    public static List<LogEntry> GetLogHistory()
    {
        // Returns a new list built under the lock, so callers can iterate it while other threads
        // keep logging.
        lock (_lockObject)
        {
            return new List<LogEntry>(_logHistory);
        }
    }

    #region 主要日志方法
    
    /// <summary>
    /// HideInCallstack lets Unity's console hide these wrapper frames so a log points at its
    /// caller.
    /// </summary>
    [HideInCallstack]
    public static void LogDebug(string message, LogCategory category = LogCategory.General, UnityEngine.Object context = null)
    {
        Log(LogLevel.Debug, category, message, null, context);
    }

    [HideInCallstack]
    public static void LogInfo(string message, LogCategory category = LogCategory.General, UnityEngine.Object context = null)
    {
        Log(LogLevel.Info, category, message, null, context);
    }

    [HideInCallstack]
    public static void LogWarning(string message, LogCategory category = LogCategory.General, UnityEngine.Object context = null)
    {
        Log(LogLevel.Warning, category, message, null, context);
    }

    [HideInCallstack]
    public static void LogError(string message, LogCategory category = LogCategory.General, UnityEngine.Object context = null)
    {
        // ExtractStackTrace captures the stack at this call; it is stored on the entry but printed
        // only by OutputToFile.
        Log(LogLevel.Error, category, message, StackTraceUtility.ExtractStackTrace(), context);
    }

    [HideInCallstack]
    public static void LogFatal(string message, LogCategory category = LogCategory.General, UnityEngine.Object context = null)
    {
        Log(LogLevel.Fatal, category, message, StackTraceUtility.ExtractStackTrace(), context);
    }

    [HideInCallstack]
    public static void LogException(Exception exception, LogCategory category = LogCategory.General, UnityEngine.Object context = null)
    {
        // Logged at Error level with the exception's own stack trace rather than the current one;
        // a null trace simply adds no lines to the file.
        Log(LogLevel.Error, category, $"Exception: {exception.Message}", exception.StackTrace, context);
    }

    #endregion

    #region 内部实现

    /// <summary>
    /// Both filters run before any entry is built, so rejected messages cost no allocation, and
    /// history is recorded even when both outputs are off.
    /// </summary>
    [HideInCallstack]
    private static void Log(LogLevel level, LogCategory category, string message, string stackTrace = null, UnityEngine.Object context = null)
    {
        // 检查是否应该记录此级别的日志
        if (level < _minLogLevel)
        {
            // Compares underlying enum integers: with the minimum at Error, any level whose value
            // is lower is dropped.
            return;
        }

        // 检查分类是否启用
        if (!_enabledCategories.Contains(category))
        {
            // A disabled category is dropped whatever the level, Error and Fatal included.
            return;
        }

        // 创建日志条目
        var entry = new LogEntry(level, category, message, stackTrace, context);

        // 添加到历史记录
        lock (_lockObject)
        {
            _logHistory.Add(entry);
            // Adding first and then trimming keeps the count at 1000: the 1001st entry evicts the
            // oldest.
            if (_logHistory.Count > _maxHistoryCount)
            {
                _logHistory.RemoveAt(0);
            }
        }

        // 格式化消息
        string formattedMessage = FormatLogMessage(entry);

        // 输出到Unity控制台
        if (_enableUnityConsole)
        {
            OutputToUnityConsole(level, formattedMessage, context);
        }

        // 输出到文件
        if (_enableFileLogging)
        {
            OutputToFile(entry);
        }
    }

    /// <summary>
    /// Produces text such as "[14:03:07.125][Warning][UI] Panel missing": time of day only, with no
    /// date and no stack trace.
    /// </summary>
    private static string FormatLogMessage(LogEntry entry)
    {
        var message = new StringBuilder();

        // 时间戳
        message.Append($"[{entry.timestamp:HH:mm:ss.fff}]");

        // 日志等级
        message.Append($"[{entry.level}]");

        // 分类
        message.Append($"[{entry.category}] ");

        // 原始消息
        message.Append(entry.message);

        return message.ToString();
    }

    [HideInCallstack]
    private static void OutputToUnityConsole(LogLevel level, string message, UnityEngine.Object context)
    {
        // Debug and Info share Debug.Log, Error and Fatal share Debug.LogError; a value matching
        // no case prints nothing.
        switch (level)
        {
            case LogLevel.Debug:
            case LogLevel.Info:
                Debug.Log(message, context);
                break;
                
            case LogLevel.Warning:
                Debug.LogWarning(message, context);
                break;
                
            case LogLevel.Error:
            case LogLevel.Fatal:
                Debug.LogError(message, context);
                break;
        }
    }

    /// <summary>
    /// Appends one entry per call with a full date prefix, the stack trace on the following lines
    /// if present, and a trailing newline so the next entry starts on its own line; AppendAllText
    /// creates the file on first write.
    /// </summary>
    private static void OutputToFile(LogEntry entry)
    {
        try
        {
            var formattedMessage = $"[{entry.timestamp:yyyy-MM-dd HH:mm:ss.fff}][{entry.level}][{entry.category}] {entry.message}";
            
            if (!string.IsNullOrEmpty(entry.stackTrace))
            {
                formattedMessage += Environment.NewLine + entry.stackTrace;
            }

            formattedMessage += Environment.NewLine;

            System.IO.File.AppendAllText(_logFilePath, formattedMessage, Encoding.UTF8);
        }
        catch (Exception e)
        {
            // Reports through Debug.LogError directly instead of Log, so a failing write cannot
            // recurse into another file write.
            Debug.LogError($"Failed to write to log file: {e.Message}");
        }
    }

    #endregion
}

/// <summary>
/// Sample component showing each logging call; every message it sends passes through the same level
/// and category filters.
/// </summary>
public class DebugManagerExample : MonoBehaviour
{
    void Start()
    {
        // 基本用法
        DebugManager.LogInfo("This is a general message");
        DebugManager.LogWarning("This is a warning");
        DebugManager.LogError("This is an error");

        // 带上下文
        DebugManager.LogInfo("Message with context", LogCategory.General, this);

        // 异常处理
        try
        {
            throw new System.Exception("Test exception");
        }
        catch (Exception e)
        {
            // LogException logs at Error with the Test category and this component as the console
            // context.
            DebugManager.LogException(e, LogCategory.Test, this);
        }
    }

    /// <summary>
    /// Each call uses Info level, so none appear while the minimum level is above Info.
    /// </summary>
    private void DemonstrateCategories()
    {
        // 通用
        DebugManager.LogInfo("General information");

        // 游戏逻辑
        DebugManager.LogInfo("Cat action performed", LogCategory.Cat);
        DebugManager.LogInfo("Room updated", LogCategory.Plant);
        DebugManager.LogInfo("UI element clicked", LogCategory.UI);

        // 系统功能
        DebugManager.LogInfo("Steam achievement unlocked", LogCategory.Steamworks);
        DebugManager.LogInfo("Language changed", LogCategory.Localization);

        // 技术系统
        DebugManager.LogInfo("AI decision made", LogCategory.AI);
        DebugManager.LogInfo("Physics collision detected", LogCategory.Physics);
        DebugManager.LogInfo("Audio clip played", LogCategory.Audio);

        // 网络和性能
        DebugManager.LogInfo("Network message received", LogCategory.Network);
        DebugManager.LogInfo("Performance metrics updated", LogCategory.Performance);

        // 测试
        DebugManager.LogInfo("Test completed", LogCategory.Test);
    }

    private void DemonstrateLogLevels()
    {
        DebugManager.LogDebug("Debug level - detailed information");
        DebugManager.LogInfo("Info level - general information");
        DebugManager.LogWarning("Warning level - potential issue");
        DebugManager.LogError("Error level - error occurred");
        DebugManager.LogFatal("Fatal level - critical error");
    }

    /// <summary>
    /// ContextMenu runs these demos from the component's context menu in the Inspector.
    /// </summary>
    [ContextMenu("Test All Categories")]
    void TestAllCategories()
    {
        DemonstrateCategories();
    }

    [ContextMenu("Test All Log Levels")]
    void TestAllLogLevels()
    {
        DemonstrateLogLevels();
    }
}
}
