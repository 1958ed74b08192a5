/*
 * Tracks one open UI panel at a time and draws a brush-radius cursor that follows the mouse.
 * OpenUI hides the previous panel before showing the new one. Each frame, Update closes the
 * tracked panel when the left button is pressed over no UI element, or drops the reference if the
 * panel was deactivated elsewhere. Callers show and hide the brush cursor; it is positioned each
 * frame only while shown, and scaled whenever SetBrushRadius supplies a new world radius.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class UIManager : SingletonMono<UIManager>
{
    [Header("当前打开的 UI")]
    [SerializeField] private GameObject _currentOpenUI; // 当前打开的UI（任意一个）

    /// <summary>
    /// The cursor must sit under a Screen Space Overlay canvas, because UpdateBrushCursor assigns
    /// mouse pixel coordinates straight to its position.
    /// </summary>
    [Header("笔刷光标")]
    [Tooltip("笔刷范围指示器 UI（RectTransform），放在 ScreenSpace Overlay Canvas 下")]
    [SerializeField] private RectTransform _brushCursorUI;

    private bool _wasMousePressed = false;
    private Canvas _brushCursorCanvas;

    /// <summary>当前笔刷的世界坐标半径（由 ToolManager 设置）</summary>
    private float _brushWorldRadius = 0f;

    /// <summary>笔刷光标当前是否可见</summary>
    private bool _brushCursorActive = false;

    // ==================== 生命周期 ====================

    protected override void OnAwake()
    {
        // 不设置 DontDestroyOnLoad，UIManager 需要留在 ClassroomScene
        // 每次从其他场景返回 ClassroomScene 时会重新初始化
    }

    protected override void OnDestroyOverride()
    {
    }

    private void Update()
    {
        // 检测鼠标点击其他区域关闭当前UI
        CheckCloseByClickOutside();

        // 追踪鼠标位置，更新笔刷光标 UI
        UpdateBrushCursor();
    }

    // ==================== 笔刷光标 ====================

    /// <summary>显示笔刷光标（拖拽开始时调用）</summary>
    public void ShowBrushCursor()
    {
        // Without an assigned cursor, both Show and Hide do nothing and the active flag stays
        // false, so UpdateBrushCursor never positions anything.
        if (_brushCursorUI == null) return;
        _brushCursorUI.gameObject.SetActive(true);
        _brushCursorActive = true;
    }

    /// <summary>隐藏笔刷光标（拖拽结束时调用）</summary>
    public void HideBrushCursor()
    {
        if (_brushCursorUI == null) return;
        _brushCursorUI.gameObject.SetActive(false);
        _brushCursorActive = false;
    }

    /// <summary>更新笔刷半径，直接缩放 RectTransform（由 ToolManager 传入）</summary>
    public void SetBrushRadius(float worldRadius)
    {
        // The radius is stored and applied immediately, even while the cursor is hidden, so the
        // cursor has the right size the next time ShowBrushCursor is called.
        _brushWorldRadius = worldRadius;
        RefreshBrushCursorSize();
    }

    /// <summary>每帧更新 UI RectTransform 位置，使光标跟随鼠标</summary>
    private void UpdateBrushCursor()
    {
        if (_brushCursorUI == null || !_brushCursorActive) return;

        // Screen Space Overlay：RectTransform.position 直接设置屏幕坐标即可
        // 圆心对准鼠标，因为 RectTransform 的 anchor 默认 (0.5, 0.5)
        _brushCursorUI.position = Input.mousePosition;
    }

    /// <summary>根据半径缩放 RectTransform</summary>
    private void RefreshBrushCursorSize()
    {
        if (_brushCursorUI == null) return;
        // sprite 默认 1×1 Unity 单位，PPU=100 → 显示 0.1×0.1 Unity 单位
        float scaleFactor = _brushWorldRadius / 0.1f;
        // For example, a world radius of 0.25 gives scaleFactor 2.5, and a radius of 0 collapses
        // the cursor to zero size.
        _brushCursorUI.localScale = new Vector2(scaleFactor, scaleFactor);
    }

    /// <summary>
    /// 检测鼠标点击UI外部，如果点击到非UI区域则关闭当前打开的UI
    /// </summary>
    private void CheckCloseByClickOutside()
    {
        // 如果没有当前打开的UI，不需要检测
        if (_currentOpenUI == null)
            return;

        // 如果UI已经被禁用，清除引用
        if (!_currentOpenUI.activeInHierarchy)
        {
            // A panel hidden by other code is forgotten here, so later clicks do not try to close
            // it again.
            _currentOpenUI = null;
            return;
        }

        // GetMouseButtonDown is true only on the frame the left button goes down, so holding the
        // button does not repeat the check.
        bool isMouseDown = Input.GetMouseButtonDown(0);

        // 检测鼠标点击
        if (isMouseDown)
        {
            // 检查鼠标是否在任何UI元素上
            if (!IsPointerOverUI())
            {
                // 点击在UI外部，关闭当前UI
                _currentOpenUI.SetActive(false);
                _currentOpenUI = null;
            }
        }

        _wasMousePressed = isMouseDown;
    }

    /// <summary>
    /// 检查鼠标是否在UI元素上
    /// </summary>
    public bool IsPointerOverUI()
    {
        // With no EventSystem nothing counts as UI, so any left click while a panel is open closes
        // it.
        if (EventSystem.current == null)
            return false;

        PointerEventData eventData = new PointerEventData(EventSystem.current)
        {
            position = Input.mousePosition
        };

        // 发射射线检测UI
        List<RaycastResult> raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, raycastResults);

        // A hit from any raycaster counts, so clicking any UI element keeps the panel open, not
        // only clicks on the panel itself.
        return raycastResults.Count > 0;
    }

    /// <summary>
    /// 打开一个UI（统一使用此方法）
    /// </summary>
    public void OpenUI(GameObject uiObject)
    {
        // 关闭之前打开的UI（如果存在）
        if (_currentOpenUI != null && _currentOpenUI.activeInHierarchy)
        {
            // If uiObject is already the open panel, it is turned off here and back on below.
            _currentOpenUI.SetActive(false);
        }

        // uiObject must not be null, since SetActive is called on it right away.
        _currentOpenUI = uiObject;
        _currentOpenUI.SetActive(true);
    }

    /// <summary>
    /// 关闭当前打开的UI
    /// </summary>
    public void CloseCurrentUI()
    {
        if (_currentOpenUI == null)
            return;

        _currentOpenUI.SetActive(false);
        _currentOpenUI = null;
    }

}
