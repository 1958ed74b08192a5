/// <summary>
/// 游戏设置数据（由 SaveManager 以 JSON 保存和读取）
/// </summary>
[System.Serializable]
public class SettingsData
{
}
