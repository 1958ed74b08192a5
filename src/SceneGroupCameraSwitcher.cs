using UnityEngine;

/// <summary>
/// 场景组切换器：激活目标场景组的虚拟相机和 UI 面板，关闭其他组，并发送 SceneSwitchedMessage
/// </summary>
public class SceneGroupCameraSwitcher : MonoBehaviour
{
    private const int WORK_INDEX = 0; // 工坊
    private const int SHOP_INDEX = 1; // 商店

    [Header("场景组")]
    [Tooltip("场景组配置：0 = 工坊，1 = 商店")]
    [SerializeField] private SceneGroupEntry[] _entries;

    /// <summary>
    /// 当前场景组索引，-1 表示尚未切换过
    /// </summary>
    private int _currentIndex = -1;

    /// <summary>
    /// 当前是否为商店场景
    /// </summary>
    public bool IsShopScene => _currentIndex == SHOP_INDEX;

    void Start()
    {
        // The game opens in the shop; this first switch reports previousIndex -1
        SwitchToShop();
    }

    /// <summary>
    /// 切换到商店场景
    /// </summary>
    public void SwitchToShop()
    {
        SwitchTo(SHOP_INDEX);
    }

    /// <summary>
    /// 切换到工坊场景
    /// </summary>
    public void SwitchToWork()
    {
        SwitchTo(WORK_INDEX);
    }

    private void SwitchTo(int index)
    {
        if (_entries != null)
        {
            for (int i = 0; i < _entries.Length; i++)
            {
                bool active = i == index;
                if (_entries[i].vcam != null)
                    _entries[i].vcam.gameObject.SetActive(active);
                if (_entries[i].uiPanel != null)
                    _entries[i].uiPanel.SetActive(active);
            }
        }

        var switched = MessageBase.Obtain<SceneSwitchedMessage>();
        switched.previousIndex = _currentIndex;
        switched.newIndex = index;
        _currentIndex = index;
        MessageManager.Instance().Dispatch(switched);
    }
}
