/*
 * Turns a rough stone's internal layers and shell cracks into a quality bonus, then into either a
 * fixed value or a randomized sell price. Both public methods read ConfigManager's base area price
 * and call GetQualityBonus. Evaluate scales the base by 1 + bonus, while Calculate passes the
 * bonus to RollCoefficient, which draws a coefficient from a range shifted by the bonus. Calculate
 * can therefore return a different price for the same stone on each call, whereas Evaluate is
 * repeatable.
 */
using UnityEngine;

/// <summary>
/// 翡翠价格计算器。
///
/// 估值公式：
///   value = areaPrice × (1 + qualityBonus)
///
/// 出售价格公式：
///   price = areaPrice × coefficient
///
/// 概率系数公式：
///   effectiveMin = max(下界 - 0.5 × qualityBonus, 0.5)
///   effectiveMax = 上界 + qualityBonus
///   if (effectiveMin > effectiveMax) effectiveMin = effectiveMax
///   coefficient = max(random(effectiveMin, effectiveMax), CoefficientFloor)
///
/// 其中：
///   qualityBonus = ColorBandCount × 0.1 + BoCount × 0.5 + NuoCount × 0.1 + ShellCrackCount × (-0.2)
/// </summary>
public static class JadePriceCalculator
{
    #region 价值系数权重（调整这些值即可微调价格）

    /// <summary>彩带每条增加系数。</summary>
    private const float ColorBandWeight = 0.1f;

    /// <summary>玻层每层增加系数。</summary>
    private const float BoWeight = 0.5f;

    /// <summary>糯层每层增加系数（与彩带相同）。</summary>
    private const float NuoWeight = 0.1f;

    /// <summary>外壳裂纹每条减少系数（负值）。</summary>
    private const float ShellCrackWeight = -0.2f;

    #endregion

    #region Public API

    /// <summary>
    /// 根据翡翠原矿的层信息、外壳裂纹和面积计算出售价格。
    /// 公式：price = areaPrice × 概率系数
    /// </summary>
    public static float Calculate(JadeiteRough jadeiteRough)
    {
        if (jadeiteRough == null)
        {
            Debug.LogWarning("[JadePriceCalculator] JadeiteRough 为 null，返回 0");
            return 0f;
        }

        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        if (config == null)
        {
            Debug.LogWarning("[JadePriceCalculator] ConfigManager 不可用，返回 0");
            return 0f;
        }

        // The bonus is recomputed from the stone's current children on every call, so layers added
        // or removed since an earlier call are reflected.
        float qualityBonus = GetQualityBonus(jadeiteRough); // 调用私有方法计算该翡翠的qualityBonus
        float coeff = RollCoefficient(qualityBonus); // 用得到的bonus计算最终概率系数

        return config.BaseAreaPrice * coeff;
    }

    /// <summary>
    /// 根据翡翠原矿的层信息、外壳裂纹和面积计算理论上的总金额（未扣除概率损耗）。
    /// </summary>
    public static float Evaluate(JadeiteRough jadeiteRough)
    {
        if (jadeiteRough == null)
        {
            Debug.LogWarning("[JadePriceCalculator] JadeiteRough 为 null，返回 0");
            return 0f;
        }

        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        if (config == null)
        {
            Debug.LogWarning("[JadePriceCalculator] ConfigManager 不可用，返回 0");
            return 0f;
        }

        float qualityBonus = GetQualityBonus(jadeiteRough); // 计算该翡翠的bonus
        // With one Bo layer, two color bands and one shell crack, the bonus is 0.5 + 0.2 − 0.2 =
        // 0.5, so the value is 1.5 × BaseAreaPrice. A negative bonus brings the value below the
        // base.
        return config.BaseAreaPrice * (1f + qualityBonus); // 返回非概率化基准值
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 扫描组件下的所有 JadeLayout 和 ShellCrack，累加各层价值系数与裂纹修正。
    /// 公式：qualityBonus = 彩带数 × ColorBandWeight + 玻数 × BoWeight
    ///       + 糯数 × NuoWeight + 裂数 × ShellCrackWeight
    /// </summary>
    private static float GetQualityBonus(JadeiteRough jadeiteRough)
    {
        if (jadeiteRough == null)
        {
            return 0f;
        }

        // Only direct children of the three group roots are counted; a root returned as null adds
        // nothing.
        jadeiteRough.GetGroupRoots(
            out Transform seedWaterRoot, out Transform colorBandRoot, out Transform crackRoot);

        float qualityBonus = 0f;

        // 玻和糯增加bonus
        if (seedWaterRoot != null)
        {
            for (int i = 0; i < seedWaterRoot.childCount; i++)
            {
                JadeLayout layout = seedWaterRoot.GetChild(i).GetComponent<JadeLayout>();
                if (layout == null) continue;

                // Seed water grades other than Bo and Nuo add nothing to the bonus.
                switch (layout.ZhongShui)
                {
                    case JadeZhongShui.Bo:
                        qualityBonus += BoWeight;
                        break;
                    case JadeZhongShui.Nuo:
                        qualityBonus += NuoWeight;
                        break;
                }
            }
        }

        // 彩带乘以0.1增加bonus
        if (colorBandRoot != null)
        {
            for (int i = 0; i < colorBandRoot.childCount; i++)
            {
                JadeLayout layout = colorBandRoot.GetChild(i).GetComponent<JadeLayout>();
                // Each child that has a JadeLayout counts once, whatever its own properties are.
                if (layout != null) qualityBonus += ColorBandWeight;
            }
        }

        // 裂缝减少bonus
        if (crackRoot != null)
        {
            for (int i = 0; i < crackRoot.childCount; i++)
            {
                ShellCrack crack = crackRoot.GetChild(i).GetComponent<ShellCrack>();
                // Each ShellCrack child subtracts 0.2, so three cracks with no other layers give a
                // bonus of -0.6.
                if (crack != null) qualityBonus += ShellCrackWeight;
            }
        }

        return qualityBonus;
    }

    /// <summary>有效下界的最小值。</summary>
    private const float EffectiveMinFloor = 0.5f;
    /// <summary>Bonus 每点对下界的侵蚀比例。</summary>
    private const float QualityLowerMultiplier = 0.5f;

    /// <summary>
    /// 根据 qualityBonus 计算最终概率系数。
    /// 下界按 qualityBonus 的一半后退（不低于 EffectiveMinFloor），
    /// 上界按 qualityBonus 前进，结果不低于 CoefficientFloor。
    /// </summary>
    private static float RollCoefficient(float qualityBonus)
    {
        // Config is used without a null check, relying on Calculate having confirmed it exists.
        // The bonus moves the lower bound down at half rate and the upper bound up at full rate.
        ConfigManager config = SingletonMono<ConfigManager>.Instance;
        float effectiveMin = config.LowerBound - QualityLowerMultiplier * qualityBonus;
        float effectiveMax = config.UpperBound + qualityBonus;

        // 确保 effectiveMin 不低于概率下界
        effectiveMin = Mathf.Max(effectiveMin, EffectiveMinFloor);

        // 防止软下界后退产生反转
        if (effectiveMin > effectiveMax)
        {
            // An inverted range collapses to one value. In the -0.6 example both ends become 0.6,
            // so the roll always yields 0.6. The same happens when the 0.5 floor rises above a low
            // upper bound.
            effectiveMin = effectiveMax;
        }

        // Unity's float Random.Range can return either end of the range.
        float result = Random.Range(effectiveMin, effectiveMax);

        // 最终保障：不低于概率下界（合理边际下界）
        return Mathf.Max(result, config.CoefficientFloor);
    }

    #endregion
}
