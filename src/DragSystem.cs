/*
 * Lets the player drag 2D objects marked with Draggable using the left mouse button, moving the
 * picked transform to follow the cursor in world space. Update works as a small state machine:
 * with no target it ignores clicks over UI and tries a pick on press; with a target it follows the
 * cursor and drops on release. Pick and drop each dispatch a sound message. Focus messages
 * arriving through MessageManager suspend all of this while _disableInFocus is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragSystem : MonoBehaviour, IMessageUnit, IMessageHandler
{
    [Header("聚焦控制")]
    [SerializeField, Tooltip("聚焦时自动禁用拖拽（避免与刮擦操作冲突）")]
    private bool _disableInFocus = true;
    
    public static DragSystem Instance { get; private set; }

    private Camera _cam;
    private Transform _dragTarget;
    private Vector3 _dragOffset;
    /// <summary>
    /// Set from FocusStateChangedMessage in HandleMessage; while it is true and _disableInFocus is
    /// on, Update returns before any drag logic, so an object being dragged stays where it is and
    /// resumes following once focus ends.
    /// </summary>
    private bool _isAnyFocused;
    
    void Awake()
    {
        Instance = this;
        _cam = Camera.main;
    }
    
    void Start()
    {
        MessageManager.Instance().AddListener(this);
    }
    
    void OnDestroy()
    {
        // Checks the static field directly, so removal is skipped once the manager itself is gone.
        if (MessageManager._manager != null)
        {
            MessageManager.Instance().RemoveListener(this);
        }
        
        if (Instance == this)
        {
            Instance = null;
        }
    }
    void Update()
    {
        // 聚焦时且启用禁用标志，禁用拖拽
        if (_disableInFocus && _isAnyFocused)
        {
            return;
        }
        
        // ① UI 已经吃掉点击 → 直接返回（拖动中不返回，松开检查仍要执行）
        if (_dragTarget == null && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            return;

        // ② 正在拖物体，持续跟随鼠标
        if (_dragTarget != null)
        {
            Vector3 m = _cam.ScreenToWorldPoint(Input.mousePosition);
            // Input.mousePosition has z = 0, so the converted point sits at the camera's depth;
            // zeroing z keeps the dragged object on the 2D plane.
            m.z = 0f;
            _dragTarget.position = m + _dragOffset;

            if (Input.GetMouseButtonUp(0))
            {
                MessageManager.Instance().Dispatch(
                PlaySfxMessage.Obtain(SfxType.SetStone));
                _dragTarget = null;
            }

            return;          // 拖动中就不再找新目标
        }

        // ③ 鼠标刚按下，尝试抓一个 Draggable
        if (Input.GetMouseButtonDown(0))
            TryStartDrag();
    }
    
    void TryStartDrag()
    {
        Vector3 m = _cam.ScreenToWorldPoint(Input.mousePosition);
        m.z = 0f;

        Collider2D[] cols = Physics2D.OverlapPointAll(m);

        // 所有候选里 位于最上层 的那个
        Transform topObj = null;
        // Among overlapping draggables the highest sibling index wins. Sibling index only orders
        // children of one parent, so draggables under different parents are compared as plain
        // numbers.
        int topIndex = int.MinValue;          // 记录最大的 SiblingIndex

        foreach (var col in cols)
        {
            if (col == null) continue;

            var drag = col.GetComponentInParent<Draggable>();
            if (drag == null) continue;

            int idx = drag.transform.GetSiblingIndex();
            if (idx > topIndex)               // 出现更上层就更新
            {
                topIndex = idx;
                topObj   = drag.transform;
            }
        }

        // 开始拖最顶层的那一个
        if (topObj != null)
        {
            _dragTarget = topObj;
            // Storing the offset keeps the grabbed point under the cursor, so the object's pivot
            // does not snap to the mouse.
            _dragOffset = topObj.position - m;

            /* 按下音效 */
            MessageManager.Instance().Dispatch(
                PlaySfxMessage.Obtain(SfxType.ClickStone));
        }
    }
    
    public bool HandleMessage(IMessage message)
    {
        if (message is FocusStateChangedMessage focusMsg)
        {
            _isAnyFocused = focusMsg.IsEntering;
            // Returning true marks the focus message as handled; every other message type returns
            // false.
            return true;
        }
        return false;
    }
}
