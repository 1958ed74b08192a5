/*
 * Places a cut-out shape over a rough jade, checks that it fits, snapshots the layers under it and
 * prices the enclosed area. CaptureShapeData first runs CanFit: the outline must sit inside the
 * shell collider, no big-crack value point may touch the shape, and it must not overlap another
 * shape on the same source. It then stores shape-local layer data. ComputeBlueprintValue uses the
 * pre-baked sample points and that layer data to grid the collider bounds, score each cell and sum
 * the cell values. When a jewelry is linked, it then pushes blueprint × craft fee × crack penalty
 * as the sell price. Capture must run before compute, and the static instance list is shared by
 * every shape's overlap check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class JadeShape : MonoBehaviour
{
    [Header("源 Jade")]
    [Tooltip("源 Jade 物体，需含有 JadeiteRough 组件，由 BlueprintDialog 在实例化时填入")]
    public GameObject _sourceJade;

    /// <summary>
    /// Calls GetComponent on every access and yields null while no source object is assigned.
    /// </summary>
    public JadeiteRough Rough =>
        _sourceJade != null ? _sourceJade.GetComponent<JadeiteRough>() : null;

    [Tooltip("产生的JadeJewelry 物体")]
    public JadeJewelry JadeJewelry;

    [Header("缩放限制")]
    [Tooltip("最小缩放倍率")]
    [SerializeField] private float _minScale = 0.5f;
    [Tooltip("最大缩放倍率")]
    [SerializeField] private float _maxScale = 2f;

    public float MinScale => _minScale;
    public float MaxScale => _maxScale;

    [Header("套形碰撞体")]
    [Tooltip("Shape 的碰撞体，用于套形越界检测。留空则自动查找本物体上的 Collider2D")]
    [SerializeField] private Collider2D _shapeCollider;

    /// <summary>
    /// Uses the serialized collider if set, otherwise whatever Collider2D sits on this object.
    /// CanFit, BakeSampledPoints and ComputeBlueprintValue all rely on this same fallback.
    /// </summary>
    public Collider2D HitCollider => _shapeCollider != null ? _shapeCollider : GetComponent<Collider2D>();

    [Header("套形数据")]
    [Tooltip("从源 Jade 捕获的层数据快照，由套形操作填充")]
    [SerializeField] private JadeLayerData[] _layerData;

    public JadeLayerData[] LayerData => _layerData;

    [Header("区域价值数据")]
    [Tooltip("Shape 网格切分后各区域的价值统计（运行时由 ComputeBlueprintValue 生成）")]
    [SerializeField] private ShapeRegionStats[] _shapeRegions = Array.Empty<ShapeRegionStats>();

    public ShapeRegionStats[] ShapeRegions => _shapeRegions;

    /// <summary>
    /// 区域统计数据：记录一个区域内各中水豆裂点数量、层颜色份数及最终价值。
    /// </summary>
    [System.Serializable]
    public struct ShapeRegionStats
    {
        public Vector2 localCenter;     // 区域中心（Shape 局部坐标）
        /// <summary>
        /// Counts are per sample-point/value-point hit, so one sample point inside two overlapping
        /// Bo value points adds 2.
        /// </summary>
        public int boCount;             // 包含的波点数
        public int nuoCount;            // 包含的糯点数
        public int douCount;            // 包含的斗点数
        public int colorBandCount;      // 层颜色份数
        public int smallCrackCount;     // 包含的小裂点数
        public int bigCrackCount;       // 包含的大裂点数
        /// <summary>
        /// Sums only the seed-water and colour hits; crack hits are kept separately.
        /// </summary>
        public int totalPoints;         // 总价值点数
        /// <summary>
        /// Stays 0 when the cell hit no seed-water point; regionValue treats that as "no seed-water
        /// term".
        /// </summary>
        public float zhongShuiCoeff;    // 最终中水系数
        public float colorBase;         // 颜色基数
        /// <summary>
        /// Zero when the cell has neither seed-water nor colour hits; otherwise it is the sum of
        /// the two terms.
        /// </summary>
        public float regionValue;       // 该区域最终价值
    }

    [Header("编辑状态图片")]
    [Tooltip("进入编辑模式时显示的图片，留空则自动从默认图名称推导（默认图名去掉 _3 后缀）")]
    [SerializeField] private Sprite _editSprite;

    /// <summary>
    /// 图纸内价值总和（所有区域价值之和）
    /// </summary>
    public float BlueprintTotalValue => _blueprintTotalValue;
    [Tooltip("图纸内价值总和（所有区域价值之和）")]
    [SerializeField] private float _blueprintTotalValue;

    /// <summary>
    /// 采样直径。
    /// </summary>
    const float SAMPLING_DIAMETER = 0.044f;

    /// <summary>
    /// 采样点 alpha 阈值
    /// </summary>
    const float ALPHA_THRESHOLD = 0.5f;

    /// <summary>
    /// 小裂惩罚最小值（0.01 = 1%）
    /// </summary>
    const float MIN_CRACK_PENALTY = 0.01f;

    /// <summary>
    /// 全部 JadeShape 实例（Awake 登记，OnDestroy 注销）。
    /// </summary>
    public static readonly List<JadeShape> AllInstances = new List<JadeShape>();

    /// <summary>
    /// Local-space points spaced SAMPLING_DIAMETER apart. A 1×1-unit sprite yields at most 22 × 22
    /// = 484 points, since (1 − 0.044) / 0.044 ≈ 21.7 steps.
    /// </summary>
    [Header("采样点缓存")]
    [Tooltip("从 Shape Sprite alpha 通道烘焙的局部坐标采样点，由编辑器填充，运行时直接使用")]
    [SerializeField] private List<Vector2> _sampledPoints;

    private SpriteRenderer _spriteRenderer;
    /// <summary>
    /// Captured once in Awake, so ExitEditMode always returns to the sprite the object woke up
    /// with.
    /// </summary>
    private Sprite _defaultSprite;
    /// <summary>
    /// Restored by SetCanFitFeedback(true). Stays white if there is no SpriteRenderer.
    /// </summary>
    private Color _originalColor = Color.white;

    /// <summary>
    /// Group 物体默认名称。
    /// </summary>
    private static readonly string[] GroupDefaultNames = { "SeedWater", "ColorBand", "Crack" };

    /// <summary>Shape 区域内包含的去重小裂点总数</summary>
    [Tooltip("Shape 区域内去重后的小裂价值点总数")]
    [SerializeField] private int _totalSmallCrackPoints;

    /// <summary>Shape 区域内包含的去重大裂点总数</summary>
    [Tooltip("Shape 区域内去重后的大裂价值点总数")]
    [SerializeField] private int _totalBigCrackPoints;

    public int TotalSmallCrackPoints => _totalSmallCrackPoints;
    public int TotalBigCrackPoints => _totalBigCrackPoints;

    void Awake()
    {
        // Registering here makes this shape visible to the overlap test in every other shape's
        // CanFit, even before it has a source.
        AllInstances.Add(this);
        _spriteRenderer = GetComponent<SpriteRenderer>();
        if (_spriteRenderer != null)
        {
            _defaultSprite = _spriteRenderer.sprite;
            _originalColor = _spriteRenderer.color;
        }
    }

    void OnDestroy()
    {
        AllInstances.Remove(this);
        // Resolves through _sourceJade. If the source object is already destroyed, Unity's null
        // check returns null and the Shapes removal is skipped.
        var rough = Rough;
        if (rough != null)
            rough.Shapes.Remove(this);
        // Broadcast after both removals, so listeners see the updated lists.
        MessageManager.Instance().Dispatch(JadeShapeInstancesChangedMessage.Obtain());
    }

    /// <summary>
    /// 进入编辑模式：显示编辑图片。
    /// 纯视觉操作，不做任何逻辑变更。
    /// </summary>
    public void EnterEditMode()
    {
        // Without a renderer, edit mode has no visual effect at all.
        if (_spriteRenderer == null) return;

        Sprite editSprite = ResolveEditSprite();
        // When no edit sprite resolves, the current sprite is left untouched.
        if (editSprite != null)
            _spriteRenderer.sprite = editSprite;
    }

    /// <summary>
    /// 退出编辑模式：恢复默认图片。
    /// </summary>
    public void ExitEditMode()
    {
        // Also a no-op when no sprite was present at Awake.
        if (_spriteRenderer == null || _defaultSprite == null) return;
        _spriteRenderer.sprite = _defaultSprite;
    }

    /// <summary>
    /// 解析编辑模式下使用的图片。
    /// 优先用 Inspector 手动指定；其次从默认图名称推导（去掉 _3 后缀）。
    /// </summary>
    private Sprite ResolveEditSprite()
    {
        if (_editSprite != null)
            return _editSprite;

        if (_defaultSprite == null) return null;

        string defaultName = _defaultSprite.name;   // 如 "Jade0011_3"
        // Names without the "_3" suffix give no derived sprite, so edit mode keeps the default
        // image.
        if (defaultName.EndsWith("_3"))
        {
            // Drops exactly the last two characters, the "_3".
            string editName = defaultName.Substring(0, defaultName.Length - 2); // "Jade0011"
            return SingletonMono<ConfigManager>.Instance.GetSprite(editName);
        }
        return null;
    }

    /// <summary>
    /// 设置套形可用性反馈：原色=可套，红=不可套。
    /// </summary>
    public void SetCanFitFeedback(bool canFit)
    {
        if (_spriteRenderer == null) return;
        // Red replaces the colour outright; true restores the Awake-time colour, not whatever
        // colour was set since.
        _spriteRenderer.color = canFit ? _originalColor : Color.red;
    }

    /// <summary>
    /// 从源 Jade 捕获当前状态，存入 _layerData。
    /// </summary>
    public void CaptureShapeData()
    {
        // Each rejection below logs a warning and leaves any previously captured _layerData in
        // place.
        if (_sourceJade == null)
        {
            Debug.LogWarning("[JadeShape] 未指定源 Jade，请在 Inspector 中拖拽赋值");
            return;
        }

        var rough = _sourceJade.GetComponent<JadeiteRough>();
        if (rough == null)
        {
            Debug.LogWarning($"[JadeShape] 源 Jade '{_sourceJade.name}' 上没有 JadeiteRough 组件，取消套形");
            return;
        }

        // 套形前置校验
        if (!CanFit(rough, out string reason))
        {
            Debug.LogWarning($"[JadeShape] 套形校验未通过：{reason}，取消套形");
            return;
        }

        // ExtractLayerData repeats the source and component checks already passed here.
        _layerData = ExtractLayerData();
        Debug.Log($"[JadeShape] 套形完成 — 从 '{_sourceJade.name}' 共捕获 {_layerData.Length} 层数据，已缓存");
    }

    /// <summary>
    /// 判定 Shape 碰撞体是否完全落在石壳碰撞体内（不可超出外沿）。
    /// 同时检查：自身碰撞体合法性、套形范围内无大裂、与其他 JadeShape 碰撞体无重叠。
    /// 支持 PolygonCollider2D 和 CircleCollider2D。
    /// </summary>
    /// <param name="rough">源 Jade 的 JadeiteRough 组件</param>
    /// <param name="reason">不可套时的原因，可套返回 null</param>
    public bool CanFit(JadeiteRough rough, out string reason)
    {
        // Stays null on success; each failure path sets a reason and returns at the first failed
        // check.
        reason = null;

        // Same fallback as HitCollider, written inline.
        var shapeCol = _shapeCollider != null ? _shapeCollider : GetComponent<Collider2D>();
        if (shapeCol == null)
        {
            reason = "Shape 上没有 Collider2D 组件";
            return false;
        }

        var shellCol = rough.ShellCollider;
        if (shellCol == null)
        {
            reason = "源 Jade 未配置石壳碰撞体";
            return false;
        }

        // 提取采样点（世界坐标），支持多边形和圆形
        Vector3[] sampled;

        // For polygons, only the path vertices, transformed to world space, are tested against the
        // shell.
        if (shapeCol is PolygonCollider2D poly)
        {
            int count = poly.points.Length;
            sampled = new Vector3[count];
            for (int i = 0; i < count; i++)
                sampled[i] = poly.transform.TransformPoint(poly.points[i]);
        }
        else if (shapeCol is CircleCollider2D circle)
        {
            Vector3 worldCenter = circle.transform.TransformPoint(circle.offset);
            // Uses the larger absolute scale axis. For example, radius 0.5 under lossyScale (2,
            // −3) gives a world radius of 1.5.
            float scale = Mathf.Max(Mathf.Abs(circle.transform.lossyScale.x),
                                    Mathf.Abs(circle.transform.lossyScale.y));
            float worldRadius = circle.radius * scale;

            // Eight rim points at 45° steps. For example, i = 2 gives angle π/2, the point
            // directly above the centre.
            const int segments = 8;
            sampled = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                sampled[i] = new Vector3(
                    worldCenter.x + Mathf.Cos(angle) * worldRadius,
                    worldCenter.y + Mathf.Sin(angle) * worldRadius,
                    0f
                );
            }
        }
        else
        {
            reason = $"不支持的碰撞体类型：{shapeCol.GetType().Name}，仅支持 PolygonCollider2D 和 CircleCollider2D";
            return false;
        }

        // 所有采样点必须在石壳碰撞体内
        foreach (var pt in sampled)
        {
            // The first rim or vertex point outside the shell fails the whole check.
            if (!shellCol.OverlapPoint(pt))
            {
                reason = "套形区域超出石壳层范围";
                return false;
            }
        }

        // 套形范围内不能有大裂
        rough.GetGroupRoots(out _, out _, out Transform crackRoot);
        // Uses the crack root exactly as GetGroupRoots returns it, with no name-based fallback
        // like ExtractLayerData's. A null root skips the crack test.
        if (crackRoot != null && HasBigCrackOverlap(shapeCol, crackRoot))
        {
            reason = "套形范围内存在大裂";
            return false;
        }

        // 不能与其他已存在的 JadeShape 碰撞体重叠
        foreach (var other in AllInstances)
        {
            if (other == this) continue;
            // Only shapes on the same source block each other; shapes on other rough stones are
            // ignored.
            if (other._sourceJade != _sourceJade) continue;

            var otherCol = other.HitCollider;
            if (otherCol == null) continue;

            // Distance reports overlap when the two colliders intersect; merely nearby shapes
            // pass.
            if (shapeCol.Distance(otherCol).isOverlapped)
            {
                reason = "套形区域与其他套形重叠";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 检测 Shape 碰撞体是否与大裂 VP 位置重叠。
    /// 使用独立隔离层，只检测大裂 VP 点，不受 Jadeite Rough 层其他碰撞体干扰。
    /// </summary>
    const int CrackOverlapLayer = 31;

    /// <summary>
    /// Builds a throwaway hierarchy on layer 31 holding one circle collider per big-crack value
    /// point. It then asks whether the shape collider touches any of them and destroys the
    /// hierarchy in finally, even if an exception is thrown.
    /// </summary>
    private static bool HasBigCrackOverlap(Collider2D shapeCollider, Transform crackRoot)
    {
        // 创建临时检测物体
        var detector = new GameObject("_CrackDetection") { layer = CrackOverlapLayer };
        // Keeps the temporary object out of the hierarchy view and out of saved scenes.
        detector.hideFlags = HideFlags.HideAndDontSave;

        try
        {
            // 仅为大裂 VP 点添加碰撞体
            foreach (Transform child in crackRoot)
            {
                var layout = child.GetComponent<JadeLayout>();
                // Layers without JadeLayout and small cracks add no colliders, so only big cracks
                // can fail the fit.
                if (layout == null || layout.CrackSizeValue != CrackSize.BigCrack)
                    continue;

                float layoutScale = MathfEx.AvgScale2D(child.lossyScale);

                foreach (var vp in layout.ValuePoints)
                {
                    var vpObj = new GameObject("VP") { layer = CrackOverlapLayer };
                    vpObj.transform.SetParent(detector.transform);
                    // The position is set before the collider is added, so each circle is created
                    // at its final world spot.
                    vpObj.transform.position = child.TransformPoint(vp.localPosition);

                    var col = vpObj.AddComponent<CircleCollider2D>();
                    // Radius is scaled by the layer's average world scale and floored at 0.001.
                    col.radius = Mathf.Max(0.001f, vp.radius * layoutScale);
                }
            }

            // Restricting the mask to layer 31 keeps the rough's own colliders out of the result;
            // triggers are included.
            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = 1 << CrackOverlapLayer,
                useTriggers = true
            };

            // Only whether the hit count is zero matters, so the buffer size does not change the
            // answer.
            var results = new Collider2D[64];
            int hitCount = shapeCollider.OverlapCollider(filter, results);

            return hitCount > 0;
        }
        finally
        {
            // DestroyImmediate on the root also removes every VP child created above.
            if (detector != null)
                UnityEngine.Object.DestroyImmediate(detector);
        }
    }

    /// <summary>
    /// 优先使用已配置的 Group 根节点，否则按默认名称在父节点下查找。
    /// </summary>
    private static Transform ResolveRoot(Transform configured, string defaultName, Transform parent)
    {
        if (configured != null)
            return configured;
        // Transform.Find with a plain name searches direct children only.
        return parent.Find(defaultName);
    }

    /// <summary>
    /// 从源 Jade 的各 Group 子物体中提取层数据（坐标转换到 Shape 局部空间）。
    /// </summary>
    public JadeLayerData[] ExtractLayerData()
    {
        if (_sourceJade == null)
        {
            Debug.LogWarning("[JadeShape] 未指定源 Jade");
            return Array.Empty<JadeLayerData>();
        }

        var rough = _sourceJade.GetComponent<JadeiteRough>();
        if (rough == null)
        {
            Debug.LogWarning($"[JadeShape] 源 Jade '{_sourceJade.name}' 上没有 JadeiteRough 组件");
            return Array.Empty<JadeLayerData>();
        }

        // Any root may come back null; ResolveRoot then looks for a child named SeedWater,
        // ColorBand or Crack.
        rough.GetGroupRoots(out Transform seedWaterRoot, out Transform colorBandRoot, out Transform crackRoot);

        // Results follow this fixed group order, then each root's child order.
        var groups = new (Transform root, JadeLayoutType type)[]
        {
            (ResolveRoot(seedWaterRoot, GroupDefaultNames[0], rough.transform), JadeLayoutType.SeedWater),
            (ResolveRoot(colorBandRoot, GroupDefaultNames[1], rough.transform), JadeLayoutType.ColorBand),
            (ResolveRoot(crackRoot, GroupDefaultNames[2], rough.transform), JadeLayoutType.Crack),
        };

        var result = new List<JadeLayerData>();
        foreach (var group in groups)
        {
            // A group with no configured root and no child of the default name contributes
            // nothing.
            if (group.root == null) continue;

            foreach (Transform child in group.root)
            {
                var data = ExtractFromChild(child, group.type, transform);
                // Children without a JadeLayout are skipped rather than stored as empty layers.
                if (data != null)
                    result.Add(data);
            }
        }

        Debug.Log($"[JadeShape] 套现数据提取完成 — 从 '{_sourceJade.name}' 共提取 {result.Count} 层");
        return result.ToArray();
    }

    /// <summary>
    /// 从单个层子物体提取层数据快照。
    /// </summary>
    private static JadeLayerData ExtractFromChild(Transform child, JadeLayoutType groupType, Transform shapeTransform)
    {
        var layout = child.GetComponent<JadeLayout>();
        if (layout == null)
            return null;

        var sr = child.GetComponent<SpriteRenderer>();
        // Rotation is taken relative to the shape. For example, shape at 90° and child at 30° give
        // eulerAngles.z = 300.
        var data = new JadeLayerData
        {
            layoutType = groupType,
            localPosition = shapeTransform.InverseTransformPoint(child.position),
            localRotationZ = (Quaternion.Inverse(shapeTransform.rotation) * child.rotation).eulerAngles.z,
            spriteName = sr != null && sr.sprite != null ? sr.sprite.name : child.name
        };

        // Only the field matching the group type is filled; the other stays at its default.
        if (groupType == JadeLayoutType.SeedWater)
            data.zhongShui = layout.ZhongShui;
        if (groupType == JadeLayoutType.Crack)
            data.crackSize = layout.CrackSizeValue;

        if (sr != null)
        {
            data.tint = sr.color;
            string materialName = sr.sharedMaterial != null ? sr.sharedMaterial.name : "";
            // Instance suffixes are stripped and a built-in default material is stored as an empty
            // name.
            materialName = ConfigManager.StripInstanceSuffix(materialName);
            data.materialName = ConfigManager.IsBuiltInDefaultMaterial(materialName) ? "" : materialName;
            data.sortingLayerName = sr.sortingLayerName;
            data.sortingOrder = sr.sortingOrder;
        }

        // Value points are converted in their own pass so radii can be rescaled into shape space.
        data.valuePoints = ExtractValuePoints(layout, child, shapeTransform);
        return data;
    }

    /// <summary>
    /// 将层上的价值点转换为 Shape 局部坐标与局部半径。
    /// </summary>
    private static ValuePointSnapshot[] ExtractValuePoints(JadeLayout layout, Transform child, Transform shapeTransform)
    {
        var valuePoints = layout.ValuePoints;
        // A layer with no value points still yields a snapshot, just with an empty point array.
        if (valuePoints == null || valuePoints.Length == 0)
            return Array.Empty<ValuePointSnapshot>();

        float shapeScale = MathfEx.AvgScale2D(shapeTransform.lossyScale);
        // Flooring the shape scale keeps the radius division below finite when the shape is scaled
        // to zero.
        if (shapeScale < 1e-6f)
            shapeScale = 1e-6f;
        float childScale = MathfEx.AvgScale2D(child.lossyScale);

        var snapshots = new ValuePointSnapshot[valuePoints.Length];
        for (int i = 0; i < valuePoints.Length; i++)
        {
            var vp = valuePoints[i];
            Vector3 worldPos = child.TransformPoint(vp.localPosition);
            Vector3 local = shapeTransform.InverseTransformPoint(worldPos);
            // World radius divided by shape scale. For example, radius 0.1 on a child scaled 2
            // under a shape scaled 0.5 gives 0.1 × 2 / 0.5 = 0.4 local units.
            float localRadius = vp.radius * childScale / shapeScale;
            snapshots[i] = new ValuePointSnapshot
            {
                localPosition = new Vector2(local.x, local.y),
                localRadius = localRadius
            };
        }
        return snapshots;
    }

    /// <summary>
    /// 计算蓝图价值（套形后调用）。
    /// 用 sampledPoints 对 Shape 区域做格子切分，统计每格价值。
    /// 
    /// sampledPoints：JadeShape 局部坐标的采样点，
    /// 由编辑器窗口预烘焙到 _sampledPoints 字段，运行时直接读取。
    /// </summary>
    public void ComputeBlueprintValue()
    {
        // Clears every result field, so stale values cannot survive an unbaked shape.
        if (_sampledPoints == null || _sampledPoints.Count == 0)
        {
            Debug.LogWarning("[JadeShape] 采样点为空，请先在编辑器中执行 BakeSampledPoints");
            _shapeRegions = Array.Empty<ShapeRegionStats>();
            _blueprintTotalValue = 0f;
            _totalSmallCrackPoints = 0;
            _totalBigCrackPoints = 0;
            return;
        }

        var shapeCol = _shapeCollider != null ? _shapeCollider : GetComponent<Collider2D>();
        // Unlike the empty-sample case, this path leaves the previous regions and totals as they
        // were.
        if (shapeCol == null)
        {
            Debug.LogWarning("[JadeShape] 没有碰撞体");
            return;
        }

        // Classification reads _layerData, so values reflect the last successful capture.
        ComputeRegions(shapeCol, _sampledPoints);
        Debug.Log($"[JadeShape] 蓝图价值计算完成 — {_shapeRegions.Length} 格，总值 {_blueprintTotalValue:F2}");

        // 蓝图计算完成后联动刷新成品
        if (JadeJewelry != null)
        {
            // 恢复层级形状（从 JadeLayerData 重建）
            JadeJewelry.ApplyLayerData(_layerData);

            // Runs after ApplyLayerData so the price is set on the rebuilt jewelry.
            ComputeJewelryValue();
        }
    }

    /// <summary>
    /// 实时计算当前套现后的价值（套形/解套后调用），不刷新蓝图值。
    /// 总价值 = 图纸价值 × 工艺费 × 裂惩罚
    /// </summary>
    public float GetCurrentValue()
    {
        if (_blueprintTotalValue <= 0f) return 0f;

        // Every config-dependent factor below falls back to 1 when no ConfigManager exists.
        var cm = SingletonMono<ConfigManager>.Instance;

        // 工艺费 = 对应成品类型的加工费
        float craftFee = 1f;
        // A fee is looked up only when a jewelry is linked, since the fee depends on its type.
        if (JadeJewelry != null && cm != null)
            craftFee = cm.GetWorkmanshipFee(JadeJewelry.Type);

        // Uses the deduplicated crack totals from the last ComputeRegions run.
        float penalty = cm != null
            ? cm.ComputeCrackPenalty(_totalSmallCrackPoints, _totalBigCrackPoints)
            : 1f;

        // For example, blueprint 120, fee 1.5 and penalty 0.9 give 120 × 1.5 × 0.9 = 162.
        return _blueprintTotalValue * craftFee * penalty;
    }

    /// <summary>
    /// 计算成品价值（蓝图计算完成后调用），并设置到成品的售价。
    /// 总价值 = 图纸价值 × 工艺费 × 裂惩罚
    /// </summary>
    public void ComputeJewelryValue()
    {
        if (JadeJewelry == null) return;

        // Reads the stored blueprint total, so ComputeBlueprintValue must have run first for a
        // non-zero price.
        float total = GetCurrentValue();
        JadeJewelry.SetSellPrice(total);

        Debug.Log($"[JadeShape] '{JadeJewelry.JewelryName}' 成品价值计算完成：" +
            $"最终价值 = {total:F2}");
    }

    // ------------------------------------------------------------------ //
    //  格子化区域切分
    // ------------------------------------------------------------------ //

    /// <summary>
    /// 烘焙采样点到 _sampledPoints（编辑器用）。
    /// 优先从 Shape Sprite 的 alpha 通道采样，Sprite 采不到点时改用碰撞体采样。
    /// </summary>
    [ContextMenu("烘焙采样点")]
    public void BakeSampledPoints()
    {
        var sr = GetComponent<SpriteRenderer>();
        // Sprite sampling needs both a renderer and a sprite; otherwise the list starts null.
        _sampledPoints = sr != null && sr.sprite != null ? SampleShapePoints(sr.sprite, SAMPLING_DIAMETER) : null;
        // Falls through to collider sampling when the sprite gives null or no opaque points.
        if (_sampledPoints == null || _sampledPoints.Count == 0)
            _sampledPoints = SampleColliderPoints(HitCollider, SAMPLING_DIAMETER);
    }

    /// <summary>
    /// 从碰撞体的包围盒内按固定直径采样出低重复度的采样点。
    /// </summary>
    private List<Vector2> SampleColliderPoints(Collider2D collider, float diameter)
    {
        // Samples a world-space grid over the collider bounds, keeps the points the collider
        // contains, and stores them in this object's local space.
        Bounds bounds = collider.bounds;
        float radius = diameter * 0.5f;

        List<Vector2> points = new List<Vector2>();
        // Spacing is in world units here, unlike the sprite path, whose spacing is in sprite-local
        // units.
        for (float x = bounds.min.x + radius; x <= bounds.max.x - radius; x += diameter)
        {
            for (float y = bounds.min.y + radius; y <= bounds.max.y - radius; y += diameter)
            {
                Vector3 worldPos = new Vector3(x, y, 0);
                if (collider.OverlapPoint(worldPos))
                {
                    Vector3 local = transform.InverseTransformPoint(worldPos);
                    points.Add(new Vector2(local.x, local.y));
                }
            }
        }
        return points;
    }

    /// <summary>
    /// 从 Shape Sprite 的 alpha 通道采样局部坐标点（编辑器用）。
    /// 在 Sprite.bounds 内按 diameter 均匀网格采样，仅保留 alpha 不小于阈值的像素。
    /// 像素坐标 = 局部坐标 × pixelsPerUnit + pivot。
    /// </summary>
    private static List<Vector2> SampleShapePoints(Sprite sprite, float diameter)
    {
        var texture = sprite.texture;
        if (texture == null)
            return null;

        // The sprite's rect in texture pixels; atlas sprites start away from the texture origin.
        var rect = sprite.rect;
        int originX = Mathf.RoundToInt(rect.x);
        int originY = Mathf.RoundToInt(rect.y);
        int width = Mathf.RoundToInt(rect.width);
        int height = Mathf.RoundToInt(rect.height);
        // 编辑器模式不确保资源的Texture正常设置Readable==true，通过引擎提供的临时的渲染贴图读取像素。
        var pixels = ReadPixelsViaRT(texture, originX, originY, width, height);
        // A null readback yields null, which lets BakeSampledPoints try the collider instead.
        if (pixels == null)
        {
            return null;
        }

        float pixelsPerUnit = sprite.pixelsPerUnit;
        // Sprite pivot 是 Vector2，像素坐标系以纹理左下角为原点，pivot 偏移后 unit 0 对齐到某个像素
        Vector2 pivot = sprite.pivot;

        // 采样参考Sprite.Bounds得出的区域。
        var bounds = sprite.bounds;

        // 首个采样点的偏移量：diameter / 2
        float firstOffset = diameter * 0.5f;

        // 首个采样点（左下角）：+firstOffset 偏移确保不紧贴边界
        float firstX = bounds.min.x + firstOffset;
        // Starting half a diameter in puts each sample at the centre of its grid cell.
        float firstY = bounds.min.y + firstOffset;

        // 每个采样点的半径固定为 diameter/2，采样间距为 diameter。
        float radius = diameter * 0.5f;
        var points = new List<Vector2>();
        // The upper bound stops a sample from sitting closer than one radius to the far edge.
        for (float localX = firstX; localX <= bounds.max.x - radius; localX += diameter)
        {
            for (float localY = firstY; localY <= bounds.max.y - radius; localY += diameter)
            {
                // Sprite 局部坐标 → 纹理像素坐标（pivot 是像素坐标偏移量）
                int px = Mathf.RoundToInt(localX * pixelsPerUnit + pivot.x);
                // Pivot is in rect pixels. For example, ppu 100 and pivot (64, 64) map local (0.2,
                // −0.3) to pixel (84, 34).
                int py = Mathf.RoundToInt(localY * pixelsPerUnit + pivot.y);
                // Indices outside the rect are dropped rather than read from neighbouring atlas
                // pixels.
                if (px >= 0 && px < width && py >= 0 && py < height)
                {
                    // Row-major lookup; the pixel (84, 34) in a 128-wide rect is index 34 × 128 +
                    // 84 = 4436.
                    var pixel = pixels[py * width + px];
                    if (pixel.a >= ALPHA_THRESHOLD)
                        points.Add(new Vector2(localX, localY));
                }
            }
        }

        return points;
    }

    /// <summary>
    /// 通过 RenderTexture(ARGB32) GPU 回读像素。
    /// </summary>
    private static Color[] ReadPixelsViaRT(Texture2D src, int rx, int ry, int rw, int rh)
    {
        RenderTexture temp = null;
        Texture2D readable = null;
        // Saved so the caller's render target is put back whatever happens.
        RenderTexture savedActive = RenderTexture.active;
        try
        {
            // Linear read-write avoids an sRGB conversion on the copied values; the size matches
            // the whole source texture.
            temp = RenderTexture.GetTemporary(
                src.width, src.height, 0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            // A GPU blit copies the texture regardless of its CPU readable flag.
            Graphics.Blit(src, temp);
            RenderTexture.active = temp;
            readable = new Texture2D(rw, rh, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture, so the assignment above must come
            // first.
            readable.ReadPixels(new Rect(rx, ry, rw, rh), 0, 0);
            readable.Apply();
            return readable.GetPixels();
        }
        finally
        {
            // Restores the target and frees both temporaries even if the readback throws.
            RenderTexture.active = savedActive;
            if (temp != null) RenderTexture.ReleaseTemporary(temp);
            if (readable != null) UnityEngine.Object.DestroyImmediate(readable);
        }
    }


    /// <summary>
    /// 按缓存采样点切分区域网格并统计价值。
    /// sampledPoints 由编辑器窗口预烘焙到 _sampledPoints，运行时直接读取。
    ///
    /// 流程：
    /// 1. 缓存采样点（局部坐标）
    /// 2. 转为世界坐标并按 collider 有效区域过滤
    /// 3. 按格子大小切分区域
    /// 4. 计算每个区域的中水系数、颜色份数和价值
    /// </summary>
    private void ComputeRegions(Collider2D shapeCollider, List<Vector2> sampledPoints)
    {
        var cm = SingletonMono<ConfigManager>.Instance;
        // Fallbacks apply only without a ConfigManager: cells 0.1 wide and coefficients Bo 10, Nuo
        // 5, Dou 1.
        float regionSize = cm != null ? cm.ShapeBlockWorldSize : 0.1f;
        float boCoeff = cm != null ? cm.ZhongShuiBoCoeff : 10f;
        float nuoCoeff = cm != null ? cm.ZhongShuiNuoCoeff : 5f;
        float douCoeff = cm != null ? cm.ZhongShuiDouCoeff : 1f;
        float[] colorValues = cm != null ? cm.ColorBandBaseValues : null;

        // Built once per run so each sample point tests against precomputed world-space circles.
        var layerInfo = BuildLayerClassifyInfo();

        var bounds = shapeCollider.bounds;
        float half = regionSize * 0.5f;

        // 按格子切分：遍历所有格子，统计每个格子内的价值点
        var regions = new List<ShapeRegionStats>();

        // 去重收集器：同一裂位置被多个圆形 VP 覆盖时只计一次
        // 用 int 而非 Vector2 作为 key，避免浮点精度导致 HashSet 去重失败
        var smallCrackIds = new HashSet<int>();
        var bigCrackIds = new HashSet<int>();
        // IDs are per sample point per cell. A point on a shared cell edge is counted in both
        // cells under two different IDs.
        int nextPointId = 0;

        // The grid starts at the bounds minimum. For example, a width of 0.35 with 0.1 cells gives
        // 4 columns, the last partly past the bounds.
        for (float cx = bounds.min.x; cx < bounds.max.x; cx += regionSize)
        {
            for (float cy = bounds.min.y; cy < bounds.max.y; cy += regionSize)
            {
                // A cell is kept only if its centre lies inside the collider.
                Vector2 worldCenter = new Vector2(cx + half, cy + half);

                // 仅处理碰撞体范围内的区域
                if (!shapeCollider.OverlapPoint(worldCenter))
                    continue;

                // 区域边界
                float minX = cx, maxX = cx + regionSize;
                float minY = cy, maxY = cy + regionSize;

                // The centre is stored in shape-local space so it stays valid if the shape moves.
                var stats = new ShapeRegionStats
                {
                    localCenter = transform.InverseTransformPoint(worldCenter)
                };

                // 收集落在该区域内的已过滤采样点
                for (int i = 0; i < sampledPoints.Count; i++)
                {
                    // Every sample point is transformed again for each cell, so the cost grows
                    // with cells × samples.
                    Vector3 wp = transform.TransformPoint(sampledPoints[i]);
                    // Edges are inclusive, which is why edge points can land in two cells.
                    if (wp.x < minX || wp.x > maxX || wp.y < minY || wp.y > maxY)
                        continue;

                    // 区域内命中的采样点：立即分配唯一 ID，再按层类型分类
                    int pointId = nextPointId++;
                    // The ID is consumed before classification, so points that hit no layer still
                    // advance the counter.
                    ClassifyPoint(wp, layerInfo, ref stats, pointId,
                        smallCrackIds, bigCrackIds);
                }

                // 计算区域中水系数
                if (stats.boCount > 0)
                    stats.zhongShuiCoeff = boCoeff;
                else if (stats.nuoCount > 0)
                    stats.zhongShuiCoeff = nuoCoeff;
                else if (stats.douCount > 0)
                    stats.zhongShuiCoeff = douCoeff;

                // 计算区域颜色基数
                if (stats.colorBandCount > 0)
                {
                    if (colorValues != null && colorValues.Length > 0)
                    {
                        // One colour hit uses entry 0; three hits with only two configured values
                        // clamp to entry 1.
                        int idx = Mathf.Clamp(stats.colorBandCount - 1, 0, colorValues.Length - 1);
                        stats.colorBase = colorValues[idx];
                    }
                    else
                    {
                        // With colour hits but no configured values, the base falls back to 1.
                        stats.colorBase = 1f;
                    }
                }

                // 若该区域完全没有价值点（中水和颜色均无），regionValue 为 0。
                // 这意味着空区域不拉低蓝图均值，对应「无价值点则值为 0」的规则。
                bool hasZhongShui = stats.zhongShuiCoeff > 0f;
                bool hasColor = stats.colorBase > 0f;

                // A cell with seed water or colour gets a value, and the missing term defaults to
                // 1.
                if (hasZhongShui || hasColor)
                {
                    // 价值 = (中水系数 或 100% 兜底) + (颜色基数 或 100% 兜底)
                    float zhongShuiTerm = hasZhongShui ? stats.zhongShuiCoeff : 1f;
                    float colorTerm = hasColor ? stats.colorBase : 1f;
                    // For example, Bo only gives 10 + 1 = 11; a colour base of 3 alone gives 1 + 3
                    // = 4.
                    stats.regionValue = zhongShuiTerm + colorTerm;
                }

                stats.totalPoints = stats.boCount + stats.nuoCount +
                                    stats.douCount + stats.colorBandCount;
                // Zero-value cells are still stored, so the region count includes them.
                regions.Add(stats);
            }
        }

        _shapeRegions = regions.ToArray();

        // 记录去重后的图纸裂点总数（与区域内裂点计数不同，此处为全局去重值）
        _totalSmallCrackPoints = smallCrackIds.Count;
        // These count distinct hit IDs, so a point covered by several crack circles adds 1, not
        // many.
        _totalBigCrackPoints = bigCrackIds.Count;

        // 总值 = 各区域价值之和
        _blueprintTotalValue = 0f;
        // Summed fresh from the new regions, so nothing from a previous run carries over.
        for (int i = 0; i < _shapeRegions.Length; i++)
            _blueprintTotalValue += _shapeRegions[i].regionValue;
    }

    /// <summary>
    /// 重新捕获源 Jade 的层数据并重算蓝图价值。
    /// </summary>
    public void RefreshBlueprintValue()
    {
        // If the capture is rejected, the compute below still runs on the earlier _layerData.
        if (_sourceJade == null) return;

        // 重新提取层级数据
        CaptureShapeData();

        // 用新坐标重算区域价值
        ComputeBlueprintValue();
    }

    // ------------------------------------------------------------------ //
    //  点的格子分类
    // ------------------------------------------------------------------ //

    /// <summary>
    /// 预计算的层分类信息（VP 局部坐标 → 世界坐标，层类型已解析）。
    /// 由 BuildLayerClassifyInfo() 构建一次，ClassifyPoint 逐点复用。
    /// </summary>
    private struct LayerClassifyInfo
    {
        public JadeLayoutType layoutType;
        public JadeZhongShui zhongShui;
        public CrackSize crackSize;
        /// <summary>
        /// Covers every value-point circle of the layer, used as a cheap pre-test before per-point
        /// distance checks.
        /// </summary>
        public Bounds vpWorldBounds;           // VP 世界空间 AABB（含半径 × 2 边距）
        public VPWorldInfo[] valuePoints;
    }

    /// <summary>
    /// 预计算的单个价值点世界坐标
    /// </summary>
    private struct VPWorldInfo
    {
        public Vector3 position;
        /// <summary>
        /// Squared so the containment test can compare against sqrMagnitude without a square root.
        /// </summary>
        public float sqrRadius;
    }

    /// <summary>
    /// 从 _layerData 构建预计算分类信息，避免 ClassifyPoint 内部反复做坐标转换。
    /// </summary>
    private LayerClassifyInfo[] BuildLayerClassifyInfo()
    {
        // Null or empty layer data makes ClassifyPoint return at once for every point.
        if (_layerData == null || _layerData.Length == 0)
            return Array.Empty<LayerClassifyInfo>();

        // 用一次等比近似替代每个 VP 独立的半径换算。
        float avgGlobal = MathfEx.AvgScale2D(transform.lossyScale);

        var info = new LayerClassifyInfo[_layerData.Length];
        for (int l = 0; l < _layerData.Length; l++)
        {
            var layerData = _layerData[l];
            var svp = layerData.valuePoints;

            VPWorldInfo[] vpWorld;
            Bounds layerVpBounds;
            if (svp != null && svp.Length > 0)
            {
                vpWorld = new VPWorldInfo[svp.Length];

                // Seeding the bounds with the first point avoids encapsulating the origin.
                layerVpBounds = new Bounds(transform.TransformPoint(svp[0].localPosition), Vector3.zero);
                for (int i = 0; i < svp.Length; i++)
                {
                    Vector3 pos = transform.TransformPoint(svp[i].localPosition);
                    // 等比近似：1 次乘法换算半径
                    float r = svp[i].localRadius * avgGlobal;
                    vpWorld[i] = new VPWorldInfo { position = pos, sqrRadius = r * r };
                    layerVpBounds.Encapsulate(pos);
                }
                // 类内距离判定用 sqrMagnitude（允许浮点误差，宽松边距可行），
                // AABB 不能差一丝一毫，否则会把边界点截掉 → expand 翻倍。
                float maxR = 0f;
                for (int i = 0; i < vpWorld.Length; i++)
                {
                    float rr = Mathf.Sqrt(vpWorld[i].sqrRadius);
                    if (rr > maxR) maxR = rr;
                }
                // Expand grows the total size, so twice the largest radius moves each face out by
                // that radius. For example, 0.05 → 0.1 → 0.05 per side.
                layerVpBounds.Expand(maxR * 2f);
            }
            else
            {
                vpWorld = Array.Empty<VPWorldInfo>();
                // Default bounds are never consulted, since ClassifyPoint skips layers with no
                // value points first.
                layerVpBounds = default;
            }

            info[l] = new LayerClassifyInfo
            {
                layoutType = layerData.layoutType,
                zhongShui = layerData.zhongShui,
                crackSize = layerData.crackSize,
                vpWorldBounds = layerVpBounds,
                valuePoints = vpWorld,
            };
        }
        return info;
    }

    /// <summary>
    /// 根据采样点的世界坐标，判断其落在哪些层中，按层类型分类统计。
    /// layerInfo 由 BuildLayerClassifyInfo 预先构建。
    /// </summary>
    private static void ClassifyPoint(
        Vector3 worldPos,
        LayerClassifyInfo[] layerInfo,
        ref ShapeRegionStats region,
        int pointId,
        HashSet<int> smallCrackSet,
        HashSet<int> bigCrackSet)
    {
        if (layerInfo == null || layerInfo.Length == 0)
            return;

        for (int l = 0; l < layerInfo.Length; l++)
        {
            // Taken by reference to avoid copying the struct for each point.
            ref var info = ref layerInfo[l];
            if (info.valuePoints.Length == 0) continue;

            // 层 AABB 快速排除，减少逐 VP 的 sqrMagnitude 计算
            if (!info.vpWorldBounds.Contains(worldPos)) continue;

            var vps = info.valuePoints;
            for (int v = 0; v < vps.Length; v++)
            {
                // Points exactly on a circle's rim count as inside.
                if ((worldPos - vps[v].position).sqrMagnitude > vps[v].sqrRadius) continue;

                // Each containing value point increments again, so one sample point can add
                // several counts in one layer.
                switch (info.layoutType)
                {
                    case JadeLayoutType.SeedWater:
                        // Seed-water values other than Bo, Nuo and Dou add nothing.
                        switch (info.zhongShui)
                        {
                            case JadeZhongShui.Bo: region.boCount++; break;
                            case JadeZhongShui.Nuo: region.nuoCount++; break;
                            case JadeZhongShui.Dou: region.douCount++; break;
                        }
                        break;

                    case JadeLayoutType.ColorBand:
                        region.colorBandCount++;
                        break;

                    case JadeLayoutType.Crack:
                        // Crack sizes other than small and big are ignored.
                        if (info.crackSize == CrackSize.SmallCrack)
                        {
                            region.smallCrackCount++;
                            // The set keeps one entry per ID however many crack circles cover the
                            // point.
                            smallCrackSet.Add(pointId);
                        }
                        else if (info.crackSize == CrackSize.BigCrack)
                        {
                            region.bigCrackCount++;
                            bigCrackSet.Add(pointId);
                        }
                        break;
                }
            }
        }
    }
}
