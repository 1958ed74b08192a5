/*
 * Generates up to the configured number of customers per day on random timers, each offering the
 * rounded sell price of a randomly chosen collected jewelry item. Offers queue in arrival order,
 * and one coroutine shows them as popups one at a time, but only in the shop scene, during the
 * ProcessStones round, with no other dialog open. Any answer, or the item no longer being in the
 * collection, uses up one remaining visit and sends a new visit count. A day change resets the
 * counters and empties the queue. Switching to scene index 1 restarts the processor, and leaving
 * it abandons the open prompt.
 */
using System.Collections;
using System.Collections.Generic;
using GalreMex.Utils;
using UnityEngine;

/// <summary>
/// 每日顾客拜访管理器，负责在一天之内按顺序生成顾客出价请求
/// </summary>
public class CustomerVisitManager : MonoBehaviour, IMessageUnit, IMessageHandler
{
    /// <summary>
    /// The price is fixed when the customer is enqueued, and that value is what the popup quotes.
    /// </summary>
    private struct CustomerOffer
    {
        public JewelryItemData item;
        public int price;
    }

    /// <summary>
    /// Arrival order: index 0 is the offer being shown, and it is removed only after it is answered
    /// or found to be stale.
    /// </summary>
    private readonly List<CustomerOffer> _customerQueue = new List<CustomerOffer>();
    int _remainingVisitsToday;
    /// <summary>
    /// Counts customers created today, separately from the remaining count; Update stops spawning
    /// once this reaches DailyVisitCount.
    /// </summary>
    int _generatedToday;
    /// <summary>
    /// Set when a ProcessStones round starts, to the smaller of DailyVisitCount and the number of
    /// collected items.
    /// </summary>
    int _displayTotalToday;
    float _nextVisitTimer;
    Coroutine _queueProcessor;
    SceneGroupCameraSwitcher _cameraSwitcher;
    JewelryDisplayGenerator _displayGenerator;
    /// <summary>
    /// Set when the player leaves scene index 1, so the coroutine stops waiting on the open prompt.
    /// </summary>
    bool _dialogDismissed;

    public bool HasWaitingCustomers => _customerQueue.Count > 0;

    /// <summary>
    /// 今日仍待拜访的顾客数量（用于判定胜利条件）
    /// </summary>
    public int RemainingVisitsToday => _remainingVisitsToday;

    public int DisplayTotalToday => _displayTotalToday;

    /// <summary>
    /// Visits used today, capped by the displayed total: with DailyVisitCount 5, 3 remaining and a
    /// total of 4, this is min(2, 4) = 2.
    /// </summary>
    public int VisitedToday => Mathf.Min(
        ConfigManager.Instance.DailyVisitCount - _remainingVisitsToday,
        _displayTotalToday);

    void Start()
    {
        MessageManager.Instance().AddListener(this);
        _cameraSwitcher = Object.FindFirstObjectByType<SceneGroupCameraSwitcher>();
        _displayGenerator = Object.FindFirstObjectByType<JewelryDisplayGenerator>();
        // Sets the first day's counters here because the config may not be ready for an earlier
        // day-change message.
        ResetDailyVisits();
    }

    void OnDestroy()
    {
        if (MessageManager._manager != null)
            MessageManager.Instance().RemoveListener(this);
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is DayChangedMessage)
        {
            ResetDailyVisits();
            return true;
        }

        if (message is SceneSwitchedMessage ssm)
        {
            if (ssm.newIndex == 1)
                TryStartQueueProcessor();
            else if (ssm.previousIndex == 1)
                _dialogDismissed = true;
            return true;
        }

        if (message is RoundChangedMessage rcm)
        {
            // Other round types are not handled; entering ProcessStones recomputes the total shown
            // to the player.
            if (rcm.roundType != RoundType.ProcessStones)
                return false;

            var dailyVisitCount = ConfigManager.Instance.DailyVisitCount;
            var sellableCount = GameManager.Instance.CollectedJewelry.Count;
            var targetTotal = Mathf.Min(dailyVisitCount, sellableCount);
            // If the total is unchanged, no count message is sent.
            if (targetTotal == _displayTotalToday)
                return true;

            _displayTotalToday = targetTotal;
            DispatchVisitCount();
            return true;
        }

