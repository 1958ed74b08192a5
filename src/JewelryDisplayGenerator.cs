/*
 * On each round change to CollectJewelry, lays out the game manager's pending jewelry one by one
 * in a rectangle around this object, then has the manager collect them and end the round. The
 * coroutine destroys the roughs the pieces came from, places each new piece at a random spot tried
 * for spacing from pieces already shown, applies the item's layer data, sell price and quality,
 * and records item-to-object pairs. That map serves hover lookups and removal after sale.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 翡翠展示生成器：
/// 监听 CollectJewelry 轮次阶段，逐个将宝石实例化到指定区域（每个稍晚于前一个），
/// 随机放置在区域内且不重合。
/// 同时维护已展示宝石的映射，供 UI 鼠标悬停时跳转到场景中对应位置。
/// </summary>
public class JewelryDisplayGenerator : MonoBehaviour, IMessageUnit
{
    [Header("展示参数")]
    [SerializeField, Tooltip("展示区域尺寸（宽高），以自身位置为中心")]
    private Vector2 _displayAreaSize = new Vector2(6f, 4f);
    [SerializeField, Tooltip("逐个展示的间隔时间（秒）")]
    private float _spawnInterval = 0.5f;
    [SerializeField, Tooltip("宝石之间的最小间距（世界单位）")]
    private float _minSpacing = 1f;

    [Header("展示根节点")]
    [SerializeField, Tooltip("展示根节点（为空时使用自身）")]
    private Transform _displayRoot;

    // 已展示的宝石映射，供 UI 跳转
    private readonly Dictionary<JewelryItemData, GameObject> _collectedDisplayMap = new Dictionary<JewelryItemData, GameObject>();

    private void Awake()
    {
        // Registration is undone in OnDestroy so MessageManager isn't left holding a destroyed
        // listener.
        MessageManager.Instance().AddListener(this);
    }

    private void OnDestroy()
    {
        MessageManager.Instance().RemoveListener(this);
    }

    public bool HandleMessage(IMessage message)
    {
        if (message is RoundChangedMessage msg && msg.roundType == RoundType.CollectJewelry)
        {
            StartCoroutine(DisplayRoutine());
            return true;
        }
        return false;
    }

    private System.Collections.IEnumerator DisplayRoutine()
    {
        // 等待一帧，确保抛光环节已完成
        yield return null;

        var pending = SingletonMono<GameManager>.Instance.PendingJewelry;
        // With nothing pending the round still completes, collecting and ending it without
        // waiting.
        if (pending.Count == 0)
        {
            SingletonMono<GameManager>.Instance.CollectPendingJewelry();
            SingletonMono<GameManager>.Instance.EndRound();
            yield break;
        }

        // 摧毁所有源原石
        var destroyedRoughs = new HashSet<JadeiteRough>();
        foreach (var data in pending)
        {
            // Several pending pieces can share one rough; HashSet.Add returns false for repeats,
            // so each rough is destroyed only once.
            if (data.sourceRough != null && destroyedRoughs.Add(data.sourceRough))
            {
                Destroy(data.sourceRough.gameObject);
            }
        }

        Transform root = _displayRoot != null ? _displayRoot : transform;
        Vector2 center = transform.position;
        // Positions of pieces from earlier rounds seed the spacing list, skipping entries whose
        // objects have been destroyed, so new pieces keep away from them too.
        var usedPositions = new List<Vector2>(_collectedDisplayMap.Count);
        foreach (var kv in _collectedDisplayMap)
        {
            if (kv.Value != null)
            {
                usedPositions.Add(new Vector2(kv.Value.transform.position.x, kv.Value.transform.position.y));
            }
        }

        for (int i = 0; i < pending.Count; i++)
        {
            // The wait comes before each spawn, so with 3 pieces and 0.5 s they appear about 0.5,
            // 1.0 and 1.5 s after the one-frame wait.
            yield return new WaitForSeconds(_spawnInterval);

            var data = pending[i];
            JadeJewelry prefab = SingletonMono<ConfigManager>.Instance.GetJewelryPrefab(data.type);
            if (prefab == null)
            {
                Debug.LogWarning($"[JewelryDisplayGenerator] 未找到类型 {data.type} 的预制体，跳过");
                // A piece without a prefab is not shown, but it stays in the pending list and is
                // still collected below.
                continue;
            }

            Vector3 pos = PickRandomPosition(usedPositions, center);
            usedPositions.Add(new Vector2(pos.x, pos.y));

            JadeJewelry inst = Instantiate(prefab, pos, Quaternion.identity, root);
            inst.ApplyLayerData(data.layers);
            inst.SetSellPrice(data.sellPrice);
            inst.ReconstructJadeQuality();

            // Keyed by the item data, overwriting any earlier object stored for the same key.
            _collectedDisplayMap[data] = inst.gameObject;
        }

        // 展示全部出现后，结算入库
        yield return new WaitForSeconds(0.5f);
        SingletonMono<GameManager>.Instance.CollectPendingJewelry();
        SingletonMono<GameManager>.Instance.EndRound();
    }

    /// <summary>
    /// 在展示区域内随机挑选一个与已用位置不重合的位置
    /// </summary>
    private Vector3 PickRandomPosition(List<Vector2> usedPositions, Vector2 center)
    {
        // Up to 50 candidates are drawn uniformly in the area, for the 6×4 default x in −3..3 and
        // y in −2..2 around the centre, and the first at least _minSpacing from every used
        // position wins; distances are measured with z set to 0.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            float offsetX = Random.Range(-_displayAreaSize.x * 0.5f, _displayAreaSize.x * 0.5f);
            float offsetY = Random.Range(-_displayAreaSize.y * 0.5f, _displayAreaSize.y * 0.5f);
            Vector2 candidate = new Vector2(center.x + offsetX, center.y + offsetY);

            bool overlaps = false;
            foreach (var used in usedPositions)
            {
                // Pieces closer than _minSpacing count as overlapping.
                if (Vector3.Distance(candidate, used) < _minSpacing)
                {
                    overlaps = true;
                    break;
                }
            }

            if (!overlaps)
            {
                return new Vector3(candidate.x, candidate.y, 0);
            }
        }

        // 超过尝试次数时降级：直接返回一个随机位置（极小概率）
        float fallbackX = center.x + Random.Range(-_displayAreaSize.x * 0.5f, _displayAreaSize.x * 0.5f);
        // The fallback ignores spacing, so in a crowded area pieces may overlap.
        float fallbackY = center.y + Random.Range(-_displayAreaSize.y * 0.5f, _displayAreaSize.y * 0.5f);
        return new Vector3(fallbackX, fallbackY, 0);
    }

    /// <summary>
    /// 通过 JewelryItemData 获取其在场景中的展示 Transform，供 UI 鼠标悬停跳转
    /// </summary>
    public bool TryGetDisplayTransform(JewelryItemData item, out Transform displayTransform)
    {
        // Unity's null check on go also rejects display objects that were destroyed without
        // RemoveDisplay.
        if (item != null && _collectedDisplayMap.TryGetValue(item, out var go) && go != null)
        {
            displayTransform = go.transform;
            return true;
        }

        displayTransform = null;
        return false;
    }

    /// <summary>
    /// 移除某个宝石的展示物体（如出售后）
    /// </summary>
    public void RemoveDisplay(JewelryItemData item)
    {
        if (item == null) return;
        // The map entry is removed even when its object is already gone; a live object is
        // destroyed.
        if (_collectedDisplayMap.TryGetValue(item, out var go))
        {
            _collectedDisplayMap.Remove(item);
            if (go != null)
                Destroy(go);
        }
    }
}
