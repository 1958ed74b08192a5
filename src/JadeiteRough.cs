/*
 * Builds a random rough jade stone under this object. Each Generate call seeds UnityEngine.Random,
 * clears the previous instances and caches the SpriteMask's world box. It then shifts the
 * background and spawns seed-water, color-band and crack prefabs at random points inside that box.
 * Last, it assigns sorting orders and computes the purchase price. Every instance is recorded in
 * _generatedObjects for cleanup and in _spawnedSprites for ordering, and both lists are rebuilt on
 * each run. Mask and group roots found or created during a run are written back into the
 * serialized PlacementConfig, so later runs reuse them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class JadeiteRough : MonoBehaviour
{
    // ════════════════════════════════════════════════════
    //  Serialized Fields
    // ════════════════════════════════════════════════════

    [Header("配置数据")]
    [Tooltip("翡翠赌石配置 ScriptableObject")]
    [SerializeField] private JadeiteRoughConfig _config;

    [Header("落点配置")]
    [Tooltip("随机落点相关参数")]
    [SerializeField] private PlacementConfig _placement = new PlacementConfig();

    [Header("价格标签")]
    [Tooltip("价格标签组件（预制体子物体，拖拽绑定）")]
    [SerializeField] private PriceTag _priceTag;

    [Header("制作中指示器")]
    [Tooltip("送去制作时显示的 SpriteRenderer，默认隐藏，制作时显示")]
    [SerializeField] private SpriteRenderer _processingIndicator;

    // ════════════════════════════════════════════════════
    //  Sorting — 随机 Shape 打磨排序
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 下一个 Shape 的 sortingOrder
    /// 序列化字段，确保父子物体实例的值独立
    /// </summary>
    [field: SerializeField] public int NextShapeSortingOrder { get; set; } = 100;
    /// <summary>关联的 JadeShape 列表</summary>
    [SerializeField] public System.Collections.Generic.List<JadeShape> Shapes = new();

    /// <summary>翡翠赌石配置引用（只读）</summary>
    public JadeiteRoughConfig Config => _config;

    /// <summary>已生成的对象数量</summary>
    public int GeneratedCount => _generatedObjects.Count;

    /// <summary>石壳层碰撞体（供 JadeShape 等外部系统访问）</summary>
    public Collider2D ShellCollider => _placement?.shellCollider;

    /// <summary>
    /// 是否已被打磨成翡翠品。
    /// 已处理的赌石不可再次使用加工站。
    /// </summary>
    public bool IsProcessed { get; set; } = false;

    /// <summary>购买价格（生成后自动计算，只读）</summary>
    public float PurchasePrice => _purchasePrice;

    /// <summary>
    /// Holds the value from the last completed Generate and stays 0 until then; a run that returns
    /// early for a missing config leaves the previous value in place.
    /// </summary>
    private float _purchasePrice;

    /// <summary>
    /// 生成完成后触发的回调（_purchasePrice 已计算完毕）
    /// </summary>
    public event System.Action OnGenerated;

    // ════════════════════════════════════════════════════
    //  Private State
    // ════════════════════════════════════════════════════

    private readonly List<GameObject> _generatedObjects = new List<GameObject>();
    /// <summary>
    /// Gets one entry per spawned instance, including instances whose prefab has no SpriteRenderer;
    /// AssignSortingOrder sorts it in place, so after a run its order no longer matches
    /// _generatedObjects.
    /// </summary>
    private readonly List<SpawnedSprite> _spawnedSprites = new List<SpawnedSprite>();

    /// <summary>缓存 SpriteMask 的世界空间 bounds（用于落点判定）</summary>
    private Bounds _maskWorldBounds;

    // ════════════════════════════════════════════════════
    //  Lifecycle
    // ════════════════════════════════════════════════════

    /// <summary>暴露三组根节点的引用，供 JadeiteCutter 对接</summary>
    public void GetGroupRoots(out Transform seedWaterRoot, out Transform colorBandRoot, out Transform crackRoot)
    {
        if (_placement == null)
        {
            seedWaterRoot = null;
            colorBandRoot = null;
            crackRoot = null;
            return;
        }
        // Roots that GetOrCreateRoot found or created are stored back into _placement, so after
        // the first Generate these are non-null even when they were left empty in the Inspector.
        seedWaterRoot = _placement.seedWaterRoot;
        colorBandRoot = _placement.colorBandRoot;
        crackRoot = _placement.crackRoot;
    }

    public void Start()
    {
        // Later calls to Generate rebuild the stone with fresh rolls, or with the same result when
        // a non-negative seed is set.
        Generate();
    }

    // ════════════════════════════════════════════════════
    //  Core Generation
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 执行完整的随机生成流程。
    /// 会先清理旧生成物，然后按照三组（种水组、色带组、裂组）依次生成。
    /// </summary>
    public void Generate()
    {
        // Returning here happens before the Random state is touched and before cleanup, so the
        // previous stone stays and OnGenerated does not fire.
        if (_config == null)
        {
            Debug.LogWarning("[JadeiteRough] 未配置 JadeiteRoughConfig，跳过生成");
            return;
        }

        // 临时覆盖 Random.state，固定种子确保可复现；finally 块保证无论成功失败都恢复原始状态
        Random.State origState = Random.state;
        // A non-negative seed gives the same stone every time, because every random choice below
        // draws from this one sequence in a fixed order; any negative value falls back to the tick
        // count. Adding, removing or reordering Random calls in the generation path changes which
        // stone a given seed produces.
        Random.InitState(_placement.seed >= 0 ? _placement.seed : System.Environment.TickCount);

        try
        {
            // 1. 清理旧的生成内容
            CleanupGenerated();

            // 2. 获取 SpriteMask 引用和世界空间 bounds
            CacheMaskData();

            // 3. 重置排序列表
            _spawnedSprites.Clear();

            // 4. 底色随机偏移（可选）
            RandomizeBackgroundPosition();

            Debug.Log($"[JadeiteRough] 开始生成 — sortingLayerName: '{_placement.sortingLayerName}', sortingOrderStart: {_placement.sortingOrderStart}");

            // 4. 生成三组（种水特殊处理，色带/裂使用通用流程）
            SpawnSeedWaterGroup(_config.seedWaterGroup);
            // The ref argument lets SpawnGroup write a found or newly created root back into the
            // placement config for later runs.
            SpawnGroup(_config.colorBandGroup, ref _placement.colorBandRoot, "ColorBand", groupOrder: 1);
            SpawnGroup(_config.crackGroup, ref _placement.crackRoot, "Crack", groupOrder: 2);

            // 5. 按类型和品质排序 sortingOrder 并赋值
            AssignSortingOrder();

            Debug.Log($"[JadeiteRough] 生成完成 — 共生成 {_generatedObjects.Count} 个对象");

            // 6. 计算购买价格
            _purchasePrice = JadePriceCalculator.Calculate(this);
            // Runs only after spawning and sorting have finished, so whatever the calculator reads
            // from this component belongs to the current run.
            UpdatePriceTag();

            // Subscribers run while the seeded state is still active; any Random calls they make
            // draw from the seeded sequence and are discarded when the finally block restores the
            // original state.
            OnGenerated?.Invoke();
        }
        finally
        {
            Random.state = origState;
        }
    }

    // ════════════════════════════════════════════════════
    //  Processing Indicator
    // ════════════════════════════════════════════════════

    /// <summary>显示制作中指示器（送入加工站后调用）</summary>
    public void ShowProcessingIndicator()
    {
        if (_processingIndicator != null)
            _processingIndicator.gameObject.SetActive(true);
    }

    /// <summary>隐藏制作中指示器（取出后调用）</summary>
    public void HideProcessingIndicator()
    {
        if (_processingIndicator != null)
            _processingIndicator.gameObject.SetActive(false);
    }

    // ════════════════════════════════════════════════════
    //  PriceTag Control
    // ════════════════════════════════════════════════════

    /// <summary>更新并显示价格标签</summary>
    private void UpdatePriceTag()
    {
        if (_priceTag != null)
            _priceTag.SetPrice(_purchasePrice);
    }

    /// <summary>隐藏价格标签（拾取时调用）</summary>
    public void HidePriceTag()
    {
        if (_priceTag != null)
            _priceTag.gameObject.SetActive(false);
    }

    /// <summary>清理所有已生成的对象</summary>
    public void CleanupGenerated()
    {
        // Walks backwards and checks each entry, because an instance may already have been
        // destroyed elsewhere; Unity's overloaded null check catches those.
        for (int i = _generatedObjects.Count - 1; i >= 0; i--)
        {
            if (_generatedObjects[i] != null)
            {
                // Outside play mode, for example when called from an editor tool, deferred Destroy
                // is not allowed, so DestroyImmediate is used instead.
                if (Application.isPlaying)
                {
                    // Destroy waits for the end of the frame; detaching first keeps the old layers
                    // out of this Generate's price.
                    _generatedObjects[i].transform.SetParent(null, false);
                    Destroy(_generatedObjects[i]);
                }
                else
                {
                    DestroyImmediate(_generatedObjects[i]);
                }
            }
        }
        // Group root objects are never added to this list, so they survive cleanup and are reused
        // by the next run.
        _generatedObjects.Clear();
        _spawnedSprites.Clear();
    }


    // ════════════════════════════════════════════════════
    //  Private Methods
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 获取 SpriteMask 引用，计算并缓存其世界空间 bounds。
    /// </summary>
    private void CacheMaskData()
    {
        // A missing reference is filled from the first SpriteMask on this object or its children
        // and stored, so the search happens only once.
        if (_placement.spriteMask == null)
        {
            _placement.spriteMask = GetComponentInChildren<SpriteMask>();
            if (_placement.spriteMask == null)
            {
                Debug.LogWarning("[JadeiteRough] 未找到 SpriteMask，落点将使用零值范围");
                // A zero-size box at this object's position makes every spawn point collapse to
                // that x and y, and makes the background offset range equal the background's full
                // size.
                _maskWorldBounds = new Bounds(transform.position, Vector3.zero);
                return;
            }
        }

        var mask = _placement.spriteMask;
        var sprite = mask.sprite;

        if (sprite == null)
        {
            Debug.LogWarning("[JadeiteRough] SpriteMask 没有 sprite，落点将使用零值范围");
            _maskWorldBounds = new Bounds(transform.position, Vector3.zero);
            return;
        }

        // 计算 sprite 在局部空间下的 bounds，然后转换为世界空间
        // SpriteMask 使用 sprite，bounds 是相对于 sprite pivot 的
        var localBounds = sprite.bounds;
        var maskTransform = mask.transform;

        // 将局部空间的 bounds 转换为世界空间
        _maskWorldBounds = TransformBounds(maskTransform, localBounds);
    }

    /// <summary>
    /// 将局部空间的 Bounds 转换为世界空间的 Bounds。
    /// </summary>
    private static Bounds TransformBounds(Transform t, Bounds localBounds)
    {
        // The center goes through the full transform, but the extents are scaled by lossyScale
        // only, so the box matches the sprite exactly when the transform is unrotated.
        Vector3 worldCenter = t.TransformPoint(localBounds.center);
        Vector3 worldExtents = Vector3.Scale(localBounds.extents, t.lossyScale);
        // 取绝对值以确保 extents > 0（处理负缩放）
        worldExtents = new Vector3(
            Mathf.Abs(worldExtents.x),
            Mathf.Abs(worldExtents.y),
            Mathf.Abs(worldExtents.z)
        );
        // Example: extents (1, 0.5, 0) with lossyScale (-2, 1, 1) scale to (-2, 0.5, 0), the
        // absolute value gives (2, 0.5, 0), and the returned size is (4, 1, 0).
        return new Bounds(worldCenter, worldExtents * 2);
    }

    /// <summary>
    /// 在指定 SpawnGroupConfig 下随机生成对象。
    /// </summary>
    /// <param name="group">组配置</param>
    /// <param name="rootRef">根节点引用（若为 null 则自动创建）</param>
    /// <param name="defaultRootName">自动创建根节点时的名称</param>
    /// <param name="groupOrder">组内排序编号（控制不同组之间的渲染先后）</param>
    private void SpawnGroup(SpawnGroupConfig group, ref Transform rootRef, string defaultRootName, int groupOrder)
    {
        // A disabled group makes no Random draws, which shifts the sequence seen by the later
        // groups under a fixed seed.
        if (!group.enabled) return;
        // Random.value lies in [0, 1] inclusive, so a probability of 1 always passes, while 0.6
        // skips the group whenever the roll exceeds 0.6, about 40% of the time.
        if (Random.value > group.groupProbability) return;

        // 验证配置的合法性
        if (!group.Validate(out string error, defaultRootName))
        {
            Debug.LogWarning("[JadeiteRough] " + error + "，跳过该组生成");
            return;
        }

        // The integer overload of Random.Range excludes its upper bound, hence the + 1: minCount 1
        // and maxCount 3 yield 1, 2 or 3 attempts.
        int count = Random.Range(group.minCount, group.maxCount + 1);

        // 获取或创建根节点
        Transform root = GetOrCreateRoot(ref rootRef, defaultRootName);

        for (int i = 0; i < count; i++)
        {
            // Each attempt rolls on its own, so the number actually spawned can fall below
            // minCount; with spawnProbability 1 every attempt passes this check.
            if (Random.value > group.spawnProbability) continue;

            var entry = group.PickRandom();
            if (entry == null) continue;

            // 计算随机世界坐标
            Vector3 worldPos = RandomPointInBounds(_maskWorldBounds);

            // 实例化 Prefab
            var instance = Instantiate(entry, root);
            instance.name = $"{defaultRootName}_{i}";
            // Instantiate under root keeps the prefab's local values, so the world point is
            // converted into root space to land the instance on it even when root is moved,
            // rotated or scaled.
            instance.transform.localPosition = root.InverseTransformPoint(worldPos);

            // 随机 Z 轴旋转 0-360°
            float zRot = Random.Range(0f, 360f);
            instance.transform.localRotation = Quaternion.Euler(0f, 0f, zRot);

            // 获取 SpriteRenderer 并配置
            var spriteRenderer = instance.GetComponentInChildren<SpriteRenderer>();

            // 设置 Mask 交互（Visible Inside Mask — 只在 mask 区域内可见）
            if (spriteRenderer != null)
            {
                spriteRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;

                // 应用 SortingLayer 名称（与 mask 同层）
                spriteRenderer.sortingLayerName = _placement.sortingLayerName;

                // 应用材质
                if (group.material != null)
                {
                    spriteRenderer.material = group.material;
                }

                // 应用染色
                spriteRenderer.color = group.tint;
            }

            // The entry is recorded even when spriteRenderer is null; AssignSortingOrder then
            // skips it.
            _generatedObjects.Add(instance);
            _spawnedSprites.Add(new SpawnedSprite
            {
                renderer = spriteRenderer,
                groupOrder = groupOrder,
                qualityOrder = 0  // 非种水组无品质概念，通过 groupOrder 排序即可
            });
        }
    }

    /// <summary>
    /// 种水组的特殊生成流程（含子类型系统和 JadeLayout 中水品质）。
    /// </summary>
    private void SpawnSeedWaterGroup(SeedWaterGroupConfig group)
    {
        if (!group.enabled) return;
        if (Random.value > group.groupProbability) return;

        // 验证配置的合法性
        if (!group.Validate(out string error, "SeedWater"))
        {
            Debug.LogWarning("[JadeiteRough] " + error + "，跳过该组生成");
            return;
        }

        int count = Random.Range(group.minCount, group.maxCount + 1);

        // 获取或创建根节点
        Transform root = GetOrCreateRoot(ref _placement.seedWaterRoot, "SeedWater");

        for (int i = 0; i < count; i++)
        {
            if (Random.value > group.spawnProbability) continue;

            // This overload also reports the chosen subtype, used for the instance name and for
            // that subtype's material and tint.
            var entry = group.PickRandom(out string subTypeName, out int selectedSubTypeIdx);
            if (entry == null) continue;

            // 计算随机世界坐标
            Vector3 worldPos = RandomPointInBounds(_maskWorldBounds);

            // 实例化 Prefab
            var instance = Instantiate(entry, root);
            instance.name = $"SeedWater_{subTypeName}_{i}";
            instance.transform.localPosition = root.InverseTransformPoint(worldPos);

            // 随机 Z 轴旋转 0-360°
            float zRot = Random.Range(0f, 360f);
            instance.transform.localRotation = Quaternion.Euler(0f, 0f, zRot);

            // 获取 SpriteRenderer 并配置
            var spriteRenderer = instance.GetComponentInChildren<SpriteRenderer>();

            if (spriteRenderer != null)
            {
                spriteRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                spriteRenderer.sortingLayerName = _placement.sortingLayerName;

                // The index comes from the same subTypes array that PickRandom just read, so it is
                // in range.
                var selectedSubType = group.subTypes[selectedSubTypeIdx];
                if (selectedSubType.material != null)
                {
                    spriteRenderer.material = selectedSubType.material;
                }
                spriteRenderer.color = selectedSubType.tint;
            }

            // 读取中水品质 JadeLayout 用于排序（同组内排序优先级）
            var jadeLayout = instance.GetComponent<JadeLayout>();
            // The value cast to int is the sort key within the seed-water group; an instance
            // without JadeLayout ranks as 0, the same key every color band and crack gets.
            int zhongShuiValue = jadeLayout != null ? (int)jadeLayout.ZhongShui : 0;

            // 调试：输出 JadeLayout 读取情况
            string jadeLayoutInfo = jadeLayout != null 
                ? $"{jadeLayout.ZhongShui}={zhongShuiValue}" 
                : "NOT FOUND";
            Debug.Log($"[JadeiteRough] SeedWater '{subTypeName}' — JadeLayout: {jadeLayoutInfo}");

            _generatedObjects.Add(instance);
            _spawnedSprites.Add(new SpawnedSprite
            {
                renderer = spriteRenderer,
                groupOrder = 0,           // 种水组固定为第一组
                qualityOrder = zhongShuiValue  // 中水品质越高，越先分配 sortingOrder
            });
        }
    }

    /// <summary>
    /// 按 组别 升序 → 品质 降序 排序所有生成的 Sprite，然后依次赋值 sortingOrder。
    /// 种水组(0) &lt; 色带组(1) &lt; 裂组(2)，每组内中水品质越高 sortingOrder 越小（先分配）。
    /// </summary>
    private void AssignSortingOrder()
    {
        // List.Sort is not stable, so entries with equal group and quality, such as all color
        // bands, can end up in any relative order rather than in spawn order.
        _spawnedSprites.Sort((a, b) =>
        {
            // 先按组别号升序
            int cmp = a.groupOrder.CompareTo(b.groupOrder);
            if (cmp != 0) return cmp;
            // 同组内按品质降序
            return b.qualityOrder.CompareTo(a.qualityOrder);
        });

        // Example: with sortingOrderStart 1, seed-water qualities 2 and 0 and one crack, the
        // quality-2 sprite gets 1, the quality-0 sprite 2 and the crack 3; higher orders draw on
        // top within the layer.
        int order = _placement.sortingOrderStart;
        foreach (var item in _spawnedSprites)
        {
            // A prefab without a SpriteRenderer records a null renderer and gets no order.
            if (item.renderer == null) continue;
            item.renderer.sortingOrder = order;
            Debug.Log($"[JadeiteRough] '{item.renderer.gameObject.name}' — sortingLayer: '{item.renderer.sortingLayerName}', sortingOrder: {order}, groupOrder: {item.groupOrder}, qualityOrder: {item.qualityOrder}");
            // Incremented only for real renderers, so skipped entries leave no gaps in the
            // sequence.
            order++;
        }
    }

    /// <summary>
    /// 获取或创建指定名称的根 GameObject。
    /// </summary>
    private Transform GetOrCreateRoot(ref Transform configuredRoot, string defaultName)
    {
        // Lookup order is the configured reference, then a direct child with exactly this name,
        // then a newly created child.
        if (configuredRoot != null) return configuredRoot;

        // 先在层级下查找
        var existing = transform.Find(defaultName);
        if (existing != null)
        {
            // Writing through the ref caches the result in PlacementConfig, so later calls return
            // at the first check.
            configuredRoot = existing;
            return existing;
        }

        // 自动创建
        var root = new GameObject(defaultName);
        // worldPositionStays false together with the zero local position puts the new root exactly
        // on this object, with identity rotation and unit scale relative to it.
        root.transform.SetParent(transform, false);
        root.transform.localPosition = Vector3.zero;
        configuredRoot = root.transform;
        return root.transform;
    }

    /// <summary>
    /// 在给定的世界空间 Bounds 内随机取一点。
    /// </summary>
    private static Vector3 RandomPointInBounds(Bounds bounds)
    {
        // The float overload of Random.Range includes both ends, so a zero-size box returns its
        // min exactly; each point costs two draws, x first and then y.
        return new Vector3(
            Random.Range(bounds.min.x, bounds.max.x),
            Random.Range(bounds.min.y, bounds.max.y),
            0f  // 2D 平面上 Z=0
        );
    }

    /// <summary>
    /// 底色随机偏移：在底色正方形尺寸与 mask 尺寸的差值范围内随机偏移底色位置，
    /// 确保任意偏移后仍能完全覆盖 mask。任一轴向差值为负（底色小于 mask）时则居中对齐。
    /// </summary>
    private void RandomizeBackgroundPosition()
    {
        // Must run after CacheMaskData, whose cached box it measures against; with no background
        // assigned it makes no Random draws.
        if (_placement.backgroundTransform == null) return;

        var bgRenderer = _placement.backgroundTransform.GetComponent<SpriteRenderer>();
        if (bgRenderer == null || bgRenderer.sprite == null)
        {
            Debug.LogWarning("[JadeiteRough] 底色 Transform 上未找到有效的 SpriteRenderer 或 Sprite，跳过底色随机");
            return;
        }

        // 计算底色的世界空间 bounds（考虑缩放）
        var bgLocalBounds = bgRenderer.sprite.bounds;
        var bgWorldBounds = TransformBounds(_placement.backgroundTransform, bgLocalBounds);

        // 计算可自由偏移的范围：底色比 mask 多出来的尺寸，减半作为半径
        float rangeX = bgWorldBounds.size.x - _maskWorldBounds.size.x;
        float rangeY = bgWorldBounds.size.y - _maskWorldBounds.size.y;

        // 若差值为负（底色比 mask 还小），无法偏移，居中对齐
        if (rangeX < 0f || rangeY < 0f)
        {
            Debug.LogWarning($"[JadeiteRough] 底色尺寸 ({bgWorldBounds.size.x:F3} × {bgWorldBounds.size.y:F3}) " +
                           $"小于 mask ({_maskWorldBounds.size.x:F3} × {_maskWorldBounds.size.y:F3})，" +
                           $"无法完全覆盖，已居中对齐");
            _placement.backgroundTransform.position = new Vector3(
                _maskWorldBounds.center.x,
                _maskWorldBounds.center.y,
                _placement.backgroundTransform.position.z
            );
            return;
        }

        // 在 mask 的中心附近，以差值为范围随机取点
        // 这保证了底色中心始终贴近 mask 中心，从而始终覆盖 mask
        var maskCenter = _maskWorldBounds.center;

        // 随机偏移范围：底色比 mask 多出的差值的一半
        float offsetX = Random.Range(-rangeX / 2f, rangeX / 2f);
        float offsetY = Random.Range(-rangeY / 2f, rangeY / 2f);

        // Only x and y move; z is kept so the background stays at its own depth.
        _placement.backgroundTransform.position = new Vector3(
            maskCenter.x + offsetX,
            maskCenter.y + offsetY,
            _placement.backgroundTransform.position.z
        );
    }

    // ════════════════════════════════════════════════════
    //  Inner Types
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 记录已生成的 Sprite 及其排序元数据，用于最后统一赋值 sortingOrder。
    /// </summary>
    private struct SpawnedSprite
    {
        /// <summary>Sprite 渲染器组件</summary>
        public SpriteRenderer renderer;
        /// <summary>组别排序号：0=种水组, 1=色带组, 2=裂组。值越小越先渲染（更靠底层）</summary>
        public int groupOrder;
        /// <summary>品质排序号：值越高 = 品质越好 = 同组内越先分配 sortingOrder。非种水组固定为 0</summary>
        public int qualityOrder;
    }

    /// <summary>
    /// 落点判定与排序参数配置。
    /// </summary>
    [Serializable]
    public class PlacementConfig
    {
        [Header("Mask 引用")]
        [Tooltip("用于判定落点范围的 SpriteMask 组件")]
        public SpriteMask spriteMask;

        [Tooltip("石壳层碰撞体（通常是 SpriteMask 同级物体上的 PolygonCollider2D），用于套形越界检测")]
        public Collider2D shellCollider;

        [Header("组根节点")]
        [Tooltip("种水组生成根节点。留空则自动创建 SeedWater 子节点")]
        public Transform seedWaterRoot;

        [Tooltip("色带组生成根节点。留空则自动创建 ColorBand 子节点")]
        public Transform colorBandRoot;

        [Tooltip("裂组生成根节点。留空则自动创建 Crack 子节点")]
        public Transform crackRoot;

        [Header("底色")]
        [Tooltip("底色正方形 Sprite 的 Transform 引用；" +
                 "不为空时，每次生成都会在满足完全覆盖 mask 的约束下随机偏移位置")]
        public Transform backgroundTransform;

        /// <summary>
        /// Any negative value, not only -1, falls back to the tick count.
        /// </summary>
        [Header("随机种子")]
        [Tooltip("固定种子（>= 0）保证可复现，-1 = 每次随机")]
        public int seed = -1;

        /// <summary>
        /// Generate applies this name to spawned SpriteRenderers only; the mask and background keep
        /// whatever layer they already have.
        /// </summary>
        [Header("排序")]
        [Tooltip("全局 Sorting Layer 名称")]
        public string sortingLayerName = "Default";

        /// <summary>
        /// The Range attribute limits only the Inspector; with start 1 and five renderers, the
        /// orders run from 1 to 5.
        /// </summary>
        [Tooltip("Sorting Order 起始值，每个生成的 Sprite 依次 +1")]
        [Range(0, 1000)]
        public int sortingOrderStart = 1;
    }
}
