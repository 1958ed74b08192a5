/*
 * Confirmation dialog built on DialogBaseUI. Setup writes the content text and stores a confirm
 * and a cancel callback. Show runs the base display, then puts a random hand sprite from
 * ConfigManager on the hand image. Either button clears both stored callbacks, closes the dialog
 * and only then invokes the callback it captured, so the callbacks from one Setup fire at most
 * once. CenterOnScreenX and PositionHandAtWorld place the dialog and the hand in screen pixels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 确认弹窗：显示内容文本，确认/取消按钮关闭弹窗并回调，附带一张随机手势图
/// </summary>
public class PopupDialog : DialogBaseUI
{
    [Header("内容")]
    [Tooltip("弹窗内容文本")]
    [SerializeField] private TMP_Text _contentText;

    [Header("按钮")]
    [Tooltip("确认按钮")]
    [SerializeField] private Button _confirmButton;
    [Tooltip("取消按钮")]
    [SerializeField] private Button _cancelButton;

    [Header("手势图")]
    [Tooltip("手势图片，显示时从 ConfigManager 随机取图")]
    [SerializeField] private Image _handImage;

    private Action _onConfirm;
    private Action _onCancel;

    /// <summary>
    /// Listeners are added once for the component's lifetime. A button left unassigned is skipped,
    /// so it does nothing.
    /// </summary>
    private void Awake()
    {
        if (_confirmButton != null)
            _confirmButton.onClick.AddListener(OnConfirmClicked);
        if (_cancelButton != null)
            _cancelButton.onClick.AddListener(OnCancelClicked);
    }

    /// <summary>
    /// 设置内容文本和确认/取消回调
    /// </summary>
    public void Setup(string content, Action onConfirm, Action onCancel)
    {
        if (_contentText != null)
            _contentText.text = content;
        _onConfirm = onConfirm;
        _onCancel = onCancel;
    }

    public override void Show()
    {
        base.Show();
        if (_handImage != null)
        {
            Sprite hand = ConfigManager.Instance.GetRandomHandSprite();
            _handImage.sprite = hand;
            // No hand sprite configured: keep the image hidden
            _handImage.gameObject.SetActive(hand != null);
        }
    }

    /// <summary>
    /// 弹窗水平居中
    /// </summary>
    public void CenterOnScreenX()
    {
        Vector3 position = transform.position;
        // Treats transform.position as screen pixels. On a 1920-wide screen x becomes 960, and y
        // and z are kept.
        position.x = Screen.width * 0.5f;
        transform.position = position;
    }

    /// <summary>
    /// 把手势图放到世界坐标点在屏幕上的位置
    /// </summary>
    public void PositionHandAtWorld(Vector3 worldPosition)
    {
        if (_handImage == null || Camera.main == null)
            return;

        Vector3 screenPosition = Camera.main.WorldToScreenPoint(worldPosition);
        // Depth is dropped so the image lands on the screen plane at the projected x and y.
        screenPosition.z = 0f;
        _handImage.transform.position = screenPosition;
    }

    private void OnConfirmClicked()
    {
        // The callback is read before ClearCallbacks nulls the field and invoked after Close. A
        // callback that calls Setup on this dialog again therefore keeps its new callbacks.
        Action callback = _onConfirm;
        ClearCallbacks();
        Close();
        callback?.Invoke();
    }

    private void OnCancelClicked()
    {
        Action callback = _onCancel;
        ClearCallbacks();
        Close();
        callback?.Invoke();
    }

    // Pooled dialogs are reused, so old callbacks must not fire on a later Setup
    private void ClearCallbacks()
    {
        _onConfirm = null;
        _onCancel = null;
    }
}
