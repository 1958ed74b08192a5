/*
 * Holds a finished piece's layer snapshots, sell price and outline highlight, and rebuilds its
 * visuals at runtime. The layer array arrives through ApplyLayerData. ReconstructJadeQuality then
 * clears any earlier children under the layer root and creates one SpriteRenderer child per
 * snapshot, resolving sprites and materials by name through ConfigManager. SetSellPrice stores the
 * price and passes it to the optional price tag. SetHighlight and ClearHighlight work as a pair: a
 * saved original outline material marks the highlighted state, so repeated SetHighlight calls do
 * nothing until ClearHighlight restores it.
 */
using System;
using UnityEngine;

/// <summary>
/// 翡翠首饰根组件。
/// 作为首饰系统的根物体，管理子层级结构、翡翠价值信息、
/// 运行时层数据快照与视觉重建逻辑。
/// 生命周期：生成 → BOX 交互（高亮/价格）→ 套现终局（层数据清理）。
/// </summary>
public class JadeJewelry : MonoBehaviour
{
    /// <summary>
    /// 首饰类型枚举，区分不同造型的首饰。
    /// </summary>
    public enum JewelryType
    {
        圆镯,
        平安扣,
        无事牌,
        水滴,
        珠子,
        簪子,
    }

    #region 序列化字段

    [Header("首饰信息")]
    [Tooltip("首饰类型（圆镯、平安扣、无事牌、水滴、珠子、簪子）")]
    [SerializeField] JewelryType _jewelryType;

    [Tooltip("首饰名称，如'平安扣'、'福豆'、'龙牌'")]
    [SerializeField] string _jewelryName = "首饰";

    [Header("翡翠层数据（由套现逻辑注入，可序列化）")]
    [Tooltip("从源 Jade 提取的各层数据快照（无 Unity Object 引用）")]
    [SerializeField] JadeLayerData[] _layerData = Array.Empty<JadeLayerData>();

    [Header("视觉重建")]
    [Tooltip("层子物体的挂载根节点。为空时自动创建")]
    [SerializeField] Transform _layerRoot;

    [Header("价格标签")]
    [Tooltip("价格标签组件（预制体子物体，拖拽绑定）")]
    [SerializeField] PriceTag _priceTag;

    [Header("选中高亮")]
    [Tooltip("弹窗选中时的高亮材质（Outline_JadeJewelry_1）")]
    [SerializeField] Material _highlightMaterial;
    [Tooltip("需要高亮的轮廓层 SpriteRenderer，在预制体中拖拽绑定")]
    [SerializeField] SpriteRenderer _outlineRenderer;

    [Header("成品价值")]
    [Tooltip("成品出售价格（由 ComputeJewelryValue 计算填充）")]
    [SerializeField] float _sellPrice;

    /// <summary>
    /// Holds the outline renderer's shared material while the piece is highlighted. A non-null
    /// value means the highlight is active, and SetHighlight and ClearHighlight share only this
    /// state.
    /// </summary>
    Material _originalOutlineMaterial;

    #endregion

    #region 只读属性

    /// <summary>首饰类型。</summary>
    public JewelryType Type => _jewelryType;

    /// <summary>首饰名称。</summary>
    public string JewelryName => _jewelryName;

    /// <summary>运行时层数据快照（只读）。</summary>
    public JadeLayerData[] LayerData => _layerData;

    /// <summary>成品出售价格（只读访问）。</summary>
    public float SellPrice => _sellPrice;

    #endregion

    #region 选中高亮

    /// <summary>
    /// 设置首饰为选中高亮状态：将轮廓层材质替换为高亮材质。
    /// </summary>
    public void SetHighlight()
    {
        if (_outlineRenderer == null) return;
        // A second call while highlighted returns here, so the saved original is never overwritten
        // by the highlight material itself.
        if (_originalOutlineMaterial != null) return; // 已高亮

        // 优先使用 Inspector 中手动拖入的材质引用
        if (_highlightMaterial == null)
        {
            TryResolveHighlightMaterial();
        }
        // If neither the Inspector nor the lookup supplied a material, nothing changes and the
        // piece stays unhighlighted.
        if (_highlightMaterial == null) return;

        // The original is read before the swap so ClearHighlight can put it back.
        _originalOutlineMaterial = _outlineRenderer.sharedMaterial;
        _outlineRenderer.material = _highlightMaterial;
    }

    /// <summary>
    /// 通过已加载的材质资源解析高亮材质引用。
    /// </summary>
    void TryResolveHighlightMaterial()
    {
        // 从所有已加载的 Material 中按名称查找
        Material[] mats = Resources.FindObjectsOfTypeAll<Material>();
        // Scans every loaded Material object, including assets that are not in the scene, and
        // keeps the first one with the matching name. The match is cached in _highlightMaterial,
        // so the scan repeats only while no match has been found.
        foreach (Material mat in mats)
        {
            if (mat.name == "Outline_JadeJewelry_1")
            {
                _highlightMaterial = mat;
                return;
            }
        }
    }

