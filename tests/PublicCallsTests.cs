/*
 * Calls the game's managers and helpers directly and checks their results: saves, coins, dialogs,
 * panels, generated textures, sprite fitting, registry switches and the message bus. World.Fresh
 * returns the directory that the save facts write under. Ping and Listener are this class's own
 * message and receiver for the MessageManager facts. The registry facts write to the current
 * user's registry and remove their values in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PublicCallsTests
{
    sealed class Ping : MessageBase, IDisposable
    {
        public int n;
        /// <summary>
        /// Clearing n makes Dispose visible: after Dispatch the ping reads 0 and comes back from
        /// Obtain, so dispatch is expected to dispose each message into the pool.
        /// </summary>
        public void Dispose() { n = 0; Free(this); }
    }

    sealed class Listener : IMessageUnit
    {
        public readonly List<int> Got = new List<int>();
        public Action OnMessage;
        /// <summary>
        /// OnMessage runs after the number is recorded, so a listener that removes itself still
        /// counts the message it is handling.
        /// </summary>
        public bool HandleMessage(IMessage message)
        {
            if (message is not Ping ping) return false;
            Got.Add(ping.n);
            OnMessage?.Invoke();
            return true;
        }
    }

    static Ping NewPing(int n)
    {
        var ping = MessageBase.Obtain<Ping>();
        ping.n = n;
        return ping;
    }

    [Fact]
    public void SaveManagerSavesLoadsAndDeletesGameDataAndSettings()
    {
        string dir = World.Fresh();
        var saves = SaveManager.Instance;
        saves.SaveGameData(new GameData { coins = 123, currentDay = 4 });
        // The default file is Saves/gamedata.gdat under the fresh directory, and it must not hold
        // the field name "coins" as plain text.
        Assert.DoesNotContain("coins", File.ReadAllText(Path.Combine(dir, "Saves", "gamedata.gdat")));
        var loaded = saves.LoadGameData();
        Assert.Equal((123, 4), (loaded.coins, loaded.currentDay));

        string custom = Path.Combine(dir, "Slots", "slot1.sav");
        saves.SaveGameData(new GameData { coins = 9 }, custom);
        Assert.True(saves.HasGameData(custom));
        Assert.Equal(9, saves.LoadGameData(custom).coins);

        Assert.False(saves.HasSettings());
        saves.SaveSettings(new SettingsData());
        Assert.True(saves.HasSettings());
        Assert.NotNull(saves.LoadSettings());

        saves.DeleteAllSaves();
        Assert.False(saves.HasGameData());
        Assert.False(saves.HasSettings());
        Assert.Equal(0, saves.LoadGameData().coins);
    }

    /// <summary>
    /// Plain JSON at the default path is read (7 coins, day 3) and rewritten in the save format.
    /// The same JSON at a custom path is read but left untouched. An unreadable file gives defaults
    /// (0 coins, day 1) and stays as it was.
    /// </summary>
    [Theory]
    [InlineData("{\"coins\":7,\"currentDay\":3}", false, 7, true)]
    [InlineData("{\"coins\":7,\"currentDay\":3}", true, 7, false)]
    [InlineData("not a save", false, 0, false)]
    public void LoadGameDataConvertsPlainJsonAndLeavesUnreadableFiles(string content, bool customPath, int coins, bool rewritten)
    {
        string dir = World.Fresh();
        var saves = SaveManager.Instance;
        string file = customPath ? Path.Combine(dir, "old.json") : Path.Combine(dir, "Saves", "gamedata.gdat");
        File.WriteAllText(file, content);

        var data = customPath ? saves.LoadGameData(file) : saves.LoadGameData();

        Assert.Equal(coins, data.coins);
        Assert.Equal(coins == 0 ? 1 : 3, data.currentDay);
        Assert.Equal(rewritten, File.ReadAllText(file) != content);
        if (rewritten) Assert.Equal(coins, saves.LoadGameData().coins);
    }

    [Fact]
    public void DataManagerCoinsAndDebugModeSaves()
    {
        World.Load();
        var data = DataManager.Instance;
        var saves = SaveManager.Instance;
        // AddCoins ignores a negative amount: 2000 + 50 shows 2050, and −5 changes nothing.
        // SpendCoins refuses more than the balance and refuses 0; spending 50 brings the balance
        // back to 2000.
        data.AddCoins(50);
        data.AddCoins(-5);
        Assert.Equal("2050", World.Text("CoinsText"));
        Assert.False(data.SpendCoins(5000));
        Assert.False(data.SpendCoins(0));
        Assert.True(data.SpendCoins(50));
        Assert.Equal("2000", World.Text("CoinsText"));

        // The debug path is relative to Application.dataPath, and while debug mode is on, saves go
        // only there: the default save file does not appear.
        data.EnableDebugMode(Path.Combine("Debug", "run.sav"));
        data.AddCoins(7);
        data.SaveGameData();
        Assert.Equal(2007, saves.LoadGameData(Path.Combine(Application.dataPath, "Debug", "run.sav")).coins);
        Assert.False(saves.HasGameData());

        // Leaving debug mode drops the 7 coins earned in it, going from 2007 back to 2000, and
        // saves go to the default file again.
        data.DisableDebugMode();
        Assert.Equal(2000, data.Coins);
        data.SaveGameData();
        Assert.True(saves.HasGameData());

        data.EnableDebugMode(Path.Combine("Debug", "quit.sav"));
        data.SetAutoSave(false);
        StandIn.Quit();
        Assert.False(File.Exists(Path.Combine(Application.dataPath, "Debug", "quit.sav")));
        Assert.True(saves.HasSettings());
    }

    [Fact]
    public void DialogManagerShowsHidesTogglesAndAnswersShowDialogMessage()
    {
        World.Load();
        var dialogs = DialogManager.Instance;
        Assert.True(dialogs.IsActive(typeof(TutorialDialog)));

        var popup = dialogs.Show<PopupDialog>();
        Assert.True(World.HasButton("Confirm"));
        Assert.Equal(2, dialogs.ActiveCount);
        dialogs.Hide(typeof(PopupDialog));
        Assert.False(popup.gameObject.activeSelf);
        Assert.False(dialogs.IsActive(typeof(PopupDialog)));

        dialogs.Toggle(typeof(TutorialDialog));
        Assert.False(World.HasButton("Close"));
        dialogs.Toggle(typeof(TutorialDialog));
        Assert.True(World.HasButton("Close"));

        // A ShowDialogMessage on the default channel reopens the popup instance hidden above.
        var show = MessageBase.Obtain<ShowDialogMessage>();
        show.dialogType = typeof(PopupDialog);
        MessageManager.Instance().Dispatch(show);
        Assert.True(popup.gameObject.activeSelf);
        Assert.True(dialogs.IsActive(typeof(PopupDialog)));

        dialogs.HideAll();
        Assert.Equal(0, dialogs.ActiveCount);
        Assert.False(World.HasButton("Close"));
        Assert.False(World.HasButton("Confirm"));
    }

    [Fact]
    public void DialogManagerReusesOpenDialogAndIgnoresHideOfClosedOne()
    {
        World.Load();
        var dialogs = DialogManager.Instance;
        dialogs.HideAll();
        // ShowOrReuse hands back the open instance, while Show gives a different dialog on each of
        // two calls in a row.
        var first = dialogs.ShowOrReuse<PopupDialog>();
        Assert.Same(first, dialogs.ShowOrReuse<PopupDialog>());
        Assert.Equal(1, dialogs.ActiveCount);

        dialogs.Hide(first);
        dialogs.Hide(first);
        dialogs.Hide(typeof(PopupDialog));
        Assert.Equal(0, dialogs.ActiveCount);
        Assert.NotSame(dialogs.Show<PopupDialog>(), dialogs.Show<PopupDialog>());
        Assert.Null(dialogs.Show(typeof(BaseUI)));
    }

    [Fact]
    public void UIManagerKeepsOnePanelOpenAndClosesItOnClickOutside()
    {
        World.Fresh();
        var ui = UIManager.Instance;
        var bag = new GameObject("Bag");
        var shop = new GameObject("Shop");
        bag.SetActive(false);
        shop.SetActive(false);

        ui.OpenUI(bag);
        ui.OpenUI(shop);
        Assert.False(bag.activeSelf);
        Assert.True(shop.activeSelf);
        ui.CloseCurrentUI();
        Assert.False(shop.activeSelf);

        ui.OpenUI(bag);
        World.Frames();
        Assert.True(bag.activeSelf);
        // A left press with nothing under the mouse closes the open panel at once, before the
        // button is released.
        World.Button(0, true);
        Assert.False(bag.activeSelf);
        World.Button(0, false);
    }

    /// <summary>
    /// Diamond pixel (16, 16) has full alpha while (15, 16), one pixel further out, is empty, so
    /// these two rows pin the diamond's edge.
    /// </summary>
    [Theory]
    [InlineData(BrushTextureGenerator.BrushShape.Circle, 0, 32, 1f)]
    [InlineData(BrushTextureGenerator.BrushShape.Circle, 0, 0, 0f)]
    [InlineData(BrushTextureGenerator.BrushShape.SoftCircle, 8, 32, 0.5f)]
    [InlineData(BrushTextureGenerator.BrushShape.Square, 0, 0, 1f)]
    [InlineData(BrushTextureGenerator.BrushShape.SoftSquare, 8, 8, 0.5f)]
    [InlineData(BrushTextureGenerator.BrushShape.Diamond, 16, 16, 1f)]
    [InlineData(BrushTextureGenerator.BrushShape.Diamond, 15, 16, 0f)]
    public void BrushTextureAlphaFollowsTheShape(BrushTextureGenerator.BrushShape shape, int x, int y, float alpha)
    {
        // y * 64 + x assumes the default brush texture is 64 pixels wide.
        var pixel = BrushTextureGenerator.Generate(shape).GetPixels()[y * 64 + x];
        Assert.Equal(alpha, pixel.a, 3);
        Assert.Equal(Color.white, new Color(pixel.r, pixel.g, pixel.b));
    }

    [Fact]
    public void SaveAsAssetWritesBrushPngUnderAssetsGenerated()
    {
        string dir = World.Fresh();
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try
        {
            string path = BrushTextureGenerator.SaveAsAsset(BrushTextureGenerator.Generate(BrushTextureGenerator.BrushShape.Diamond, 16), "diamond");
            Assert.Equal(Path.Combine(Application.dataPath, "Generated", "Brushes", "diamond.png"), Path.GetFullPath(path));
            byte[] png = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
            Assert.Equal(new byte[] { 0, 0, 0, 16, 0, 0, 0, 16 }, png[16..24]);
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    static float MeanAlpha(Texture2D tex) => tex.GetPixels().Average(c => c.a);

    [Fact]
    public void JadeTextureApplierPutsGeneratedTextureOnItsRenderer()
    {
        World.Fresh();
        var go = new GameObject("Jade", typeof(SpriteRenderer));
        var applier = go.AddComponent<JadeTextureApplier>();
        applier.config = new JadeTextureGenerator.Config { textureSize = 32, seed = 5 };
        World.Frames();
        var material = go.GetComponent<SpriteRenderer>().material;
        var glass = applier.CurrentTexture;
        Assert.Same(glass, material.GetTexture("_NoiseTex"));
        var glassPixels = glass.GetPixels();

        // After SetBean and a frame, the old texture is destroyed; glass == null uses
        // UnityEngine.Object equality, which is true for a destroyed object. The new texture keeps
        // the config seed in its name, Bean_5.
        applier.SetBean();
        World.Frames();
        Assert.True(glass == null);
        Assert.Same(applier.CurrentTexture, material.GetTexture("_NoiseTex"));
        Assert.Equal("JadeTex_Bean_5", applier.CurrentTexture.name);

        // GenerateAllTypes gives each type the config seed plus its index, from Glass 5 to Bean 8.
        // The same seed yields the same pixels, so its Glass equals the applier's first texture,
        // and mean alpha falls from Glass to Bean.
        var all = JadeTextureGenerator.GenerateAllTypes(new JadeTextureGenerator.Config { textureSize = 32, seed = 5 });
        Assert.Equal(new[] { "JadeTex_Glass_5", "JadeTex_Ice_6", "JadeTex_Glutinous_7", "JadeTex_Bean_8" }, all.Select(t => t.name));
        Assert.Equal(glassPixels, all[0].GetPixels());
        Assert.True(MeanAlpha(all[0]) > MeanAlpha(all[1]) && MeanAlpha(all[1]) > MeanAlpha(all[2]) && MeanAlpha(all[2]) > MeanAlpha(all[3]));
    }

    [Fact]
    public void JadeGradientApplierPutsGreenGradientOnItsRenderer()
    {
        World.Fresh();
        UnityEngine.Random.InitState(3);
        var go = new GameObject("Jade", typeof(SpriteRenderer));
        var applier = go.AddComponent<JadeGradientApplier>();
        applier.config.textureWidth = 32;
        World.Frames();

        var tex = applier.CurrentTexture;
        Assert.Same(tex, go.GetComponent<SpriteRenderer>().material.GetTexture("_GradientMap"));
        Assert.Equal((32, 1), (tex.width, tex.height));
        var pixels = tex.GetPixels();
        Assert.All(pixels, c => Assert.True(c.a == 1f && c.g >= c.r - 1e-4f && c.g >= c.b - 1e-4f));
        Assert.NotEqual(pixels[0], pixels[^1]);
        var most = new GradientTextureGenerator.Config { minColorKeys = 8, maxColorKeys = 8 };
        Assert.True(GradientTextureGenerator.GenerateRandomGradient(most).colorKeys.Length <= 8);
    }

    [Theory]
    [InlineData(100, 50, 10f * 16f / 9f)]
    [InlineData(50, 100, 10f)]
    public void FitToScreenScalesSpriteToTheCameraViewAndRefitsOnZoom(int width, int height, float scale)
    {
        World.Fresh();
        var camera = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
        var go = new GameObject("Backdrop", typeof(SpriteRenderer));
        go.GetComponent<SpriteRenderer>().sprite = Scenes.BlankSprite("Backdrop", width, height);
        go.AddComponent<FitToScreen>();
        World.Frames();
        // Both axes get the same factor, so the sprite keeps its proportions. Setting
        // orthographicSize to 2 gives 0.4 of the first fit on a later frame, so FitToScreen refits
        // in proportion to the camera size without another call.
        Assert.Equal(scale, go.transform.localScale.x, 3);
        Assert.Equal(scale, go.transform.localScale.y, 3);

        camera.orthographicSize = 2f;
        World.Frames();
        Assert.Equal(scale * 0.4f, go.transform.localScale.x, 3);
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string LayersKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    static string Exe => Process.GetCurrentProcess().MainModule.FileName;
    /// <summary>
    /// CurrentUser is reached by reflection through the assembly that holds WindowsAutoStart and
    /// used as dynamic, so the checks read the same registry that the code under test writes.
    /// </summary>
    static dynamic CurrentUser => typeof(WindowsAutoStart).Assembly.GetType("Microsoft.Win32.Registry").GetField("CurrentUser").GetValue(null);

    [Fact]
    public void AutoStartAndRunAsAdminWriteTheirRegistryValues()
    {
        try
        {
            Assert.True(WindowsAutoStart.SetAutoStart(true));
            Assert.True(WindowsAutoStart.IsAutoStartEnabled());
            Assert.Equal($"\"{Exe}\"", (string)CurrentUser.OpenSubKey(RunKey, false).GetValue("MeowMyCrop"));
            Assert.True(WindowsAutoStart.SetAutoStart(false));
            Assert.False(WindowsAutoStart.IsAutoStartEnabled());

            Assert.True(RunAsAdminRegistry.SetEnabled(true));
            Assert.True(RunAsAdminRegistry.IsEnabled());
            Assert.Equal("~ RUNASADMIN", (string)CurrentUser.OpenSubKey(LayersKey, false).GetValue(Exe));
            Assert.True(RunAsAdminRegistry.SetEnabled(false));
            Assert.False(RunAsAdminRegistry.IsEnabled());
            Assert.Null(CurrentUser.OpenSubKey(LayersKey, false).GetValue(Exe));
        }
        finally
        {
            // Cleanup runs even after a failed assert. DeleteValue with false doesn't throw when
            // the value is gone, and CreateSubKey opens or makes the Layers key where OpenSubKey
            // would give null.
            CurrentUser.OpenSubKey(RunKey, true).DeleteValue("MeowMyCrop", false);
            CurrentUser.CreateSubKey(LayersKey, true).DeleteValue(Exe, false);
        }
    }

    /// <summary>
    /// Enabling collapses runs of spaces and appends RUNASADMIN after the other flags. Disabling
    /// removes the flag wherever it stands and keeps the rest. The lowercase flag still counts, and
    /// once no flag is left the value is deleted.
    /// </summary>
    [Theory]
    [InlineData("~  WIN8RTM   HIGHDPIAWARE", true, "~ WIN8RTM HIGHDPIAWARE RUNASADMIN")]
    [InlineData("~ RUNASADMIN WIN8RTM", false, "~ WIN8RTM")]
    [InlineData("~ runasadmin", false, null)]
    [InlineData("~ WIN8RTM", false, "~ WIN8RTM")]
    public void RunAsAdminKeepsTheOtherFlagsOfTheValue(string before, bool enable, string after)
    {
        var layers = CurrentUser.CreateSubKey(LayersKey, true);
        layers.SetValue(Exe, before);
        try
        {
            Assert.True(RunAsAdminRegistry.SetEnabled(enable));
            Assert.Equal(after, (string)layers.GetValue(Exe));
            Assert.Equal(enable, RunAsAdminRegistry.IsEnabled());
        }
        finally { layers.DeleteValue(Exe, false); }
    }

    [Fact]
    public void MessageManagerDeliversToListenersAndPoolsMessages()
    {
        MessageBase.Clear<Ping>();
        var manager = MessageManager.Instance();
        var unit = new Listener();
        manager.AddListener(unit, "shop");
        manager.AddListener(unit, "shop");

        var ping = NewPing(5);
        manager.Dispatch(ping, "shop");
        Assert.Equal(new[] { 5 }, unit.Got);
        Assert.Equal(0, ping.n);
        Assert.Same(ping, MessageBase.Obtain<Ping>());

        // Freeing the same ping twice puts it in the pool only once: the first Obtain returns it,
        // and the second has to make a new one.
        MessageBase.Free(ping);
        MessageBase.Free(ping);
        Assert.Same(ping, MessageBase.Obtain<Ping>());
        Assert.NotSame(ping, MessageBase.Obtain<Ping>());

        manager.RemoveListener(unit, "shop");
        manager.Dispatch(NewPing(6), "shop");
        manager.AddListener(unit, "shop");
        manager.Clear("shop");
        manager.Dispatch(NewPing(7), "shop");
        Assert.Equal(new[] { 5 }, unit.Got);
    }

    [Fact]
    public void DispatchKeepsChannelsApartAndSkipsListenersRemovedDuringIt()
    {
        var manager = MessageManager.Instance();
        Listener a = new Listener(), b = new Listener(), c = new Listener(), d = new Listener();
        manager.AddListener(a, "red");
        manager.AddListener(b, "red");
        manager.AddListener(c, "red");
        manager.AddListener(d, "blue");
        // While message 1 is dispatched, a removes itself and b removes c. a still gets 1, c
        // (added after b) is skipped, and only b gets 3. This relies on listeners being called in
        // the order they were added.
        a.OnMessage = () => manager.RemoveListener(a, "red");
        b.OnMessage = () => manager.RemoveListener(c, "red");

        manager.Dispatch(NewPing(1), "red");
        manager.Dispatch(NewPing(2), "blue");
        manager.Dispatch(NewPing(3), "red");

        Assert.Equal(new[] { 1 }, a.Got);
        Assert.Equal(new[] { 1, 3 }, b.Got);
        Assert.Empty(c.Got);
        Assert.Equal(new[] { 2 }, d.Got);
        // MessageManager.Instance() is shared between tests, so both channels are cleared here.
        manager.Clear("red");
        manager.Clear("blue");
    }
}
