/*
 * These tests cover the static DebugManager, DataEncryption and RoomIdHelper. For DebugManager
 * they check level and category filtering, the 1000-entry history, the log file format and the
 * saved log level. DataEncryption must return null for damaged or foreign text, and RoomIdHelper
 * must round-trip base-62 codes. DebugManager's settings are shared by every test in the process,
 * so each of its tests restores them in a finally block through RestoreDebugManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GalreMex.Utils;
using UnityEngine;
using Xunit;

public class UtilsTests
{
    /// <summary>
    /// The log file path is private and static, so it is read by reflection.
    /// </summary>
    static string LogFile() => (string)typeof(DebugManager).GetField("_logFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// LogAt is indexed with (int)LogLevel, so its order must match the enum, from Debug up to
    /// Fatal.
    /// </summary>
    static readonly Action<string, LogCategory, UnityEngine.Object>[] LogAt =
        { DebugManager.LogDebug, DebugManager.LogInfo, DebugManager.LogWarning, DebugManager.LogError, DebugManager.LogFatal };

    /// <summary>
    /// Restores the settings: minimum level Error, every category on, file logging off, console on
    /// and history empty.
    /// </summary>
    static void RestoreDebugManager()
    {
        DebugManager.SetMinLogLevel(LogLevel.Error);
        foreach (LogCategory c in Enum.GetValues(typeof(LogCategory))) DebugManager.SetCategoryEnabled(c, true);
        DebugManager.SetFileLoggingEnabled(false);
        DebugManager.SetUnityConsoleEnabled(true);
        DebugManager.ClearHistory();
    }

    [Fact]
    public void DebugManagerKeepsHistoryWritesLogFileAndSavesLevel()
    {
        World.Fresh();
        try
        {
            DebugManager.SetMinLogLevel(LogLevel.Info);
            DebugManager.ClearHistory();
            DebugManager.SetFileLoggingEnabled(true);
            DebugManager.LogInfo("stone bought", LogCategory.Save);
            DebugManager.LogError("save failed", LogCategory.Save);

            var history = DebugManager.GetLogHistory();
            Assert.Equal(new[] { "stone bought", "save failed" }, history.Select(e => e.message));
            Assert.Equal(new[] { LogLevel.Info, LogLevel.Error }, history.Select(e => e.level));
            string text = File.ReadAllText(LogFile());
            Assert.Contains("[Info][Save] stone bought" + Environment.NewLine, text);
            // An Error line must be followed by a stack-trace line starting with "   at "; an Info
            // line is not.
            Assert.Contains("[Error][Save] save failed" + Environment.NewLine + "   at ", text);

            DebugManager.SetAndSaveLogLevel(LogLevel.Warning);
            Assert.Equal(LogLevel.Warning, DebugManager.GetLogLevel());
            // The saved level is stored under this PlayerPrefs key, and -1 would mean it was never
            // written.
            Assert.Equal((int)LogLevel.Warning, PlayerPrefs.GetInt("DebugManager_LogLevel", -1));
        }
        finally { RestoreDebugManager(); }
    }

    /// <summary>
    /// In row one, Info under a Warning minimum is dropped. In row two, Warning at a Warning
    /// minimum is kept. In row three, Fatal is dropped even at a Debug minimum, because the Audio
    /// category is off.
    /// </summary>
    [Theory]
    [InlineData(LogLevel.Warning, LogLevel.Info, false, false)]
    [InlineData(LogLevel.Warning, LogLevel.Warning, false, true)]
    [InlineData(LogLevel.Debug, LogLevel.Fatal, true, false)]
    public void DebugManagerFiltersByLevelAndCategory(LogLevel min, LogLevel level, bool categoryOff, bool kept)
    {
        try
        {
            DebugManager.SetMinLogLevel(min);
            DebugManager.SetCategoryEnabled(LogCategory.Audio, !categoryOff);
            DebugManager.ClearHistory();
            LogAt[(int)level]("clip", LogCategory.Audio, null);
            Assert.Equal(kept, DebugManager.GetLogHistory().Any(e => e.message == "clip"));
        }
        finally { RestoreDebugManager(); }
    }

    [Fact]
    public void DebugManagerHistoryKeepsTheLast1000Entries()
    {
        try
        {
            DebugManager.SetMinLogLevel(LogLevel.Debug);
            // The console is turned off so the 1005 entries do not also go to the Unity log.
            DebugManager.SetUnityConsoleEnabled(false);
            DebugManager.ClearHistory();
            for (int i = 0; i < 1005; i++) DebugManager.LogDebug(i.ToString());
            var history = DebugManager.GetLogHistory();
            Assert.Equal(1000, history.Count);
            // Of 1005 entries, the oldest five (0 to 4) are dropped, so the history runs from "5"
            // to "1004".
            Assert.Equal("5", history[0].message);
            Assert.Equal("1004", history[^1].message);
        }
        finally { RestoreDebugManager(); }
    }

    [Fact]
    public void DecryptReturnsNullForTamperedOrForeignText()
    {
        byte[] data = Encoding.UTF8.GetBytes("{\"coins\":42}");
        string text = DataEncryption.Encrypt(data);
        byte[] raw = Convert.FromBase64String(text);
        // Flip copies the bytes each time, so every case changes exactly one bit of the untouched
        // ciphertext.
        string Flip(int i) { var b = (byte[])raw.Clone(); b[i] ^= 1; return Convert.ToBase64String(b); }

        Assert.Equal(data, DataEncryption.Decrypt(text));
        // A bit flipped at the start, in the middle or at the end, or the last 16 bytes cut off,
        // must all give null. So must text that is not base64.
        Assert.Null(DataEncryption.Decrypt(Flip(0)));
        Assert.Null(DataEncryption.Decrypt(Flip(20)));
        Assert.Null(DataEncryption.Decrypt(Flip(raw.Length - 1)));
        Assert.Null(DataEncryption.Decrypt(Convert.ToBase64String(raw[..^16])));
        Assert.Null(DataEncryption.Decrypt("not base64!"));
    }

    /// <summary>
    /// 61 giving "Z" and 62 giving "10" show 62 digits with "Z" as the last. ulong.MaxValue must
    /// round-trip as an 11-character code.
    /// </summary>
    [Theory]
    [InlineData(0UL, "0")]
    [InlineData(61UL, "Z")]
    [InlineData(62UL, "10")]
    [InlineData(ulong.MaxValue, "lYGhA16ahyf")]
    public void RoomIdHelperEncodesAndDecodesBase62(ulong id, string code)
    {
        Assert.Equal(code, RoomIdHelper.Encode(id));
        Assert.Equal(id, RoomIdHelper.Decode(code));
    }

    /// <summary>
    /// An empty string and a code containing '-' both decode to 0, the same value that "0" decodes
    /// to.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("8m-Kx")]
    public void RoomIdHelperDecodesInvalidCodeToZero(string code)
    {
        Assert.Equal(0UL, RoomIdHelper.Decode(code));
    }
}
