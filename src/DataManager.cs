/*
 * Holds the current game data and the settings. The game data is rebuilt from the config's initial
 * coins, and the settings are read through SaveManager. Saving happens on quit, when S is pressed,
 * and on demand. Debug mode redirects game saves to a path under Application.dataPath. The coin
 * methods change the balance and send coin-changed and sound messages.
 */
using UnityEngine;
using GalreMex.Utils;

/// <summary>
/// 数据管理器：管理游戏存档数据和设置数据
/// 持有：GameData（游戏存档）和 SettingsData（游戏设置）
/// </summary>
public class DataManager : SingletonMono<DataManager>, IMessageUnit, IMessageHandler
{
    /// <summary>当前游戏存档数据</summary>
    public GameData currentData;

    /// <summary>当前设置数据</summary>
    public SettingsData settingsData;

    /// <summary>是否启用调试模式（独立存档路径）</summary>
    public bool debugMode = false;

    /// <summary>调试模式存档路径（相对 Assets 目录）</summary>
    public string debugSavePath = "";

    /// <summary>调试模式是否自动保存</summary>
    public bool autoSaveInDebugMode = true;

    protected override void Awake()
    {
        base.Awake();
        LoadGameData();
    }

    void Start()
    {
        MessageManager.Instance().AddListener(this);
    }

    void Update()
    {
        // Saves whenever the S key is pressed, in any build.
        if (Input.GetKeyDown(KeyCode.S))
        {
            SaveGameData();
        }
    }

    protected override void OnDestroyOverride()
    {
        MessageManager.Instance().RemoveListener(this);
    }

    /// <summary>
    /// 游戏退出时自动保存
    /// </summary>
    protected override void OnApplicationQuit()
    {
        // 调试模式下仅当允许时才保存到独立存档
        if (debugMode)
        {
            // In debug mode the game data is saved on quit only if auto-save is on; settings are
            // always saved.
            if (autoSaveInDebugMode)
                SaveGameData();
        }
        else
        {
            SaveGameData();
        }

        SaveSettings();
    }

    /// <summary>
    /// 加载游戏数据（创建默认数据）
    /// </summary>
    void LoadGameData()
    {
        // Always starts fresh data with the configured initial coins; no saved game is read, so
        // switching debug mode resets the balance.
        currentData = new GameData();
        currentData.coins = ConfigManager.Instance.InitialCoins;

        // 加载设置
        settingsData = SaveManager.Instance.LoadSettings();
    }

    /// <summary>
    /// 手动保存（调试用）
    /// </summary>
    public void SaveGameData()
    {
        if (SaveManager.Instance == null)
            return;

        if (debugMode)
            SaveManager.Instance.SaveGameData(currentData, System.IO.Path.Combine(Application.dataPath, debugSavePath));
        else
            SaveManager.Instance.SaveGameData(currentData);
    }

    // ==================== 调试模式 API ====================

    /// <summary>
    /// 启用调试模式（使用独立存档路径）
    /// </summary>
    /// <param name="path">存档路径（相对 Assets 目录），如 "Save/test1.sav"</param>
    public void EnableDebugMode(string path)
    {
        debugMode = true;
        debugSavePath = path;
        LoadGameData();
        DebugManager.LogInfo($"调试模式已启用，存档路径: {path}");
    }

    /// <summary>
    /// 禁用调试模式（恢复默认存档）
    /// </summary>
    public void DisableDebugMode()
    {
        debugMode = false;
        debugSavePath = "";
        LoadGameData();
        DebugManager.LogInfo("调试模式已禁用，已恢复默认存档");
    }

    /// <summary>
    /// 设置自动保存模式（调试用）
    /// </summary>
    public void SetAutoSave(bool autoSave)
    {
        autoSaveInDebugMode = autoSave;
        DebugManager.LogInfo($"调试模式自动保存: {(autoSave ? "开启" : "关闭")}");
    }

    /// <summary>
    /// 保存设置数据到存档系统
    /// </summary>
    public void SaveSettings()
    {
        if (SaveManager.Instance == null)
            return;

        SaveManager.Instance.SaveSettings(settingsData);
    }

    /// <summary>
    /// 获取当前玩家金币
    /// </summary>
    public int Coins => currentData?.coins ?? 0;

    /// <summary>
    /// 增加金币
    /// </summary>
    public void AddCoins(int amount)
    {
        // Zero or negative amounts are ignored and send no message.
        if (currentData == null || amount <= 0)
            return;

        currentData.coins += amount;
        MessageManager.Instance().Dispatch(CoinsChangedMessage.Obtain(currentData.coins));
        MessageManager.Instance().Dispatch(PlaySfxMessage.Obtain(SfxType.Income));
    }

    /// <summary>
    /// 尝试消费金币
    /// </summary>
    public bool SpendCoins(int amount)
    {
        if (currentData == null || amount <= 0)
            return false;

        // A short balance leaves coins unchanged: with 40 coins, spending 50 returns false.
        if (currentData.coins < amount)
        {
            return false;
        }

        currentData.coins -= amount;
        MessageManager.Instance().Dispatch(CoinsChangedMessage.Obtain(currentData.coins));
        MessageManager.Instance().Dispatch(PlaySfxMessage.Obtain(SfxType.Pay));
        return true;
    }

    public bool HandleMessage(IMessage message)
    {
        // Every message is reported as handled without any action.
        return true;
    }
}
