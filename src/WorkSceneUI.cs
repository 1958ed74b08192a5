/*
 * Runs the work scene's HUD: the coin text, the end-day and switch-to-shop buttons, and a reminder
 * icon for waiting customers. Start subscribes to the message manager, caches the
 * CustomerVisitManager and draws the initial state. HandleMessage then reacts to focus, coin,
 * customer-arrival and scene-switch messages.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class WorkSceneUI : MonoBehaviour, IMessageUnit
{
    [Header("按钮")]
    [Tooltip("结束当天加工，切换到 Shop 场景并进入下一天")]
    [SerializeField] private Button _endTodayButton;
    [Tooltip("切换到 Shop 场景")]
    [SerializeField] private Button _switchShopButton;
    [Tooltip("有顾客在商店时显示的提醒图标")]
    [SerializeField] private Image _customerReminderImage;

    [Header("金币")]
    [Tooltip("金币数量文本，格式化为 金币: {value}")]
    [SerializeField] private TextMeshProUGUI _coinText;

    private CustomerVisitManager _customerManager;

    void Start()
    {
        MessageManager.Instance().AddListener(this);
        _customerManager = FindFirstObjectByType<CustomerVisitManager>();
        RefreshCoinDisplay(SingletonMono<DataManager>.Instance.Coins);
        RefreshCustomerReminder();
    }

    private void OnDestroy()
    {
        if (MessageManager._manager != null)
            MessageManager.Instance().RemoveListener(this);
    }

    public void OnEndTodayClicked()
    {
        SingletonMono<GameManager>.Instance.FinishProcessingAndReturn();
    }

    private void RefreshCoinDisplay(int coins)
    {
        if (_coinText != null)
            _coinText.text = coins.ToString();
    }

    private void RefreshCustomerReminder()
    {
        if (_customerReminderImage != null)
        {
            // The icon shows only when a visit manager was found and it reports waiting customers.
            bool hasWaiting = _customerManager != null && _customerManager.HasWaitingCustomers;
            _customerReminderImage.gameObject.SetActive(hasWaiting);
        }
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is FocusStateChangedMessage focusMsg)
        {
            // Both navigation buttons are hidden while focus is being entered and shown again when
            // leaving it.
            if (_endTodayButton != null)
                _endTodayButton.gameObject.SetActive(!focusMsg.IsEntering);
            if (_switchShopButton != null)
                _switchShopButton.gameObject.SetActive(!focusMsg.IsEntering);
            return true;
        }
        if (message is CoinsChangedMessage coinsMsg)
        {
            RefreshCoinDisplay(coinsMsg.NewCoins);
            return true;
        }
        if (message is CustomerArrivalMessage)
        {
            // While this UI is inactive, the arrival is left unhandled and the icon is not
            // refreshed.
            if (!gameObject.activeInHierarchy)
                return false;
            RefreshCustomerReminder();
            return true;
        }
        // Every scene switch re-reads the manager, so the icon catches up on arrivals skipped
        // while inactive.
        if (message is SceneSwitchedMessage)
        {
            RefreshCustomerReminder();
            return true;
        }
        return false;
    }
}
