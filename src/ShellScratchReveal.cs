/*
 * Makes a sprite scratchable. It copies the sprite's rectangle into a writable texture, keeps a
 * CPU colour cache and a per-pixel opened mask, and lets mouse drags stamp a brush that lowers
 * alpha in blockSize-aligned cells. Update handles input first, so every stamp edits the cache and
 * grows one dirty rectangle, and that rectangle is then uploaded once. A parallel block grid is
 * filled at start from JadeLayout value points; when a block is fully cleared, its counts and
 * value fold into revealed totals that drive the stone value, risk and crack penalty formulas and
 * pop pooled floating texts. InitializeFromSprite must run before block statistics, pricing and
 * preset crack windows, because they all read its texture size and UV mapping. Each stamp that
 * changes pixels reports progress, which can fire the threshold event, lock input or clear the
 * rest of the shell in one go.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Pool;
using Random = UnityEngine.Random;

/// <summary>
/// 基于动态纹理修改的石壳开窗系统。
///
/// 每帧更新流程（鼠标拖动时）：
///   世界坐标 → UV坐标 → 像素坐标 → 圆形笔刷区域
///   → 对区域内每个像素：alpha -= brushStrength（钳制到 0）
///   → 累加已开窗像素计数 → 触发事件。
///
/// 性能设计：
///   所有"有效像素"（原图 alpha > validAlphaThreshold）在启动时扫描一次，
///   缓存在 _totalScratchablePixels。开窗进度 = _openedPixelCount / _totalScratchablePixels，
///   O(1) 读取，无需每帧全纹理扫描。
/// </summary>
[RequireComponent(typeof(SpriteRenderer))]
public class ShellScratchReveal : MonoBehaviour
{
    /// <summary>每次笔刷擦除产生变化时触发（用于验证器）。Bounds = 本次笔刷在世界空间的影响区域。</summary>
    public event Action<Bounds> OnScratchApplied;
    /// <summary>
    /// Its alpha is read into a lookup grid by EnsureBrushCache. When it is null, ApplyBrushAtWorld
    /// returns without stamping; when it is not CPU-readable, each stamp falls back to a hard
    /// circle test.
    /// </summary>
    [Header("笔刷设置")]
    [Tooltip("笔刷贴图（任意带 alpha 的 Texture2D）")]
    public Texture2D brushTexture;

    /// <summary>
    /// Converted to texture pixels by WorldToPixelSize and re-cached by CachedPixelRadius whenever
    /// it changes. SetBrushSize overwrites it with the config value, so inspector edits hold only
    /// until the next size change.
    /// </summary>
    [Tooltip("笔刷在世界空间中的半径（Unity 单位）")]
    [Range(0.05f, 2f)]
    public float brushRadius = 0.3f;

    /// <summary>
    /// At 1, a stamp whose brush alpha is 1 zeroes its blocks outright; otherwise each stamp
    /// subtracts brushAlpha × strength. Example: strength 0.4 on alpha 1 goes 0.6, 0.2, 0. With
    /// openedAlphaThreshold 0.3 the pixel counts as opened on the second stamp, but the block only
    /// on the third.
    /// </summary>
    [Tooltip("擦除强度 0~1，1 = 一次完全擦透")]
    [Range(0.01f, 1f)]
    public float brushStrength = 1f;

    /// <summary>
    /// With spacing above 0, a drag step of length d gets ceil(d / spacing) stamps. Example: d 0.05
    /// and spacing 0.02 give 3 stamps, at a third, two thirds and the full step.
    /// </summary>
    [Tooltip("拖动时两次盖章之间的最小世界距离，越小越密，0 = 每帧只盖一次")]
    [Range(0f, 0.5f)]
    public float brushSpacing = 0.02f;

    /// <summary>
    /// The mouse wheel walks its integer value through 0, 1 and 2 with modulo 3, so only the first
    /// three BrushSize values are reachable that way.
    /// </summary>
    [Tooltip("初始笔刷尺寸档位")]
    [SerializeField] private BrushSize _currentBrushSize = BrushSize.Medium;

    /// <summary>切换笔刷尺寸档位</summary>
    public void SetBrushSize(BrushSize size)
    {
        // The stored size is what the wheel steps from on the next scroll.
        _currentBrushSize = size;
        // The radius always comes from ConfigManager here, replacing any value set by
        // SetBrushParams. The pixel radius follows on the next stamp through CachedPixelRadius.
        brushRadius = SingletonMono<ConfigManager>.Instance.GetBrushRadius(size);
        // Keeps the UI cursor size in step with the new radius.
        SingletonMono<UIManager>.Instance.SetBrushRadius(brushRadius);
    }

    /// <summary>重置笔刷尺寸为配置表默认档位</summary>
    public void ResetBrushSize()
    {
        // Goes through SetBrushSize, so the radius and the cursor are refreshed too.
        SetBrushSize(SingletonMono<ConfigManager>.Instance.DefaultBrushSize);
    }

    /// <summary>读取指定档位的笔刷半径（委托 ConfigManager，保留向后兼容）</summary>
    public float GetBrushRadius(BrushSize size)
    {
        // Only reads the table; neither the current size nor brushRadius changes.
        return SingletonMono<ConfigManager>.Instance.GetBrushRadius(size);
    }
    public BrushSize CurrentBrushSize => _currentBrushSize;

    /// <summary>
    /// Sets the cell size of both the stamp grid and the statistics grid. Stamp rectangles are
    /// widened to cell edges, and a cell counts as opened only once every pixel in it is near 0
    /// alpha. At runtime SetBlockSize rebuilds the grid, while writing the field alone leaves
    /// _blocksX and _blockState sized for the old value.
    /// </summary>
    [Header("块状擦除设置")]
    [Tooltip("擦除最小单位的边长（像素）。1 = 逐像素，4 = 4×4 块，8 = 8×8 块。值越大擦除越粗糙、越块状，但 CPU 开销越低。大笔刷时建议 8 以上。")]
    [Range(1, 16)]
    public int blockSize = 1;

    /// <summary>
    /// When a drag step needs more stamps than this, exactly this many are spread evenly along the
    /// step instead. Fast drags then leave a coarser trail, but the cost per frame stays bounded.
    /// </summary>
    [Tooltip("每帧最多盖章次数。大笔刷 + 小间距 + 快拖时限制每次 Update 的 stamp 数，防止一帧跑几十次全纹理扫描。")]
    [Range(1, 50)]
    public int maxStampsPerFrame = 8;

    /// <summary>
    /// Pixels at or below it start out opened and are left out of _totalScratchablePixels.
    /// SampleValidCenter also uses it to pick crack start points.
    /// </summary>
    [Header("统计设置")]
    [Tooltip("源图 alpha 低于此值的像素不计入可开窗总面积")]
    [Range(0.01f, 0.5f)]
    public float validAlphaThreshold = 0.1f;

    /// <summary>
    /// Only partial-strength stamps use it: a pixel whose alpha drops below it counts as opened.
    /// Full-strength stamps and carved cracks open pixels by setting alpha to 0.
    /// </summary>
    [Tooltip("像素 alpha 低于此值视为已被擦开")]
    [Range(0.01f, 0.5f)]
    public float openedAlphaThreshold = 0.3f;

    /// <summary>
    /// Compared with OpenedRatio after each changing stamp. The event fires once, until
    /// SetThresholdTarget is called with resetFired or Reset clears the flag.
    /// </summary>
    [Tooltip("当开窗比例首次达到此值时触发 onThresholdReached")]
    [Range(0f, 1f)]
    public float thresholdTarget = 0.3f;

    /// <summary>
    /// Invoked only when the ratio has moved more than 0.001 since the last report, and once with 1
    /// when AutoCompleteScratch runs.
    /// </summary>
    [Header("开窗进度事件")]
    public UnityEvent<float> onProgressChanged;
    /// <summary>
    /// Fired once per reset, before the optional input lock.
    /// </summary>
    public UnityEvent onThresholdReached;

    /// <summary>
    /// HandleInput returns at once while this is false, so presses, drags, releases and wheel steps
    /// are all ignored. The threshold lock and AutoCompleteScratch both turn it off.
    /// </summary>
    [Header("控制")]
    [Tooltip("是否启用擦除输入")]
    public bool scratchingEnabled;

    /// <summary>
    /// When set, reaching thresholdTarget turns scratchingEnabled off and stops the looping sound
    /// in the same call.
    /// </summary>
    [Tooltip("达到 thresholdTarget 后自动锁定输入")]
    public bool lockOnThreshold;

    /// <summary>
    /// Spawned at the stamp centre as a child of this object and destroyed after one second. It
    /// spawns at most once per ConfigManager.ParticleCooldown seconds.
    /// </summary>
    [Header("粒子特效")]
    [Tooltip("开窗时播放的粒子预制体 (Particle_Stone)")]
    [SerializeField] private GameObject _scratchParticlePrefab;

    /// <summary>
    /// Instances come from _risePool. ReturnToPool tells the two pools apart by instance name, so
    /// the two prefabs need names where neither starts with the other.
    /// </summary>
    [Header("涨跌浮动文字")]
    [Tooltip("刮出翡翠（种水/色带）时弹出的 3D 涨字预制体")]
    [SerializeField] private GameObject _riseTextPrefab;

    /// <summary>
    /// Used for cracks. A fall text is lifted a further 0.4 when the same block also holds jade.
    /// </summary>
    [Tooltip("刮出裂时弹出的 3D 跌字预制体")]
    [SerializeField] private GameObject _fallTextPrefab;

    /// <summary>
    /// Added to the world y of the block centre before either text spawns.
    /// </summary>
    [Tooltip("浮动文字弹出时的 Y 轴偏移")]
    [SerializeField] private float _textSpawnOffsetY = 0.5f;

    /// <summary>
    /// Rise and fall keep separate timers. A block opened inside the cooldown spawns nothing of
    /// that kind; the text is skipped, not queued.
    /// </summary>
    [Tooltip("同类型浮动文字的最小弹出间隔（秒）")]
    [SerializeField] private float _textSpawnCooldown = 0.05f;

    // ------------------------------------------------------------------
    #region 块级统计数据
    [Header("统计数据")]
    [Tooltip("翡翠原石组件引用，用于读取分层数据（自动获取）")]
    [SerializeField] private JadeiteRough _jadeiteRough;

    /// <summary>块级统计缓存，索引 = blockY * _blocksX + blockX</summary>
    private BlockStats[] _blockStats;

    // 已擦开的统计总和
    private int _revealedBo;
    /// <summary>
    /// These totals grow only in AggregateBlockStats and are zeroed by BuildBlockStats and
    /// CleanupRuntimeResources. Each adds a block's counts, so one value point covering several
    /// opened blocks is counted once per block.
    /// </summary>
    private int _revealedNuo;
    private int _revealedDou;
    private int _revealedColorBand;
    private int _revealedShellCrack;
    /// <summary>
    /// Maps a block index to the crack value points whose bounding boxes touched that block. A
    /// point spanning several blocks appears in each of their sets.
    /// </summary>
    private System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<CrackPointRef>> _blockCrackMap;
    /// <summary>
    /// These two sets de-duplicate. A crack point is counted once, when the first block that holds
    /// it opens, however many blocks it spans.
    /// </summary>
    private System.Collections.Generic.HashSet<CrackPointRef> _revealedSmallCrackPoints;
    private System.Collections.Generic.HashSet<CrackPointRef> _revealedBigCrackPoints;

    // 供外部查询的已擦开统计数据
    public BlockStats[] BlockStatsData => _blockStats;
    public int RevealedBo => _revealedBo;
    public int RevealedNuo => _revealedNuo;
    public int RevealedDou => _revealedDou;
    public int RevealedColorBand => _revealedColorBand;
    /// <summary>
    /// Counts distinct crack points, unlike the per-block smallCrackCount. It reads 0 before
    /// BuildBlockStats and after cleanup, when the set is null.
    /// </summary>
    public int RevealedSmallCrack => _revealedSmallCrackPoints?.Count ?? 0;
    public int RevealedBigCrack => _revealedBigCrackPoints?.Count ?? 0;
    public int RevealedShellCrack => _revealedShellCrack;
    /// <summary>
    /// Per-block sums, so a value point spanning three opened blocks adds 3 here.
    /// </summary>
    public int TotalRevealedJadeTypes => _revealedBo + _revealedNuo + _revealedDou + _revealedColorBand;
    /// <summary>
    /// Mixes de-duplicated crack points with per-block shell crack counts.
    /// </summary>
    public int TotalRevealedCracks => RevealedSmallCrack + RevealedBigCrack + _revealedShellCrack;
    /// <summary> 石头的当前估值 </summary>
    public float StoneValue => ComputeStoneValue();
    public float TotalRevealedValue => _totalRevealedValue;
    public float RiskCoefficient => ComputeRiskCoefficient();

    /// <summary>
    /// Sum of revealedValue over aggregated blocks. ComputeRiskCoefficient divides it by
    /// _fullyOpenedBlockCount to get an average.
    /// </summary>
    private float _totalRevealedValue;
    /// <summary>
    /// Includes blocks with no value, such as fully transparent ones cleared by a stamp or by
    /// AutoCompleteScratch, which lowers the average per block.
    /// </summary>
    private int _fullyOpenedBlockCount;
    /// <summary>
    /// Set by CachePurchasePrice; while it is 0, StoneValue returns 0.
    /// </summary>
    private float _purchasePrice;
    public float PurchasePrice => _purchasePrice;
    public int FullyOpenedBlockCount => _fullyOpenedBlockCount;
    public float CrackPenaltyCoefficient => ComputeCrackPenaltyCoefficient();

    /// <summary>块级统计发生变化时的通知（仅在有块完全开窗时触发）</summary>
    public event Action OnBlockStatsChanged;

    /// <summary>
    /// Compared by reference with brushTexture to decide whether the alpha grid must be rebuilt.
    /// </summary>
    private Texture2D _cachedBrushTex;
    /// <summary>
    /// Row-major brush alpha, indexed v * _cachedBrushW + u. It is null when the brush is missing
    /// or unreadable, which selects the circle fallback.
    /// </summary>
    private float[] _cachedBrushAlpha;
    private int _cachedBrushW, _cachedBrushH;
    #endregion
    // ------------------------------------------------------------------
    #region 运行时数据
    private SpriteRenderer _spriteRenderer;
    /// <summary>
    /// Kept so Reset can put it back on the renderer before rebuilding from it.
    /// </summary>
    private Sprite _originalSprite;
    /// <summary>
    /// Owned by this component and destroyed in CleanupRuntimeResources; its pixels are only
    /// updated from _pixelCache.
    /// </summary>
    private Texture2D _runtimeTexture;
    /// <summary>
    /// Uses the full runtime texture, so pixel indices start at 0 in the sprite's corner.
    /// </summary>
    private Sprite _runtimeSprite;

    // 已开窗像素掩码，在初始化时按纹理尺寸生成
    private bool[] _openedMap;

    // 开窗统计
    private int _totalScratchablePixels;
    /// <summary>
    /// Rises only when an _openedMap entry turns from false to true, and invalid pixels start true.
    /// It therefore never exceeds _totalScratchablePixels, and OpenedRatio stays within 0 to 1.
    /// </summary>
    private int _openedPixelCount;

    // 进度跟踪
    private float _lastReportedRatio;
    /// <summary>
    /// One-shot flags. Reset clears both, and SetThresholdTarget can also clear the first; only
    /// Reset clears the second.
    /// </summary>
    private bool _thresholdFired;
    private bool _autoCompleteFired;
    
    /// <summary>
    /// Found on this object or a parent, and may be null. It receives the OpenFlash trigger after
    /// AutoCompleteScratch.
    /// </summary>
    private Animator _jadeAnimator;

    // 鼠标状态
    private bool _isScratching;
    /// <summary>
    /// Anchor of the last stamp; drag steps are measured and interpolated from it.
    /// </summary>
    private Vector3 _lastBrushWorldPos;

    // 主相机缓存
    private Camera _mainCamera;

    // 粒子冷却
    private float _lastParticleTime;

    // 像素缓存（避免 GetPixel/Apply 造成的 GPU readback 卡顿）
    private Color[] _pixelCache;
    /// <summary>
    /// _pixelCache is the working copy of every pixel, indexed y * _texWidth + x with y counted
    /// from the bottom row. The texture only receives slices of it in FlushDirtyRegion.
    /// </summary>
    private int _texWidth, _texHeight;

    // 缓存转换参数（避免每帧重复计算）
    private Vector2 _uvOffset;
    /// <summary>
    /// _uvOffset is the sprite bounds minimum in local space and _uvScale is 1 / bounds size, so
    /// (local - offset) × scale maps the sprite onto 0 to 1. Example: a sprite 3 units wide gives a
    /// scale of 1/3.
    /// </summary>
    private Vector2 _uvScale;
    /// <summary>
    /// Brush radius in texture pixels.
    /// </summary>
    private float _cachedPixelRadius;
    /// <summary>
    /// The world radius that _cachedPixelRadius was computed from. CachedPixelRadius recomputes
    /// when brushRadius differs from it.
    /// </summary>
    private float _cachedBrushRadius;

    // 延迟上传：只上传本帧 dirty 的矩形区域，避免每帧整张纹理上传
    private Color[] _dirtyUploadBuffer;
    /// <summary>
    /// Capacity of _dirtyUploadBuffer in pixels. It is 0 after cleanup, which makes the next flush
    /// allocate exactly the size needed.
    /// </summary>
    private int _dirtyBufferSize;
    /// <summary>
    /// Set by any changing stamp or by ExpandDirtyToAll, and cleared by FlushDirtyRegion.
    /// </summary>
    private bool _hasDirtyRegion;
    /// <summary>
    /// Half-open pixel rectangle, min inclusive and max exclusive. It is the union of every changed
    /// stamp rectangle since the last flush.
    /// </summary>
    private int _dirtyXMin, _dirtyYMin, _dirtyXMax, _dirtyYMax;

    // 涨跌浮动文字（ObjectPool，禁止主循环 Instantiate）
    private ObjectPool<FloatText3D> _risePool;
    /// <summary>
    /// Either pool is null when its prefab is unset.
    /// </summary>
    private ObjectPool<FloatText3D> _fallPool;
    /// <summary>
    /// Time.time of the last rise and fall spawns, compared against _textSpawnCooldown.
    /// </summary>
    private float _lastRiseSpawnTime;
    private float _lastFallSpawnTime;

    /// <summary>
    /// Set before any other check, so even a disabled setting or a lost probability roll uses up
    /// the attempt until Reset or CleanupRuntimeResources clears it.
    /// </summary>
    private bool _preWindowsApplied;
    #endregion
    // ------------------------------------------------------------------

    #region 生命周期

    private void Awake()
    {
        // Required by the RequireComponent attribute on the class.
        _spriteRenderer = GetComponent<SpriteRenderer>();
        // May be null here; ScreenToWorld fetches Camera.main again if so.
        _mainCamera = Camera.main;
        // A serialized reference wins; otherwise the component on this same object is used.
        if (_jadeiteRough == null)
        {
            _jadeiteRough = GetComponent<JadeiteRough>();
        }
        // Searches this object and then its parents; null is allowed.
        _jadeAnimator = GetComponentInParent<Animator>();
    }

    private void Start()
    {
        // Must come first. It fills _texWidth, _texHeight, the UV mapping, the pixel cache and the
        // block grid that every following call reads.
        InitializeFromSprite();
        // Rasterises value points against the mapping just set up.
        BuildBlockStats();
        // The price comes from the rough stone as it is now, and is refreshed on each later
        // generation.
        CachePurchasePrice();
        InitRiseFallPools();

        if (_jadeiteRough != null)
        {
            // Each later generation rebuilds statistics and price through OnJadeiteGenerated.
            _jadeiteRough.OnGenerated += OnJadeiteGenerated;
            // 原石已生成时立即应用预开窗
            if (_jadeiteRough.GeneratedCount > 0)
            {
                // If generation happened before Start, its event was missed, so preset windows are
                // applied here. The _preWindowsApplied guard stops a later event from carving a
                // second set.
                ApplyPresetWindows();
            }
        }
    }

    private void Update()
    {
        // Stamps first, so this frame's edits reach the GPU in the flush right after, not one
        // frame late.
        HandleInput();
        // One upload per frame, however many stamps ran.
        FlushDirtyRegion();
    }
    private void OnDestroy()
    {
        // Frees the runtime sprite and texture created for this instance.
        CleanupRuntimeResources();

        if (_jadeiteRough != null)
        {
            // Unsubscribes so the rough stone no longer calls into a destroyed component.
            _jadeiteRough.OnGenerated -= OnJadeiteGenerated;
        }

        // Dispose clears the pools, destroying the instances they still hold.
        _risePool?.Dispose();
        _fallPool?.Dispose();
    }
    #endregion

    // ------------------------------------------------------------------
    #region 初始化擦除面积面板与数据
    /// <summary>
    /// 基于当前 SpriteRenderer 上的 sprite 初始化开窗系统。
    /// 可用于 Runtime 重置（替换 sprite 后调用）。
    /// </summary>
    private void InitializeFromSprite()
    {
        // Whatever sprite the renderer shows now is taken as the source; Reset relies on this
        // after putting the original back.
        _originalSprite = _spriteRenderer.sprite;
        // An early return skips all allocation below. _runtimeTexture and _pixelCache then stay
        // null, and HandleInput, AutoCompleteScratch and ApplyPresetWindows do nothing.
        if (_originalSprite == null)
        {
            Debug.LogWarning("[ShellScratchReveal] 没有找到 Sprite，跳过初始化");
            return;
        }

        Texture2D originalTex = _originalSprite.texture;
        // GetPixels below needs a CPU-readable copy of the texture.
        if (originalTex == null || !originalTex.isReadable)
        {
            Debug.LogError(
                "[ShellScratchReveal] 源纹理不可读！请在导入设置中启用 Read/Write Enabled。受影响资源: " +
                (_originalSprite != null ? _originalSprite.name : "<null sprite>"));
            return;
        }

        // -- 计算 sprite 在纹理上的实际矩形（考虑 packing/atlas）--
        Rect texRect = _originalSprite.rect;
        // sprite.rect is the sprite's area in the source texture. It differs from the full texture
        // when the sprite sits in an atlas or sheet.
        int texX = Mathf.RoundToInt(texRect.x);
        int texY = Mathf.RoundToInt(texRect.y);
        int w = Mathf.RoundToInt(texRect.width);
        int h = Mathf.RoundToInt(texRect.height);

        // -- 创建可写运行时副本（仅拷贝该 sprite 对应的矩形区域）--
        _runtimeTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
        _runtimeTexture.filterMode = originalTex.filterMode;
        // Clamp stops filtering at one edge from sampling the opposite edge.
        _runtimeTexture.wrapMode = TextureWrapMode.Clamp;

        // Only the sprite's own rectangle is read, so runtime indices start at 0 in the sprite's
        // bottom-left corner.
        Color[] pixels = originalTex.GetPixels(texX, texY, w, h);
        _runtimeTexture.SetPixels(pixels);
        // First full upload; later edits go through the dirty-rectangle path.
        _runtimeTexture.Apply();

        // -- 基于原始 sprite 创建新的运行时 sprite 并赋给 SpriteRenderer --
        Vector2 normalizedPivot = new Vector2(
            _originalSprite.pivot.x / w,
            _originalSprite.pivot.y / h
        );

        // Same pivot, as a fraction of the new rect, and same pixels per unit, so the runtime
        // sprite keeps the original's size and placement. Example: pivot (150, 0) in a 300 × 200
        // rect becomes (0.5, 0).
        _runtimeSprite = Sprite.Create(
            _runtimeTexture,
            new Rect(0f, 0f, w, h),
            normalizedPivot,
            _originalSprite.pixelsPerUnit
        );
        _runtimeSprite.name = _originalSprite.name + "_scratchable";
        // From here on the renderer shows the editable copy.
        _spriteRenderer.sprite = _runtimeSprite;

        // Runs before the pixel radius is cached below, so the cache starts from the configured
        // radius.
        SetBrushSize(_currentBrushSize);

        // -- 构建有效区域掩码 --
        BuildValidAreaMap(pixels, w, h);

        // -- 缓存数据和转换参数 --
        _texWidth = w;
        _texHeight = h;
        // The same array that was uploaded becomes the working cache; all later edits write into
        // it.
        _pixelCache = pixels;

        // Sprite.bounds is in the sprite's local space, which matches the InverseTransformPoint
        // used in WorldToPixelUV.
        Bounds b = _runtimeSprite.bounds;
        _uvOffset = b.min;
        _uvScale = new Vector2(1f / b.size.x, 1f / b.size.y);

        // This is the world radius converted to texture pixels. Example: radius 0.3 on a sprite 3
        // units wide with w = 300 at scale 1 gives 30 px.
        _cachedPixelRadius = WorldToPixelSize(brushRadius);
        _cachedBrushRadius = brushRadius;

        // 预分配延迟上传缓冲区（按最大可能笔刷矩形估算）
        int maxDirtyPixels = Mathf.CeilToInt(_cachedPixelRadius * 4f);
        maxDirtyPixels = Mathf.Clamp(maxDirtyPixels * maxDirtyPixels, 4096, w * h);
        _dirtyBufferSize = maxDirtyPixels;
        _dirtyUploadBuffer = new Color[_dirtyBufferSize];

        // 初始化块级统计表
        int bs = Mathf.Max(1, blockSize);
        _blocksX = (w + bs - 1) / bs;
        _blocksY = (h + bs - 1) / bs;
        // A new array starts every block as BLOCK_UNTOUCHED.
        _blockState = new byte[_blocksX * _blocksY];
        _blockStats = new BlockStats[_blocksX * _blocksY];

        Debug.Log($"[ShellScratchReveal] 初始化完成: {_originalSprite.name}, " +
                  $"纹理={w}x{h}, blockSize={blockSize}, 可开窗像素={_totalScratchablePixels}");
    }

    /// <summary>
    /// 扫描纹理，建立有效区域掩码。
    /// alpha > threshold 的像素算作有效石壳（可被开窗）。
    /// </summary>
    private void BuildValidAreaMap(Color[] pixels, int w, int h)
    {
        int total = w * h;
        // Sizes the mask to the sprite rectangle, one entry per pixel, in the cache's order.
        _openedMap = new bool[total];
        // Both counts restart, so running this again on a new sprite discards old progress.
        _totalScratchablePixels = 0;
        _openedPixelCount = 0;

        for (int i = 0; i < total; i++)
        {
            if (pixels[i].a > validAlphaThreshold)
                _totalScratchablePixels++;

            // Pixels outside the scratchable total start as opened, so scratching never counts them.
            _openedMap[i] = pixels[i].a <= validAlphaThreshold;
        }
    }

    /// <summary>
    /// 对 Sprite 中所有有效区域构建块级统计缓存。
    /// 仅在初始化时执行一次，后续擦除仅做 O(1) 增量更新。
    /// </summary>
    private void BuildBlockStats()
    {
        // Null only when initialisation did not reach the grid allocation. This branch allocates
        // statistics but not _blockState.
        if (_blockStats == null)
        {
            // With no texture size it returns before the totals below are reset.
            if (_texWidth <= 0 || _texHeight <= 0) return;
            int bs = Mathf.Max(1, blockSize);
            int bx = (_texWidth + bs - 1) / bs;
            int by = (_texHeight + bs - 1) / bs;
            _blockStats = new BlockStats[bx * by];
            _blocksX = bx;
            _blocksY = by;
        }
        else
        {
            // Clearing rather than reallocating keeps the grid size. _blockState is left as it is,
            // so blocks already opened stay opened and are not counted again in the totals zeroed
            // below.
            System.Array.Clear(_blockStats, 0, _blockStats.Length);
        }

        _revealedBo = 0;
        _revealedNuo = 0;
        _revealedDou = 0;
        _revealedColorBand = 0;
        _revealedShellCrack = 0;

        _totalRevealedValue = 0f;
        _fullyOpenedBlockCount = 0;

        // 重置裂点精确计数
        _blockCrackMap = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<CrackPointRef>>();
        _revealedSmallCrackPoints = new System.Collections.Generic.HashSet<CrackPointRef>();
        _revealedBigCrackPoints = new System.Collections.Generic.HashSet<CrackPointRef>();

        // Without a rough stone, every block keeps zero counts and zero value.
        if (_jadeiteRough == null) return;

        _jadeiteRough.GetGroupRoots(out Transform seedWaterRoot, out Transform colorBandRoot, out Transform crackRoot);
        ProcessGroupValuePoints(seedWaterRoot);
        ProcessGroupValuePoints(colorBandRoot);
        ProcessGroupValuePoints(crackRoot);
        // Values need the complete counts, so they are computed only after all three groups are
        // rasterised.
        ComputeAllBlockValues();
    }

    /// <summary>
    /// 基于 ValuePoints 包围盒的块状光栅化：遍历该组件下所有激活子对象的价值点，
    /// 将每个点包围盒覆盖的块累加计数。
    /// </summary>
    private void ProcessGroupValuePoints(Transform root)
    {
        // A missing group simply adds nothing.
        if (root == null) return;

        int bs = Mathf.Max(1, blockSize);
        int w = _texWidth;
        int h = _texHeight;
        int blocksX = _blocksX;
        int blocksY = _blocksY;
        // Upper bounds for clamping pixel and block coordinates.
        int maxX = w - 1, maxY = h - 1, maxBlockX = blocksX - 1, maxBlockY = blocksY - 1;

        for (int childIdx = 0; childIdx < root.childCount; childIdx++)
        {
            Transform child = root.GetChild(childIdx);
            // Inactive children contribute nothing, so toggling them before a rebuild changes the
            // statistics.
            if (!child.gameObject.activeInHierarchy) continue;

            JadeLayout layout = child.GetComponent<JadeLayout>();
            if (layout == null || layout.ValuePoints == null || layout.ValuePoints.Length == 0)
                continue;

            // Any child carrying ShellCrack adds one shell crack per covered block for each of its
            // points, whatever its layout type.
            ShellCrack crack = child.GetComponent<ShellCrack>();
            // Only the x scale is applied to point radii.
            float scale = child.lossyScale.x;

            for (int i = 0; i < layout.ValuePoints.Length; i++)
            {
                JadeLayout.ValuePoint vp = layout.ValuePoints[i];
                // The point's box is a square of side 2 × radius in world x and y, not a circle.
                Vector3 worldCenter = child.TransformPoint(vp.localPosition);
                float worldRadius = vp.radius * scale;
                Vector3 boundsMin = worldCenter - new Vector3(worldRadius, worldRadius, 0f);
                Vector3 boundsMax = worldCenter + new Vector3(worldRadius, worldRadius, 0f);

                // Converted corners can swap order under a mirroring transform, so each axis is
                // sorted below.
                Vector2 pixMin = WorldToPixelUV(boundsMin);
                Vector2 pixMax = WorldToPixelUV(boundsMax);
                if (pixMin.x > pixMax.x) { float tmp = pixMin.x; pixMin.x = pixMax.x; pixMax.x = tmp; }
                if (pixMin.y > pixMax.y) { float tmp = pixMin.y; pixMin.y = pixMax.y; pixMax.y = tmp; }

                // Clamping pins any part of the box beyond the texture onto border pixels instead
                // of dropping it.
                int px0 = Mathf.Clamp(Mathf.FloorToInt(pixMin.x), 0, maxX);
                int py0 = Mathf.Clamp(Mathf.FloorToInt(pixMin.y), 0, maxY);
                int px1 = Mathf.Clamp(Mathf.FloorToInt(pixMax.x), 0, maxX);
                int py1 = Mathf.Clamp(Mathf.FloorToInt(pixMax.y), 0, maxY);
                if (px0 > px1 || py0 > py1) continue;

                // Pixel range to block range. Example: pixels 37 to 52 with blockSize 8 cover
                // blocks 4 to 6.
                int blockX0 = px0 / bs;
                int blockY0 = py0 / bs;
                int blockX1 = Mathf.Min(px1 / bs, maxBlockX);
                int blockY1 = Mathf.Min(py1 / bs, maxBlockY);

                for (int blockY = blockY0; blockY <= blockY1; blockY++)
                {
                    for (int blockX = blockX0; blockX <= blockX1; blockX++)
                    {
                        int blockIdx = blockY * blocksX + blockX;
                        // Guards against a grid that does not match the current texture size.
                        if (blockIdx < 0 || blockIdx >= _blockStats.Length) continue;

                        if (crack != null)
                            _blockStats[blockIdx].shellCrackCount++;

                        // Each value point adds 1 to every block its box covers, so a point over
                        // four blocks adds 4 counts in total.
                        switch (layout.LayoutType)
                        {
                            case JadeLayoutType.Crack:
                                // Any crack size other than SmallCrack counts as big.
                                if (layout.CrackSizeValue == CrackSize.SmallCrack)
                                    _blockStats[blockIdx].smallCrackCount++;
                                else
                                    _blockStats[blockIdx].bigCrackCount++;

                                // 记录裂点精确归属（用于去重计数）
                                if (!_blockCrackMap.TryGetValue(blockIdx, out System.Collections.Generic.HashSet<CrackPointRef> crackSet))
                                {
                                    crackSet = new System.Collections.Generic.HashSet<CrackPointRef>();
                                    _blockCrackMap[blockIdx] = crackSet;
                                }
                                // The layout plus the point's index identifies the point across
                                // blocks.
                                crackSet.Add(new CrackPointRef(layout, i));
                                break;

                            case JadeLayoutType.SeedWater:
                                // Other ZhongShui values add nothing.
                                switch (layout.ZhongShui)
                                {
                                    case JadeZhongShui.Bo:
                                        _blockStats[blockIdx].boCount++;
                                        break;
                                    case JadeZhongShui.Nuo:
                                        _blockStats[blockIdx].nuoCount++;
                                        break;
                                    case JadeZhongShui.Dou:
                                        _blockStats[blockIdx].douCount++;
                                        break;
                                }
                                break;

                            case JadeLayoutType.ColorBand:
                                _blockStats[blockIdx].colorBandCount++;
                                break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// 块变为完全开窗时调用：把块统计数据汇总到“已擦开”总计。
    /// O(1)，避免全表扫描。
    /// </summary>
    private void AggregateBlockStats(int blockIdx)
    {
        // Callers must make sure a block is aggregated only once; this method does not check
        // _blockState.
        if (_blockStats == null || blockIdx < 0 || blockIdx >= _blockStats.Length) return;
        // A copy of the struct; the array entry is not changed.
        BlockStats stats = _blockStats[blockIdx];
        _revealedBo += stats.boCount;
        _revealedNuo += stats.nuoCount;
        _revealedDou += stats.douCount;
        _revealedColorBand += stats.colorBandCount;
        _revealedShellCrack += stats.shellCrackCount;

        // 汇总裂点精确归属（去重）
        if (_blockCrackMap != null && _blockCrackMap.TryGetValue(blockIdx, out System.Collections.Generic.HashSet<CrackPointRef> refs))
        {
            foreach (CrackPointRef r in refs)
            {
                // The size is read from the layout at this moment, not from the block counts.
                if (r.Layout.CrackSizeValue == CrackSize.SmallCrack)
                    _revealedSmallCrackPoints.Add(r);
                else
                    _revealedBigCrackPoints.Add(r);
            }
        }

        // The value was computed by ComputeSingleBlockValue when statistics were last built.
        _totalRevealedValue += stats.revealedValue;
        _fullyOpenedBlockCount++;

        // 生成涨/跌浮动文字
        SpawnRiseFallText(blockIdx, in stats);
    }
    #endregion
    // ------------------------------------------------------------------

    #region 初始化 - 预开窗与触发

    private void OnJadeiteGenerated()
    {
        // Rebuilds counts from the new layout; pixel progress and opened blocks are kept.
        BuildBlockStats();
        // Prices the newly generated stone.
        CachePurchasePrice();
        // Has no effect after the first call, because of the _preWindowsApplied guard.
        ApplyPresetWindows();
    }

    /// <summary>
    /// 检查双阈值事件：
    /// - 首次达到 thresholdTarget 时触发 onThresholdReached（可一次性）；
    /// - 达到 autoCompleteScratchRatio 且未开完时自动补满一刀开窗。
    /// </summary>
    private void CheckProgressEvents()
    {
        // Called after every stamp that changed a pixel and after preset windows are carved.
        // Thresholds therefore fire at the first stamp that crosses them, even mid-drag.
        float ratio = OpenedRatio;

        // Changes of 0.001 or less are not reported but are not lost either: they accumulate
        // against _lastReportedRatio until the gap exceeds 0.001.
        if (Mathf.Abs(ratio - _lastReportedRatio) > 0.001f)
        {
            _lastReportedRatio = ratio;
            onProgressChanged?.Invoke(ratio);
        }

        // With thresholdTarget 0, this fires at the first changing stamp.
        if (!_thresholdFired && ratio >= thresholdTarget)
        {
            _thresholdFired = true;
            onThresholdReached?.Invoke();

            if (lockOnThreshold)
            {
                scratchingEnabled = false;
                // Input stops here, so the mouse-up that would stop the looping sound is never seen.
                SingletonMono<AudioManager>.Instance.StopLoopingSfx();
            }
        }

        // 自动开窗补满剩余区域（一次性）
        float autoRatio = SingletonMono<ConfigManager>.Instance.AutoCompleteScratchRatio;
        // The ratio < 1 test keeps this from running when the shell is already fully open.
        if (!_autoCompleteFired && autoRatio > 0f && ratio >= autoRatio && ratio < 1f)
        {
            _autoCompleteFired = true;
            AutoCompleteScratch();
        }
    }

    /// <summary>自动将剩余未擦区域全部擦开（开完一刀）</summary>
    private void AutoCompleteScratch()
    {
        // Can run from inside a stamp. The remaining stamps of that frame then find every block
        // opened and change nothing.
        if (_pixelCache == null || _runtimeTexture == null) return;

        // Every pixel, including those outside the scratchable area, ends at alpha 0 and opened.
        int total = _texWidth * _texHeight;
        for (int i = 0; i < total; i++)
        {
            _pixelCache[i].a = 0f;
            _openedMap[i] = true;
        }

        // Set directly, so OpenedRatio becomes exactly 1.
        _openedPixelCount = _totalScratchablePixels;

        // 全表聚合剩余未统计的块
        if (_blockState != null)
        {
            // Blocks already opened were aggregated before and are skipped. Every other block,
            // even an empty one, is aggregated now, so the totals and floating texts catch up in
            // one pass.
            for (int i = 0; i < _blockState.Length; i++)
            {
                if (_blockState[i] != BLOCK_OPENED)
                {
                    _blockState[i] = BLOCK_OPENED;
                    AggregateBlockStats(i);
                }
            }
        }

        // The whole texture is uploaded here at once; a dirty rectangle still pending re-uploads
        // the same pixels in this frame's flush.
        _runtimeTexture.SetPixels(_pixelCache);
        _runtimeTexture.Apply(false);

        // Raised once for the whole batch.
        OnBlockStatsChanged?.Invoke();

        // 开完后锁定输入
        scratchingEnabled = false;

        // 通知场景 UI（ObservationUI 等）一刀已开窗完成
        _lastReportedRatio = 1f;
        // Reports 1 directly instead of going through CheckProgressEvents, so the threshold event
        // does not fire from here.
        onProgressChanged?.Invoke(1f);
        // Input is now off, so the mouse-up that would stop the looping sound is never seen.
        SingletonMono<AudioManager>.Instance.StopLoopingSfx();
        MessageManager.Instance().Dispatch(PlaySfxMessage.Obtain(SfxType.CutStone));
        // The flash plays only when an Animator was found in Awake.
        if (_jadeAnimator != null)
        {
            _jadeAnimator.SetTrigger("OpenFlash");
        }
    }

    #endregion
    // ------------------------------------------------------------------
    #region 控制属性
    /// <summary>
    /// 当前开窗比例 0~1。
    /// 值为 _openedPixelCount / _totalScratchablePixels，O(1)。
    /// </summary>
    public float OpenedRatio =>
        _totalScratchablePixels > 0
            ? (float)_openedPixelCount / _totalScratchablePixels
            : 0f;

    /// <summary>已开窗的像素总数（统计值）</summary>
    public int OpenedPixelCount => _openedPixelCount;

    /// <summary>石壳可开窗区域的总像素数（统计值）</summary>
    public int TotalScratchablePixels => _totalScratchablePixels;

    /// <summary>当前使用的运行时纹理（对开窗效果的可视化确认用）</summary>
    public Texture2D RuntimeTexture => _runtimeTexture;
    #endregion

    #region UnityEditor开发时上下文菜单
    /// <summary>开发期便捷上下文菜单：一键重置石壳状态</summary>
    [ContextMenu("重置石壳")]
    public void Reset()
    {
        // Unity also calls Reset when the component is added in the editor, before Awake: there is
        // no runtime state to reset then.
        if (_spriteRenderer == null) return;

        // Destroys the runtime sprite and texture and nulls all caches, totals, crack sets and the
        // purchase price.
        CleanupRuntimeResources();

        // The opened count is also reset inside InitializeFromSprite. The flags here let the
        // threshold, auto-complete and preset windows fire again.
        _openedPixelCount = 0;
        _lastReportedRatio = 0f;
        _thresholdFired = false;
        _autoCompleteFired = false;
        _isScratching = false;
        _hasDirtyRegion = false;
        // Nulled so that InitializeFromSprite allocates a grid matching the current blockSize.
        _blockState = null;
        _blockStats = null;
        _preWindowsApplied = false;

        // Reset does not reapply preset windows or refresh the purchase price.
        // CleanupRuntimeResources sets the purchase price to 0, so StoneValue stays 0 until the
        // next generation.
        // The renderer still shows the scratched runtime sprite, so the original one goes back first.
        if (_originalSprite != null) _spriteRenderer.sprite = _originalSprite;
        // Rebuilds the texture, masks and block grid from the original sprite.
        InitializeFromSprite();
        // Statistics come back from the current layout, but revealed totals start at zero.
        BuildBlockStats();
    }

    /// <summary>设置笔刷贴图</summary>
    public void SetBrush(Texture2D newBrush)
    {
        // A different reference makes EnsureBrushCache rebuild the alpha grid on the next stamp.
        brushTexture = newBrush;
    }

    /// <summary>设置笔刷半径 / 强度 / 盖章间距；间距 = 两次盖章的最小世界距离，越小越密</summary>
    public void SetBrushParams(float radius, float strength, float spacing)
    {
        // Same ranges as the inspector sliders. The next SetBrushSize, including a wheel step,
        // replaces the radius again.
        brushRadius = Mathf.Clamp(radius, 0.05f, 2f);
        brushStrength = Mathf.Clamp(strength, 0.01f, 1f);
        brushSpacing = Mathf.Clamp(spacing, 0f, 0.5f);
    }

    /// <summary>
    /// 设置块大小（1~16）。改变后会重建块表，结果不保留（调节预览用）。
    /// </summary>
    public void SetBlockSize(int size)
    {
        // Same range as the slider; an unchanged size keeps the current grid and totals.
        int clamped = Mathf.Clamp(size, 1, 16);
        if (clamped == blockSize) return;
        blockSize = clamped;
        // Pixel progress is kept, but block states restart as untouched and revealed totals are
        // zeroed.
        RebuildBlockState();
    }

    /// <summary>按当前 blockSize 重建块状态表与块统计</summary>
    private void RebuildBlockState()
    {
        // Without a texture size there is no grid to size.
        if (_texWidth <= 0 || _texHeight <= 0) return;
        int bs = Mathf.Max(1, blockSize);
        _blocksX = (_texWidth + bs - 1) / bs;
        _blocksY = (_texHeight + bs - 1) / bs;
        // Every block restarts untouched. A block whose pixels were already cleared is aggregated
        // again the first time a stamp reaches it, since a cell with all alpha at 0 still passes
        // as opened.
        _blockState = new byte[_blocksX * _blocksY];
        _blockStats = new BlockStats[_blocksX * _blocksY];
        // BuildBlockStats clears the fresh array and reloads counts and values.
        BuildBlockStats();
    }

    /// <summary>达标阈值调节预览，可选复位已达标标记</summary>
    public void SetThresholdTarget(float target, bool resetFired = false)
    {
        // Clamped to 0..1 so it can be compared with OpenedRatio.
        thresholdTarget = Mathf.Clamp01(target);
        // Without resetFired, a threshold that has already fired stays silent whatever the new
        // target.
        if (resetFired) _thresholdFired = false;
    }

    /// <summary>擦除功能开关；启用时显示自定义鼠标，关闭时恢复系统鼠标</summary>
    public void SetScratchingEnabled(bool enabled)
    {
        // Sets the flag directly; HandleInput reads it at the start of the next frame.
        scratchingEnabled = enabled;
        if (enabled)
            SingletonMono<UIManager>.Instance.ShowBrushCursor();
        else
            SingletonMono<UIManager>.Instance.HideBrushCursor();
        // Refreshes the cursor size whichever way the flag goes.
        SingletonMono<UIManager>.Instance.SetBrushRadius(brushRadius);
    }

    /// <summary>清除拖动中的擦除状态</summary>
    public void ResetScratchingState()
    {
        // Drags stop stamping until the next press inside the sprite.
        _isScratching = false;
    }
    #endregion
    // ------------------------------------------------------------------
    #region 玩家输入与实时笔刷计算开窗更新

    private void HandleInput()
    {
        // While this is off, no wheel, press, drag or release is processed, including the release
        // that would stop the looping sound.
        if (!scratchingEnabled) return;
        // Null until InitializeFromSprite succeeds.
        if (_runtimeTexture == null) return;
        
        float scrollDelta = Input.mouseScrollDelta.y;
        // Wheel up adds 1 and wheel down adds 2 (that is, subtracts 1) modulo 3, so the integer
        // value stays within 0 to 2: up from 2 wraps to 0, and down from 0 gives 2.
        if (scrollDelta > 0f)
        {
            // 滚轮向上：增大笔刷（循环：Small → Medium → Large → Small）
            BrushSize nextBrush = (BrushSize)(((int)_currentBrushSize + 1) % 3);
            SetBrushSize(nextBrush);
        }
        else if (scrollDelta < 0f)
        {
            // 滚轮向下：减小笔刷
            BrushSize nextBrush = (BrushSize)(((int)_currentBrushSize - 1 + 3) % 3);
            SetBrushSize(nextBrush);
        }

        // The press must land inside the sprite's rectangle; transparent corners still count as
        // inside.
        if (Input.GetMouseButtonDown(0))
        {
            Vector3 worldPos = ScreenToWorld(Input.mousePosition);
            if (IsInsideSprite(worldPos))
            {
                _isScratching = true;
                _lastBrushWorldPos = worldPos;
                // Stamps right away, so a click without movement still scratches.
                ApplyBrushAtWorld(worldPos);

                // 开始刮擦：播放循环声
                if (scratchingEnabled)
                {
                    MessageManager.Instance().Dispatch(
                        PlaySfxMessage.Obtain(SfxType.Machine_Working_LP));
                }
            }
        }

        // Continues while the button is held, even outside the sprite; stamps beyond the texture
        // are clipped away.
        if (_isScratching && Input.GetMouseButton(0))
        {
            Vector3 worldPos = ScreenToWorld(Input.mousePosition);
            // Both positions have z 0, so this is the distance in the xy plane.
            float dist = Vector3.Distance(worldPos, _lastBrushWorldPos);

            // Spacing 0 stamps at most once per frame, at the new pointer position, whenever it
            // moved more than 0.001.
            if (brushSpacing <= 0f)
            {
                // 旧逻辑：只要移动就盖一次
                if (dist > 0.001f)
                {
                    ApplyBrushAtWorld(worldPos);
                    _lastBrushWorldPos = worldPos;
                }
            }
            else if (dist >= brushSpacing)
            {
                // The step is split evenly, so stamps land every d / stamps rather than at exact
                // multiples of spacing. A step shorter than spacing stamps nothing and keeps the
                // anchor until the pointer is far enough away.
                int stamps = Mathf.CeilToInt(dist / brushSpacing);
                int maxStamps = Mathf.Max(1, maxStampsPerFrame);

                if (stamps <= maxStamps)
                {
                    // 常规情况：把位移切成 stamps 段，每段只在精确结束点盖一次
                    for (int i = 1; i <= stamps; i++)
                    {
                        float t = (float)i / stamps;
                        Vector3 pos = Vector3.Lerp(_lastBrushWorldPos, worldPos, t);
                        ApplyBrushAtWorld(pos);
                    }
                }
                else
                {
                    // 过量情况：帧率/间距过小导致 stamps 过多
                    // 均匀抽样到 maxStamps 个端点，不逐像素铺满
                    float sampleStep = (float)stamps / maxStamps;
                    for (int i = 0; i < maxStamps; i++)
                    {
                        float t = ((i + 1) * sampleStep) / stamps;
                        Vector3 pos = Vector3.Lerp(_lastBrushWorldPos, worldPos, t);
                        ApplyBrushAtWorld(pos);
                    }
                }

                // 推进锚点
                _lastBrushWorldPos = worldPos;
            }
        }

        // Any release ends the drag, inside the sprite or not.
        if (Input.GetMouseButtonUp(0))
        {
            _isScratching = false;

            // 松开鼠标：停止循环声
            SingletonMono<AudioManager>.Instance.StopLoopingSfx();
        }
    }

    /// <summary>
    /// Projects at the near clip plane and flattens z to 0. With an orthographic camera, x and y do
    /// not depend on that depth; with a perspective camera, the point lies on the near plane rather
    /// than on the sprite.
    /// </summary>
    private Vector3 ScreenToWorld(Vector2 screenPos)
    {
        // Re-fetches the camera when Awake found none.
        if (_mainCamera == null) _mainCamera = Camera.main;
        Vector3 world = _mainCamera.ScreenToWorldPoint(
            new Vector3(screenPos.x, screenPos.y, _mainCamera.nearClipPlane));
        world.z = 0f;
        return world;
    }

    /// <summary>
    /// 判断世界坐标是否落在本 Sprite 的包围盒内。
    /// </summary>
    private bool IsInsideSprite(Vector3 worldPos)
    {
        // Same mapping as WorldToPixelUV but in 0..1 units; edges are inclusive.
        Vector3 local = transform.InverseTransformPoint(worldPos);
        float u = (local.x - _uvOffset.x) * _uvScale.x;
        float v = (local.y - _uvOffset.y) * _uvScale.y;
        return u >= 0f && u <= 1f && v >= 0f && v <= 1f;
    }

    /// <summary>
    /// 在世界坐标处施加笔刷效果。
    /// 将笔刷的局部世界空间转换为 sprite 像素空间，
    /// 然后为半径内的每个像素更新 alpha 和统计值。
    /// </summary>
    private void ApplyBrushAtWorld(Vector3 worldPos)
    {
        // With no brush assigned nothing is stamped, not even the circle fallback.
        if (brushTexture == null) return;

        // Unclamped. Only negative coordinates are rejected here; those past the far edge are
        // clipped below.
        Vector2 pixelUV = WorldToPixelUV(worldPos);
        if (pixelUV.x < 0f || pixelUV.y < 0f) return;

        int w = _texWidth;
        int h = _texHeight;
        // Refreshes the pixel radius only if brushRadius has changed.
        float pixelRadius = CachedPixelRadius();

        // The stamp covers a square of side round(2 × radius) around the rounded centre. Example:
        // radius 7.4 gives side 15, from cx - 7 up to but not including cx + 8.
        int cx = Mathf.RoundToInt(pixelUV.x);
        int cy = Mathf.RoundToInt(pixelUV.y);
        int diameterX = Mathf.RoundToInt(pixelRadius * 2f);
        int diameterY = Mathf.RoundToInt(pixelRadius * 2f);

        int xMin = cx - diameterX / 2;
        int yMin = cy - diameterY / 2;
        int xMax = xMin + diameterX;
        int yMax = yMin + diameterY;

        // Clipped to the texture. A radius under a quarter pixel gives side 0 and returns below,
        // which also keeps 0 out of the divisions further down.
        int x0 = Mathf.Max(0, xMin);
        int y0 = Mathf.Max(0, yMin);
        int x1 = Mathf.Min(w, xMax);
        int y1 = Mathf.Min(h, yMax);
        if (x0 >= x1 || y0 >= y1) return;

        // Rebuilds the brush alpha grid only when the brush reference has changed.
        EnsureBrushCache();

        // 块对齐：擦除范围向外扩展到块边界，保证阈值判定一致
        int bs = Mathf.Max(1, blockSize);
        x0 = (x0 / bs) * bs;
        y0 = (y0 / bs) * bs;
        x1 = Mathf.Min(w, ((x1 + bs - 1) / bs) * bs);
        y1 = Mathf.Min(h, ((y1 + bs - 1) / bs) * bs);
        if (x0 >= x1 || y0 >= y1) return;

        bool anyChanged = false;
        bool anyBlockOpened = false;
        // These map a block centre's offset from cx, cy onto 0..1 across the brush square.
        float invDiameterX = 1f / diameterX;
        float invDiameterY = 1f / diameterY;
        int maxX = _cachedBrushW - 1;
        int maxY = _cachedBrushH - 1;

        float strength = brushStrength;
        float openThreshold = openedAlphaThreshold;
        int blocksX = _blocksX;

        // Walks one block at a time; every pixel of a block gets the same strength.
        for (int py = y0; py < y1; py += bs)
        {
            int yEnd = Mathf.Min(py + bs, y1);
            int blockY = py / bs;

            // The brush is sampled once, at the block centre. Example: blockSize 8, py 16, yEnd 24
            // and cy 20 give ddy 0 and relY 0.5, the middle row of the brush.
            float ddy = (py + yEnd) * 0.5f - cy;
            float relY = ddy * invDiameterY + 0.5f;
            // Centres outside the brush square are skipped; widening to block edges can add such
            // blocks.
            if (relY < 0f || relY > 1f) continue;

            // Nearest brush row. GetPixels returns rows from the bottom, the same direction as py.
            int v = Mathf.Clamp(Mathf.RoundToInt(relY * maxY), 0, maxY);

            for (int px = x0; px < x1; px += bs)
            {
                // Opened blocks are never touched again, so their pixels and counts are final.
                int blockIdx = blockY * blocksX + px / bs;
                if (_blockState != null && blockIdx < _blockState.Length && _blockState[blockIdx] == BLOCK_OPENED)
                    continue;

                int xEnd = Mathf.Min(px + bs, x1);

                float ddx = (px + xEnd) * 0.5f - cx;
                float relX = ddx * invDiameterX + 0.5f;
                if (relX < 0f || relX > 1f) continue;

                float brushAlpha;
                bool opened;

                // An unreadable brush leaves the cache null, and the stamp becomes a hard-edged
                // circle of radius pixelRadius.
                if (_cachedBrushAlpha != null)
                {
                    int u = Mathf.Clamp(Mathf.RoundToInt(relX * maxX), 0, maxX);
                    brushAlpha = _cachedBrushAlpha[v * _cachedBrushW + u];
                }
                else
                {
                    brushAlpha = ddx * ddx + ddy * ddy <= pixelRadius * pixelRadius ? 1f : 0f;
                }
                // A block under a fully transparent part of the brush keeps its state.
                if (brushAlpha <= 0f) continue;

                float effectiveStrength = brushAlpha * strength;
                // Assumed true, then cleared by any pixel left above about 0.
                opened = true;

                Color[] pixelCache = _pixelCache;
                int texW = _texWidth;

                // At full strength every pixel ends at 0, so opened stays true. Pixels already at
                // 0 are skipped but do not stop the block from opening.
                if (effectiveStrength >= 1f)
                {
                    for (int yy = py; yy < yEnd; yy++)
                    {
                        int rowBase = yy * texW;
                        for (int xx = px; xx < xEnd; xx++)
                        {
                            int index = rowBase + xx;
                            Color c = pixelCache[index];
                            if (c.a <= 0f) continue;

                            c.a = 0f;
                            pixelCache[index] = c;
                            anyChanged = true;

                            // Only valid pixels can flip here, since invalid ones started opened.
                            if (!_openedMap[index])
                            {
                                _openedMap[index] = true;
                                _openedPixelCount++;
                            }
                        }
                    }
                }
                else
                {
                    for (int yy = py; yy < yEnd; yy++)
                    {
                        for (int xx = px; xx < xEnd; xx++)
                        {
                            int index = yy * texW + xx;
                            Color c = pixelCache[index];
                            if (c.a <= 0f) continue;

                            // Example: alpha 0.5 and effective strength 0.4 give 0.1. That is
                            // below openedAlphaThreshold 0.3, so the pixel counts as opened, but
                            // the block does not, since 0.1 > 0.001.
                            float newAlpha = c.a - effectiveStrength;
                            if (newAlpha < 0f) newAlpha = 0f;

                            if (newAlpha < c.a)
                            {
                                c.a = newAlpha;
                                pixelCache[index] = c;
                                anyChanged = true;

                                if (!_openedMap[index] && newAlpha < openThreshold)
                                {
                                    _openedMap[index] = true;
                                    _openedPixelCount++;
                                }
                            }

                            // A block is opened only if every pixel has reached about 0.
                            if (newAlpha > 0.001f) opened = false;
                        }
                    }
                }

                if (_blockState != null && blockIdx < _blockState.Length)
                {
                    // Once opened, a block stays so until the grid is rebuilt; its counts and
                    // value go into the totals exactly once, here.
                    if (opened && _blockState[blockIdx] != BLOCK_OPENED)
                    {
                        _blockState[blockIdx] = BLOCK_OPENED;
                        AggregateBlockStats(blockIdx);
                        anyBlockOpened = true;
                    }
                    else if (_blockState[blockIdx] == BLOCK_UNTOUCHED)
                    {
                        _blockState[blockIdx] = BLOCK_TOUCHED;
                    }
                }
            }
        }

        // Can fire even when no pixel changed, for a block whose pixels were already all at 0.
        if (anyBlockOpened)
        {
            OnBlockStatsChanged?.Invoke();
        }

        // Everything below (the dirty rectangle, particles, event and progress check) runs only
        // when some alpha actually dropped.
        if (anyChanged)
        {
            if (!_hasDirtyRegion)
            {
                // The block-aligned rectangle is used, so unchanged pixels at its rim are
                // re-uploaded too; they come from the same cache, so the texture does not change
                // there.
                _dirtyXMin = x0;
                _dirtyYMin = y0;
                _dirtyXMax = x1;
                _dirtyYMax = y1;
                _hasDirtyRegion = true;
            }
            else
            {
                _dirtyXMin = Mathf.Min(_dirtyXMin, x0);
                _dirtyYMin = Mathf.Min(_dirtyYMin, y0);
                _dirtyXMax = Mathf.Max(_dirtyXMax, x1);
                _dirtyYMax = Mathf.Max(_dirtyYMax, y1);
            }

            // 粒子特效（带冷却，避免高速拖动时每像素实例化）
            if (_scratchParticlePrefab != null
                && Time.time - _lastParticleTime >= SingletonMono<ConfigManager>.Instance.ParticleCooldown)
            {
                GameObject ps = Instantiate(
                    _scratchParticlePrefab,
                    worldPos,
                    Quaternion.identity
                );
                // Keeps its world position while following this object.
                ps.transform.SetParent(transform, true);
                Destroy(ps, 1f);
                _lastParticleTime = Time.time;
            }

            // 发射事件 → 供验证器等外部系统监听
            FireScratchEvent(x0, y0, x1, y1);

            // 检查进度事件
            CheckProgressEvents();
        }
    }

    /// <summary>
    /// 将累积的脏矩形统一上传到 GPU，消除每帧整张纹理 Apply 的卡顿。
    /// </summary>
    private void FlushDirtyRegion()
    {
        // No change since the last flush means no upload.
        if (!_hasDirtyRegion) return;

        // Example: a rectangle from (8, 16) to (32, 40) is 24 × 24 = 576 pixels.
        int rw = _dirtyXMax - _dirtyXMin;
        int rh = _dirtyYMax - _dirtyYMin;
        int needed = rw * rh;

        if (_dirtyUploadBuffer == null || _dirtyBufferSize < needed)
        {
            int newSize = needed;
            // Growth at least doubles, so a 4096 buffer that needs 5000 becomes 8192. After
            // cleanup the size is 0, and exactly the needed size is allocated.
            if (_dirtyBufferSize > 0)
            {
                newSize = Mathf.Max(needed, _dirtyBufferSize * 2);
            }
            _dirtyUploadBuffer = new Color[newSize];
            _dirtyBufferSize = newSize;
        }

        // 从缓存中切出脏区像素（逐行 Array.Copy，避免逐像素二维索引）
        for (int row = 0; row < rh; row++)
        {
            int srcStart = (row + _dirtyYMin) * _texWidth + _dirtyXMin;
            int dstStart = row * rw;
            System.Array.Copy(_pixelCache, srcStart, _dirtyUploadBuffer, dstStart, rw);
        }

        // Writes the slice back at its own position in the texture.
        _runtimeTexture.SetPixels(_dirtyXMin, _dirtyYMin, rw, rh, _dirtyUploadBuffer);
        _runtimeTexture.Apply(false); // updateMipmaps = false，裁剪纹理不需要

        // The next changing stamp starts a new rectangle from scratch.
        _hasDirtyRegion = false;
    }

    /// <summary>将世界坐标转换为像素坐标（基于缓存的 uvOffset / uvScale）</summary>
    private Vector2 WorldToPixelUV(Vector3 worldPos)
    {
        // Local space undoes position, rotation and scale, so the cached mapping stays valid when
        // the object moves.
        Vector3 local = transform.InverseTransformPoint(worldPos);

        // 局部空间 → 归一化 UV（0~1）
        float u = (local.x - _uvOffset.x) * _uvScale.x;
        // The result is not clamped: points off the sprite give coordinates below 0 or at or
        // beyond the texture size. Example: local x at offset + 1.5 on a sprite 3 units and 300
        // pixels wide gives u 0.5 and x 150.
        float v = (local.y - _uvOffset.y) * _uvScale.y;

        // UV → 像素坐标
        return new Vector2(u * _texWidth, v * _texHeight);
    }

    /// <summary>把纹理像素坐标（px, py）反解回世界坐标（供刮开事件输出落区域用）</summary>
    public Vector3 PixelToWorld(int px, int py)
    {
        // Inverse of WorldToPixelUV for whole pixel coordinates; px equal to _texWidth lands on
        // the sprite's right edge.
        float u = (float)px / _texWidth;
        float v = (float)py / _texHeight;
        float lx = u / _uvScale.x + _uvOffset.x;
        float ly = v / _uvScale.y + _uvOffset.y;
        // Goes back through the transform, so the result follows moves and scaling.
        return transform.TransformPoint(new Vector3(lx, ly, 0f));
    }

    /// <summary>
    /// 查询指定世界坐标处的像素是否已被开窗（alpha < openedAlphaThreshold）。
    /// 用于 OnScratchApplied 事件中的逐像素命中判定（如识玉检验器）。
    /// </summary>
    public bool IsOpenedAtWorld(Vector3 worldPos)
    {
        // False before initialisation and after cleanup.
        if (_openedMap == null || _runtimeTexture == null) return false;

        Vector2 pixelUV = WorldToPixelUV(worldPos);
        // Rounds to the nearest pixel; a value that rounds to _texWidth is treated as outside.
        int px = Mathf.RoundToInt(pixelUV.x);
        int py = Mathf.RoundToInt(pixelUV.y);

        if (px < 0 || px >= _texWidth || py < 0 || py >= _texHeight) return false;
        // Pixels outside the scratchable area read true, since they start opened.
        return _openedMap[py * _texWidth + px];
    }

    /// <summary>供外部订阅者读取已开窗像素掩码（识玉检验器 mask 判定用）</summary>
    public bool[] GetOpenedMap() => _openedMap;

    /// <summary>纹理像素宽度（供外部订阅者做坐标越界保护）</summary>
    public int TexWidth => _texWidth;

    /// <summary>纹理像素高度（供外部订阅者做坐标越界保护）</summary>
    public int TexHeight => _texHeight;
    #endregion
    // ------------------------------------------------------------------

    private void FireScratchEvent(int px0, int py0, int px1, int py1)
    {
        // With no subscribers, the conversion is skipped.
        if (OnScratchApplied == null) return;

        Vector3 worldMin = PixelToWorld(px0, py0);
        // The max corner is one pixel past the last changed pixel, so the bounds cover whole pixel
        // edges.
        Vector3 worldMax = PixelToWorld(px1, py1);
        Vector3 center = (worldMin + worldMax) * 0.5f;
        Vector3 size = worldMax - worldMin;

        OnScratchApplied(new Bounds(center, size));
    }

    /// <summary>取缓存的笔刷像素半径；仅在 brushRadius 发生变化时重算</summary>
    private float CachedPixelRadius()
    {
        // Recomputes only when the radius changes after initialisation; a later change of
        // transform scale is not picked up until then.
        if (!Mathf.Approximately(_cachedBrushRadius, brushRadius) && _texWidth > 0)
        {
            // Same formula as at initialisation: the world radius is divided by the scale first.
            _cachedPixelRadius = WorldToPixelSize(brushRadius);
            _cachedBrushRadius = brushRadius;
        }
        return _cachedPixelRadius;
    }

    /// <summary>
    /// 将世界坐标转换为 blockSize 对齐的块索引 (bx, by)。
    /// 返回是否落在纹理范围内；块索引始终钳制在有效范围内。
    /// </summary>
    public bool WorldToBlockIndex(Vector3 worldPos, out int bx, out int by)
    {
        bx = 0;
        by = 0;
        // Also false before initialisation.
        if (_texWidth <= 0 || _texHeight <= 0 || _blocksX <= 0 || _blocksY <= 0)
            return false;

        Vector2 pixelUV = WorldToPixelUV(worldPos);
        int px = Mathf.RoundToInt(pixelUV.x);
        int py = Mathf.RoundToInt(pixelUV.y);

        int bs = Mathf.Max(1, blockSize);
        // Out-of-range positions still return a clamped block index while the result is false.
        // Example: px -3 with blockSize 8 gives -3 / 8 = 0, since integer division truncates
        // toward zero.
        bx = Mathf.Clamp(px / bs, 0, _blocksX - 1);
        by = Mathf.Clamp(py / bs, 0, _blocksY - 1);
        return px >= 0 && px < _texWidth && py >= 0 && py < _texHeight;
    }
    /// <summary>
    /// Fills each block's value fields from its counts, using the config coefficients, or fixed
    /// fallbacks when the config instance is null.
    /// </summary>
    private void ComputeAllBlockValues()
    {
        if (_blockStats == null) return;
        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        float boCoeff = config != null ? config.ZhongShuiBoCoeff : 10f;
        float nuoCoeff = config != null ? config.ZhongShuiNuoCoeff : 5f;
        float douCoeff = config != null ? config.ZhongShuiDouCoeff : 1f;
        // A null table makes every colour band block use a base of 1.
        float[] colorTable = config != null ? config.ColorBandBaseValues : null;

        for (int i = 0; i < _blockStats.Length; i++)
        {
            ComputeSingleBlockValue(i, boCoeff, nuoCoeff, douCoeff, colorTable);
        }
    }

    /// <summary>
    /// The result is the sum of two parts, each taken as 1 when missing, or 0 when both are
    /// missing.
    /// </summary>
    private void ComputeSingleBlockValue(int blockIdx, float boCoeff, float nuoCoeff, float douCoeff, float[] colorTable)
    {
        // Works on a copy and writes it back at the end.
        BlockStats stats = _blockStats[blockIdx];

        // Only one clarity coefficient applies, with priority bo > nuo > dou. A block with none of
        // them gets 0.
        float zhongShuiCoeff = (stats.boCount > 0) ? boCoeff : (stats.nuoCount > 0) ? nuoCoeff : (stats.douCount > 0) ? douCoeff : 0f;
        float colorBase = 0f;
        if (stats.colorBandCount > 0)
        {
            if (colorTable != null && colorTable.Length > 0)
            {
                // Indexed by band count. Example: 1 band uses entry 0, and 5 bands with a 3-entry
                // table use entry 2.
                int idx = Mathf.Clamp(stats.colorBandCount - 1, 0, colorTable.Length - 1);
                colorBase = colorTable[idx];
            }
            else
            {
                colorBase = 1f;
            }
        }

        bool hasZhongShui = zhongShuiCoeff > 0f;
        bool hasColorBand = colorBase > 0f;

        // No jade type here means no value, whatever cracks the block holds.
        if (!hasZhongShui && !hasColorBand)
        {
            stats.zhongShuiCoeff = 0f;
            stats.colorBase = 0f;
            stats.crackPenalty = 1f;
            stats.revealedValue = 0f;
            _blockStats[blockIdx] = stats;
            return;
        }

        // Example: bo only, with coefficient 10, gives 10 + 1 = 11; colour only, with base 3,
        // gives 1 + 3 = 4; both give 13.
        float baseA = hasZhongShui ? zhongShuiCoeff : 1f;
        float baseB = hasColorBand ? colorBase : 1f;
        float baseValue = baseA + baseB;

        stats.zhongShuiCoeff = baseA;
        stats.colorBase = baseB;
        // Crack penalties are applied globally in ComputeCrackPenaltyCoefficient, not per block.
        stats.crackPenalty = 1f;
        stats.revealedValue = baseValue;

        _blockStats[blockIdx] = stats;
    }

    /// <summary>
    /// Scales the average value of opened blocks down as more of the shell is open.
    /// </summary>
    private float ComputeRiskCoefficient()
    {
        // A neutral 1 until some opened block carries value.
        if (_fullyOpenedBlockCount <= 0 || _totalRevealedValue <= 0f) return 1f;

        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        float divisor = config != null ? config.RiskAvgDivisor : 2f;
        float areaBase = config != null ? config.RiskAreaBase : 2f;

        // Example: a total of 22 over 4 opened blocks averages 5.5. With divisor 2, area base 2
        // and ratio 0.25, the result is 2.75 × 1.75 = 4.8125.
        float averageRevealed = _totalRevealedValue / _fullyOpenedBlockCount;
        float openedRatio = OpenedRatio;
        return (averageRevealed / divisor) * (areaBase - openedRatio);
    }

    /// <summary>
    /// 计算全局裂点扣减系数 = max(0.01, 1 - 小裂总数 * smallPenalty - 大裂总数 * bigPenalty)
    /// </summary>
    private float ComputeCrackPenaltyCoefficient()
    {
        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        float smallPenalty = config != null ? config.GlobalSmallCrackPenalty : 0.02f;
        float bigPenalty = config != null ? config.GlobalBigCrackPenalty : 0.05f;

        // 使用去重后的精确裂点计数，避免块重叠导致重复计数
        int smallCount = _revealedSmallCrackPoints != null ? _revealedSmallCrackPoints.Count : 0;
        int bigCount = _revealedBigCrackPoints != null ? _revealedBigCrackPoints.Count : 0;

        // Example: 3 small and 1 big crack with the fallback penalties give 1 - 0.06 - 0.05 =
        // 0.89. The floor keeps the result at 0.01 or more.
        float penalty = 1f - smallCount * smallPenalty - bigCount * bigPenalty;
        return Mathf.Max(0.01f, penalty);
    }

    /// <summary>
    /// 当前全局石壳价值评估 = ((1 - 开窗面积) * 原价 * 风险系数 + (开窗面积) * 总记忆价值) * 裂点扣减系数。
    /// </summary>
    private float ComputeStoneValue()
    {
        // Zero before pricing or when there is no scratchable pixel.
        if (_purchasePrice <= 0f || _totalScratchablePixels <= 0) return 0f;

        float areaRatio = OpenedRatio;
        float risk = ComputeRiskCoefficient();
        float crackCoeff = ComputeCrackPenaltyCoefficient();
        // The unopened share is weighted by the purchase price times risk, the opened share by
        // revealed value. Example: price 100, ratio 0.25, risk 4.8125, revealed 22 and crack
        // coefficient 0.89 give (360.94 + 5.5) × 0.89 ≈ 326.13.
        return ((1f - areaRatio) * _purchasePrice * risk + areaRatio * _totalRevealedValue) * crackCoeff;
    }
    #region 涨跌浮动文字
    /// <summary>
    /// 初始化涨/跌浮动文字对象池。
    /// ObjectPool 替代主循环 Instantiate/Destroy，
    /// 文字播放完成后 Release 回池。
    /// </summary>
    private void InitRiseFallPools()
    {
        // A pool is null when its prefab is unset, and every user checks for that.
        _risePool = CreateTextPool(_riseTextPrefab);
        _fallPool = CreateTextPool(_fallTextPrefab);
    }

    /// <summary>
    /// 通用对象池工厂：根据预制体创建 ObjectPool，自动获取/补充 FloatText3D 组件。
    /// 默认容量 3 个，上限 10 个。
    /// </summary>
    private ObjectPool<FloatText3D> CreateTextPool(GameObject prefab)
    {
        if (prefab == null) return null;

        // Instances are created lazily. collectionCheck makes a second release of the same
        // instance throw, and releases beyond 10 pooled instances destroy the extra one.
        return new ObjectPool<FloatText3D>(
            createFunc: () =>
            {
                // Instantiated without a parent; Play receives this transform when the text is
                // shown.
                GameObject go = Instantiate(prefab);
                FloatText3D ft = go.GetComponent<FloatText3D>();
                if (ft == null)
                {
                    Debug.LogWarning($"[ShellScratchReveal] 预制体 {prefab.name} 缺少 FloatText3D 组件");
                    ft = go.AddComponent<FloatText3D>();
                }
                // Subscribed once per instance, at creation, so every completion routes back
                // through ReturnToPool.
                ft.OnComplete += ReturnToPool;
                return ft;
            },
            actionOnGet: (FloatText3D ft) => ft.gameObject.SetActive(true),
            actionOnRelease: (FloatText3D ft) => ft.gameObject.SetActive(false),
            actionOnDestroy: (FloatText3D ft) =>
            {
                if (ft != null && ft.gameObject != null)
                    Destroy(ft.gameObject);
            },
            collectionCheck: true,
            defaultCapacity: 3,
            maxSize: 10
        );
    }

    /// <summary>
    /// Finds the owning pool by name prefix and releases the text there; a text matching neither
    /// prefab stays active outside both pools.
    /// </summary>
    private void ReturnToPool(FloatText3D ft)
    {
        if (ft == null) return;

        // The rise pool is tested first, so if one prefab's name is a prefix of the other's, every
        // text goes to the rise pool.
        if (_risePool != null && IsPoolObject(ft, _riseTextPrefab))
        {
            _risePool.Release(ft);
        }
        else if (_fallPool != null && IsPoolObject(ft, _fallTextPrefab))
        {
            _fallPool.Release(ft);
        }
    }

    private bool IsPoolObject(FloatText3D ft, GameObject prefab)
    {
        // Instantiate names copies after the prefab with a suffix, which is what this prefix test
        // relies on.
        if (prefab == null) return false;

        // 通过名字前缀判断（实例名以预制体名开头）
        return ft.gameObject.name.StartsWith(prefab.name);
    }

    /// <summary>
    /// 根据块统计生成浮动文字：涨翡翠 / 跌裂。
    /// 小裂(smallCrackCount) + 大裂(bigCrackCount) + 壳裂(shellCrackCount) → 跌字；
    /// bo + nuo + dou + colorBand → 涨字。
    /// 冷却时间内直接跳过。
    /// </summary>
    private void SpawnRiseFallText(int blockIdx, in BlockStats stats)
    {
        // Nothing to do when neither prefab is assigned.
        if (_risePool == null && _fallPool == null) return;
        if (_texWidth <= 0 || _texHeight <= 0) return;

        // 从块索引反解中心像素坐标 → 世界坐标
        int bs = Mathf.Max(1, blockSize);
        // Turns the block index back into grid coordinates. Example: index 85 with 38 columns
        // gives bx 9 and by 2; with blockSize 8, the centre pixel is (76, 20).
        int bx = blockIdx % _blocksX;
        int by = blockIdx / _blocksX;

        int cx = bx * bs + bs / 2;
        int cy = by * bs + bs / 2;
        Vector3 worldPos = PixelToWorld(cx, cy);
        worldPos.y += _textSpawnOffsetY;

        // 判断本块是否包含翡翠（涨）或裂（跌）
        bool hasJade = stats.boCount > 0 || stats.nuoCount > 0 || stats.douCount > 0 || stats.colorBandCount > 0;
        bool hasCrack = stats.smallCrackCount > 0 || stats.bigCrackCount > 0 || stats.shellCrackCount > 0;

        // 弹出涨字（按 _lastRiseSpawnTime 做冷却）
        if (hasJade && _risePool != null
            && Time.time - _lastRiseSpawnTime >= _textSpawnCooldown)
        {
            // Time.time stays the same throughout a frame. With a positive cooldown, a burst of
            // blocks opened in one frame, as in AutoCompleteScratch, therefore shows at most one
            // rise text and one fall text.
            _lastRiseSpawnTime = Time.time;
            FloatText3D rise = _risePool.Get();
            if (rise != null)
            {
                rise.Play(worldPos, transform);
            }
        }

        // 弹出跌字（同理冷却判定）
        if (hasCrack && _fallPool != null
            && Time.time - _lastFallSpawnTime >= _textSpawnCooldown)
        {
            _lastFallSpawnTime = Time.time;
            // 跌字向上偏移一点，避免遮挡涨字（如果同时触发则重叠）
            Vector3 fallPos = worldPos;
            // Lifted by 0.4 only when the block also holds jade, where a rise text may appear at
            // the base position.
            if (hasJade) fallPos.y += 0.4f;
            FloatText3D fall = _fallPool.Get();
            if (fall != null)
            {
                fall.Play(fallPos, transform);
            }
        }
    }
    #endregion
    // ------------------------------------------------------------------

    #region 笔刷贴图缓存 — 延迟构建
    /// <summary>
    /// 从 brushTexture 构建 float[] 缓存用于快速查询。
    /// 仅在 brushTexture 引用变化时执行，每帧内部调用几乎 O(1)。
    /// </summary>
    private void EnsureBrushCache()
    {
        // With an unreadable brush the cache stays null, so this test fails and isReadable is
        // checked again on every stamp.
        if (brushTexture == _cachedBrushTex && _cachedBrushAlpha != null)
            return;

        _cachedBrushTex = brushTexture;
        if (brushTexture != null && brushTexture.isReadable)
        {
            _cachedBrushW = brushTexture.width;
            _cachedBrushH = brushTexture.height;
            // Row-major from the bottom row, matching the v * width + u lookup in
            // ApplyBrushAtWorld.
            Color[] brushPixels = brushTexture.GetPixels();
            _cachedBrushAlpha = new float[brushPixels.Length];
            for (int i = 0; i < brushPixels.Length; i++)
            {
                _cachedBrushAlpha[i] = brushPixels[i].a;
            }
        }
        else
        {
            _cachedBrushAlpha = null;
            _cachedBrushW = 0;
            _cachedBrushH = 0;
        }
    }
    #endregion

    // ------------------------------------------------------------------

    #region 重置 / 清理所有运行时资源与状态
    private void CleanupRuntimeResources()
    {
        if (_runtimeSprite != null)
        {
            // Destroy in play mode; DestroyImmediate when Reset runs from the editor context menu
            // outside play mode.
            if (Application.isPlaying)
                Destroy(_runtimeSprite);
            else
                DestroyImmediate(_runtimeSprite);
            _runtimeSprite = null;
        }

        if (_runtimeTexture != null)
        {
            if (Application.isPlaying)
                Destroy(_runtimeTexture);
            else
                DestroyImmediate(_runtimeTexture);
            _runtimeTexture = null;
        }

        // Everything derived from the old texture is dropped. _texWidth, _texHeight and the UV
        // mapping keep their old values until the next InitializeFromSprite.
        _openedMap = null;
        _pixelCache = null;
        _cachedBrushAlpha = null;
        _cachedBrushTex = null;
        _blockState = null;
        _blockStats = null;

        _revealedBo = 0;
        _revealedNuo = 0;
        _revealedDou = 0;
        _revealedColorBand = 0;
        _revealedShellCrack = 0;
        _totalRevealedValue = 0f;
        _fullyOpenedBlockCount = 0;
        // StoneValue reads 0 until CachePurchasePrice runs again.
        _purchasePrice = 0f;
        _dirtyUploadBuffer = null;
        _dirtyBufferSize = 0;
        _blockCrackMap = null;
        _revealedSmallCrackPoints = null;
        _revealedBigCrackPoints = null;

        // Clear destroys the texts waiting in the pools; texts still playing are not affected.
        _risePool?.Clear();
        _fallPool?.Clear();
        // Lets preset windows be carved again for the next texture.
        _preWindowsApplied = false;
    }
    #endregion
    // ------------------------------------------------------------------

    #region 分裂石壳预设开窗与缓存初始化
    /// <summary>
    /// 根据 ConfigManager 配置在随机位置预先刻出裂纹窗口。
    /// 依赖: _texWidth/_texHeight/_pixelCache/_openedMap/_uvScale
    ///       均已在 InitializeFromSprite() 中赋值。
    /// </summary>
    private void ApplyPresetWindows()
    {
        // Runs once per texture; CleanupRuntimeResources and Reset re-arm it.
        if (_preWindowsApplied) return;
        _preWindowsApplied = true;

        // Nothing to carve before initialisation.
        if (_pixelCache == null || _runtimeTexture == null) return;
        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        if (config == null || !config.PresetWindowEnabled) return;
        // Random.value lies in 0..1 inclusive, so probability 1 always carves, and 0 carves only
        // on an exact 0 roll.
        if (Random.value > config.PresetWindowProbability) return;

        int minCount = Mathf.Max(0, config.MinPresetWindows);
        int maxCount = Mathf.Max(minCount, config.MaxPresetWindows);
        // Integer Random.Range excludes the maximum, hence the +1. Example: min 1 and max 3 give
        // 1, 2 or 3 cracks.
        int count = Random.Range(minCount, maxCount + 1);

        // Lengths are in world units and floored at 0.01; the max is raised to the min if it is
        // smaller.
        float minLen = Mathf.Max(0.01f, config.MinCrackLength);
        float maxLen = Mathf.Max(minLen, config.MaxCrackLength);
        // Crack width in pixels, through the same conversion as the brush radius.
        float pixelWidth = WorldToPixelSize(config.CrackWidth);
        float wander = Mathf.Max(0f, config.CrackWander);
        float roughness = Mathf.Clamp01(config.CrackEdgeRoughness);
        float branchChance = Mathf.Clamp01(config.CrackBranchChance);

        int texW = _texWidth;
        int texH = _texHeight;
        bool anyCarved = false;

        for (int i = 0; i < count; i++)
        {
            // Up to 50 random tries for a pixel above validAlphaThreshold; a miss skips this
            // crack.
            Vector2 startPos = SampleValidCenter(texW, texH, 50);
            if (startPos.x < 0) continue;

            float len = Random.Range(minLen, maxLen);
            float lengthPx = WorldToPixelSize(len);
            // A fully random heading, from 0 to 2π radians.
            float angle = Random.value * Mathf.PI * 2f;
            // Offsets the noise so each crack wanders differently.
            float noiseSeed = Random.value * 1000f;

            // Depth 2 allows branches off the main path and one more level off those.
            anyCarved |= CarveCrackPath(startPos, lengthPx, pixelWidth, angle, wander,
                                        roughness, branchChance, noiseSeed, 2, texW, texH);
        }

        // Carving edits only pixels and _openedMap; block states and revealed totals stay as they
        // were. A block cleared by a crack is aggregated when a stamp later covers it, even though
        // no pixel changes then.
        if (anyCarved)
        {
            // A full upload, since the cracks can be anywhere.
            ExpandDirtyToAll(texW, texH);
            FlushDirtyRegion();
            // Carved pixels count towards progress, so the threshold, the input lock or
            // auto-complete can fire before the player scratches.
            CheckProgressEvents();
        }
    }

    /// <summary>
    /// 沿给定角度逐段采样开窗路径，支持分支递归。
    /// noiseSeed 使每条开窗裂向不同，分支在其基础上偏移。
    /// </summary>
    private bool CarveCrackPath(
        Vector2 startPos, float lengthPx, float widthPx, float angle,
        float wander, float roughness, float branchChance, float noiseSeed,
        int maxBranchDepth, int texW, int texH)
    {
        // Roughly one step per pixel of length. Example: 40.6 px gives 41 steps of about 0.99 px.
        int steps = Mathf.Max(1, Mathf.RoundToInt(lengthPx));
        float halfWidth = widthPx * 0.5f;
        float stepSize = lengthPx / steps;
        // Raises tiny steps; a 0.3 px crack takes one step of 0.5 px.
        if (stepSize < 0.5f) stepSize = 0.5f;

        bool anyChanged = false;
        Vector2 pos = startPos;

        for (int step = 0; step < steps; step++)
        {
            // Fraction of the path done, used below to size branches.
            float t = (float)step / steps;

            // 蜿蜒使方向逐步漂移（Perlin 噪声调制）
            float noiseA = Mathf.PerlinNoise(noiseSeed + step * 0.08f, noiseSeed * 0.73f);
            // Noise near 0.5 keeps the heading; the turn per step is at most about wander ×
            // stepSize × 0.15 radians. Example: wander 1 and step 1 turn by up to about 0.15 rad.
            angle += (noiseA - 0.5f) * 2f * wander * stepSize * 0.15f;

            // 推进位置
            pos.x += Mathf.Cos(angle) * stepSize;
            pos.y += Mathf.Sin(angle) * stepSize;

            int cx = Mathf.RoundToInt(pos.x);
            int cy = Mathf.RoundToInt(pos.y);
            // Leaving the texture ends this path; anything already carved, including earlier
            // branches, stays.
            if (cx < 0 || cx >= texW || cy < 0 || cy >= texH) break;

            // 垂直方向：椭圆边缘噪声，使边缘不整齐
            float perp = angle + Mathf.PI * 0.5f;
            float cosP = Mathf.Cos(perp);
            float sinP = Mathf.Sin(perp);
            // Scans 2 pixels past the half width, leaving room for the edge noise to widen the
            // crack. Example: width 6 gives halfWidth 3 and offsets -5 to 5.
            int hw = Mathf.CeilToInt(halfWidth + 2f);

            for (int o = -hw; o <= hw; o++)
            {
                int opx = cx + Mathf.RoundToInt(cosP * o);
                int opy = cy + Mathf.RoundToInt(sinP * o);

                if (opx < 0 || opx >= texW || opy < 0 || opy >= texH) continue;

                float absO = Mathf.Abs(o);
                // The offset as a fraction of the half width; with width 0, only the noise
                // decides.
                float normalizedWidth = halfWidth > 0f ? absO / halfWidth : 0f;

                // 边缘噪声：每个像素独立偏移，产生凹凸不平的边界
                float edgeNoise = (Mathf.PerlinNoise(
                    opx * 0.4f + noiseSeed,
                    opy * 0.4f + noiseSeed * 1.3f
                ) - 0.5f) * 2f * roughness;

                // 椭圆距离公式：normalizedWidth + edgeNoise <= 1 时该像素在椭圆内
                if (normalizedWidth + edgeNoise > 1f) continue;

                // Same opening as a full-strength stamp: alpha goes to 0 and the pixel is counted
                // once.
                int index = opy * texW + opx;
                Color c = _pixelCache[index];
                // Pixels that are already clear, from an earlier crack or from the invalid area,
                // are left alone.
                if (c.a <= 0f) continue;

                c.a = 0f;
                _pixelCache[index] = c;
                anyChanged = true;

                if (!_openedMap[index])
                {
                    _openedMap[index] = true;
                    _openedPixelCount++;
                }
            }

            // 分支裂纹（前四分之一之后才分叉）
            if (maxBranchDepth > 0 && step > steps / 4 && Random.value < branchChance)
            {
                // Turns 0.5 to 1.2 radians to either side of the current heading.
                float branchAngle = angle + Random.Range(0.5f, 1.2f) * (Random.value > 0.5f ? 1f : -1f);
                float remainingFraction = 1f - t;
                // Example: 40 px at t 0.5 leaves 20 px, so the branch is 5 to 10 px long.
                float branchLen = lengthPx * remainingFraction * Random.Range(0.25f, 0.5f);
                // A narrower branch that wanders less, with its own noise offset; its carving also
                // counts as a change.
                anyChanged |= CarveCrackPath(pos, branchLen, widthPx * 0.65f, branchAngle,
                    wander * 0.8f, roughness, branchChance * 0.4f, noiseSeed + step * 3.7f,
                    maxBranchDepth - 1, texW, texH);
            }
        }

        return anyChanged;
    }

    /// <summary>
    /// 在石壳可用区域（alpha > threshold）中随机采样一个中心位置。
    /// 最多尝试 maxAttempts 次，找不到有效位置则返回无效坐标。
    /// </summary>
    private Vector2 SampleValidCenter(int texW, int texH, int maxAttempts)
    {
        // Reads the current cache, so pixels already cleared by an earlier crack are rejected.
        float threshold = validAlphaThreshold;
        for (int i = 0; i < maxAttempts; i++)
        {
            // Integer Random.Range excludes the upper bound, so px and py stay inside the texture.
            int px = Random.Range(0, texW);
            int py = Random.Range(0, texH);
            int idx = py * texW + px;
            if (idx >= 0 && idx < _pixelCache.Length && _pixelCache[idx].a > threshold)
                return new Vector2(px, py);
        }
        // (-1, -1) is the miss value that ApplyPresetWindows detects with x < 0.
        return new Vector2(-1f, -1f);
    }

    /// <summary>将世界空间尺寸（单位）转换为像素空间尺寸（像素）</summary>
    private float WorldToPixelSize(float worldSize)
    {
        // World size over the x scale gives the local size; times _uvScale.x gives its share of
        // the sprite width; times _texWidth gives pixels. Example: 0.3 at scale 2, on a sprite 3
        // local units and 300 px wide, gives 0.15 × 1/3 × 300 = 15 px.
        return worldSize / transform.lossyScale.x * _uvScale.x * _texWidth;
    }

    /// <summary>强制将脏区设为整张纹理，用于预开窗后一次全量上传</summary>
    private void ExpandDirtyToAll(int texW, int texH)
    {
        // The next FlushDirtyRegion copies the whole cache, growing the buffer to the texture size
        // if needed.
        _dirtyXMin = 0;
        _dirtyYMin = 0;
        _dirtyXMax = texW;
        _dirtyYMax = texH;
        _hasDirtyRegion = true;
    }
    #endregion

    // ------------------------------------------------------------------

    #region 块级价值计算与缓存系统 — 增量统计
    private void CachePurchasePrice()
    {
        // 0 without a rough stone, which makes StoneValue 0.
        _purchasePrice = _jadeiteRough != null ? JadePriceCalculator.Calculate(_jadeiteRough) : 0f;
    }
    #endregion

    // ------------------------------------------------------------------
    // 块状擦除：最小单位为 blockSize×blockSize 像素
    /// <summary>块级擦除状态表</summary>
    private byte[] _blockState;

    /// <summary>块状擦除：块级状态。0=未触及，1=已开始触摸，2=已开窗。</summary>
    private const byte BLOCK_UNTOUCHED = 0;
    /// <summary>
    /// Set by the first stamp that reaches a block without clearing it.
    /// </summary>
    private const byte BLOCK_TOUCHED = 1;
    /// <summary>
    /// Final state, reached only together with aggregation, in ApplyBrushAtWorld or
    /// AutoCompleteScratch.
    /// </summary>
    private const byte BLOCK_OPENED = 2;

    /// <summary>块网格尺寸。</summary>
    private int _blocksX;
    /// <summary>
    /// Grid size in blocks; a block's index is blockY * _blocksX + blockX.
    /// </summary>
    private int _blocksY;

    /// <summary>单个块的统计数据</summary>
    [Serializable]
    public struct BlockStats
    {
        /// <summary>
        /// Counts are numbers of value points whose boxes touch the block, filled in
        /// ProcessGroupValuePoints.
        /// </summary>
        public int boCount;
        public int nuoCount;
        public int douCount;
        public int colorBandCount;
        /// <summary>
        /// Read by SpawnRiseFallText; the revealed crack totals use the de-duplicated sets instead.
        /// </summary>
        public int smallCrackCount;
        public int bigCrackCount;
        public int shellCrackCount;
        /// <summary>
        /// Filled by ComputeSingleBlockValue: the ZhongShui part, taken as 1 when absent alongside
        /// a colour band.
        /// </summary>
        public float zhongShuiCoeff;
        /// <summary>
        /// The colour band part, likewise taken as 1 when absent alongside a ZhongShui part.
        /// </summary>
        public float colorBase;
        /// <summary>
        /// Always set to 1 by ComputeSingleBlockValue.
        /// </summary>
        public float crackPenalty;
        /// <summary>
        /// Sum of the two parts, added to _totalRevealedValue when the block opens.
        /// </summary>
        public float revealedValue;

        public int TotalJadeTypes => boCount + nuoCount + douCount + colorBandCount;
        public int TotalCracks => smallCrackCount + bigCrackCount + shellCrackCount;
    }

    /// <summary>裂点引用（布局 + 点索引），用于去重计数</summary>
    private readonly struct CrackPointRef : IEquatable<CrackPointRef>
    {
        /// <summary>
        /// Compared with Unity object equality in Equals.
        /// </summary>
        public readonly JadeLayout Layout;
        public readonly int PointIndex;

        public CrackPointRef(JadeLayout layout, int pointIndex)
        {
            Layout = layout;
            PointIndex = pointIndex;
        }

        public bool Equals(CrackPointRef other)
        {
            // Same layout object and same index mean the same point, so the sets hold it only
            // once.
            return Layout == other.Layout && PointIndex == other.PointIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is CrackPointRef other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so this is (layout hash × 397) XOR index.
            return Layout.GetHashCode() * 397 ^ PointIndex;
        }
    }
}
