/*
 * Marks value points of a generated jade rough once the shell over them has been scratched open.
 * After the rough reports generation, it subscribes to the shell's scratch event and builds a
 * ValuePointIndex with the configured cell size; each scratch then queries the index with the
 * scratched bounds, keeps entries where the shell reports the world position as opened, and
 * creates one sprite indicator per layout and point index, coloured by whether the layout is a
 * crack. Indicators are children of this object and are destroyed on rebuild and on destroy; a
 * circle sprite made on demand is shared by all instances through a static live count.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// 原石开窗价值点分析器：
/// 1. 翡翠生成完成后构建 ValuePointIndex 空间网格索引；
/// 2. 每次开窗刮擦完成后，仅查询索引中该裁剪区域内的点（O(K) K=区域内点数）；
/// 3. 对落入窗口范围且石壳已擦开的价值点，在工程运行态动态创建可见标识（纯数学建模，无碰撞体）。
/// 
/// 本组件为纯分析工具：
/// - 无碰撞体、无刚体、不改变任何游戏逻辑；
/// - 随时可挂卸，不影响原有展示/摧毁等流程；
/// - Inspector 右键菜单中提供重建索引。
/// </summary>
public class JadeWindowAnalyzer : MonoBehaviour
{
    [Header("引用")]
    [Tooltip("翡翠原石生成器（自动查找本节点或子节点）")]
    [SerializeField] private JadeiteRough _jadeiteRough;

    [Tooltip("石壳擦除组件（自动查找子节点）")]
    [SerializeField] private ShellScratchReveal _shell;

    [Header("价值点可视化")]
    [Tooltip("非裂组价值点指示器颜色")]
    [SerializeField] private Color _revealedColor = new Color(0f, 1f, 0.3f, 0.9f);
    [Tooltip("裂组（Crack）价值点指示器颜色")]
    [SerializeField] private Color _crackColor = Color.red;
    [Tooltip("指示器预制体（含 SpriteRenderer）。空则运行时自动创建圆形指示器")]
    [SerializeField] private GameObject _indicatorPrefab;
    [Tooltip("指示器大小（世界单位）")]
    [SerializeField] private float _indicatorSize = 0.06f;

    [Header("空间索引")]
    [Tooltip("网格单元大小（世界单位）。越小越精准但内存略增；价值点半径约 0.022，推荐 0.03~0.08")]
    [SerializeField, Range(0.01f, 0.2f)] private float _cellSize = 0.05f;

    // 核心数据
    private ValuePointIndex _index;
    /// <summary>
    /// False until an index is built; scratch events arriving before that are ignored.
    /// </summary>
    private bool _initialized;

    // 已创建的指示器，针对 (layout, pointIndex) 去重
    private readonly Dictionary<(JadeLayout layout, int pointIndex), GameObject> _indicators
        = new Dictionary<(JadeLayout, int), GameObject>(new LayoutPointKeyComparer());

    // 预分配查询缓冲区（复用，避免 GC）
    private readonly List<ValuePointIndex.Entry> _queryBuffer = new List<ValuePointIndex.Entry>(512);

    // 全局共享的动态圆形 Sprite（延迟创建，场景内复用单例）
    private static Sprite _cachedCircleSprite;

    // 存活的分析器数量：最后一个销毁时才释放共享 Sprite
    private static int _liveCount;

    #region 生命周期

    private void Awake()
    {
        // Counted up here and down in OnDestroy; the shared sprite is freed only when this reaches
        // zero.
        _liveCount++;
        ResolveReferences();
        SubscribeToGeneration();
    }

    private void Start()
    {
        // 防止 JadeiteRough.OnGenerated 时序问题：如果没订阅到有效事件或组件已就绪
        if (!_initialized && _jadeiteRough != null && _jadeiteRough.GeneratedCount > 0)
        {
            // Generation finished before Awake subscribed, so the scratch event is subscribed here.
            OnJadeiteGenerated();
        }
    }

    private void OnDestroy()
    {
        UnsubscribeFromGeneration();
        UnsubscribeFromScratch();
        CleanupIndicators();

        // The circle sprite is static and shared, so only the last analyzer destroyed frees it
        // and its texture; the next indicator creates a new one.
        if (--_liveCount == 0 && _cachedCircleSprite != null)
        {
            // The sprite and the texture it was made from are separate objects, so both are
            // destroyed; outside play mode DestroyImmediate is used.
            if (Application.isPlaying)
            {
                Destroy(_cachedCircleSprite.texture);
                Destroy(_cachedCircleSprite);
            }
            else
            {
                DestroyImmediate(_cachedCircleSprite.texture);
                DestroyImmediate(_cachedCircleSprite);
            }

            _cachedCircleSprite = null;
        }
    }

    #endregion

    #region 事件绑定

    private void ResolveReferences()
    {
        if (_jadeiteRough == null)
        {
            // The rough is looked up only on this object while the shell is searched on this
            // object and its children; references set in the Inspector are kept.
            _jadeiteRough = GetComponent<JadeiteRough>();
        }

        if (_shell == null)
        {
            _shell = GetComponentInChildren<ShellScratchReveal>();
        }
    }

    private void SubscribeToGeneration()
    {
        if (_jadeiteRough != null)
        {
            _jadeiteRough.OnGenerated += OnJadeiteGenerated;
        }
    }

    private void UnsubscribeFromGeneration()
    {
        if (_jadeiteRough != null)
        {
            _jadeiteRough.OnGenerated -= OnJadeiteGenerated;
        }
    }

    private void SubscribeToScratch()
    {
        if (_shell != null)
        {
            _shell.OnScratchApplied += OnScratchApplied;
        }
    }

    private void UnsubscribeFromScratch()
    {
        if (_shell != null)
        {
            _shell.OnScratchApplied -= OnScratchApplied;
        }
    }

    /// <summary>
    /// 翡翠数据重新生成后，重置并重新订阅刮擦事件。
    /// </summary>
    private void OnJadeiteGenerated()
    {
        ResolveReferences();
        // Removing the handler before adding it keeps repeated generations from stacking
        // subscriptions, which would run the scratch query more than once per scratch.
        UnsubscribeFromScratch();
        SubscribeToScratch();
        TryBuildIndex();
    }

    #endregion

    #region 空间索引构建

    /// <summary>
    /// 基于当前游戏逻辑数据构建/重建价值点空间索引。
    /// </summary>
    private void TryBuildIndex()
    {
        if (_jadeiteRough == null)
        {
            Debug.LogWarning("[JadeWindowAnalyzer] JadeiteRough 引用为空，跳过建索引");
            return;
        }

        // 清理旧的动态指示器（若有的话）
        CleanupIndicators();

        // A fresh index replaces the old one, so points from an earlier generation can no longer
        // be found; their indicators were destroyed just before.
        _index = new ValuePointIndex(_cellSize);
        _index.BuildFrom(_jadeiteRough);

        _initialized = true;

        Debug.Log($"[JadeWindowAnalyzer] 索引构建完成 — 共 {_index.TotalCount} 个价值点");
    }

    #endregion

    #region 开窗 → 查询 → 更新

    /// <summary>
    /// 当翡翠石壳刮擦完成一次开窗时由 ShellScratchReveal 触发。
    /// 利用空间索引：只查询窗口 AABB 范围内的价值点，复杂度 O(K)，K 为区域内点数。
    /// </summary>
    private void OnScratchApplied(Bounds worldBounds)
    {
        if (!_initialized || _index == null)
            return;

        // 1. 查询窗口 AABB 内的所有价值点（O(k)，k 为候选数量）
        _index.Query(worldBounds, _queryBuffer);

        // 2. 逐点精确验证刮擦掩膜
        for (int i = 0; i < _queryBuffer.Count; i++)
        {
            var entry = _queryBuffer[i];

            // Points inside the box but still covered are skipped without being recorded, so a
            // later scratch over the same area can still reveal them.
            if (!_shell.IsOpenedAtWorld(entry.worldPosition))
                continue;

            var key = (entry.layout, entry.pointIndex);
            // An indicator is made once per key; later scratches over an already revealed point
            // leave it alone.
            if (_indicators.ContainsKey(key))
                continue;

            var indicator = CreateIndicator(entry);
            _indicators.Add(key, indicator);
        }
    }

    #endregion

    #region 标识创建与清理

    private GameObject CreateIndicator(ValuePointIndex.Entry entry)
    {
        GameObject go;

        if (_indicatorPrefab != null)
        {
            // Prefab instances keep their own sprite setup; only the first SpriteRenderer found on
            // the instance or its children gets the colour.
            go = Instantiate(_indicatorPrefab, transform);
            go.name = $"ValuePoint_{entry.layout.name}_{entry.pointIndex}";
        }
        else
        {
            go = new GameObject($"ValuePoint_{entry.layout.name}_{entry.pointIndex}");
            go.transform.SetParent(transform, false);

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = CreateCircleSprite();
            sr.sortingLayerName = "Default";
            // 32767 is the highest sortingOrder, drawing the indicator above other sprites in the
            // Default layer.
            sr.sortingOrder = 32767;
        }

        var color = entry.layout.LayoutType == JadeLayoutType.Crack ? _crackColor : _revealedColor;

        var spriteRenderer = go.GetComponentInChildren<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            spriteRenderer.color = color;
        }

        // Position takes the point's x and y with z forced to 0, whatever this object's depth;
        // rotation and scale are local to the parent.
        go.transform.position = new Vector3(entry.worldPosition.x, entry.worldPosition.y, 0f);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = new Vector3(_indicatorSize, _indicatorSize, 1f);

        return go;
    }

    private void CleanupIndicators()
    {
        foreach (var kvp in _indicators)
        {
            if (kvp.Value != null)
            {
                // Destroy is deferred, so the entries are cleared right after; objects already
                // destroyed elsewhere are skipped.
                Destroy(kvp.Value);
            }
        }
        _indicators.Clear();
    }

    #endregion

    #region 工具

    /// <summary>
    /// 运行时创建一个全局复用的小圆形 Sprite（白色，中心向边缘渐隐）。
    /// </summary>
    private static Sprite CreateCircleSprite()
    {
        if (_cachedCircleSprite != null)
            return _cachedCircleSprite;

        const int size = 32;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        // For the 32-pixel grid the centre is 15.5 and the radius 13.175; alpha is 1 − d²/r²,
        // falling from about 1 at the centre to 0 at that radius, so corner pixels are fully
        // transparent.
        float center = (size - 1) * 0.5f;
        float baseRadius = center * 0.85f;
        float baseRadiusSq = baseRadius * baseRadius;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float distSq = dx * dx + dy * dy;

                float alpha = Mathf.Clamp01(1f - distSq / baseRadiusSq);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        tex.Apply();

        // At 100 pixels per unit the sprite is 0.32 units across before the indicator's scale
        // applies.
        _cachedCircleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        _cachedCircleSprite.name = "_ValuePointIndicatorCircle";
        return _cachedCircleSprite;
    }

    /// <summary>
    /// 重建索引（供调试菜单或事件调用）。
    /// </summary>
    [ContextMenu("重建价值点索引")]
    public void RebuildIndex()
    {
        TryBuildIndex();
    }

    /// <summary>
    /// 公开索引供其他系统查询。
    /// </summary>
    public ValuePointIndex GetIndex()
    {
        return _index;
    }

    public int VisibleIndicatorCount => _indicators.Count;

    #endregion

    #region 比较器

    /// <summary>
    /// Keys match only for the same layout instance, ignoring any Equals or GetHashCode the layout
    /// type overrides; RuntimeHelpers.GetHashCode gives the matching identity hash, mixed with the
    /// point index by × 397 and XOR in wrapping arithmetic.
    /// </summary>
    private sealed class LayoutPointKeyComparer : IEqualityComparer<(JadeLayout layout, int pointIndex)>
    {
        public bool Equals((JadeLayout layout, int pointIndex) x, (JadeLayout layout, int pointIndex) y)
        {
            return ReferenceEquals(x.layout, y.layout) && x.pointIndex == y.pointIndex;
        }

        public int GetHashCode((JadeLayout layout, int pointIndex) obj)
        {
            unchecked
            {
                int hash = RuntimeHelpers.GetHashCode(obj.layout);
                return (hash * 397) ^ obj.pointIndex;
            }
        }
    }

    #endregion
}
