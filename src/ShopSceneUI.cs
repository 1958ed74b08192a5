/*
 * Drives the shop scene's buttons and customer-visit counter from game messages. Start subscribes,
 * caches the scene's CustomerVisitManager and applies the current round. After that,
 * RoundChangedMessage updates button visibility, VisitCountChangedMessage and switching to scene
 * index 1 refresh the counter text, and a day change hides the counter panel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ShopSceneUI : MonoBehaviour, IMessageUnit
{
    [Header("按钮")]
    [Tooltip("切换到工坊场景（非购买阶段显示）")]
    [SerializeField] private Button _switchWorkButton;
    [Tooltip("购买完成，进入工坊加工（购买原石阶段显示）")]
    [SerializeField] private Button _completeButton;

    [Header("顾客")]
    [Tooltip("顾客到店计数底板（含背景和文本）")]
    [SerializeField] private GameObject _customerVisitPanel;
    [Tooltip("已到店顾客数 / 总顾客数")]
    [SerializeField] private TextMeshProUGUI _customerVisitText;

    /// <summary>
    /// Set to true when the first processing round arrives and never cleared in this class. Until
    /// then, the switch-to-work button stays hidden in every round.
    /// </summary>
    private bool _isFreePhase;
    private CustomerVisitManager _customerManager;

    void Start()
    {
        MessageManager.Instance().AddListener(this);
        _customerManager = FindFirstObjectByType<CustomerVisitManager>();
        ApplyRoundState(SingletonMono<GameManager>.Instance.CurrentRoundType);
        // The counter panel starts hidden and reappears only when a processing round begins.
        if (_customerVisitPanel != null)
            _customerVisitPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (MessageManager._manager != null)
            MessageManager.Instance().RemoveListener(this);
    }

    public void OnCompleteClicked()
    {
        SingletonMono<GameManager>.Instance.StartProcessingRound();
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is RoundChangedMessage roundMsg)
        {
            if (roundMsg.roundType == RoundType.ProcessStones)
            {
                _isFreePhase = true;
                if (_customerVisitPanel != null)
                    _customerVisitPanel.SetActive(true);
            }
            ApplyRoundState(roundMsg.roundType);
            return true;
        }

        if (message is VisitCountChangedMessage visitMsg)
        {
            SetCustomerVisitText(visitMsg.Visited, visitMsg.Total);
            return true;
        }

        if (message is DayChangedMessage)
        {
            if (_customerVisitPanel != null)
                _customerVisitPanel.SetActive(false);
            return true;
        }

        if (message is SceneSwitchedMessage sceneMsg)
        {
            // On switching to scene index 1, the text is rebuilt from the cached manager's current
            // counts. A null manager leaves it unchanged.
            if (sceneMsg.newIndex == 1 && _customerManager != null)
                SetCustomerVisitText(_customerManager.VisitedToday, _customerManager.DisplayTotalToday);
            return true;
        }

        return false;
    }

    private void ApplyRoundState(RoundType roundType)
    {
        // The complete button shows only while buying stones. The switch button needs both the
        // free phase and a non-buying round.
        bool isPurchase = roundType == RoundType.BuyStones;
        if (_switchWorkButton != null) _switchWorkButton.gameObject.SetActive(_isFreePhase && !isPurchase);
        if (_completeButton != null) _completeButton.gameObject.SetActive(isPurchase);
    }

    private void SetCustomerVisitText(int visited, int total)
    {
        if (_customerVisitText != null)
            _customerVisitText.text = $"顾客:{visited}/{total}";
    }
}
