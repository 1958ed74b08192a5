/*
 * These tests check the game's rules: paying rent at the end of the day and the endings, selling
 * jewelry, finding day targets, the crack penalty, looking up prefabs, materials and sprites in
 * ConfigManager, and spending coins. Tests on full game flow start from World.Load and drive
 * input. Rule tests on ConfigManager use FreshConfig, which builds an empty world with a bare
 * ConfigManager. Either way, private config fields are overwritten before the call under test. The
 * helpers at the bottom turn flat number arrays into day targets, make the config and make typed
 * jewelry prefabs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Each row gives the targets as flat day, coins pairs, the starting coins, then the expected
    /// day, coins and ending. In row three the 300 due on day 1 leaves 700. In row four, 299 coins
    /// against 300 keeps every coin and gives a bad ending. In the last row, paying the only target
    /// gives a good ending. In both ending rows, CurrentDay drops to 0.
    /// </summary>
    [Theory]
    [InlineData(new int[0], 1000, 1, 1000, "none")]
    [InlineData(new[] { 3, 500 }, 1000, 1, 1000, "none")]
    [InlineData(new[] { 1, 300, 3, 500 }, 1000, 1, 700, "none")]
    [InlineData(new[] { 1, 300, 3, 500 }, 299, 0, 299, "bad")]
    [InlineData(new[] { 3, 500, 1, 300 }, 300, 1, 0, "none")]
    [InlineData(new[] { 1, 300 }, 300, 0, 0, "good")]
    public void EndOfDayPaysTodaysRentOrEndsTheGame(int[] targets, int coins, int dayAfter, int coinsAfter, string ending)
    {
        World.Load();
        // Replaces whatever targets World.Load brought with the row's pairs, so each row alone
        // decides what is due.
        StandIn.SetField(ConfigManager.Instance, "_dayTargets", Targets(targets));
        DataManager.Instance.currentData.coins = coins;
        var endings = new FlowTests.EndingLog();
        // The listener has to be added before the key press, or an ending sent during it goes
        // unrecorded. It is removed right after so it does not outlive this test.
        MessageManager.Instance().AddListener(endings);
        World.ToWorkshop();

        // In the workshop, pressing A ends the day; that is the step that collects rent.
        World.Key(KeyCode.A);
        MessageManager.Instance().RemoveListener(endings);

        Assert.Equal(dayAfter, GameManager.Instance.CurrentDay);
        Assert.Equal(coinsAfter, DataManager.Instance.Coins);
        // Each recorded ending is mapped to "good" or "bad" and the results are joined. An empty
        // log reads as "none", and two endings would read "good,bad", which fails every row.
        Assert.Equal(ending, endings.Seen.Count == 0 ? "none" : string.Join(",", endings.Seen.Select(good => good ? "good" : "bad")));
        // An ending, good or bad, must put the game into round 3, and no ending must leave it
        // elsewhere.
        Assert.Equal(ending != "none", GameManager.Instance.CurrentRound == 3);
        var canvas = World.Find<Canvas>().transform;
        // Each ending panel is checked as a "(Clone)" child of the Canvas, so only the matching
        // panel may be shown.
        Assert.Equal(ending == "good", canvas.Find("GoodEnding(Clone)") != null);
        Assert.Equal(ending == "bad", canvas.Find("BadEnding(Clone)") != null);
    }

    /// <summary>
    /// The rows pin the rounding: 0.3 still pays 1, 2.5 pays 2 (half rounds to even), 7.6 pays 8,
    /// and zero or negative prices pay nothing.
    /// </summary>
    [Theory]
    [InlineData(0.3f, 1)]
    [InlineData(2.5f, 2)]
    [InlineData(7.6f, 8)]
    [InlineData(0f, 0)]
    [InlineData(-4f, 0)]
    public void SellingAPiecePaysItsRoundedPriceOnlyOnce(float sellPrice, int paid)
    {
        World.Load();
        var gm = GameManager.Instance;
        var piece = new JewelryItemData { type = JadeJewelry.JewelryType.水滴, displayName = "水滴", sellPrice = sellPrice };
        // The piece has not been collected yet, so this sale must leave the starting 2000 coins
        // unchanged.
        gm.SellJewelry(piece);
        Assert.Equal(2000, DataManager.Instance.Coins);

        // The piece becomes sellable only after it is queued and then collected. Of the two sales
        // that follow, only the first pays; CollectedJewelry ends up empty.
        gm.AddPendingJewelry(piece);
        gm.CollectPendingJewelry();
        gm.SellJewelry(piece);
        gm.SellJewelry(piece);

        Assert.Equal(2000 + paid, DataManager.Instance.Coins);
        Assert.Empty(gm.CollectedJewelry);
    }

    /// <summary>
    /// The targets are unordered and include a zero amount on day 3. Day 1 gets day 2's 300 as the
    /// nearest later target. Day 3 skips its zero target and gets day 4's 5000. Day 4 is both due
    /// today and the last target. Day 5 has nothing left and reads all zeros.
    /// </summary>
    [Theory]
    [InlineData(2, true, 300, 2, true, false)]
    [InlineData(1, true, 300, 2, false, false)]
    [InlineData(3, true, 5000, 4, false, false)]
    [InlineData(4, true, 5000, 4, true, true)]
    [InlineData(5, false, 0, 0, false, false)]
    public void DayTargetIsTodaysOrTheNearestLaterOne(int day, bool hasTarget, int amount, int targetDay, bool today, bool last)
    {
        var config = FreshConfig();
        StandIn.SetField(config, "_dayTargets", Targets(new[] { 4, 5000, 2, 300, 3, 0 }));

        var info = config.GetDayTargetInfo(day);

        Assert.Equal((hasTarget, amount, targetDay, today, last),
            (info.hasTarget, info.targetAmount, info.targetDay, info.isRepaymentToday, info.isLastTarget));
    }

    /// <summary>
    /// The rows match 0.02 off per small crack and 0.05 per big crack: 3 × 0.02 + 2 × 0.05 = 0.16
    /// gives 0.84. Twenty big cracks would reach 0, yet the result stops at 0.01.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1f)]
    [InlineData(3, 2, 0.84f)]
    [InlineData(0, 20, 0.01f)]
    [InlineData(40, 30, 0.01f)]
    public void CrackPenaltyFallsPerCrackDownToAFloor(int small, int big, float expected)
    {
        Assert.Equal(expected, FreshConfig().ComputeCrackPenalty(small, big), 4);
    }

    /// <summary>
    /// A type with a prefab gets that prefab. A type without one gets the first entry of the array.
    /// An empty array gives null.
    /// </summary>
    [Fact]
    public void JewelryPrefabFallsBackToTheFirstOrNothing()
    {
        var config = FreshConfig();
        var ring = Jewelry(JadeJewelry.JewelryType.圆镯);
        var clasp = Jewelry(JadeJewelry.JewelryType.平安扣);
        // The ring is listed first on purpose: it is what the 簪子 lookup must fall back to.
        StandIn.SetField(config, "_jewelryPrefabs", new[] { ring, clasp });

        Assert.Same(clasp, config.GetJewelryPrefab(JadeJewelry.JewelryType.平安扣));
        Assert.Same(ring, config.GetJewelryPrefab(JadeJewelry.JewelryType.簪子));
        StandIn.SetField(config, "_jewelryPrefabs", new JadeJewelry[0]);
        Assert.Null(config.GetJewelryPrefab(JadeJewelry.JewelryType.平安扣));
    }

    /// <summary>
    /// Materials are searched across the jade config's groups, and one trailing " (Instance)" is
    /// ignored. A double suffix, a missing name and the two built-in sprite material names all give
    /// null, even though the built-in ones are in the config. Sprites are found by exact name only,
    /// taken from the renderers on the group prefabs.
    /// </summary>
    [Fact]
    public void SpritesAndMaterialsAreFoundByNameWithoutInstanceSuffixExceptBuiltIns()
    {
        var config = FreshConfig();
        var jade = ScriptableObject.CreateInstance<JadeiteRoughConfig>();
        var bo = new Material { name = "BoMaterial" };
        var layer = StandIn.CreatePrefab("BoLayer");
        layer.AddComponent<SpriteRenderer>().sprite = Scenes.BlankSprite("BoSprite", 4, 4);
        // Only the seed-water subtype brings a material and a prefab with a sprite, so it is the
        // only source of the names found as present.
        jade.seedWaterGroup.subTypes = new[] { new SeedWaterSubType { material = bo, prefabs = new[] { new WeightedSpriteEntry { prefab = layer } } } };
        jade.colorBandGroup.material = new Material { name = "Sprites-Default" };
        jade.crackGroup.material = new Material { name = "Sprite-Lit-Default" };
        StandIn.SetField(config, "_jadeConfig", jade);

        Assert.Same(bo, config.GetMaterial("BoMaterial"));
        Assert.Same(bo, config.GetMaterial("BoMaterial (Instance)"));
        Assert.Null(config.GetMaterial("BoMaterial (Instance) (Instance)"));
        Assert.Null(config.GetMaterial("Sprites-Default"));
        Assert.Null(config.GetMaterial("Sprite-Lit-Default (Instance)"));
        Assert.Null(config.GetMaterial("Missing"));
        Assert.Equal("BoSprite", config.GetSprite("BoSprite").name);
        Assert.Null(config.GetSprite("BoSprite (Instance)"));
        Assert.Null(config.GetSprite(""));
    }

    /// <summary>
    /// Coins start at 2000. Amounts above the balance, zero and negative amounts are refused and
    /// nothing is taken. Spending the exact balance succeeds and leaves 0.
    /// </summary>
    [Theory]
    [InlineData(2001, false, 2000)]
    [InlineData(0, false, 2000)]
    [InlineData(-5, false, 2000)]
    [InlineData(2000, true, 0)]
    public void SpendCoinsTakesOnlyPositiveAffordableAmounts(int amount, bool spent, int left)
    {
        World.Fresh();
        var data = DataManager.Instance;

        Assert.Equal(spent, data.SpendCoins(amount));
        Assert.Equal(left, data.Coins);
    }

    /// <summary>
    /// Pairs each day with the coins that follow it. The array needs an even length, because a lone
    /// last value would make t[1] throw.
    /// </summary>
    static DayTargetItem[] Targets(int[] dayAndCoins) =>
        dayAndCoins.Chunk(2).Select(t => new DayTargetItem { day = t[0], targetCoins = t[1] }).ToArray();

    /// <summary>
    /// Builds an empty world and a ConfigManager on its own GameObject. The rule tests then write
    /// its private fields directly.
    /// </summary>
    static ConfigManager FreshConfig()
    {
        World.Fresh();
        return new GameObject("ConfigManager").AddComponent<ConfigManager>();
    }

    /// <summary>
    /// The prefab is named after the type, and the private type field is set, so GetJewelryPrefab
    /// can match it.
    /// </summary>
    static JadeJewelry Jewelry(JadeJewelry.JewelryType type)
    {
        var jewelry = StandIn.CreatePrefab(type.ToString()).AddComponent<JadeJewelry>();
        StandIn.SetField(jewelry, "_jewelryType", type);
        return jewelry;
    }
}
