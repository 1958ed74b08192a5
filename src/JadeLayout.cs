/*
 * Describes one jade layer prefab: its layout classification, its value points and a cached copy
 * of its sprite's local bounds. Because the component also runs in edit mode, OnEnable refreshes
 * the bounds whenever it is enabled in the editor or at runtime. ClampToLocalBounds uses those
 * bounds to keep candidate positions inside the sprite. Points are replaced as a whole with
 * SetValuePoints and read through the array property or the range-checked GetPoint.
 */
using System;
using UnityEngine;

/// <summary>
/// 翡翠分层 prefab 的布局组件，挂载在每个分层 prefab 的根节点上。
/// 由 Prefab/Jade/JadeLayout/{层类型}/JadeLayout_{层类型}_WithJadeShader.prefab 创建。
/// 存储该层的内层分类信息（Crack/SeedWater/ColorBand）和价值点列表。
/// </summary>
[ExecuteAlways]
public class JadeLayout : MonoBehaviour
{
#region 价值点

    /// <summary>
    /// 价值点，代表该分层上的一个价格中心。
    /// 每个点包含局部坐标、分值和影响半径。
    /// </summary>
    [Serializable]
    public class ValuePoint
    {
        [Tooltip("相对于 prefab 根节点的本地坐标")]
        public Vector2 localPosition;

        [Tooltip("该点的价值分值")]
        public float value = 1f;

        [Tooltip("影响范围半径（本地空间单位）")]
        [Range(0.01f, 5f)]
        public float radius = 0.022f;
    }

    [Header("价值点")]
    [Tooltip("该分层 prefab 上的价值点列表，在 Prefab Mode 中拖拽编辑")]
    [SerializeField] private ValuePoint[] _valuePoints = Array.Empty<ValuePoint>();

    #endregion

    #region 布局属性

    [Header("布局属性")]
    [Tooltip("翡翠内部布局类型")]
    [SerializeField] private JadeLayoutType _layoutType;

    [Tooltip("种水等级（仅 SeedWater 布局有效）")]
    [SerializeField] private JadeZhongShui _zhongShui;

    [Tooltip("裂的大小（仅 Crack 布局有效）")]
    [SerializeField] private CrackSize _crackSize;

    /// <summary>
    /// These fields are not serialized, so they stay empty after loading until RefreshSpriteBounds
    /// runs. The flag tells callers whether the bounds are real.
    /// </summary>
    private Bounds _spriteLocalBounds;
    private bool _hasSpriteBounds;

    #endregion

    #region 只读属性

    /// <summary>所有价值点（只读访问）。</summary>
    public ValuePoint[] ValuePoints => _valuePoints;

    /// <summary>翡翠内部布局类型。</summary>
    public JadeLayoutType LayoutType => _layoutType;

    /// <summary>种水等级（仅 SeedWater 时有效）。</summary>
    public JadeZhongShui ZhongShui => _zhongShui;

    /// <summary>裂的大小（仅 Crack 时有效）。</summary>
    public CrackSize CrackSizeValue => _crackSize;

    /// <summary>价值点数量。</summary>
    public int PointCount => _valuePoints?.Length ?? 0;

    /// <summary>spriteLocalBounds 是否有效。</summary>
    public bool HasSpriteBounds => _hasSpriteBounds;

    /// <summary>缓存的 SpriteRenderer 局部包围盒。</summary>
    public Bounds SpriteLocalBounds => _spriteLocalBounds;

    #endregion

    #region 运行时方法

    /// <summary>
    /// 设置价值点数组（构建时注入）。
    /// </summary>
    public void SetValuePoints(ValuePoint[] points)
    {
        // Null becomes an empty array, so PointCount reports 0 and GetPoint returns null rather
        // than failing.
        _valuePoints = points ?? Array.Empty<ValuePoint>();
    }

    /// <summary>
    /// 获取指定索引的价值点。
    /// </summary>
    public ValuePoint GetPoint(int index)
    {
        // A null array or any index outside it yields null instead of throwing.
        if (_valuePoints == null || index < 0 || index >= _valuePoints.Length)
        {
            return null;
        }
        return _valuePoints[index];
    }

    /// <summary>
    /// 缓存挂载 SpriteRenderer 的局部包围盒（spriteLocalBounds）。
    /// 在 OnEnable 中调用。
    /// </summary>
    public void RefreshSpriteBounds()
    {
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr != null && sr.sprite != null)
        {
            // sprite.bounds is in the sprite's own local space, ignoring the transform, which is
            // the space ClampToLocalBounds clamps in.
            _spriteLocalBounds = sr.sprite.bounds;
            _hasSpriteBounds = true;
        }
        else
        {
            _spriteLocalBounds = new Bounds(Vector3.zero, Vector3.zero);
            _hasSpriteBounds = false;
        }
    }

    /// <summary>
    /// 将候选局部坐标矫正到 spriteLocalBounds 内。
    /// </summary>
    public Vector2 ClampToLocalBounds(Vector2 localPos)
    {
        // Without cached bounds, the position passes through unchanged.
        if (!_hasSpriteBounds) return localPos;

        float left = _spriteLocalBounds.min.x;
        float right = _spriteLocalBounds.max.x;
        float bottom = _spriteLocalBounds.min.y;
        float top = _spriteLocalBounds.max.y;

        // Each axis is clamped on its own. With bounds from (-0.5,-0.5) to (0.5,0.5), the point
        // (0.8,-0.2) becomes (0.5,-0.2).
        localPos.x = Mathf.Clamp(localPos.x, left, right);
        localPos.y = Mathf.Clamp(localPos.y, bottom, top);
        return localPos;
    }

    #endregion

    #region Unity 生命周期

    private void OnEnable()
    {
        // Re-caching here picks up a swapped sprite when the object is re-enabled. A change made
        // while it stays enabled is picked up only by calling RefreshSpriteBounds directly.
        RefreshSpriteBounds();
    }

    #endregion
}
