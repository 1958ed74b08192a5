/*
 * Tracks the current day and round and drives their transitions, announcing each change with
 * DayChanged and RoundChanged messages. The round number is cast straight to RoundType. EndRound
 * ends the day during ProcessStones, goes through StartProcessingRound during BuyStones, and
 * otherwise just increments. Jewelry moves from submitted shapes into the pending list, then into
 * the collected list, and leaves when sold for coins. Ending a day first settles any repayment due
 * for the next day, which can end the game with a good or bad ending instead of advancing.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// 游戏流程管理器：管理天数、回合和场景切换
/// </summary>
public class GameManager : SingletonMono<GameManager>, IMessageUnit, IMessageHandler
{
    [Header("场景引用")]
    [SerializeField]
    [Tooltip("场景组摄像机切换器，用于回合切换时切换场景")]
    private SceneGroupCameraSwitcher _cameraSwitcher;

    [Header("叫价")]
    [SerializeField]
    [Tooltip("聚焦控制器引用，叫价卖出时用于退出聚焦")]
    private FocusController _focusController;

    [Header("结局")]
    [SerializeField]
    [Tooltip("全部还款成功后播放的 Good Ending 预制体")]
    private GameObject _goodEndingPrefab;
    [SerializeField]
    [Tooltip("钱不够还款时播放的 Bad Ending 预制体")]
    private GameObject _badEndingPrefab;

    [Header("UI")]
    [SerializeField]
    [Tooltip("放置 Ending 预制体的 Canvas")]
    private Canvas _canvas;

    JewelryDisplayGenerator _displayGenerator;

    [SerializeField]
    private int _currentDay;
    public int CurrentDay => _currentDay;

    [SerializeField]
    private int _currentRound = 1;
    public int CurrentRound => _currentRound;
    /// <summary>
    /// Round numbers and RoundType values must line up, because the int is cast directly.
    /// </summary>
    public RoundType CurrentRoundType => (RoundType)_currentRound;

    [SerializeField]
    private List<JewelryItemData> _pendingJewelry = new List<JewelryItemData>();
    public bool HasPendingJewelry => _pendingJewelry.Count > 0;

    /// <summary>
    /// 加工完成但还未收取的首饰
    /// </summary>
    public IReadOnlyList<JewelryItemData> PendingJewelry => _pendingJewelry;

    [SerializeField]
    private List<JewelryItemData> _collectedJewelry = new List<JewelryItemData>();
    public IReadOnlyList<JewelryItemData> CollectedJewelry => _collectedJewelry;

    protected override void OnAwake()
    {
        MessageManager.Instance().AddListener(this);
    }

    protected override void OnDestroyOverride()
    {
        MessageManager.Instance().RemoveListener(this);
    }

    void Start()
    {
        // 确保 AudioManager 实例化，以便接收后续监听到的消息
        _ = AudioManager.Instance;

        if (_focusController == null)
            _focusController = Object.FindFirstObjectByType<FocusController>();

        if (_displayGenerator == null)
            _displayGenerator = Object.FindFirstObjectByType<JewelryDisplayGenerator>();

        // 初始化发送第一天的 ID
        var dayChanged = MessageBase.Obtain<DayChangedMessage>();
        dayChanged.previousDay = 0;
        dayChanged.newDay = _currentDay;
        MessageManager.Instance().Dispatch(dayChanged);
        
        // 初始化发送第一个回合的 ID
        DispatchRoundChanged(0, _currentRound);
    }

    public void EndRound()
    {
        int previousRound = _currentRound;

        if (CurrentRoundType == RoundType.ProcessStones)
        {
            EndDayInternal();
        }
        else if (CurrentRoundType == RoundType.BuyStones)
        {
            StartProcessingRound();
        }
        else
        {
            _currentRound++;
            DispatchRoundChanged(previousRound, _currentRound);
        }
    }

    public void Update()
    {
        // Pressing A ends the current round.
        if (Input.GetKeyDown(KeyCode.A))
        {
            EndRound();
        }
    }

    public void StartProcessingRound()
    {
        // Only valid from BuyStones; any other round leaves the state unchanged.
        if (CurrentRoundType != RoundType.BuyStones)
        {
            Debug.LogWarning("[GameManager] 当前回合不是 BuyStones (Round 2)，无法进入加工");
            return;
        }

        if (_cameraSwitcher != null)
        {
            _cameraSwitcher.SwitchToWork();
        }
        
        int previousRound = _currentRound;
        _currentRound++;
        DispatchRoundChanged(previousRound, _currentRound);
    }

    public void SubmitJadeShapes(IList<JadeShape> shapes)
    {
        if (shapes == null || shapes.Count == 0) return;

        foreach (var shape in shapes)
        {
            // Shapes without layer data produce no item.
            if (shape == null || shape.LayerData == null || shape.LayerData.Length == 0) 
                continue;

            // Runs before the jewelry's type, name and price are read into the item.
            shape.ComputeBlueprintValue();

            var jewelry = shape.JadeJewelry;
            var item = new JewelryItemData
            {
                layers = shape.LayerData,
                type = jewelry != null ? jewelry.Type : JadeJewelry.JewelryType.无事牌,
                displayName = jewelry != null ? jewelry.JewelryName : "成品",
                sellPrice = jewelry != null ? jewelry.SellPrice : 0f,
                processedDay = _currentDay,
                sourceRough = shape._sourceJade != null ? shape._sourceJade.GetComponent<JadeiteRough>() : null,
            };

            _pendingJewelry.Add(item);
        }
    }

    public void FinishProcessingAndReturn()
    {
        EndRound();
    }

    public void CollectPendingJewelry()
    {
        if (_pendingJewelry.Count == 0) return;
        // Moves every pending item into the collection in one step.
        _collectedJewelry.AddRange(_pendingJewelry);
        _pendingJewelry.Clear();
    }

    public void SellJewelry(JewelryItemData item)
    {
        if (item == null) return;

        // An item not in the collection is not paid for and its display is left in place.
        if (!_collectedJewelry.Remove(item))
        {
            Debug.LogWarning($"[GameManager] 尝试出售 {item.displayName} 但未在收藏列表中找到");
            return;
        }

        var finalPrice = Mathf.RoundToInt(item.sellPrice);

        // Positive prices that round to 0 still pay 1: 0.4 gives 1, while 0 or a negative price
        // gives 0 and a warning.
        if (finalPrice <= 0)
        {
            finalPrice = item.sellPrice > 0 ? 1 : 0;
        }

        if (finalPrice > 0)
        {
            DataManager.Instance?.AddCoins(finalPrice);
        }
        else
        {
            Debug.LogWarning($"[GameManager] 成品首饰 {item.displayName} 的出售价格为 0，未增加金币。");
        }

        if (_displayGenerator != null)
            _displayGenerator.RemoveDisplay(item);
    }

    public void AddPendingJewelry(JewelryItemData item)
    {
        if (item == null) return;
        _pendingJewelry.Add(item);
    }

    public void SellCurrentStone(int price, JadeiteRough jade)
    {
        if (jade == null) return;

        // Negative bids are clamped to 0; the stone is destroyed whether or not coins are paid.
        var finalPrice = Mathf.Max(0, price);
        if (finalPrice <= 0)
        {
            Debug.LogWarning($"[GameManager] 叫价收购原石的价格异常：{price}，未增加金币。");
        }
        else
        {
            DataManager.Instance?.AddCoins(finalPrice);
        }

        if (_focusController != null)
            _focusController.ExitFocus();

        Destroy(jade.gameObject);
    }

    private void EndDayInternal()
    {
        int completedDay = _currentDay;
        int nextDay = _currentDay + 1;
        // The target is looked up for the coming day, so a repayment due then is charged as this
        // day closes.
        var targetInfo = ConfigManager.Instance.GetDayTargetInfo(nextDay);

        if (targetInfo.hasTarget && targetInfo.isRepaymentToday)
        {
            // A failed payment leaves the coins unchanged.
            bool success = DataManager.Instance.SpendCoins(targetInfo.targetAmount);
            if (!success)
            {
                // 💥 结算失败：钱不够还款
                if (_badEndingPrefab != null)
                    Instantiate(_badEndingPrefab, _canvas.transform);

                var ending = MessageBase.Obtain<GameEndingMessage>();
                ending.isGoodEnding = false;
                MessageManager.Instance().Dispatch(ending);

                Debug.Log("你输了");
                // Returning here leaves the day and round as they were, so the game stays on its
                // ending.
                return;
            }

            // 还款成功
            if (targetInfo.isLastTarget)
            {
                // 🎉 结算成功：最终还款
                if (_goodEndingPrefab != null)
                    Instantiate(_goodEndingPrefab, _canvas.transform);

                var ending = MessageBase.Obtain<GameEndingMessage>();
                ending.isGoodEnding = true;
                MessageManager.Instance().Dispatch(ending);
                return;
            }
        }

        // 正常跨天
        _currentDay++;
        var dayChanged = MessageBase.Obtain<DayChangedMessage>();
        dayChanged.previousDay = completedDay;
        dayChanged.newDay = _currentDay;
        // The day message goes out before the round reset, so listeners reset daily state before
        // they see round 1.
        MessageManager.Instance().Dispatch(dayChanged);

        int previousRound = _currentRound;
        _currentRound = 1;

        if (_cameraSwitcher != null)
        {
            // Every new day starts back in the shop view.
            _cameraSwitcher.SwitchToShop();
        }

        DispatchRoundChanged(previousRound, _currentRound);
    }

    private void DispatchRoundChanged(int previousRound, int newRound)
    {
        var roundChanged = MessageBase.Obtain<RoundChangedMessage>();
        roundChanged.previousRound = previousRound;
        roundChanged.newRound = newRound;
        roundChanged.roundType = (RoundType)newRound;
        MessageManager.Instance().Dispatch(roundChanged);
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is SceneSwitchedMessage ssm)
        {
            // A previous index of -1 marks the first switch, so the tutorial shows only when
            // entering index 1 from none.
            if (ssm.previousIndex == -1 && ssm.newIndex == 1)
            {
                DialogManager.Instance.Show<TutorialDialog>();
            }

            return true;
        }

        return false;
    }
}
