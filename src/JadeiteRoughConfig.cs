/*
 * Holds the settings a JadeiteRough reads when generating. A ScriptableObject asset carries one
 * seed-water group and two generic groups, and each group type checks its own settings and draws
 * weighted random prefabs. Validate must pass before PickRandom is called, because picking assumes
 * non-empty pools and a positive total weight. Seed-water picking takes two steps: a subtype
 * chosen by subtype weight, then a prefab from that subtype's pool by entry weight, for two Random
 * draws per pick.
 */
using System;
using UnityEngine;

/// <summary>
/// 翡翠赌石随机生成配置。
/// 一次 Generate 会依次生成 种水组、色带组、裂组 三组，
/// 按 sortingOrder 统一赋值。
/// </summary>
[CreateAssetMenu(fileName = "JadeiteRoughConfig", menuName = "Jade/翡翠赌石配置")]
public class JadeiteRoughConfig : ScriptableObject
{
    [Header("种水组配置")]
    [Tooltip("种水资源根目录（如 Assets/Textures/翡翠分层/种水层），子目录名=子类型名")]
    public string seedWaterFolder = "Assets/Textures/翡翠分层/种水层";
    /// <summary>
    /// These initializers replace the class defaults for a new asset: seed water appears with
    /// probability 0.9 and tries 2 to 4 spawns.
    /// </summary>
    public SeedWaterGroupConfig seedWaterGroup = new SeedWaterGroupConfig
    {
        enabled = true,
        groupProbability = 0.9f,
        minCount = 2,
        maxCount = 4,
    };

    [Header("色带组配置")]
    [Tooltip("色带资源目录（如 Assets/Textures/翡翠分层/色带）")]
    public string colorBandFolder = "Assets/Textures/翡翠分层/色带（b1dd6c）";
    /// <summary>
    /// Color bands appear with probability 0.7 and try 1 to 3 spawns.
    /// </summary>
    public SpawnGroupConfig colorBandGroup = new SpawnGroupConfig
    {
        enabled = true,
        groupProbability = 0.7f,
        minCount = 1,
        maxCount = 3,
    };

    [Header("裂组配置")]
    [Tooltip("裂资源目录（如 Assets/Textures/翡翠分层/杂裂层）")]
    public string crackFolder = "Assets/Textures/翡翠分层/杂裂层";
    /// <summary>
    /// Cracks appear with probability 0.6 and try 1 to 2 spawns.
    /// </summary>
    public SpawnGroupConfig crackGroup = new SpawnGroupConfig
    {
        enabled = true,
        groupProbability = 0.6f,
        minCount = 1,
        maxCount = 2,
    };
}

[Serializable]
public class WeightedSpriteEntry
{
    [Tooltip("Prefab 资源（需含 SpriteRenderer）")]
    public GameObject prefab;

    /// <summary>
    /// Weights are relative: entries of 1 and 3 are picked about 25% and 75% of the time, and a
    /// zero entry passes Validate as long as the pool's total stays positive.
    /// </summary>
    [Tooltip("选择权重，值越大被选中概率越高")]
    [Range(0f, 100f)]
    public float weight = 1f;
}

[Serializable]
public class SpawnGroupConfig
{
    [Header("组开关")]
    [Tooltip("是否启用该组的生成")]
    public bool enabled = true;

    [Tooltip("该组出现的概率 (0~1)，每次生成时先 roll 这个")]
    [Range(0f, 1f)]
    public float groupProbability = 0.8f;

    /// <summary>
    /// Both count bounds are inclusive when JadeiteRough draws the count; minCount above maxCount
    /// fails Validate.
    /// </summary>
    [Header("数量")]
    [Tooltip("最小生成数量")]
    [Range(0, 10)]
    public int minCount = 1;

    [Tooltip("最大生成数量")]
    [Range(0, 10)]
    public int maxCount = 3;

    /// <summary>
    /// Rolled per attempt, so the number spawned can fall below minCount.
    /// </summary>
    [Tooltip("每个实例的生成概率 (0~1)，每次循环独立 roll")]
    [Range(0f, 1f)]
    public float spawnProbability = 1f;

    [Header("Prefab 池")]
    [Tooltip("可选的 Prefab 列表，按权重随机选择（每个 Prefab 需含 SpriteRenderer）")]
    public WeightedSpriteEntry[] prefabs = Array.Empty<WeightedSpriteEntry>();

