/*
 * Holds the game's Inspector-tuned numbers as one global singleton and exposes them as read-only
 * properties. A few helpers derive values from them: brush radius, workmanship fee, crack penalty
 * multiplier, jewelry prefab lookup, a random hand sprite and the day-target info. It also builds
 * two name-keyed caches, one of sprites and one of materials, from a JadeiteRoughConfig. OnAwake
 * builds them once; GetSprite and GetMaterial go through EnsureCachesBuilt again, so a config that
 * is missing at Awake can still be found later from a JadeiteRough in the scene. Within each cache
 * the first asset scanned under a name wins, so scan order decides which asset a name maps to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GalreMex.Utils;

/// <summary>
/// 集中配置管理器 —— 应用级全局数据中心，单例 MonoBehaviour。
/// 数值均在 Inspector 中配置一次即可，应用全局同时生效。
/// ConfigManager 只管应用全局数据，场景内组件由各自脚本自行管理。
/// </summary>
public class ConfigManager : SingletonMono<ConfigManager>
{
    /// <summary>
    /// GetMaterial compares against these two names after stripping the instance suffix and returns
    /// null for them before touching the cache, so no warning is logged.
    /// </summary>
    private const string SpriteLitDefaultMaterialName = "Sprite-Lit-Default";
    private const string SpritesDefaultMaterialName = "Sprites-Default";

    // --- Inspector 序列化字段（按领域分组） ---

    [Header("购买价参数")]
    [Tooltip("面积基础价，用于计算翡翠原石购买价")]
    [SerializeField] private float _baseAreaPrice = 100f;

    /// <summary>
    /// This class passes the value out unchanged through LowerBound and applies no clamping itself.
    /// </summary>
    [Tooltip("随机波动系数区间下限，<0.5 时取 0.5")]
    [SerializeField] private float _lowerBound = 0.8f;

    [Tooltip("随机波动系数区间上限")]
    [SerializeField] private float _upperBound = 1.5f;

    [Tooltip("系数兜底最小值，防止计算结果为 0 或负数")]
    [SerializeField] private float _coefficientFloor = 0.1f;

    [Header("价值计算参数")]
    [Tooltip("玻璃种种水系数")]
    [SerializeField] private float _zhongShuiBoCoeff = 10f;

    [Tooltip("糯种种水系数")]
    [SerializeField] private float _zhongShuiNuoCoeff = 5f;

    [Tooltip("豆种种水系数")]
    [SerializeField] private float _zhongShuiDouCoeff = 1f;

    /// <summary>
    /// ColorBandBaseValues returns this same array reference, so a caller that writes into it
    /// changes the configured values for every other reader.
    /// </summary>
    [Tooltip("颜色层数→基数值，索引 0 对应 1 层，超出最后一项时封顶")]
    [SerializeField] private float[] _colorBandBaseValues = { 3f, 5f, 7f, 10f, 20f }; 

    [Header("套形区域价值参数")]
    [Tooltip("Shape 区域分块的世界空间尺寸，Scene 视图 Gizmos 按此尺寸绘制网格")]
    [SerializeField] private float _shapeBlockWorldSize = 0.1f;

    /// <summary>
    /// GetWorkmanshipFee indexes this array by the integer value of JadeJewelry.JewelryType, so the
    /// element order must follow the enum order.
    /// </summary>
    [Tooltip("按首饰类型索引的出售工费系数（Ring=0~HandPiece=5）")]
    [SerializeField] private float[] _workmanshipFeeCoefficients =
    {
        1.5f,   // Ring       —— 指环
        1.2f,   // NecklacePiece —— 项链
        1.3f,   // PendantPiece  —— 吊坠
        2.0f,   // Bracelet      —— 手镯
        1.8f,   // Bangle        —— 手环
        1.4f     // HandPiece     —— 手件
    };

    /// <summary>
    /// The two block-level penalties are only exposed as properties; ComputeCrackPenalty uses the
    /// global pair below instead.
    /// </summary>
    [Tooltip("每个小裂对价值的惩罚系数")]
    [SerializeField] private float _smallCrackPenalty = 0.02f;

    [Tooltip("每个大裂对价值的惩罚系数")]
    [SerializeField] private float _bigCrackPenalty = 0.05f;

    /// <summary>
    /// ComputeCrackPenalty uses this value. With the defaults, 3 small and 2 big cracks give 1 −
    /// 0.06 − 0.10 = 0.84.
    /// </summary>
    [Tooltip("全局裂惩罚中的小裂系数（与上方的块级系数区分）")]
    [SerializeField] private float _globalSmallCrackPenalty = 0.02f;

    [Tooltip("全局裂惩罚中的大裂系数（与上方的块级系数区分）")]
    [SerializeField] private float _globalBigCrackPenalty = 0.05f;

    [Header("风险系数参数")]
    [Tooltip("风险系数 = (已开价值总和 / 已开点数) / 均值除数 × (面积基数 − 已开面积比例) 中的除数")]
    [SerializeField] private float _riskAvgDivisor = 2f;

    [Tooltip("风险系数 = (已开价值总和 / 已开点数) / 均值除数 × (面积基数 − 已开面积比例) 中的基数")]
    [SerializeField] private float _riskAreaBase = 2f;

    [Header("叫价参数")]
    [Tooltip("开窗比例达到这些值时，各自概率判断是否触发叫价。数组按升序排列")]
    [SerializeField] private float[] _bidRatioCheckpoints = { 0.20f, 0.40f, 0.60f };

    [Tooltip("每个节点触发叫价的概率（0~1）")]
    [Range(0f, 1f)]
    [SerializeField] private float _bidChancePerCheckpoint = 0.5f;

    [Tooltip("叫价价格 = 当前估值 × 随机倍率，此为下限")]
    [Range(0f, 3f)]
    [SerializeField] private float _bidPriceMinMultiplier = 0.8f;

    [Tooltip("叫价价格 = 当前估值 × 随机倍率，此为上限")]
    [Range(0f, 3f)]
    [SerializeField] private float _bidPriceMaxMultiplier = 1.5f;

    /// <summary>
    /// The value is only exposed here; the meaning of 0 is left to whoever reads
    /// BidMaxOffersPerStone.
    /// </summary>
    [Tooltip("同一颗原石最多触发几次叫价（0 = 无限）")]
    [SerializeField] private int _bidMaxOffersPerStone = 3;

    [Header("开窗自动完成")]
    [Tooltip("开窗比例达到此值后自动补全剩余石壳（0 = 禁用）")]
    [Range(0f, 1f)]
    [SerializeField] private float _autoCompleteScratchRatio = 0.9f;

    [Header("预开窗参数")]
    [Tooltip("生成原石时是否在石壳上随机预开窗口")]
    [SerializeField] private bool _presetWindowEnabled = true;

    [Tooltip("每颗原石独立判定是否预开窗的概率")]
    [Range(0f, 1f)]
    [SerializeField] private float _presetWindowProbability = 0.5f;

    [Tooltip("每颗原石预开窗口数量下限")]
    [Range(0, 5)]
    [SerializeField] private int _minPresetWindows = 1;

    [Tooltip("每颗原石预开窗口数量上限")]
    [Range(0, 10)]
    [SerializeField] private int _maxPresetWindows = 2;

    [Tooltip("预开裂缝最短路径长度（世界单位）")]
    [Range(0.05f, 2f)]
    [SerializeField] private float _minCrackLength = 0.2f;

    [Tooltip("预开裂缝最长路径长度（世界单位）")]
    [Range(0.1f, 5f)]
    [SerializeField] private float _maxCrackLength = 0.8f;

    [Tooltip("裂缝开口宽度（世界单位），越小越细")]
    [Range(0.005f, 0.3f)]
    [SerializeField] private float _crackWidth = 0.04f;

    [Tooltip("路径方向 Perlin 噪声扰动幅度，0 = 直线，越大越蜿蜒")]
    [Range(0f, 2f)]
    [SerializeField] private float _crackWander = 0.8f;

    [Tooltip("裂缝边缘噪声扰动（0~1），0 = 光滑，1 = 锯齿状")]
    [Range(0f, 1f)]
    [SerializeField] private float _crackEdgeRoughness = 0.3f;

    [Tooltip("每步产生分支的概率，0 = 无分支")]
    [Range(0f, 0.5f)]
    [SerializeField] private float _crackBranchChance = 0.08f;

    [Header("粒子特效")]
    [Tooltip("两次开窗粒子之间的最小时间间隔（秒）。值越小粒子越密集，0 = 每次刮擦都生成")]
    [Range(0f, 1f)]
    [SerializeField] private float _particleCooldown = 0.1f;

    [Tooltip("聚焦原石的 SortingGroup Order in Layer")]
    [SerializeField] private int _focusSortOrder = 4;

    [Tooltip("进入聚焦时相机的缩放倍率（1.5 = 150%）")]
    [SerializeField] private float _focusZoomScale = 1.5f;

    [Header("弹窗手势图")]
    [Tooltip("弹窗手势随机图库，每次显示 PopupDialog 时从中随机选一张")]
    [SerializeField] private Sprite[] _handSprites = null;

    [Header("预制体引用")]
    [Tooltip("翡翠原石预制体列表（Jade1~4），用于生成翡翠原石")]
    [SerializeField] private JadeiteRough[] _jadePrefabs = null;

    [Tooltip("首饰成品预制体列表（JadeJewelry1~6），用于展示成品首饰")]
    [SerializeField] private JadeJewelry[] _jewelryPrefabs = null;

    [Tooltip("套形模板预制体列表（JadeShape1~6），用于套形操作")]
    [SerializeField] private JadeShape[] _shapePrefabs = null;

    [Header("翡翠配置源")]
    [Tooltip("从此 ScriptableObject 自动扫描所有 Sprite 和 Material 引用")]
    [SerializeField] private JadeiteRoughConfig _jadeConfig = null;

    [Header("顾客光临参数")]
    [Tooltip("每天随机多少位顾客来购买成品首饰")]
    [SerializeField] private int _dailyVisitCount = 3;

    [Tooltip("顾客到达的最小间隔（秒）")]
    [SerializeField] private float _visitIntervalMin = 15f;

    [Tooltip("顾客到达的最大间隔（秒）")]
    [SerializeField] private float _visitIntervalMax = 30f;

    [Header("工坊参数")]
    [Tooltip("购买原石后在工坊内随机放置的半径范围")]
    [SerializeField] private float _workshopSpawnRadius = 3f;

    [Header("每日目标金额")]

    [Tooltip("新游戏开始时玩家拥有的初始金币数")]
    [SerializeField] private int _initialCoins = 2000;

    [Header("笔刷尺寸预设")]
    [Tooltip("小号笔刷在世界空间中的半径")]
    [Range(0.05f, 2f)]
    [SerializeField] private float _brushRadiusSmall = 0.15f;

    [Tooltip("中号笔刷在世界空间中的半径")]
    [Range(0.05f, 2f)]
    [SerializeField] private float _brushRadiusMedium = 0.3f;

    [Tooltip("大号笔刷在世界空间中的半径")]
    [Range(0.05f, 2f)]
    [SerializeField] private float _brushRadiusLarge = 0.5f;

    /// <summary>
    /// GetBrushRadius maps this enum value to one of the three radii above.
    /// </summary>
    [Tooltip("退出聚焦时重置到的默认笔刷尺寸档位")]
    [SerializeField] private BrushSize _defaultBrushSize = BrushSize.Medium;

    /// <summary>
    /// GetDayTargetInfo reads this array. Null entries are skipped, and days need neither be sorted
    /// nor unique, because every lookup scans the whole array.
    /// </summary>
    [Tooltip("按天数配置目标金额，索引顺序对应天数。GameManager.CurrentDay 到达对应天数时，以此金额作为本日目标")]
    [SerializeField] private DayTargetItem[] _dayTargets = null;

    // --- 公开属性（供购买价计算等读取）---

    public float BaseAreaPrice => _baseAreaPrice;
    public float LowerBound => _lowerBound;
    public float UpperBound => _upperBound;
    public float CoefficientFloor => _coefficientFloor;

    // --- 价值计算参数属性 ---

    public float ZhongShuiBoCoeff => _zhongShuiBoCoeff;
    public float ZhongShuiNuoCoeff => _zhongShuiNuoCoeff;
    public float ZhongShuiDouCoeff => _zhongShuiDouCoeff;
    public float[] ColorBandBaseValues => _colorBandBaseValues;
    public float SmallCrackPenalty => _smallCrackPenalty;
    public float BigCrackPenalty => _bigCrackPenalty;
    public float GlobalSmallCrackPenalty => _globalSmallCrackPenalty;
    public float GlobalBigCrackPenalty => _globalBigCrackPenalty;
    public float RiskAvgDivisor => _riskAvgDivisor;
    public float RiskAreaBase => _riskAreaBase;
    public int FocusSortOrder => _focusSortOrder;
    public float FocusZoomScale => _focusZoomScale;
    public float AutoCompleteScratchRatio => _autoCompleteScratchRatio;

    // --- 预开窗参数属性 ---

    public bool PresetWindowEnabled => _presetWindowEnabled;
    public float PresetWindowProbability => _presetWindowProbability;
    public int MinPresetWindows => _minPresetWindows;
    public int MaxPresetWindows => _maxPresetWindows;
    public float MinCrackLength => _minCrackLength;
    public float MaxCrackLength => _maxCrackLength;
    public float CrackWidth => _crackWidth;
    public float CrackWander => _crackWander;
    public float CrackEdgeRoughness => _crackEdgeRoughness;
    public float CrackBranchChance => _crackBranchChance;

    // --- 粒子特效属性 ---

    public float ParticleCooldown => _particleCooldown;

    // --- 玩家数据属性 ---

    /// <summary>新游戏开始时玩家拥有的初始金币数</summary>
    public int InitialCoins => _initialCoins;

    // --- 叫价参数属性 ---

    public float[] BidRatioCheckpoints => _bidRatioCheckpoints;
    public float BidChancePerCheckpoint => _bidChancePerCheckpoint;
    public float BidPriceMinMultiplier => _bidPriceMinMultiplier;
    public float BidPriceMaxMultiplier => _bidPriceMaxMultiplier;
    public int BidMaxOffersPerStone => _bidMaxOffersPerStone;

    // --- 顾客光临参数属性 ---

    public int DailyVisitCount => _dailyVisitCount;
    public float VisitIntervalMin => _visitIntervalMin;
    public float VisitIntervalMax => _visitIntervalMax;

    // --- 笔刷尺寸预设属性 ---

    public float BrushRadiusSmall => _brushRadiusSmall;
    public float BrushRadiusMedium => _brushRadiusMedium;
    public float BrushRadiusLarge => _brushRadiusLarge;
    public BrushSize DefaultBrushSize => _defaultBrushSize;

    /// <summary>根据指定尺寸档位查返回对应半径</summary>
    public float GetBrushRadius(BrushSize size)
    {
        // Medium is also the result for any value that is neither Small nor Large.
        return size switch
        {
            BrushSize.Small => _brushRadiusSmall,
            BrushSize.Large => _brushRadiusLarge,
            _ => _brushRadiusMedium
        };
    }

    // --- 工坊参数属性 ---

    /// <summary>购买原石后在工坊内随机放置的半径范围</summary>
    public float WorkshopSpawnRadius => _workshopSpawnRadius;

    // --- 套形区域价值参数属性 ---

    /// <summary>Shape 区域分块的世界空间尺寸，统一全局使用</summary>
    public float ShapeBlockWorldSize => _shapeBlockWorldSize;

    /// <summary>返回指定首饰类型的出售工费系数</summary>
    public float GetWorkmanshipFee(JadeJewelry.JewelryType type)
    {
        // The enum's integer value is the array index, so Ring (0) reads the first coefficient.
        int idx = (int)type;
        if (_workmanshipFeeCoefficients != null && idx >= 0 && idx < _workmanshipFeeCoefficients.Length)
        {
            return _workmanshipFeeCoefficients[idx];
        }
        // When the array is null or the index is out of range, 1 is returned, which leaves the fee
        // unchanged.
        return 1f;
    }

    /// <summary>
    /// 计算裂惩罚倍数 = Max(0.01, 1 - 小裂数×小裂系数 - 大裂数×大裂系数)
    /// </summary>
    public float ComputeCrackPenalty(int smallCrackPoints, int bigCrackPoints)
    {
        // The 0.01 floor keeps the multiplier positive. With the defaults, 10 small and 20 big
        // cracks give 1 − 0.2 − 1.0 = −0.2, which becomes 0.01.
        return Mathf.Max(0.01f,
            1f - smallCrackPoints * _globalSmallCrackPenalty
                - bigCrackPoints * _globalBigCrackPenalty);
    }

    /// <summary>原石预制体列表（Jade1~4），只读访问</summary>
    public JadeiteRough[] JadePrefabs => _jadePrefabs;
    /// <summary>首饰预制体列表（JadeJewelry1~6），只读访问</summary>
    public JadeJewelry[] JewelryPrefabs => _jewelryPrefabs;
    /// <summary>按类型获取对应的首饰预制体，未找到时回退到列表首项</summary>
    public JadeJewelry GetJewelryPrefab(JadeJewelry.JewelryType type)
    {
        // An empty or null list gives null. Otherwise the first non-null entry whose Type matches
        // is returned.
        if (_jewelryPrefabs == null || _jewelryPrefabs.Length == 0) return null;
        foreach (var j in _jewelryPrefabs)
        {
            if (j != null && j.Type == type) return j;
        }
        Debug.LogWarning($"[ConfigManager] 未找到类型 {type} 的首饰预制体");
        // When no entry matches, the method warns and falls back to the first element, which may
        // itself be null.
        return _jewelryPrefabs[0];
    }
    /// <summary>套形预制体列表（JadeShape1~6），只读访问</summary>
    public JadeShape[] ShapePrefabs => _shapePrefabs;

    /// <summary>从弹窗手势图库中随机取一张，供 PopupDialog.Show() 调用</summary>
    public Sprite GetRandomHandSprite()
    {
        if (_handSprites == null || _handSprites.Length == 0) return null;
        // The integer overload of Random.Range excludes its maximum, so any index from 0 to Length
        // − 1 can be picked.
        return _handSprites[UnityEngine.Random.Range(0, _handSprites.Length)];
    }

    // --- 生命周期 ---

    protected override void OnAwake()
    {
        // If no config can be found yet, this only logs the one-time warning; later GetSprite and
        // GetMaterial calls try again.
        EnsureCachesBuilt();
    }

    // --- 缓存管理 ---

    private Dictionary<string, Sprite> _spriteCache;
    /// <summary>
    /// Keys are material names with any " (Instance)" suffix removed.
    /// </summary>
    private Dictionary<string, Material> _materialCache;

    /// <summary>
    /// 标记缓存需要重建。
    /// 下次 GetSprite()/GetMaterial() 访问时自动触发重建。
    /// </summary>
    private void InvalidateCaches()
    {
        // Setting both dictionaries to null makes the next EnsureCachesBuilt call rebuild them
        // from the config.
        _spriteCache = null;
        _materialCache = null;
    }

    /// <summary>
    /// This flag stops the missing-config warning from repeating on every lookup. EnsureCachesBuilt
    /// clears it once a config is present, so a later failure logs again.
    /// </summary>
    private bool _missingConfigWarningLogged = false;

    /// <summary>
    /// 确保缓存已构建。检查配置和按需重建的入口。
    /// 如果配置未指定且无法从场景找到，打印一次警告并返回 false。
    /// </summary>
    private bool EnsureCachesBuilt()
    {
        // TryResolveConfig runs only when the field is null, and it may fill _jadeConfig from the
        // scene as a side effect.
        if (_jadeConfig == null && !TryResolveConfig())
        {
            LogMissingConfigWarning();
            return false;
        }
        _missingConfigWarningLogged = false;

        // If either dictionary is missing, both are rebuilt, because BuildCaches replaces them
        // together.
        if (_spriteCache == null || _materialCache == null)
        {
            BuildCaches();
        }
        return true;
    }

    /// <summary>
    /// 从配置源构建双缓存：Sprite 字典 + Material 字典。
    /// 构建顺序影响同名冲突时的优先级 —— 见下方的扫描顺序。
    /// </summary>
    void BuildCaches()
    {
        // Fresh dictionaries replace the old ones, so a rebuild drops entries whose assets were
        // removed from the config.
        _spriteCache = new Dictionary<string, Sprite>();
        _materialCache = new Dictionary<string, Material>();

        // 构建顺序决定同名冲突优先级：同名不覆盖，先扫的组优先

        // 1. 种水组最先扫描 —— 与掉落组同名时保留种水组的资源
        ScanSeedWaterGroup();

        // 2. 掉落组子组
        ScanSpawnGroup(_jadeConfig.colorBandGroup);
        // The crack group is scanned last, so its sprites and materials are kept only when no
        // earlier group used the same name.
        ScanSpawnGroup(_jadeConfig.crackGroup);
    }

    /// <summary>
    /// 扫描种水组。
    /// 种水组有两级资源：
    /// - 外层 material → 材质缓存（种水图案 Material）
    /// - 各子类 prefabs[].prefab → Sprite 缓存（种水纹理 Sprite）
    /// </summary>
    void ScanSeedWaterGroup()
    {
        // The null-conditional check also covers a null seedWaterGroup, which returns without
        // adding anything.
        var group = _jadeConfig.seedWaterGroup;
        if (group?.subTypes == null) return;

        foreach (var sub in group.subTypes)
        {
            // 种水图案的 Material 注册到材质缓存
            TryAddMaterial(sub.material);

            // 种水预制体里的 SpriteRenderer.sprite 自动提取注册到 Sprite 缓存
            if (sub.prefabs != null)
            {
                // Each entry's prefab is checked for null inside TryAddSpriteFromPrefab, so empty
                // slots are allowed.
                foreach (var entry in sub.prefabs)
                    TryAddSpriteFromPrefab(entry.prefab);
            }
        }
    }

    /// <summary>
    /// 扫描单个掉落逻辑子组（颜色层组 或 内切裂组）。
    /// 外层 material 注册到材质缓存，prefab 内部的 SpriteRenderer.sprite 注册到 Sprite 缓存。
    /// </summary>
    void ScanSpawnGroup(SpawnGroupConfig group)
    {
        // A color-band or crack group left unassigned in the config is skipped.
        if (group == null) return;

        // 子组材质 → 材质缓存
        TryAddMaterial(group.material);

        // 预制体内部 sprite → Sprite 缓存
        if (group.prefabs == null) return;
        // The material has already been registered by this point, even when the prefab list is
        // null.
        foreach (var entry in group.prefabs)
        {
            TryAddSpriteFromPrefab(entry.prefab);
        }
    }

    /// <summary>
    /// 从预制体上的 SpriteRenderer 提取 sprite 注册到 Sprite 缓存。
    /// 使用 sprite.name 作为 key（与 JSON 中的 spriteName 字段对应）。
    /// 同名时先注册的生效，不重复覆盖。
    /// </summary>
    void TryAddSpriteFromPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        // Only the first SpriteRenderer on the prefab or its children is used, so a prefab with
        // several renderers contributes a single sprite.
        var sr = prefab.GetComponentInChildren<SpriteRenderer>();
        if (sr == null || sr.sprite == null) return;
        string key = sr.sprite.name;
        if (string.IsNullOrEmpty(key)) return;

        // An existing key is kept, which is what makes earlier-scanned groups take priority.
        if (_spriteCache.ContainsKey(key)) return;
        _spriteCache[key] = sr.sprite;
    }

    /// <summary>
    /// 将一个 Material 引用加入材质缓存（如果非 null 且非重复）。
    /// 读取时先剥 " (Instance)" 后缀再查找。
    /// </summary>
    void TryAddMaterial(Material mat)
    {
        if (mat == null) return;
        // Stripping the suffix lets a runtime instance name and its source asset resolve to the
        // same key.
        string key = StripInstanceSuffix(mat.name);
        if (string.IsNullOrEmpty(key)) return;
        if (_materialCache.ContainsKey(key)) return;
        _materialCache[key] = mat;
    }

    /// <summary>
    /// 按名字查询 Sprite。
    /// 首次访问时自动从 JadeiteRoughConfig 扫描构建双缓存，
    /// 之后 O(1) 字典查找。
    /// </summary>
    public Sprite GetSprite(string key)
    {
        // An empty key returns null before any cache building and without a warning.
        if (string.IsNullOrEmpty(key)) return null;
        if (!EnsureCachesBuilt()) return null;

        if (_spriteCache.TryGetValue(key, out var sprite))
        {
            return sprite;
        }
        // A missing name is logged on every call, unlike the one-time missing-config warning.
        DebugManager.LogWarning($"ConfigManager 未找到 Sprite: '{key}'，请检查 Inspector 配置");
        return null;
    }

    /// <summary>
    /// 按名字查询 Material。
    /// 与 GetSprite 共享同一组缓存（BuildCaches 一次构建双字典），
    /// 一次扫描服务两种资源类型，无需额外开销。
    /// </summary>
    public Material GetMaterial(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // This lets callers pass a renderer's material name directly; for example, "JadeA
        // (Instance)" is looked up as "JadeA".
        string normalized = StripInstanceSuffix(key);
        if (IsBuiltInDefaultMaterial(normalized)) return null;
        if (!EnsureCachesBuilt()) return null;

        if (_materialCache.TryGetValue(normalized, out var mat))
            return mat;
        DebugManager.LogWarning($"ConfigManager 未找到 Material: '{key}'，请检查 Inspector 配置");
        return null;
    }

    /// <summary>
    /// 是否为 Unity 引擎内置的默认材质。
    /// 素材的「无材质可用」占位，外部调用方通过此方法判断（如交接器跳过设置）。
    /// </summary>
    public static bool IsBuiltInDefaultMaterial(string name)
    {
        // The comparison is exact and case-sensitive, and it is made against the already-stripped
        // name that GetMaterial passes in.
        return name == SpriteLitDefaultMaterialName || name == SpritesDefaultMaterialName;
    }

    /// <summary>配置未指定时，尝试从场景里已有的 JadeiteRough 上定位 JadeiteRoughConfig。</summary>
    private bool TryResolveConfig()
    {
        if (_jadeConfig != null) return true;

        // The config is borrowed from the first JadeiteRough found in the loaded scenes, so which
        // stone supplies it is not under this class's control.
        var probe = UnityEngine.Object.FindFirstObjectByType<JadeiteRough>();
        if (probe != null && probe.Config != null)
        {
            _jadeConfig = probe.Config;
            return true;
        }

        // Reaching this line means both the field and the scene probe gave nothing, so the result
        // is false.
        return _jadeConfig != null;
    }

    private void LogMissingConfigWarning()
    {
        if (_missingConfigWarningLogged) return;
        DebugManager.LogWarning("ConfigManager 未指定且未自动找到 JadeiteRoughConfig，无法建立 Sprite/Material 缓存");
        _missingConfigWarningLogged = true;
    }

    /// <summary>
    /// 剥掉 Unity 材质实例化产生的 " (Instance)" 后缀。
    /// 这是 Unity 命名实现细节，非业务逻辑的一部分。
    /// </summary>
    public static string StripInstanceSuffix(string name)
    {
        // Only one trailing suffix is removed: "X (Instance) (Instance)" becomes "X (Instance)". A
        // null or empty name is returned as it is.
        if (!string.IsNullOrEmpty(name) && name.EndsWith(" (Instance)"))
            return name.Substring(0, name.Length - " (Instance)".Length);
        return name;
    }

    // --- 每日目标金额属性与方法 ---

    /// <summary>每日目标金额配置</summary>
    public DayTargetItem[] DayTargets => _dayTargets;

    /// <summary>
    /// 根据当前天数与目标金额列表构建目标信息，供界面直接使用。
    /// 规则：
    /// - displayDay 自身配置了还款目标（targetCoins>0）时：显示当天的还款目标
    /// - 否则：显示 displayDay 之后最近一个有还款目标（targetCoins>0）的天数
    /// - 之后都没有有效还款目标：不显示
    /// </summary>
    public DayTargetInfo GetDayTargetInfo(int displayDay)
    {
        // default leaves hasTarget false and all amounts at zero, which tells the UI to show
        // nothing.
        if (_dayTargets == null || _dayTargets.Length == 0)
        {
            return default;
        }

        // 找出配置中的最大天数（用于判断是否为最后一个目标）
        int maxConfigDay = 0;
        foreach (var item in _dayTargets)
        {
            // The maximum counts every entry's day, including entries whose targetCoins is zero.
            if (item != null && item.day > maxConfigDay) maxConfigDay = item.day;
        }

        // 1. 查找 displayDay 自身的还款目标（targetCoins > 0）
        foreach (var item in _dayTargets)
        {
            // If two entries share displayDay, the first one in array order wins.
            if (item != null && item.targetCoins > 0 && item.day == displayDay)
            {
                // For example, with targets on day 3 and day 5, displayDay 5 gives isLastTarget
                // true, and so does a displayDay beyond the largest configured day that still has
                // an entry.
                return new DayTargetInfo
                {
                    hasTarget = true,
                    targetAmount = item.targetCoins,
                    targetDay = item.day,
                    isRepaymentToday = true,
                    isLastTarget = displayDay >= maxConfigDay
                };
            }
        }

        // 2. 向后查找：找到 displayDay 之后最近一个有还款目标（targetCoins > 0）的天数
        int? bestDay = null;
        int bestAmount = 0;
        foreach (var item in _dayTargets)
        {
            // Entries at or before displayDay and entries with no positive target are ignored.
            if (item != null && item.targetCoins > 0 && item.day > displayDay)
            {
                // The strict less-than comparison means that, among entries with the same day, the
                // earlier entry in the array supplies the amount.
                if (!bestDay.HasValue || item.day < bestDay.Value)
                {
                    bestDay = item.day;
                    bestAmount = item.targetCoins;
                }
            }
        }

        if (bestDay.HasValue)
        {
            // For example, with targets of 500 on day 3 and 1200 on day 5, displayDay 4 returns
            // day 5 and 1200 with isRepaymentToday false. This branch always reports isLastTarget
            // as false.
            return new DayTargetInfo
            {
                hasTarget = true,
                targetAmount = bestAmount,
                targetDay = bestDay.Value,
                isRepaymentToday = false,
                isLastTarget = false
            };
        }

        // 3. 没有有效还款目标：不显示
        return default;
    }
}

/// <summary>
/// 单日目标金额配置项。
/// </summary>
[System.Serializable]
public class DayTargetItem
{
    /// <summary>
    /// GetDayTargetInfo compares this value directly with the displayDay it is passed.
    /// </summary>
    [Tooltip("第几天（从 1 开始）")]
    public int day;

    /// <summary>
    /// Only positive values count as a target; zero or a negative value makes the entry ignored by
    /// GetDayTargetInfo's target searches.
    /// </summary>
    [Tooltip("该日需要达到的目标金币数")]
    public int targetCoins;
}
