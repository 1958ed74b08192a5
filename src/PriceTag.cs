/*
 * Shows a price as the nearest whole number, so 19.6 reads as 20, and does nothing when no text is
 * assigned.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// 价格标签：在文本上显示取整后的价格
/// </summary>
public class PriceTag : MonoBehaviour
{
    [Tooltip("价格文本")]
    [SerializeField] private TMP_Text _priceText;

    /// <summary>
    /// 设置并显示价格（四舍五入为整数）
    /// </summary>
    public void SetPrice(float price)
    {
        if (_priceText != null)
            _priceText.text = Mathf.RoundToInt(price).ToString();
    }
}
