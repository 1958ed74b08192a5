/*
 * Reads and writes two save files in a Saves folder under the persistent data path. Game data is
 * serialized to JSON and written encrypted through DataEncryption, while settings are written as
 * plain JSON. Awake creates the folder once, and the default-path game save relies on it still
 * being there. Loading tells encrypted text from plain JSON by checking for encryption first, and
 * a plain JSON game save at the default path is re-saved in encrypted form on load. Every load and
 * save catches and logs exceptions: loads fall back to a new GameData or SettingsData, and saves
 * give the caller no result.
 */
using System.IO;
using System.Text;
using GalreMex;
using GalreMex.Utils;
using UnityEngine;

public class SaveManager : SingletonMono<SaveManager>
{
    private const string SAVE_FOLDER = "Saves"; // 存档文件夹
    private const string GAME_DATA_FILE = "gamedata.gdat"; // 游戏数据文件
    private const string SETTINGS_DATA_FILE = "settings.gdat"; // 设置文件

    /// <summary>
    /// 获取存档文件夹路径
    /// </summary>
    private string SaveFolderPath
    {
        // The path is recomputed on every access, and both file paths below are built from it.
        get { return PathUtil.GetPersistentDataPath(SAVE_FOLDER); }
    }

    /// <summary>
    /// 获取游戏数据文件路径
    /// </summary>
    private string GameDataPath
    {
        get { return Path.Combine(SaveFolderPath, GAME_DATA_FILE); }
    }

    /// <summary>
    /// 获取设置文件路径
    /// </summary>
    private string SettingsDataPath
    {
        get { return Path.Combine(SaveFolderPath, SETTINGS_DATA_FILE); }
    }

    protected override void Awake()
    {
        base.Awake();
        // The folder is created up front so the default-path SaveGameData does not have to create
        // it; if the folder is removed later, that save fails and only logs an error.
        EnsureSaveFolderExists();
    }

    /// <summary>
    /// 确保存档文件夹存在，如果不存在则创建
    /// </summary>
    private void EnsureSaveFolderExists()
    {
        if (!Directory.Exists(SaveFolderPath))
        {
            Directory.CreateDirectory(SaveFolderPath);
        }
    }

    /// <summary>
    /// 保存游戏数据（课程表、金币等）
    /// </summary>
    public void SaveGameData(GameData data)
    {
        try
        {
            // The pretty-printed JSON is what gets encrypted; the encrypted result is a string,
            // and writing it replaces any existing file.
            string json = JsonUtility.ToJson(data, true);

            // 加密并保存
            string encryptedData = DataEncryption.Encrypt(Encoding.UTF8.GetBytes(json));
            File.WriteAllText(GameDataPath, encryptedData);

            DebugManager.LogInfo($"游戏数据已保存到: {GameDataPath}", LogCategory.Save);
        }
        catch (System.Exception e)
        {
            // The error is only logged; the caller gets no signal that the save did not happen.
            DebugManager.LogError($"保存游戏数据失败: {e.Message}", LogCategory.Save);
        }
    }



    /// <summary>
    /// 加载游戏数据（课程表、金币等）
    /// 自动识别并处理明文/密文
    /// </summary>
    public GameData LoadGameData()
    {
        // A missing file is not treated as an error: a new GameData with its default values is
        // returned, the same fallback used for every failure below.
        if (!File.Exists(GameDataPath))
        {
            DebugManager.LogWarning("未找到游戏数据文件，返回默认值", LogCategory.Save);
            return new GameData();
        }

        try
        {
            string fileContent = File.ReadAllText(GameDataPath);

            // 判断是否加密
            if (DataEncryption.IsEncrypted(fileContent))
            {
                // 密文：解密后反序列化
                byte[] decryptedData = DataEncryption.Decrypt(fileContent);
                // A null result from Decrypt is treated as a failed decryption and falls back to
                // defaults instead of being passed on to UTF-8 decoding.
                if (decryptedData == null)
                {
                    DebugManager.LogError("解密游戏数据失败，返回默认值", LogCategory.Save);
                    return new GameData();
                }

                // The decrypted bytes are read as UTF-8, matching the encoding used when the save
                // was written.
                string json = Encoding.UTF8.GetString(decryptedData);
                GameData data = JsonUtility.FromJson<GameData>(json);
                return data;
            }
            else if (DataEncryption.IsJsonFormat(fileContent))
            {
                // 明文JSON：直接反序列化，并重新保存为加密格式
                GameData data = JsonUtility.FromJson<GameData>(fileContent);
                // Re-saving here replaces the plain-text file with the encrypted form; if that
                // save fails it is only logged, and the data just read is still returned.
                SaveGameData(data); // 转换为加密格式
                return data;
            }
            else
            {
                // 既不是JSON也不是加密格式
                DebugManager.LogError("无法识别的存档格式，返回默认值", LogCategory.Save);
                return new GameData();
            }
        }
        catch (System.Exception e)
        {
            DebugManager.LogError($"加载游戏数据失败: {e.Message}，返回默认值", LogCategory.Save);
            return new GameData();
        }
    }

