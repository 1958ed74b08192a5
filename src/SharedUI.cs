/*
 * Keeps the shared HUD labels for coins, day number, goal and due date in sync. Start subscribes
 * to the message manager and fills every label from the current singletons. HandleMessage then
 * redraws them on coin or day change messages. Each label is optional and is skipped when
 * unassigned.
 */
using TMPro;
using UnityEngine;

public class SharedUI : MonoBehaviour, IMessageUnit
{
    [SerializeField] private TextMeshProUGUI _valuesText;
    [SerializeField] private TextMeshProUGUI _dateText;
    [SerializeField] private TextMeshProUGUI _goalText;
    [SerializeField] private TextMeshProUGUI _dueDateText;

    void Start()
    {
        MessageManager.Instance().AddListener(this);
        RefreshCoinDisplay(SingletonMono<DataManager>.Instance.Coins);
        RefreshDayDisplay(SingletonMono<GameManager>.Instance.CurrentDay);
        RefreshGoalDisplay(SingletonMono<GameManager>.Instance.CurrentDay);
        RefreshDueDateDisplay(SingletonMono<GameManager>.Instance.CurrentDay);
    }

    private void OnDestroy()
    {
        // Unregisters only while the manager's static _manager field is set, so teardown does not
        // call Instance() when that field is null.
        if (MessageManager._manager != null)
            MessageManager.Instance().RemoveListener(this);
    }

    private void RefreshCoinDisplay(int coins)
    {
        if (_valuesText != null)
            _valuesText.text = coins.ToString();
    }

    private void RefreshDayDisplay(int day)
    {
        // The day is shown one-based, so stored day 0 displays as 1.
        if (_dateText != null)
            _dateText.text = (day + 1).ToString();
    }

    private void RefreshGoalDisplay(int day)
    {
        if (_goalText == null) return;
        // Targets are looked up by the one-based day; with no target the label is cleared.
        var info = SingletonMono<ConfigManager>.Instance.GetDayTargetInfo(day + 1);
        _goalText.text = info.hasTarget ? $"租金:{info.targetAmount}" : "";
    }

    private void RefreshDueDateDisplay(int day)
    {
        if (_dueDateText == null) return;
        var info = SingletonMono<ConfigManager>.Instance.GetDayTargetInfo(day + 1);
        if (!info.hasTarget)
        {
            _dueDateText.text = "";
            return;
        }
        // Counts days left before the target day. For example, current day 2 (shown as 3) with
        // target day 5 gives 2; zero or less shows the "today" text.
        int daysUntil = info.targetDay - (day + 1);
        _dueDateText.text = daysUntil > 0
            ? $"还款日:{daysUntil}天后"
            : "还款日:今天";
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is CoinsChangedMessage coinsMsg)
        {
            RefreshCoinDisplay(coinsMsg.NewCoins);
            return true;
        }
        if (message is DayChangedMessage dayMsg)
        {
            RefreshDayDisplay(dayMsg.newDay);
            RefreshGoalDisplay(dayMsg.newDay);
            RefreshDueDateDisplay(dayMsg.newDay);
            return true;
        }
        return false;
    }
}