    /// <summary>
    /// 清除首饰选中高亮：恢复轮廓层原始材质。
    /// </summary>
    public void ClearHighlight()
    {
        // Without a saved material there is nothing to restore, so a call while not highlighted
        // does nothing.
        if (_outlineRenderer == null || _originalOutlineMaterial == null) return;

        _outlineRenderer.material = _originalOutlineMaterial;
        // Clearing the saved reference lets the next SetHighlight apply the highlight again.
        _originalOutlineMaterial = null;
    }

    #endregion

    #region 数据注入

    /// <summary>
    /// 注入层数据快照。
    /// 由套现逻辑在生成首饰前调用。
    /// </summary>
    public void ApplyLayerData(JadeLayerData[] layers)
    {
        // A null argument becomes an empty array, so _layerData stays non-null and
        // ReconstructJadeQuality takes its no-data branch. The array reference is stored as given,
        // not copied.
        _layerData = layers ?? Array.Empty<JadeLayerData>();
    }

    #endregion

    #region 价值计算与价格

    /// <summary>
    /// 设置成品出售价格，并更新 PriceTag 显示。
    /// </summary>
    public void SetSellPrice(float price)
    {
        // The price is stored even when there is no price tag, so SellPrice stays valid for code
        // that reads it directly.
        _sellPrice = price;
        if (_priceTag != null)
        {
            _priceTag.SetPrice(price);
        }
    }

    #endregion

    #region 视觉重建

    /// <summary>
    /// 运行时基于 _layerData 快照重建所有视觉层子物体。
    /// </summary>
    [ContextMenu("重建翡翠质感")]
    public void ReconstructJadeQuality()
    {
        // Old children are cleared first so repeated rebuilds don't stack layers. With no layer
        // root yet, there is nothing to clear.
        if (_layerRoot != null)
        {
            ClearReconstructedLayers();
        }

        // This check comes after the clearing step, so a rebuild with empty data leaves the piece
        // with no layer children and creates no root.
        if (_layerData == null || _layerData.Length == 0)
        {
            Debug.Log($"[JadeJewelry] '{name}' 没有层数据，跳过重建");
            return;
        }

        EnsureLayerRoot();

        ConfigManager config = SingletonMono<ConfigManager>.Instance;

        for (int i = 0; i < _layerData.Length; i++)
        {
            JadeLayerData layer = _layerData[i];

            // Children are named by sprite name, falling back to the index; for example, an
            // unnamed third snapshot becomes Layer_2.
            GameObject child = new GameObject(layer.spriteName ?? $"Layer_{i}");
            child.transform.SetParent(_layerRoot, false);
            // The Vector2 position converts with z = 0. Only the Z rotation is restored and scale
            // is reset to one, because the snapshot carries no scale.
            child.transform.localPosition = layer.localPosition;
            child.transform.localRotation =
                Quaternion.Euler(0f, 0f, layer.localRotationZ);
            child.transform.localScale = Vector3.one;

            SpriteRenderer sr = child.AddComponent<SpriteRenderer>();
            sr.color = layer.tint;
            // Every layer is visible only where an overlapping SpriteMask covers it.
            sr.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            sr.sortingLayerName = layer.sortingLayerName;
            sr.sortingOrder = layer.sortingOrder;
            sr.sprite = config.GetSprite(layer.spriteName);

            // The material is replaced only when a name is set and ConfigManager returns a
            // material; otherwise the renderer keeps its default sprite material.
            if (!string.IsNullOrEmpty(layer.materialName))
            {
                Material mat = config.GetMaterial(layer.materialName);
                if (mat != null)
                {
                    sr.material = mat;
                }
            }
        }

        Debug.Log($"[JadeJewelry] '{name}' 重建完成：{_layerData.Length} 层");
    }

    /// <summary>
    /// 清除所有运行时重建的层子物体。
    /// </summary>
    public void ClearReconstructedLayers()
    {
        if (_layerRoot == null) return;

        // Iterates backwards so indices stay valid while DestroyImmediate removes children at once
        // in edit mode. In play mode, Destroy defers removal to the end of the frame.
        for (int i = _layerRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = _layerRoot.GetChild(i);
            if (Application.isPlaying)
                Destroy(child.gameObject);
            else
                DestroyImmediate(child.gameObject);
        }
    }

    /// <summary>
    /// 确保层子物体的挂载根节点已创建。
    /// 若 _layerRoot 为空则创建一个命名为 "JadeLayers" 的空子物体。
    /// </summary>
    void EnsureLayerRoot()
    {
        // Reuses a root assigned in the Inspector or created by an earlier call.
        if (_layerRoot != null) return;

        GameObject go = new GameObject("JadeLayers");
        _layerRoot = go.transform;
        // The root is parented with an identity local transform, so layer positions are read in
        // the piece's own local space.
        _layerRoot.SetParent(transform, false);
        _layerRoot.localPosition = Vector3.zero;
        _layerRoot.localRotation = Quaternion.identity;
        _layerRoot.localScale = Vector3.one;
    }

    #endregion
}
