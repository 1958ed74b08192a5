/*
 * These tests cover the shop: a customer offers on a displayed piece and Confirm sells it,
 * displayed pieces keep apart, the tutorial shows only once, and game data is saved with S and on
 * quit. The UI is driven through World.Click on named buttons, and game time moves forward with
 * World.Seconds.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShopTests
{
    [Fact]
    public void CustomerOffersCollectedJewelryAndConfirmSellsIt()
    {
        World.Load();
        // Setting both visit bounds to 0.2 seconds means a customer arrives inside the later
        // waits.
        StandIn.SetField(ConfigManager.Instance, "_visitIntervalMin", 0.2f);
        StandIn.SetField(ConfigManager.Instance, "_visitIntervalMax", 0.2f);
        World.ToWorkshop();
        // The piece is only queued; it appears on the display after EndToday.
        GameManager.Instance.AddPendingJewelry(new JewelryItemData { type = JadeJewelry.JewelryType.平安扣, displayName = "平安扣", sellPrice = 120f });
        World.Click("EndToday");
        World.Seconds(1.5f);
        var piece = World.Find<JadeJewelry>();
        Assert.NotNull(piece);

        World.Click("Complete");
        World.Seconds(0.5f);
        Assert.NotNull(World.Find<Image>("CustomerReminder"));
        World.Click("SwitchShop");
        // The label shows visits done out of today's total.
        Assert.Equal("顾客:0/1", World.Text("CustomerVisitText"));
        World.Seconds(1.5f);
        Assert.Contains("「平安扣」", World.Text("Content"));
        // The piece a customer is looking at gets an outline material.
        Assert.Equal("Outline_JadeJewelry_1", piece.GetComponentInChildren<SpriteRenderer>().sharedMaterial.name);

        // The coin label is read as an int, so the check after the sale compares the on-screen
        // value.
        int coins = int.Parse(World.Text("CoinsText"));
        World.Click("Confirm");
        World.Frames();
        Assert.Equal((coins + 120).ToString(), World.Text("CoinsText"));
        Assert.Equal("顾客:1/1", World.Text("CustomerVisitText"));
        Assert.Null(World.Find<JadeJewelry>());
    }

    [Fact]
    public void CollectedPiecesAreDisplayedApart()
    {
        World.Load();
        World.ToWorkshop();
        for (int i = 0; i < 8; i++)
            GameManager.Instance.AddPendingJewelry(new JewelryItemData { type = JadeJewelry.JewelryType.平安扣, displayName = "P" + i, sellPrice = 1f });
        // Seeding Unity's random makes the placement of the eight pieces the same on every run.
        UnityEngine.Random.InitState(1);
        World.Click("EndToday");
        World.Seconds(5f);

        var at = StandIn.FindAll<JadeJewelry>().Select(j => j.transform.position).ToArray();
        Assert.Equal(8, at.Length);
        // Each of the 28 pairs among the eight pieces must be at least 1 world unit apart.
        Assert.All(at.SelectMany((a, i) => at.Skip(i + 1).Select(b => Vector3.Distance(a, b))), d => Assert.True(d >= 1f));
    }

    [Fact]
    public void TutorialShowsOnTheFirstShopEntryOnly()
    {
        World.Load();
        Assert.NotNull(World.Find<TutorialDialog>());
        World.Click("Close");
        Assert.Null(World.Find<TutorialDialog>());

        World.Click("Complete");
        World.Click("SwitchShop");
        Assert.Null(World.Find<TutorialDialog>());
        // Beyond the dialog being gone, no Close button may be left anywhere.
        Assert.False(World.HasButton("Close"));
    }

    [Fact]
    public void KeySSavesEncryptedGameDataAndQuittingSavesGameAndSettings()
    {
        World.Load();
        // The save file lives under persistentDataPath in a Saves folder, and the test needs it
        // absent at the start.
        string file = Path.Combine(Application.persistentDataPath, "Saves", "gamedata.gdat");
        var saves = World.Find<SaveManager>();
        Assert.False(File.Exists(file));

        World.Key(KeyCode.S);
        Assert.True(File.Exists(file));
        // The plain key "coins" is not in the file, yet loading still gives back the 2000.
        Assert.DoesNotContain("coins", File.ReadAllText(file));
        Assert.Equal(2000, saves.LoadGameData().coins);

        DataManager.Instance.SpendCoins(300);
        // Quitting alone must write the new balance, 2000 − 300 = 1700, along with the settings.
        StandIn.Quit();
        Assert.Equal(1700, saves.LoadGameData().coins);
        Assert.True(saves.HasSettings());
    }
}
