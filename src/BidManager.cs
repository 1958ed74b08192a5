/*
 * Offers to buy the focused stone while the player scratches its shell. A focus-enter message
 * resets the per-stone state and subscribes to the progress event of the stone's
 * ShellScratchReveal, and focus exit or destruction removes that subscription. As progress crosses
 * checkpoints from ConfigManager, a chance roll can pause scratching, dispatch a BidOfferedMessage
 * and show a PopupDialog. Confirming sells the stone through GameManager, and cancelling resumes
 * scratching.
 */
using System.Collections.Generic;
using UnityEngine;

public class BidManager : MonoBehaviour, IMessageUnit
{
    private JadeiteRough _focusedJade;
    private ShellScratchReveal _focusedScratch;
    private FocusController _focusController;
    /// <summary>
    /// Counts the offers made on the current stone and is checked against BidMaxOffersPerStone.
    /// </summary>
    private int _bidCountThisStone;
    /// <summary>
    /// Indices of checkpoints already passed on the current stone; rebuilt on each focus enter and
    /// null while nothing is focused.
    /// </summary>
    private HashSet<int> _evaluatedCheckpoints;

    private void Start()
    {
        MessageManager.Instance().AddListener(this);
        _focusController = Object.FindFirstObjectByType<FocusController>();
    }

    private void OnDestroy()
    {
        // Instance() is called only when the static _manager is set.
        if (MessageManager._manager != null)
            MessageManager.Instance().RemoveListener(this);
        CleanUpScratchSubscription();
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is FocusStateChangedMessage focusMsg)
        {
            if (focusMsg.IsEntering)
                HandleFocusEnter(focusMsg.FocusedJade);
            else
                HandleFocusExit();
            return true;
        }
        return false;
    }

    private void HandleFocusEnter(JadeiteRough jade)
    {
        _focusedJade = jade;
        _bidCountThisStone = 0;
        _evaluatedCheckpoints = new HashSet<int>();

        if (_focusedJade != null)
        {
            _focusedScratch = _focusedJade.GetComponentInChildren<ShellScratchReveal>();
            if (_focusedScratch != null)
                _focusedScratch.onProgressChanged.AddListener(OnScratchProgressChanged);
        }
    }

    private void HandleFocusExit()
    {
        CleanUpScratchSubscription();
        _focusedJade = null;
        _bidCountThisStone = 0;
        _evaluatedCheckpoints = null;
    }

    private void CleanUpScratchSubscription()
    {
        if (_focusedScratch != null)
        {
            _focusedScratch.onProgressChanged.RemoveListener(OnScratchProgressChanged);
            _focusedScratch = null;
        }
    }

    // ========================================================================
    // 刮开进度检查点检测
    // ========================================================================

    private void OnScratchProgressChanged(float ratio)
    {
        if (_focusedScratch == null || _focusedJade == null) return;

        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        if (config == null) return;

        float[] checkpoints = config.BidRatioCheckpoints;
        if (checkpoints == null || checkpoints.Length == 0) return;

        // A cap of zero or less allows unlimited offers.
        if (config.BidMaxOffersPerStone > 0 && _bidCountThisStone >= config.BidMaxOffersPerStone) return;
        if (SingletonMono<DialogManager>.Instance == null) return;
        // While any dialog is open the method returns before marking checkpoints, so ones crossed
        // in the meantime can still be evaluated on a later progress update.
        if (SingletonMono<DialogManager>.Instance.ActiveCount > 0) return;

        // 找到当前最高已超越但未评估的检查点
        int highestNewIndex = -1;
        // Every newly passed index is marked, so lower ones passed in the same jump give no later
        // offers. They are marked before the chance roll, so a failed roll uses them up.
        for (int i = 0; i < checkpoints.Length; i++)
        {
            // With checkpoints 0.25, 0.5 and 0.75, a ratio jumping to 0.6 adds indices 0 and 1,
            // which leaves highestNewIndex at 1 and allows a single roll.
            if (ratio >= checkpoints[i] && _evaluatedCheckpoints.Add(i))
                highestNewIndex = i;
        }

        if (highestNewIndex < 0) return;

        // 概率判定
        if (Random.value > config.BidChancePerCheckpoint) return;

        // With a chance of 1 or more, every newly passed checkpoint reaches this point.
        _bidCountThisStone++;

        if (_focusController != null)
            _focusController.SuspendScratching();

        float stoneValue = _focusedScratch.StoneValue;
        float multiplier = Random.Range(config.BidPriceMinMultiplier, config.BidPriceMaxMultiplier);
        // A stone value of 200 and a multiplier of 1.2 give 240, and the price never drops below
        // 1.
        int bidPrice = Mathf.Max(1, Mathf.RoundToInt(stoneValue * multiplier));

        BidOfferedMessage bidMsg = BidOfferedMessage.Obtain(bidPrice, _focusedJade);
        MessageManager.Instance().Dispatch(bidMsg);

        PopupDialog dialog = SingletonMono<DialogManager>.Instance.Show<PopupDialog>();
        if (dialog != null)
        {
            string bidContent = $"有位收藏家出价 <size=130%><b><color=#FF8300>{bidPrice} 金币</color></b></size> 收购这块原石\n\n要接受这个价格吗？";
            dialog.Setup(bidContent,
                onConfirm: () => OnBidAccepted(bidPrice),
                onCancel: OnBidDeclined);
            dialog.CenterOnScreenX();
        }
    }

    /// <summary>
    /// The subscription and the focused stone are cleared before selling, so later progress
    /// callbacks cannot raise offers for the sold stone.
    /// </summary>
    private void OnBidAccepted(int price)
    {
        CleanUpScratchSubscription();
        JadeiteRough jade = _focusedJade;
        _focusedJade = null;

        if (SingletonMono<GameManager>.Instance != null && jade != null)
            SingletonMono<GameManager>.Instance.SellCurrentStone(price, jade);
    }

    /// <summary>
    /// Scratching resumes on the same stone, and the offer count and used checkpoints stay as they
    /// were.
    /// </summary>
    private void OnBidDeclined()
    {
        if (_focusController != null)
            _focusController.ResumeScratching();
    }
}
