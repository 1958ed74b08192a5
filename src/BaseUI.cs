using UnityEngine;

/// <summary>
/// UI 基类：显示与隐藏
/// </summary>
public class BaseUI : MonoBehaviour
{
    /// <summary>
    /// 显示界面
    /// </summary>
    public virtual void Show()
    {
        gameObject.SetActive(true);
    }

    /// <summary>
    /// 隐藏界面
    /// </summary>
    public virtual void Hide()
    {
        gameObject.SetActive(false);
    }
}