        return false;
    }

    void ResetDailyVisits()
    {
        var config = ConfigManager.Instance;
        if (config == null)
            return;

        // Also sends the count message, still using the previous _displayTotalToday because that
        // total is not reset here.
        SetRemainingVisits(config.DailyVisitCount);
        _generatedToday = 0;
        // The first customer of the day arrives only after a full random interval.
        _nextVisitTimer = GetRandomInterval();
        // Clearing drops pending offers, and the coroutine checks for an empty queue after each
        // wait.
        _customerQueue.Clear();
    }

    float GetRandomInterval()
    {
        var config = ConfigManager.Instance;
        if (config == null)
            return 30f;

        return Random.Range(config.VisitIntervalMin, config.VisitIntervalMax);
    }

    void Update()
    {
        var config = ConfigManager.Instance;
        // The timer freezes while nothing has been collected, because Random.Range below needs at
        // least one item.
        if (config == null || _generatedToday >= config.DailyVisitCount)
            return;

        var collected = GameManager.Instance.CollectedJewelry;
        if (collected == null || collected.Count == 0)
            return;

        _nextVisitTimer -= Time.deltaTime;
        if (_nextVisitTimer > 0f)
            return;

        EnqueueCustomer();
    }

    private void EnqueueCustomer()
    {
        _generatedToday++;
        _nextVisitTimer = GetRandomInterval();

        var collected = GameManager.Instance.CollectedJewelry;
        var index = Random.Range(0, collected.Count);
        var item = collected[index];
        var price = Mathf.RoundToInt(item.sellPrice);
        // Only a customer arriving to an empty queue triggers the arrival message and sound; later
        // ones wait silently.
        var wasEmpty = _customerQueue.Count == 0;
        _customerQueue.Add(new CustomerOffer { item = item, price = price });
        if (wasEmpty)
        {
            MessageManager.Instance().Dispatch(CustomerArrivalMessage.Obtain(item, price));
            if (_cameraSwitcher != null && !_cameraSwitcher.IsShopScene)
                MessageManager.Instance().Dispatch(PlaySfxMessage.Obtain(SfxType.Talk));
        }

        TryStartQueueProcessor();
    }

    private void SetRemainingVisits(int value)
    {
        _remainingVisitsToday = value;
        Debug.Log($"[CustomerVisit] 剩余顾客数: {_remainingVisitsToday}");
        DispatchVisitCount();
    }

    private void DispatchVisitCount()
    {
        MessageManager.Instance().Dispatch(VisitCountChangedMessage.Obtain(VisitedToday, _displayTotalToday));
    }

    void TryStartQueueProcessor()
    {
        // Keeps at most one coroutine; the field is cleared when the coroutine ends.
        if (_queueProcessor == null && _customerQueue.Count > 0)
            _queueProcessor = StartCoroutine(ProcessQueueCoroutine());
    }

    IEnumerator ProcessQueueCoroutine()
    {
        while (_customerQueue.Count > 0)
        {
            yield return new WaitUntil(() =>
            {
                if (_cameraSwitcher == null || !_cameraSwitcher.IsShopScene)
                    return false;
                var gm = GameManager.Instance;
                return gm != null && gm.CurrentRoundType == RoundType.ProcessStones;
            });

            yield return new WaitForSeconds(1f);

            // Waits for no open dialogs so the offer popup never stacks on another dialog.
            yield return new WaitUntil(() =>
                DialogManager.Instance == null || DialogManager.Instance.ActiveCount == 0);

            // The queue may have been cleared by a day change during the waits above.
            if (_customerQueue.Count == 0)
                break;

            var offer = _customerQueue[0];
            bool exists = false;
            // An item that is no longer in the collection gets no popup; it still counts as a
            // visit.
            foreach (var j in GameManager.Instance.CollectedJewelry)
            {
                if (j == offer.item) { exists = true; break; }
            }

            if (!exists)
            {
                _customerQueue.RemoveAt(0);
                SetRemainingVisits(_remainingVisitsToday - 1);
                continue;
            }

            // If the scene changed during the waits, the offer stays queued and the loop starts
            // its waits again.
            if (_cameraSwitcher == null || !_cameraSwitcher.IsShopScene)
                continue;

            bool accepted = false;
            bool rejected = false;
            // Reset before showing so an earlier dismissal does not close this prompt at once.
            _dialogDismissed = false;

            var dialog = DialogManager.Instance.Show<PopupDialog>();
            // With no dialog the offer is kept and retried on the next pass.
            if (dialog == null)
                continue;

            string msg = $"有顾客对你的「{offer.item.displayName}」很感兴趣，愿意出价 <size=130%><b><color=#FF8300>{offer.price} 金币</color></b></size> 购买，要接受吗？";
            dialog.Setup(msg,
                onConfirm: () => accepted = true,
                onCancel: () => rejected = true);

            JadeJewelry highlighted = null;
            if (_displayGenerator != null &&
                _displayGenerator.TryGetDisplayTransform(offer.item, out var displayTf))
            {
                dialog.PositionHandAtWorld(displayTf.position);
                highlighted = displayTf.GetComponent<JadeJewelry>();
                if (highlighted != null)
                    highlighted.SetHighlight();
            }

            // 等玩家选择或切场景
            yield return new WaitUntil(() => accepted || rejected || _dialogDismissed);
            if (highlighted != null)
                highlighted.ClearHighlight();

            // The prompt was abandoned by a scene switch; the offer stays at the head and is shown
            // again later.
            if (_dialogDismissed)
                continue;

            // A day change while the dialog was open has already dropped this offer.
            if (_customerQueue.Count == 0)
                break;

            _customerQueue.RemoveAt(0);
            SetRemainingVisits(_remainingVisitsToday - 1);

            // A rejection still uses up the visit but sells nothing.
            if (accepted)
                GameManager.Instance.SellJewelry(offer.item);
        }

        // Clearing lets TryStartQueueProcessor start a fresh coroutine for later arrivals.
        _queueProcessor = null;
    }
}
