/// <summary>
/// Serializable record of one finished jewelry piece; sourceRough is skipped when the object is
/// serialized.
/// </summary>
[System.Serializable]
public class JewelryItemData
{
    public JadeLayerData[] layers;
    public JadeJewelry.JewelryType type;
    public string displayName;
    public float sellPrice;
    public int processedDay;

    [System.NonSerialized]
    public JadeiteRough sourceRough;
}