    /// <summary>
    /// 保存设置数据（音量等）
    /// </summary>
    public void SaveSettings(SettingsData data)
    {
        try
        {
            string json = JsonUtility.ToJson(data, true);
            // Settings bypass DataEncryption and are written as readable JSON, and LoadSettings
            // reads them back the same way.
            File.WriteAllText(SettingsDataPath, json);
            DebugManager.LogInfo($"设置已保存到: {SettingsDataPath}", LogCategory.Save);
        }
        catch (System.Exception e)
        {
            DebugManager.LogError($"保存设置失败: {e.Message}", LogCategory.Save);
        }
    }

    /// <summary>
    /// 加载设置数据（音量等）
    /// </summary>
    public SettingsData LoadSettings()
    {
        if (!File.Exists(SettingsDataPath))
        {
            DebugManager.LogWarning("未找到设置文件，返回默认值", LogCategory.Save);
            return new SettingsData();
        }

        try
        {
            string json = File.ReadAllText(SettingsDataPath);
            // The file content goes straight to JsonUtility with no plain/encrypted check like the
            // one in LoadGameData.
            SettingsData data = JsonUtility.FromJson<SettingsData>(json);
            DebugManager.LogInfo("设置已加载", LogCategory.Save);
            return data;
        }
        catch (System.Exception e)
        {
            DebugManager.LogError($"加载设置失败: {e.Message}，返回默认值", LogCategory.Save);
            return new SettingsData();
        }
    }

    /// <summary>
    /// 删除所有存档
    /// </summary>
    public void DeleteAllSaves()
    {
        try
        {
            // Each file is checked on its own, so a missing game data file does not stop the
            // settings file from being deleted; the Saves folder itself is left in place.
            if (File.Exists(GameDataPath))
            {
                File.Delete(GameDataPath);
            }

            if (File.Exists(SettingsDataPath))
            {
                File.Delete(SettingsDataPath);
            }

            DebugManager.LogInfo("所有存档已删除", LogCategory.Save);
        }
        catch (System.Exception e)
        {
            DebugManager.LogError($"删除存档失败: {e.Message}", LogCategory.Save);
        }
    }

    /// <summary>
    /// 检查游戏数据存档是否存在
    /// </summary>
    public bool HasGameData()
    {
        return File.Exists(GameDataPath);
    }

    /// <summary>
    /// 检查设置文件是否存在
    /// </summary>
    public bool HasSettings()
    {
        return File.Exists(SettingsDataPath);
    }

    /// <summary>
    /// 从自定义路径加载游戏数据
    /// 自动识别并处理明文/密文
    /// </summary>
    public GameData LoadGameData(string customPath)
    {
        // This overload follows the default-path load, except that a plain JSON file is returned
        // without being re-saved, so the file at customPath is left unchanged.
        if (!File.Exists(customPath))
        {
            DebugManager.LogWarning($"未找到游戏数据文件: {customPath}，返回默认值", LogCategory.Save);
            return new GameData();
        }

        try
        {
            string fileContent = File.ReadAllText(customPath);

            // 判断是否加密
            if (DataEncryption.IsEncrypted(fileContent))
            {
                // 密文：解密后反序列化
                byte[] decryptedData = DataEncryption.Decrypt(fileContent);
                if (decryptedData == null)
                {
                    DebugManager.LogError("解密游戏数据失败，返回默认值", LogCategory.Save);
                    return new GameData();
                }

                string json = Encoding.UTF8.GetString(decryptedData);
                GameData data = JsonUtility.FromJson<GameData>(json);
                DebugManager.LogInfo($"游戏数据已从自定义路径加载: {customPath}", LogCategory.Save);
                return data;
            }
            else if (DataEncryption.IsJsonFormat(fileContent))
            {
                // 明文JSON：直接反序列化
                GameData data = JsonUtility.FromJson<GameData>(fileContent);
                DebugManager.LogInfo($"游戏数据已从自定义路径加载（JSON格式）: {customPath}", LogCategory.Save);
                return data;
            }
            else
            {
                DebugManager.LogError("无法识别的存档格式，返回默认值", LogCategory.Save);
                return new GameData();
            }
        }
        catch (System.Exception e)
        {
            DebugManager.LogError($"加载游戏数据失败: {e.Message}，返回默认值", LogCategory.Save);
            return new GameData();
        }
    }

    /// <summary>
    /// 保存游戏数据到自定义路径
    /// </summary>
    public void SaveGameData(GameData data, string customPath)
    {
        try
        {
            // 确保目录存在
            string directory = Path.GetDirectoryName(customPath);
            // GetDirectoryName gives an empty string for a bare file name; in that case no folder
            // is created and the file is written relative to the current working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json = JsonUtility.ToJson(data, true);

            // 加密并保存
            string encryptedData = DataEncryption.Encrypt(Encoding.UTF8.GetBytes(json));
            File.WriteAllText(customPath, encryptedData);

            DebugManager.LogInfo($"游戏数据已保存到自定义路径: {customPath}", LogCategory.Save);
        }
        catch (System.Exception e)
        {
            DebugManager.LogError($"保存游戏数据失败: {e.Message}", LogCategory.Save);
        }
    }

    /// <summary>
    /// 检查自定义路径的游戏数据存档是否存在
    /// </summary>
    public bool HasGameData(string customPath)
    {
        // This only checks that a file exists at the path, not that it can be read or decrypted;
        // the same holds for the parameterless HasGameData and HasSettings.
        return File.Exists(customPath);
    }
}