    /// <summary>
    /// JadeiteRough applies the material and tint to the first SpriteRenderer found in each
    /// instance, and the tint replaces that renderer's existing color.
    /// </summary>
    [Header("材质")]
    [Tooltip("生成 Prefab 使用的材质。留空则用 SpriteRenderer 默认材质")]
    public Material material;

    [Header("颜色")]
    [Tooltip("Prefab 染色颜色，白色 = 不染色")]
    public Color tint = Color.white;

    /// <summary>
    /// 校验配置合法性。合法时返回 true；不合法时返回 false 并通过 error 输出错误信息。
    /// </summary>
    public bool Validate(out string error, string groupName = "Group")
    {
        // Checks run in this order and only the first failure is reported: count bounds, an empty
        // pool, a null prefab, then the weight sum.
        if (minCount > maxCount)
        {
            error = $"{groupName}: minCount ({minCount}) > maxCount ({maxCount})";
            return false;
        }
        if (prefabs == null || prefabs.Length == 0)
        {
            error = $"{groupName}: Prefab 池为空";
            return false;
        }
        float totalWeight = 0f;
        foreach (var e in prefabs)
        {
            if (e.prefab == null)
            {
                error = $"{groupName}: 存在 null Prefab 条目";
                return false;
            }
            totalWeight += e.weight;
        }
        // Rejects pools whose weights are all zero, which would pin every PickRandom roll at 0.
        if (totalWeight <= 0f)
        {
            error = $"{groupName}: 所有权重之和 <= 0";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// 按权重随机选择一个 Prefab。
    /// </summary>
    public GameObject PickRandom()
    {
        // Example: weights 1 and 3 give a total of 4; a roll of 0.8 falls within the first
        // cumulative 1 and returns the first prefab, while 2.5 passes 1 and stops at 4 for the
        // second.
        float totalWeight = 0f;
        foreach (var e in prefabs) totalWeight += e.weight;

        float roll = UnityEngine.Random.Range(0f, totalWeight);
        float cumulative = 0f;
        foreach (var e in prefabs)
        {
            cumulative += e.weight;
            // A leading zero-weight entry is returned only on a roll of exactly 0.
            if (roll <= cumulative) return e.prefab;
        }
        // Reached only when float rounding leaves the roll above the final sum; an empty array
        // would make this index -1, which is why Validate must pass first.
        return prefabs[prefabs.Length - 1].prefab;
    }
}

/// <summary>
/// 种水子类型定义：每个子类型拥有独立的材质、染色、Prefab 池和选择权重。
/// </summary>
[Serializable]
public class SeedWaterSubType
{
    /// <summary>
    /// The name appears in the instance names JadeiteRough builds and in Validate's error messages.
    /// </summary>
    [Tooltip("子类型名称，如 '玻'、'糯'、'豆'")]
    public string typeName = "SubType";

    [Tooltip("该子类型的选择权重，值越大被选中概率越高")]
    [Range(0f, 100f)]
    public float weight = 1f;

    [Tooltip("该子类型的 Prefab 池（每个 Prefab 需含 SpriteRenderer）")]
    public WeightedSpriteEntry[] prefabs = Array.Empty<WeightedSpriteEntry>();

    [Tooltip("该子类型使用的材质。留空则用 SpriteRenderer 默认材质")]
    public Material material;

    [Tooltip("该子类型的染色颜色，白色 = 不染色")]
    public Color tint = Color.white;
}

/// <summary>
/// 种水组生成配置：先随机选子类型（由子类型权重决定），
/// 再从该子类型的 Prefab 池中随机选取一个 Prefab。
/// </summary>
[Serializable]
public class SeedWaterGroupConfig
{
    [Header("组开关")]
    [Tooltip("是否启用该组的生成")]
    public bool enabled = true;

    [Tooltip("该组出现的概率 (0~1)，每次生成时先 roll 这个")]
    [Range(0f, 1f)]
    public float groupProbability = 0.8f;

    [Header("数量")]
    [Tooltip("最小生成数量")]
    [Range(0, 10)]
    public int minCount = 1;

    [Tooltip("最大生成数量")]
    [Range(0, 10)]
    public int maxCount = 3;

    [Tooltip("每个实例的生成概率 (0~1)，每次循环独立 roll")]
    [Range(0f, 1f)]
    public float spawnProbability = 1f;

    [Header("子类型池")]
    [Tooltip("种水子类型列表（如玻/糯/豆），按权重随机选择")]
    public SeedWaterSubType[] subTypes = Array.Empty<SeedWaterSubType>();

    public bool Validate(out string error, string groupName = "SeedWater")
    {
        if (minCount > maxCount)
        {
            error = $"{groupName}: minCount ({minCount}) > maxCount ({maxCount})";
            return false;
        }
        if (subTypes == null || subTypes.Length == 0)
        {
            error = $"{groupName}: 子类型池为空";
            return false;
        }
        float totalWeight = 0f;
        foreach (var s in subTypes)
        {
            // Each subtype needs a non-empty pool with a positive total, even one whose own weight
            // is 0.
            if (s.prefabs == null || s.prefabs.Length == 0)
            {
                error = $"{groupName}/{s.typeName}: Prefab 池为空";
                return false;
            }
            float prefabWeight = 0f;
            foreach (var e in s.prefabs)
            {
                if (e.prefab == null)
                {
                    error = $"{groupName}/{s.typeName}: 存在 null Prefab 条目";
                    return false;
                }
                prefabWeight += e.weight;
            }
            // Checked per subtype, because the second stage of picking draws only from the chosen
            // subtype's pool.
            if (prefabWeight <= 0f)
            {
                error = $"{groupName}/{s.typeName}: 所有权重之和 <= 0";
                return false;
            }
            totalWeight += s.weight;
        }
        if (totalWeight <= 0f)
        {
            error = $"{groupName}: 所有子类型权重之和 <= 0";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Makes the same two-step draw as the overload below but does not report the chosen subtype;
    /// SpawnSeedWaterGroup uses the overload.
    /// </summary>
    public GameObject PickRandom()
    {
        float totalWeight = 0f;
        foreach (var s in subTypes) totalWeight += s.weight;
        float roll = UnityEngine.Random.Range(0f, totalWeight);
        float cumulative = 0f;
        // Defaults to the last subtype for the case where rounding leaves the roll above every
        // cumulative sum.
        SeedWaterSubType selected = subTypes[subTypes.Length - 1];
        foreach (var s in subTypes)
        {
            cumulative += s.weight;
            if (roll <= cumulative)
            {
                selected = s;
                break;
            }
        }
        // The second draw sees only the chosen subtype's prefab weights: a subtype with weight 2
        // out of a total of 3 takes about two thirds of picks however many prefabs it holds.
        float prefabTotalWeight = 0f;
        foreach (var e in selected.prefabs) prefabTotalWeight += e.weight;
        float prefabRoll = UnityEngine.Random.Range(0f, prefabTotalWeight);
        float prefabCumulative = 0f;
        foreach (var e in selected.prefabs)
        {
            prefabCumulative += e.weight;
            if (prefabRoll <= prefabCumulative) return e.prefab;
        }
        return selected.prefabs[selected.prefabs.Length - 1].prefab;
    }

    public GameObject PickRandom(out string subTypeName, out int subTypeIndex)
    {
        float totalWeight = 0f;
        foreach (var s in subTypes) totalWeight += s.weight;
        float roll = UnityEngine.Random.Range(0f, totalWeight);
        float cumulative = 0f;
        // Both outputs start at the last subtype, so they are set even if the loop never breaks.
        subTypeIndex = subTypes.Length - 1;
        SeedWaterSubType selected = subTypes[subTypeIndex];
        for (int i = 0; i < subTypes.Length; i++)
        {
            cumulative += subTypes[i].weight;
            if (roll <= cumulative)
            {
                subTypeIndex = i;
                selected = subTypes[i];
                break;
            }
        }
        // The name is read from the same selection as subTypeIndex, before the prefab draw, so the
        // two outputs always agree.
        subTypeName = selected.typeName;
        float prefabTotalWeight = 0f;
        foreach (var e in selected.prefabs) prefabTotalWeight += e.weight;
        float prefabRoll = UnityEngine.Random.Range(0f, prefabTotalWeight);
        float prefabCumulative = 0f;
        foreach (var e in selected.prefabs)
        {
            prefabCumulative += e.weight;
            if (prefabRoll <= prefabCumulative) return e.prefab;
        }
        return selected.prefabs[selected.prefabs.Length - 1].prefab;
    }
}
