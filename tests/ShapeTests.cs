/*
 * These tests cover jade shapes on rough stones: whether a shape fits, capturing its layers, its
 * blueprint value, and the full path from a submitted shape to a jewelry piece. That piece is
 * shown the next round and sold. PlaceShape makes a copy of the first shape prefab at an offset
 * from a stone and ties it to that stone through _sourceJade. Every fit and overlap check depends
 * on that link.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ShapeTests
{
    static JadeShape PlaceShape(JadeiteRough stone, float dx, float dy)
    {
        // dx and dy are world-unit offsets from the stone's position, and z stays the same.
        var shape = Object.Instantiate(ConfigManager.Instance.ShapePrefabs[0], stone.transform.position + new Vector3(dx, dy, 0f), Quaternion.identity);
        shape._sourceJade = stone.gameObject;
        return shape;
    }

    [Fact]
    public void ShapeOnStoneBecomesJewelryShownNextDayAndSold()
    {
        World.Load();
        World.ToWorkshop();
        var stone = World.Find<JadeiteRough>("Stone1");
        var shape = PlaceShape(stone, 0.6f, 0.3f);
        Assert.True(shape.CanFit(stone, out _));
        // Layers are captured before the value is computed, and both happen before the shape is
        // submitted.
        shape.CaptureShapeData();
        shape.ComputeBlueprintValue();
        Assert.True(shape.BlueprintTotalValue > 0f);
        float price = shape.JadeJewelry.SellPrice;
        Assert.True(price > 0f);

        GameManager.Instance.SubmitJadeShapes(new[] { shape });
        // Ending the day and waiting 1.5 seconds moves to round 2. That use up the stone and shows
        // the new piece on the display.
        World.Click("EndToday");
        World.Seconds(1.5f);

        Assert.Equal(2, GameManager.Instance.CurrentRound);
        // Uses Unity's == on objects, which is true for a destroyed stone.
        Assert.True(stone == null);
        var item = Assert.Single(GameManager.Instance.CollectedJewelry);
        var piece = Assert.Single(World.Find<JewelryDisplayGenerator>().GetComponentsInChildren<JadeJewelry>());
        Assert.Equal(JadeJewelry.JewelryType.平安扣, piece.Type);
        var layers = piece.transform.Find("JadeLayers").GetComponentsInChildren<SpriteRenderer>();
        // The finished piece has one renderer per captured layer, and each renderer is named after
        // its sprite.
        Assert.Equal(shape.LayerData.Length, layers.Length);
        Assert.All(layers, r => Assert.Equal(r.name, r.sprite.name));
        Assert.Contains(layers, r => r.sharedMaterial.name == "SeedWaterBoMaterial");
        Assert.Contains(layers, r => r.sharedMaterial.name == "ColorBandMaterial");

        int coins = DataManager.Instance.Coins;
        GameManager.Instance.SellJewelry(item);
        World.Frames();
        // The payment is the price read before submission, rounded to whole coins. The sold piece
        // also leaves the display.
        Assert.Equal(coins + Mathf.RoundToInt(price), DataManager.Instance.Coins);
        Assert.Empty(World.Find<JewelryDisplayGenerator>().GetComponentsInChildren<JadeJewelry>());
    }

    [Fact]
    public void AShapeOverNoLayersIsWorthNothing()
    {
        World.Load();
        var shape = Object.Instantiate(ConfigManager.Instance.ShapePrefabs[0]);
        shape.ComputeBlueprintValue();
        Assert.Equal(0f, shape.BlueprintTotalValue);
    }

    /// <summary>
    /// In row one, Stone1 moved by 0.9 goes past the shell. In row two, Stone2 at 0.3 covers a big
    /// crack. In row three, a shape already tied to the same stone overlaps. In row four, the same
    /// overlap tied to Stone3 is allowed. A refused shape captures no layer data.
    /// </summary>
    [Theory]
    [InlineData("Stone1", 0.9f, 0f, null, "套形区域超出石壳层范围")]
    [InlineData("Stone2", 0f, 0.3f, null, "套形范围内存在大裂")]
    [InlineData("Stone1", 0f, 0f, "Stone1", "套形区域与其他套形重叠")]
    [InlineData("Stone1", 0f, 0f, "Stone3", null)]
    public void CanFitRefusesOutsideShellBigCrackAndOverlapOnSameStone(string stoneName, float dx, float dy, string otherSource, string reason)
    {
        World.Load();
        var stone = World.Find<JadeiteRough>(stoneName);
        if (otherSource != null)
            PlaceShape(stone, dx, dy)._sourceJade = World.Find<JadeiteRough>(otherSource).gameObject;
        var shape = PlaceShape(stone, dx, dy);

        Assert.Equal(reason == null, shape.CanFit(stone, out string why));
        Assert.Equal(reason, why);
        shape.CaptureShapeData();
        // When LayerData is null, ?. gives null and the comparison is false, so null counts the
        // same as empty.
        Assert.Equal(reason == null, shape.LayerData?.Length > 0);
    }
}
