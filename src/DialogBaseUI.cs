/// <summary>
/// 对话框基类：由 DialogManager 显示和回收
/// </summary>
public class DialogBaseUI : BaseUI
{
    /// <summary>
    /// 关闭对话框，交还给 DialogManager
    /// </summary>
    public void Close()
    {
        if (DialogManager.Instance != null)
            DialogManager.Instance.Hide(this);
    }
}
