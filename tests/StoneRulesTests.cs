/*
 * These tests pin the rules for stones: the price bonus and random coefficient, generation
 * repeated from a seed, scratching the shell and counting pixels, auto-complete, revealing cracks
 * and stone value, bids at progress checkpoints, and customer visits. Config resets the world and
 * adds a camera and a ConfigManager with chosen fields. Rough builds a stone with three group
 * roots. Layout adds a layer child with one value point. Shell adds a 20×20 px shell sprite on
 * top. The bid and visit tests instead load the full game and drive its UI.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class StoneRulesTests
{
    /// <summary>
    /// SetParent with false keeps the new object's identity local transform, so the child sits
    /// exactly on the parent's origin.
    /// </summary>
    static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    static void Config(params (string field, object value)[] fields)
    {
        World.Fresh();
        // The camera sits 10 units back from z 0, so Stamp can turn world points into screen
        // points.
        new GameObject("Main Camera", typeof(Camera)).transform.position = new Vector3(0f, 0f, -10f);
        var config = new GameObject("ConfigManager").AddComponent<ConfigManager>();
        // Each pair writes a private field by name, so the boxed value must have the field's type;
        // for example, floats need the f suffix.
        foreach (var (field, value) in fields) StandIn.SetField(config, field, value);
    }

    static void Layout(Transform root, JadeLayoutType type, JadeZhongShui zhongShui = JadeZhongShui.Dou,
        CrackSize crack = CrackSize.SmallCrack, Vector2 at = default, bool shellCrack = false)
    {
        // The child is named after its layout type, which is what LayerSignature and other lookups
        // see.
        var go = Child(root, type.ToString()).gameObject;
        go.transform.localPosition = at;
        if (shellCrack) go.AddComponent<ShellCrack>();
        var layout = go.AddComponent<JadeLayout>();
        // One value point of radius 0.15 sits on the layer's origin. At 10 px per unit that is
        // about 1.5 px, used by the crack and value tests.
        StandIn.SetField(layout, "_valuePoints", new[] { new JadeLayout.ValuePoint { localPosition = Vector2.zero, radius = 0.15f } });
        StandIn.SetField(layout, "_layoutType", type);
        StandIn.SetField(layout, "_zhongShui", zhongShui);
        StandIn.SetField(layout, "_crackSize", crack);
    }

    /// <summary>A rough stone with its three group roots; fill adds layers to (seed water, colour bands, cracks).</summary>
    static JadeiteRough Rough(System.Action<Transform, Transform, Transform> fill = null)
    {
        var stone = new GameObject("Stone").transform;
        var placement = new JadeiteRough.PlacementConfig
        {
            seedWaterRoot = Child(stone, "SeedWater"),
            colorBandRoot = Child(stone, "ColorBand"),
            crackRoot = Child(stone, "Crack"),
        };
        // fill runs before JadeiteRough is added, so the layer children already exist when the
        // component appears. Its placement is written right after.
        fill?.Invoke(placement.seedWaterRoot, placement.colorBandRoot, placement.crackRoot);
        var rough = stone.gameObject.AddComponent<JadeiteRough>();
        StandIn.SetField(rough, "_placement", placement);
        return rough;
    }

    static JadeiteRough Layers(int bo, int nuo, int dou, int bands, int shellCracks) => Rough((seed, band, crack) =>
    {
        for (int i = 0; i < bo; i++) Layout(seed, JadeLayoutType.SeedWater, JadeZhongShui.Bo);
        for (int i = 0; i < nuo; i++) Layout(seed, JadeLayoutType.SeedWater, JadeZhongShui.Nuo);
        for (int i = 0; i < dou; i++) Layout(seed, JadeLayoutType.SeedWater, JadeZhongShui.Dou);
        for (int i = 0; i < bands; i++) Layout(band, JadeLayoutType.ColorBand);
        for (int i = 0; i < shellCracks; i++) Layout(crack, JadeLayoutType.Crack, shellCrack: true);
    });

    /// <summary>
    /// Each row is the counts of Bo, Nuo and Dou seed water, colour bands and shell cracks, then
    /// the expected bonus. On a base of 100, row one expects 190, and row four, where shell cracks
    /// outweigh a Bo, expects 70.
    /// </summary>
    [Theory]
    [InlineData(2, 0, 0, 1, 1, 0.9f)]
    [InlineData(0, 1, 2, 0, 0, 0.1f)]
    [InlineData(0, 0, 0, 3, 0, 0.3f)]
    [InlineData(1, 0, 0, 0, 4, -0.3f)]
    public void EvaluateAddsTheQualityBonusOfBoNuoColourBandsAndShellCracks(int bo, int nuo, int dou, int bands, int cracks, float bonus)
    {
        Config();
        Assert.Equal(100f * (1f + bonus), JadePriceCalculator.Evaluate(Layers(bo, nuo, dou, bands, cracks)), 3);
    }

    /// <summary>
    /// The rows give the bounds and the lowest and highest price expected over 200 seeds. A bare
    /// stone with 0.8 and 1.5 spans 80 to 150. A low window of 0.2 to 0.6 still comes out at 50 to
    /// 60. Five or ten shell cracks shrink the range to one value, 50 or 10.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0.8f, 1.5f, 80f, 150f)]
    [InlineData(2, 0, 0.8f, 1.5f, 50f, 250f)]
    [InlineData(0, 0, 0.2f, 0.6f, 50f, 60f)]
    [InlineData(0, 5, 0.8f, 1.5f, 50f, 50f)]
    [InlineData(0, 10, 0.8f, 1.5f, 10f, 10f)]
    public void CalculateRollsTheCoefficientBetweenBonusShiftedBoundsAndTheFloors(int bo, int cracks, float lower, float upper, float min, float max)
    {
        Config(("_lowerBound", lower), ("_upperBound", upper));
        var rough = Layers(bo, 0, 0, 0, cracks);
        // Reseeding before each draw ties every sample to its seed, so the observed min and max
        // are the same on every run.
        var prices = Enumerable.Range(0, 200).Select(seed =>
        {
            Random.InitState(seed);
            return JadePriceCalculator.Calculate(rough);
        }).ToArray();
        // The extremes only need to come near the bounds. For 80 to 150 the slack is 70 × 0.1 +
        // 0.01 = 7.01.
        float slack = (max - min) * 0.1f + 0.01f;
        Assert.InRange(prices.Min(), min - 0.01f, min + slack);
        Assert.InRange(prices.Max(), max - slack, max + 0.01f);
    }

    /// <summary>
    /// Gives each child of every group root as name@localPosition/z-angle, with the angle to three
    /// decimals. A missing root is skipped.
    /// </summary>
    static string LayerSignature(JadeiteRough stone)
    {
        stone.GetGroupRoots(out var seed, out var band, out var crack);
        return string.Join(";", new[] { seed, band, crack }.Where(r => r != null)
            .SelectMany(r => Enumerable.Range(0, r.childCount).Select(r.GetChild))
            .Select(t => $"{t.name}@{t.localPosition}/{t.localRotation.eulerAngles.z:0.###}"));
    }

    [Fact]
    public void GenerateRepeatsLayersAndPriceFromItsSeedAndLeavesTheGlobalRandomSequenceAlone()
    {
        World.Load();
        var stone = World.Find<JadeiteRough>("Stone1");
        string layers = LayerSignature(stone);
        float price = stone.PurchasePrice;
        Assert.NotEqual("", layers);

        // The first value after seed 99 is recorded, then the seed is reset before Generate. The
        // next value matches only if Generate leaves Unity's global random state where it found
        // it.
        Random.InitState(99);
        float next = Random.value;
        Random.InitState(99);
        stone.Generate();
        Assert.Equal(next, Random.value);
        // Object.Destroy takes effect at frame end, so frames are run before comparing layers, and
        // old children must be gone.
        World.Frames();
        Assert.Equal(layers, LayerSignature(stone));
        Assert.Equal(price, stone.PurchasePrice);
    }

    [Fact]
    public void ALayerPrefabWithoutARendererStillLetsTheStoneGenerateAndPriceItself()
    {
        Config();
        var prefab = StandIn.CreatePrefab("Band");
        StandIn.SetField(prefab.AddComponent<JadeLayout>(), "_layoutType", JadeLayoutType.ColorBand);
        var config = ScriptableObject.CreateInstance<JadeiteRoughConfig>();
        // Only the colour-band group is on, at probability 1, so the single prefab without a
        // renderer is sure to be used.
        config.seedWaterGroup.enabled = config.crackGroup.enabled = false;
        config.colorBandGroup.groupProbability = 1f;
        config.colorBandGroup.prefabs = new[] { new WeightedSpriteEntry { prefab = prefab } };
        var rough = Rough();
        StandIn.SetField(rough, "_config", config);
        bool generated = false;
        rough.OnGenerated += () => generated = true;

        // Generation happens during these frames, and the test passes only if it still finishes
        // with a layer and a price.
        World.Frames();
        Assert.True(generated);
        Assert.True(rough.GeneratedCount > 0 && rough.PurchasePrice > 0f);
    }

    // ---- ShellScratchReveal on a 20x20 px (2x2 units) shell; one click stamps a 6x6 px square ----

    static ShellScratchReveal Shell(float autoComplete, System.Action<Transform, Transform, Transform> fill = null,
        System.Action<ShellScratchReveal> beforeStart = null)
    {
        // The shell sprite is 20×20 px at 10 px per unit, so it covers 2×2 world units and holds
        // 400 pixels.
        Config(("_autoCompleteScratchRatio", autoComplete));
        var rough = Rough(fill);
        var shellGo = Child(rough.transform, "Shell").gameObject;
        shellGo.AddComponent<SpriteRenderer>().sprite = Scenes.BlankSprite("Shell", 20, 20, 10f);
        var shell = shellGo.AddComponent<ShellScratchReveal>();
        StandIn.SetField(shell, "_jadeiteRough", rough);
        shell.brushTexture = Scenes.BlankSprite("Brush", 4, 4).texture;
        // Changes made here, such as editing the texture or scaling the stone, are in place before
        // the first frames, when the components run their setup.
        beforeStart?.Invoke(shell);
        World.Frames();
        // Scratching stays off until it is enabled here, after the first frames.
        shell.SetScratchingEnabled(true);
        return shell;
    }

    /// <summary>
    /// Moves the mouse to the screen point of a world position and clicks once, giving exactly one
    /// stamp.
    /// </summary>
    static void Stamp(float x, float y)
    {
        World.Mouse(World.OnScreen(new Vector3(x, y, 0f)));
        World.Button(0, true);
        World.Button(0, false);
    }

    /// <summary>
    /// One stamp at the centre opens 6×6 = 36 px. A repeat on the same pixels adds nothing. Stamps
    /// 0.6 units (6 px) apart sit edge to edge. Three distinct stamps (108/400) do not fire the
    /// event, the fourth (144/400) fires it once, and a fifth does not fire it again.
    /// </summary>
    [Fact]
    public void OpenedRatioCountsEachPixelOnceAndTheThresholdEventFiresOnce()
    {
        var shell = Shell(0f);
        int fired = 0;
        shell.onThresholdReached.AddListener(() => fired++);

        Stamp(0f, 0f);
        Stamp(0f, 0f);
        Assert.Equal(36f / 400f, shell.OpenedRatio, 4);
        Stamp(-0.6f, -0.6f);
        Stamp(0.6f, -0.6f);
        Assert.Equal(0, fired);
        Stamp(-0.6f, 0.6f);
        Assert.Equal(144f / 400f, shell.OpenedRatio, 4);
        Assert.Equal(1, fired);
        Stamp(0.6f, 0.6f);
        Assert.Equal(1, fired);
    }

    /// <summary>
    /// With a ratio of 0.2, two stamps (72/400 = 0.18) stay below it, while three (108/400 = 0.27)
    /// open the whole shell, giving a ratio of 1. A ratio of 0 turns auto-complete off, so three
    /// stamps stay at 0.27.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 2, 72f / 400f)]
    [InlineData(0.2f, 3, 1f)]
    [InlineData(0f, 3, 108f / 400f)]
    public void ScratchingPastTheConfiguredRatioOpensTheWholeShell(float autoComplete, int stamps, float ratio)
    {
        var shell = Shell(autoComplete);
        foreach (var x in new[] { -0.6f, 0f, 0.6f }.Take(stamps)) Stamp(x, 0f);
        Assert.Equal(ratio, shell.OpenedRatio, 4);
    }

    [Fact]
    public void HalfStrengthStampsWearDownWholeBlocksAndFaintEdgePixelsStayOutOfTheRatio()
    {
        var shell = Shell(0f);
        // With blocks of 2 px, two half-strength stamps must fully clear their blocks, so a third
        // stamp at full strength opens nothing new.
        shell.SetBlockSize(2);
        shell.brushStrength = 0.5f;
        Stamp(0f, 0f);
        Stamp(0f, 0f);
        float opened = shell.OpenedRatio;
        shell.brushStrength = 1f;
        Stamp(0f, 0f);
        Assert.Equal(opened, shell.OpenedRatio);

        // the left half of the shell is below validAlphaThreshold: a brush over everything opens exactly the right half
        shell = Shell(0f, beforeStart: s =>
        {
            // The left ten columns get alpha 0.05, too faint to count as shell, which leaves 200
            // countable pixels.
            var tex = s.GetComponent<SpriteRenderer>().sprite.texture;
            for (int y = 0; y < 20; y++)
                for (int x = 0; x < 10; x++) tex.SetPixel(x, y, new Color(1f, 1f, 1f, 0.05f));
        });
        // A radius of 2 world units covers the whole 2×2 shell, so every countable pixel opens and
        // the ratio is exactly 1.
        shell.brushRadius = 2f;
        Stamp(0f, 0f);
        Assert.Equal((200, 1f), (shell.TotalScratchablePixels, shell.OpenedRatio));
    }

    [Fact]
    public void TheBrushCoversItsWorldRadiusOnAScaledStone()
    {
        // Doubling the stone's scale stretches the 20 px across 4 units, or 5 px per unit. The
        // brush keeps its 0.6 world units, which is 3×3 px, so 9/400 opens.
        var shell = Shell(0f, beforeStart: s => s.transform.parent.localScale = new Vector3(2f, 2f, 1f));
        Stamp(0f, 0f);
        Assert.Equal(9f / 400f, shell.OpenedRatio, 4);
    }

    [Fact]
    public void ResetRestoresTheUnscratchedShellAndDoesNothingBeforeAwake()
    {
        var shell = Shell(0f);
        Stamp(0f, 0f);
        // Reset must bring back the full-alpha texture, a ratio of 0 and all 400 pixels as
        // countable.
        shell.Reset();
        World.Frames();
        Assert.Equal((0f, 400), (shell.OpenedRatio, shell.TotalScratchablePixels));
        Assert.All(shell.RuntimeTexture.GetPixels(), c => Assert.Equal(1f, c.a));

        var inactive = new GameObject("Shell", typeof(SpriteRenderer));
        inactive.SetActive(false);
        // This object is inactive, so the component's Awake has not run; the test only needs Reset
        // not to throw.
        inactive.AddComponent<ShellScratchReveal>().Reset();
    }

    [Fact]
    public void ACrackPointSpanningManyBlocksCountsOnceAcrossStamps()
    {
        // The small crack's point sits at the centre. The big crack's point sits at (0.6, 0.6),
        // far enough that only the third stamp reaches it.
        var shell = Shell(0f, (seed, band, crack) =>
        {
            Layout(crack, JadeLayoutType.Crack, crack: CrackSize.SmallCrack);
            Layout(crack, JadeLayoutType.Crack, crack: CrackSize.BigCrack, at: new Vector2(0.6f, 0.6f));
        });

        // The stamps at -0.3 and 0.3 each cover part of the small crack's point, and the second
        // must not count it again.
        Stamp(-0.3f, 0f);
        Assert.Equal((1, 0), (shell.RevealedSmallCrack, shell.RevealedBigCrack));
        Stamp(0.3f, 0f);
        Assert.Equal((1, 0), (shell.RevealedSmallCrack, shell.RevealedBigCrack));
        Stamp(0.6f, 0.6f);
        Assert.Equal((1, 1), (shell.RevealedSmallCrack, shell.RevealedBigCrack));
        // One small crack and one big crack give 1 − 0.02 − 0.05 = 0.93.
        Assert.Equal(1f - 0.02f - 0.05f, shell.CrackPenaltyCoefficient, 4);
    }

    // value = ((1 - r) * price * risk + r * revealed) * crack, risk = (revealed / blocks / 2) * (2 - r);
    // one stamp opens 36 blocks (r = 0.09): the 16 where a Bo point lies are worth 11 (bo 10 + 1), the rest 0 (no risk term then).
    [Theory]
    [InlineData("", 0, 1f, 0f)]
    [InlineData("", 1, 0.91f, 0f)]
    [InlineData("small", 1, 0.91f * 0.98f, 0f)]
    [InlineData("bo", 1, 0.91f * 176f / 72f * 1.91f, 0.09f * 176f)]
    public void StoneValueBlendsThePriceByRiskWithTheRevealedValueAndCracks(string layer, int stamps, float perPrice, float constant)
    {
        var shell = Shell(0f, (seed, band, crack) =>
        {
            if (layer == "small") Layout(crack, JadeLayoutType.Crack);
            if (layer == "bo") Layout(seed, JadeLayoutType.SeedWater, JadeZhongShui.Bo);
        });
        for (int i = 0; i < stamps; i++) Stamp(0f, 0f);
        Assert.Equal(perPrice * shell.PurchasePrice + constant, shell.StoneValue, 2);
    }

    // ---- BidManager, in the workshop with a focused stone; progress reported as the shell reports it ----

    static ShellScratchReveal FocusForBids(int maxOffers, bool closeTutorial = true)
    {
        World.Load();
        // The per-stone offer limit is set before the workshop opens.
        StandIn.SetField(ConfigManager.Instance, "_bidMaxOffersPerStone", maxOffers);
        // When the tutorial is left open, only a frame runs, so the dialog is still up for the
        // no-bid test.
        if (closeTutorial) World.Click("Close");
        else World.Frames();
        World.Click("Complete");
        var stone = World.Find<JadeiteRough>("Stone2");
        World.Focus(stone);
        return stone.GetComponentInChildren<ShellScratchReveal>();
    }

    /// <summary>
    /// Progress is sent straight through the shell's progress event. An open offer shows up as a
    /// Cancel button, which is clicked so the next call starts clear.
    /// </summary>
    static bool Offered(ShellScratchReveal shell, float ratio, float chance = 1f)
    {
        StandIn.SetField(ConfigManager.Instance, "_bidChancePerCheckpoint", chance);
        shell.onProgressChanged.Invoke(ratio);
        bool offered = World.HasButton("Cancel");
        if (offered) World.Click("Cancel");
        return offered;
    }

    /// <summary>
    /// In row one (limit 0), jumping to 0.65 brings one offer, and the small steps after it bring
    /// none. In row two, a limit of 2 allows 0.25 and 0.45 but not 0.65. In row three, 0.25 rolls
    /// at chance 0; 0.3 then brings nothing and 0.45 brings an offer.
    /// </summary>
    [Theory]
    [InlineData(0, "0.65 0.66 0.67 0.68", "1000")]
    [InlineData(2, "0.25 0.45 0.65", "110")]
    [InlineData(0, "0.25- 0.3 0.45", "001")]
    public void BidsComeFromTheHighestNewCheckpointWithinThePerStoneLimit(int maxOffers, string ratios, string offers)
    {
        var shell = FocusForBids(maxOffers);
        // A ratio ending in "-" is sent with chance 0. InvariantCulture makes "0.25" parse with a
        // dot in any locale.
        string seen = string.Concat(ratios.Split(' ').Select(r =>
            Offered(shell, float.Parse(r.TrimEnd('-'), CultureInfo.InvariantCulture), r.EndsWith("-") ? 0f : 1f) ? '1' : '0'));
        Assert.Equal(offers, seen);
    }

    [Fact]
    public void NoBidWhileADialogIsOpenAndThePassedCheckpointWaits()
    {
        var shell = FocusForBids(3, closeTutorial: false);
        // While the tutorial dialog is open, passing 0.25 brings no offer. After it is closed,
        // 0.26 brings one.
        Assert.False(Offered(shell, 0.25f));
        World.Click("Close");
        Assert.True(Offered(shell, 0.26f));
    }

    // ---- CustomerVisitManager ----

    static JewelryItemData[] Collect(int pieces, float interval = 15f)
    {
        // Setting the visit interval's min and max to the same value fixes when the first customer
        // comes. The pieces are queued and collected before the workshop opens, so they count for
        // today.
        World.Load();
        StandIn.SetField(ConfigManager.Instance, "_visitIntervalMin", interval);
        StandIn.SetField(ConfigManager.Instance, "_visitIntervalMax", interval);
        var items = Enumerable.Range(0, pieces).Select(i => new JewelryItemData { displayName = "P" + i, sellPrice = 10f }).ToArray();
        foreach (var item in items) GameManager.Instance.AddPendingJewelry(item);
        GameManager.Instance.CollectPendingJewelry();
        World.ToWorkshop();
        return items;
    }

    /// <summary>
    /// One piece allows one visit. Five pieces give only three, so another limit also applies.
    /// </summary>
    [Theory]
    [InlineData(1, 1)]
    [InlineData(5, 3)]
    public void TodaysVisitTotalIsCappedByTheCollectedPieces(int pieces, int total)
    {
        Collect(pieces);
        Assert.Equal(total, World.Find<CustomerVisitManager>().DisplayTotalToday);
    }

    [Fact]
    public void ADayEndingUnderAnOpenOfferDropsItAndLaterCustomersStillCome()
    {
        Collect(1, interval: 0.25f);
        World.Click("EndToday");
        World.Frames(3);
        World.Click("Complete");
        World.Click("SwitchShop");
        World.Seconds(1.5f);
        Assert.True(World.HasButton("Confirm"));

        // Pressing A ends the day while the customer's Confirm offer is still open. The later
        // steps check that a customer still comes in the new day.
        World.Key(KeyCode.A);
        World.Click("Cancel");
        World.Seconds(1.5f);
        World.Click("Complete");
        World.Click("SwitchShop");
        World.Seconds(1.5f);
        Assert.True(World.HasButton("Confirm"));
    }

    [Fact]
    public void AnOfferForAPieceSoldMeanwhileIsDroppedButCountsAsAVisit()
    {
        var piece = Collect(1, interval: 0.25f)[0];
        World.Click("EndToday");
        World.Frames(3);
        World.Click("Complete");
        World.Seconds(0.3f);
        var visits = World.Find<CustomerVisitManager>();
        Assert.True(visits.HasWaitingCustomers);

        // The piece is sold directly while its customer waits. When the shop opens, no offer may
        // appear, no one is left waiting, and the visit still counts as 1/1.
        GameManager.Instance.SellJewelry(piece);
        World.Click("SwitchShop");
        World.Seconds(1.5f);
        Assert.False(World.HasButton("Confirm"));
        Assert.False(visits.HasWaitingCustomers);
        Assert.Equal("顾客:1/1", World.Text("CustomerVisitText"));
    }
}
