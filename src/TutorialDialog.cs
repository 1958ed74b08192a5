/// <summary>
/// 新手引导对话框（首次进入商店时显示）
/// </summary>
public class TutorialDialog : DialogBaseUI
{
}
