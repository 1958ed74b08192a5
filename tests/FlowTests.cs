/*
 * Plays the game end to end through the World and StandIn helpers: each fact loads a scene,
 * advances frames or seconds and clicks buttons by name. It then checks manager state, on-screen
 * texts, camera position, generated stones and which audio clips play. Capture swaps Console.Out
 * for the span of one action, so sound effects can be read from console output; HostTests also
 * uses it. The static helpers at the end are shared by the facts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class FlowTests
{
    [Fact]
    public void StartScreenPlaysMenuMusicAndStartButtonLoadsTheShopScene()
    {
        World.Load("StartScene");
        World.Frames(2);
        Assert.True(Playing("MainMenu_LP"));

        string output = Capture(() => World.Click("Start"));

        Assert.Contains("PlayOneShot StartGame", output);
        Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        Assert.NotNull(World.Find<GameManager>());
    }

    [Fact]
    public void DayGoesFromCollectingToShopToWorkshopAndNextDayStartsInTheShop()
    {
        World.Load();
        var gm = GameManager.Instance;
        // The loaded game is on day 0, round 1. A single frame reaches round 2, where the Complete
        // button appears, and ToWorkshop then gives round 3 with the camera at x 0.
        Assert.Equal((0, 1), (gm.CurrentDay, gm.CurrentRound));
        World.Frames();
        Assert.Equal(2, gm.CurrentRound);
        Assert.True(World.HasButton("Complete"));

        World.ToWorkshop();
        Assert.Equal(3, gm.CurrentRound);
        Assert.Equal(0f, Camera.main.transform.position.x);
        Assert.True(World.HasButton("EndToday"));

        // A piece left pending at EndToday is expected on the next day: after 1.5 seconds it is in
        // CollectedJewelry, nothing is pending, and a JadeJewelry selling for 40 exists in the
        // scene.
        var piece = new JewelryItemData { type = JadeJewelry.JewelryType.平安扣, displayName = "平安扣", sellPrice = 40f };
        gm.AddPendingJewelry(piece);
        World.Click("EndToday");
        Assert.Equal((1, 1), (gm.CurrentDay, gm.CurrentRound));
        // The click alone resets to day 1, round 1 and moves the camera back to Scenes.ShopX, with
        // no frame run in between.
        Assert.Equal(Scenes.ShopX, Camera.main.transform.position.x);

        World.Seconds(1.5f);
        Assert.Equal(2, gm.CurrentRound);
        Assert.Equal(new[] { piece }, gm.CollectedJewelry);
        Assert.False(gm.HasPendingJewelry);
        Assert.Contains(StandIn.FindAll<JadeJewelry>(), j => j.SellPrice == 40f);
        Assert.True(World.HasButton("Complete"));
    }

    [Fact]
    public void RentIsPaidOnItsDayAndTheUnaffordableLastRentGivesTheBadEnding()
    {
        World.Load();
        var endings = new EndingLog();
        MessageManager.Instance().AddListener(endings);
        // Close dismisses the tutorial dialog that is open after loading.
        World.Click("Close");

        // Coins start at 2000 with rent 300 due one day later. The first EndDay leaves 2000, and
        // the second pays it (2000 − 300 = 1700) and sets the next rent to 5000, due a day later.
        // The day-3 end below therefore faces 5000 with only 1700.
        EndDay();
        Assert.Equal(2000, DataManager.Instance.Coins);
        EndDay();
        Assert.Equal(1700, DataManager.Instance.Coins);
        EndDay();
        World.Click("Complete");
        World.Click("EndToday");
        // MessageManager.Instance() is shared between tests, so the listener is removed before the
        // asserts; otherwise it would keep recording.
        MessageManager.Instance().RemoveListener(endings);

        Assert.Equal(new[] { false }, endings.Seen);
        Assert.Equal(1700, DataManager.Instance.Coins);
        Assert.Equal((3, 3), (GameManager.Instance.CurrentDay, GameManager.Instance.CurrentRound));
        Assert.NotNull(World.Find<Canvas>().transform.Find("BadEnding(Clone)"));
        Assert.Equal("钱不够还租金", World.Text("EndingText"));
        Assert.True(Playing("GameOver"));
    }

    [Fact]
    public void StatusTextsFollowCoinAndDayChanges()
    {
        World.Load();
        // DayText shows one more than CurrentDay: the loaded game is on day 0 and prints 1.
        Assert.Equal(new[] { "2000", "1", "租金:300", "还款日:1天后" }, StatusTexts());

        World.ToWorkshop();
        DataManager.Instance.AddCoins(5);
        Assert.Equal("2005", World.Text("CoinsText"));
        Assert.Equal("2005", World.Text("WorkCoinText"));

        World.Click("EndToday");
        World.Frames(2);
        Assert.Equal(new[] { "2005", "2", "租金:300", "还款日:今天" }, StatusTexts());

        EndDay();
        Assert.Equal(new[] { "1705", "3", "租金:5000", "还款日:1天后" }, StatusTexts());
    }

    [Fact]
    public void RoughStonesGrowSeededSortedLayersFromTheConfigAndShowTheirPrice()
    {
        World.Load();
        var stones = StandIn.FindAll<JadeiteRough>();
        Assert.Equal(Scenes.StoneCount, stones.Length);
        foreach (var stone in stones)
        {
            var layers = Layers(stone);
            Assert.NotEmpty(layers);
            Assert.All(layers, l => Assert.StartsWith(new[] { "SeedWater", "ColorBand", "Crack" }[l.group], l.renderer.sprite.name));

            // Sorting orders must run exactly 1 to N. In that order the keys group × 10 − quality
            // must not decrease; for example, seed-water qualities 2 and 1 followed by a crack
            // give keys −2, −1, 20.
            var sorted = layers.OrderBy(l => l.renderer.sortingOrder).ToList();
            Assert.Equal(Enumerable.Range(1, layers.Count), sorted.Select(l => l.renderer.sortingOrder));
            var keys = sorted.Select(l => l.group * 10 - l.quality).ToList();
            Assert.Equal(keys.OrderBy(k => k), keys);

            // Bo seed water adds 0.5, Nuo adds 0.1, each color band adds 0.1 and each crack −0.2.
            // The top factor is 1.5 + bonus; the bottom is 0.8 − bonus/2, at least 0.5 and never
            // above the top, and both are multiplied by 100. One Bo layer plus one crack give
            // bonus 0.3, so 65 to 180. Three cracks give a top of 0.9 and a bottom of 1.1 capped
            // to 0.9, so exactly 90.
            float bonus = layers.Sum(l => l.group switch
            {
                0 => l.quality == (int)JadeZhongShui.Bo ? 0.5f : l.quality == (int)JadeZhongShui.Nuo ? 0.1f : 0f,
                1 => 0.1f,
                _ => -0.2f,
            });
            float high = 1.5f + bonus, low = Math.Min(Math.Max(0.8f - 0.5f * bonus, 0.5f), high);
            Assert.InRange(stone.PurchasePrice, 100f * low - 0.01f, 100f * high + 0.01f);
            Assert.Equal(Mathf.RoundToInt(stone.PurchasePrice).ToString(), stone.GetComponentInChildren<PriceTag>().GetComponentInChildren<TMPro.TMP_Text>().text);
        }

        string first = Describe(stones);
        // The whole layout (names, prices, layer positions and sorting orders) must equal a second
        // load started from Random seed 987. Any change in how loading seeds or draws from Random
        // breaks this.
        UnityEngine.Random.InitState(987);
        World.Load();
        Assert.Equal(first, Describe(StandIn.FindAll<JadeiteRough>()));
    }

    [Fact]
    public void DraggedStoneFollowsTheMouseButStaysPutWhileFocused()
    {
        World.Load();
        World.ToWorkshop();
        var stone = World.Find<JadeiteRough>("Stone2");
        World.Mouse(World.OnScreen(stone.transform.position));

        string sounds = Capture(() =>
        {
            World.Button(0, true);
            World.Mouse(World.OnScreen(new Vector3(1f, 0.5f, 0f)));
            World.Button(0, false);
        });
        // Moving the mouse after the release checks that the stone stays at (1, 0.5) instead of
        // following.
        World.Mouse(World.OnScreen(new Vector3(-2f, -2f, 0f)));

        Assert.Equal(1f, stone.transform.position.x, 3);
        Assert.Equal(0.5f, stone.transform.position.y, 3);
        Assert.Contains("PlayOneShot ClickStone", sounds);
        Assert.Contains("PlayOneShot SetStone", sounds);

        World.Focus(stone);
        var before = stone.transform.position;
        World.Button(0, true);
        World.Mouse(World.OnScreen(before + new Vector3(0.5f, 0.5f, 0f)));
        World.Button(0, false);
        Assert.Equal(before, stone.transform.position);
    }

    /// <summary>
    /// Complete then EndToday ends one day; the two frames let the new day's first updates run
    /// before the next click or check.
    /// </summary>
    static void EndDay()
    {
        World.Click("Complete");
        World.Click("EndToday");
        World.Frames(2);
    }

    static string[] StatusTexts() =>
        new[] { "CoinsText", "DayText", "RentText", "DueDateText" }.Select(World.Text).ToArray();

    /// <summary>
    /// clip?.name keeps sources that have no clip from throwing.
    /// </summary>
    static bool Playing(string clip) =>
        World.Find<AudioManager>().GetComponentsInChildren<AudioSource>().Any(s => s.isPlaying && s.clip?.name == clip);

    /// <summary>
    /// Quality is read from JadeLayout.ZhongShui for seed-water children only and is 0 for the
    /// other groups; a null group root adds nothing.
    /// </summary>
    static List<(int group, int quality, SpriteRenderer renderer)> Layers(JadeiteRough stone)
    {
        stone.GetGroupRoots(out var seedWater, out var colorBand, out var crack);
        var result = new List<(int, int, SpriteRenderer)>();
        var roots = new[] { seedWater, colorBand, crack };
        for (int g = 0; g < roots.Length; g++)
            if (roots[g] != null)
                foreach (Transform child in roots[g])
                    result.Add((g, g == 0 ? (int)child.GetComponent<JadeLayout>().ZhongShui : 0, child.GetComponent<SpriteRenderer>()));
        return result;
    }

    static string Describe(IEnumerable<JadeiteRough> stones) => string.Join("|", stones.Select(s =>
        s.name + ":" + s.PurchasePrice + ":" + string.Join(",", Layers(s).Select(l => $"{l.renderer.name}@{l.renderer.transform.position.x},{l.renderer.transform.position.y}#{l.renderer.sortingOrder}"))));

    /// <summary>
    /// Console.Out is restored in finally even when the action throws, and the text is read only
    /// afterwards.
    /// </summary>
    internal static string Capture(Action act)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { act(); }
        finally { Console.SetOut(previous); }
        return writer.ToString();
    }

    internal sealed class EndingLog : IMessageUnit
    {
        public readonly List<bool> Seen = new List<bool>();

        public bool HandleMessage(IMessage message)
        {
            if (message is GameEndingMessage ending) Seen.Add(ending.isGoodEnding);
            return false;
        }
    }
}
