/*
 * Tests that drive the workshop scene through the World helper as a player would. Each test loads
 * a fresh scene with a fixed random seed, sets the collector bid chance and reaches the workshop.
 * It then injects mouse moves, button presses, wheel and keys, with each input advancing a frame.
 * It then checks camera zoom, the shell's opened ratio, value-point markers, offers, coins and
 * which audio clips are playing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class WorkshopTests
{
    static JadeiteRough FocusMiddleStone(float bidChance)
    {
        // Seeding before Load puts Unity's random generator in the same state in every test, so
        // the stones and offers come out alike from run to run.
        UnityEngine.Random.InitState(7);
        World.Load();
        // The bid chance is written after Load and before ToWorkshop, so it is in place when the
        // workshop round begins.
        StandIn.SetField(ConfigManager.Instance, "_bidChancePerCheckpoint", bidChance);
        World.ToWorkshop();
        var stone = World.Find<JadeiteRough>("Stone2");
        World.Focus(stone);
        return stone;
    }

    /// <summary>Drags with the left button along one row of the stone (stone-local x from -0.9 to 0.9).</summary>
    static void ScratchRow(JadeiteRough stone, float y)
    {
        // Adds the offset to the stone's world position, ignoring its rotation and scale, then
        // projects through the main camera.
        Vector3 At(float x) => World.OnScreen(stone.transform.position + new Vector3(x, y, 0f));
        World.Mouse(At(-0.9f));
        World.Button(0, true);
        // Steps x through -0.6, -0.3, 0, 0.3, 0.6 and 0.9, one frame each with the button held.
        // The 0.91 bound keeps 0.9 despite float drift.
        for (float x = -0.6f; x <= 0.91f; x += 0.3f) World.Mouse(At(x));
        World.Button(0, false);
    }

    static int Markers(JadeiteRough stone) =>
        stone.GetComponentsInChildren<SpriteRenderer>().Count(r => r.name.StartsWith("ValuePoint_"));

    static bool CursorShown => World.Find<UnityEngine.UI.Image>("BrushCursor") != null;

    [Fact]
    public void FocusZoomsScratchRevealsMarkersWheelResizesBrushAndEscapeLeaves()
    {
        // A bid chance of 0 keeps any collector offer from interrupting the scratching.
        var stone = FocusMiddleStone(0f);
        var shell = stone.GetComponentInChildren<ShellScratchReveal>();
        float opened = shell.OpenedRatio;
        // The unfocused camera size, checked again after Escape.
        const float size = 5f;
        Assert.True(Camera.main.orthographicSize < size);
        Assert.True(CursorShown);
        var cursor = World.Find<UnityEngine.UI.Image>("BrushCursor").transform;
        float brush = cursor.localScale.x;
        // One wheel step plus a frame must change the brush cursor's scale.
        StandIn.SetScroll(1f);
        World.Frames();
        Assert.NotEqual(brush, cursor.localScale.x);

        foreach (float y in new[] { -0.6f, 0f, 0.6f }) ScratchRow(stone, y);
        Assert.True(shell.OpenedRatio > opened);
        Assert.True(Markers(stone) > 0);
        Assert.Equal("涨", World.Text("RiseText(Clone)"));

        World.Key(KeyCode.Escape);
        Assert.Equal(size, Camera.main.orthographicSize);
        Assert.False(CursorShown);
    }

    [Fact]
    public void AnAnalyzerAddedAfterGenerationMarksPointsThatOutliveAnotherStone()
    {
        var stone = FocusMiddleStone(0f);
        // The new analyzer starts after the stone is already generated. Destroy is deferred, so
        // the frame below removes the old one.
        UnityEngine.Object.Destroy(stone.GetComponent<JadeWindowAnalyzer>());
        stone.gameObject.AddComponent<JadeWindowAnalyzer>();
        World.Frames();
        foreach (float y in new[] { -0.6f, 0f, 0.6f }) ScratchRow(stone, y);
        Assert.True(Markers(stone) > 0);

        UnityEngine.Object.Destroy(World.Find<JadeiteRough>("Stone1").gameObject);
        // After Stone1 is gone, every marker left on Stone2 must still hold a sprite.
        World.Frames(2);
        Assert.All(stone.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name.StartsWith("ValuePoint_")), r => Assert.True(r.sprite != null));
    }

    [Fact]
    public void CollectorOfferDeclinedResumesScratchingAndAcceptedSellsTheStone()
    {
        // A bid chance of 1 makes the first scratched row bring up the offer dialog.
        var stone = FocusMiddleStone(1f);
        var shell = stone.GetComponentInChildren<ShellScratchReveal>();
        ScratchRow(stone, -0.6f);
        Assert.True(World.HasButton("Confirm"));
        float opened = shell.OpenedRatio;

        World.Click("Cancel");
        ScratchRow(stone, 0f);
        Assert.True(shell.OpenedRatio > opened);
        Assert.True(World.HasButton("Confirm"));

        // Takes the digits before " 金币" in the dialog text; for example "120 金币" yields 120.
        int offer = int.Parse(Regex.Match(World.Text("Content"), @"(\d+) 金币").Groups[1].Value);
        int coins = int.Parse(World.Text("CoinsText"));
        World.Click("Confirm");
        Assert.Equal((coins + offer).ToString(), World.Text("CoinsText"));
        Assert.Equal(5f, Camera.main.orthographicSize);
        Assert.Null(World.Find<JadeiteRough>("Stone2"));
    }

    /// <summary>
    /// Clip names of the AudioManager's child sources that are playing right now.
    /// </summary>
    static string[] Playing() => World.Find<AudioManager>().GetComponentsInChildren<AudioSource>()
        .Where(a => a.isPlaying).Select(a => a.clip.name).ToArray();


    [Fact]
    public void MusicFollowsSceneRoundAndEndingAndTheScratchSoundLoopsUntilRelease()
    {
        World.Load("StartScene");
        World.Frames();
        Assert.Equal(new[] { "MainMenu_LP" }, Playing());
        Assert.Contains("PlayOneShot StartGame", FlowTests.Capture(() => World.Click("Start")));
        World.Frames(2);
        Assert.Equal(new[] { "Level01_LP" }, Playing());

        StandIn.SetField(ConfigManager.Instance, "_bidChancePerCheckpoint", 0f);
        World.ToWorkshop();
        // Two seconds is 120 frames, time for the round music to switch.
        World.Seconds(2f);
        Assert.Equal(new[] { "Level02_LP" }, Playing());

        var stone = World.Find<JadeiteRough>("Stone2");
        World.Focus(stone);
        World.Button(0, true);
        Assert.Contains("Machine_Working_LP", Playing());
        World.Button(0, false);
        Assert.DoesNotContain("Machine_Working_LP", Playing());

        var shell = stone.GetComponentInChildren<ShellScratchReveal>();
        World.Button(0, true);
        shell.lockOnThreshold = true;
        // With the lock on and the target just above the current ratio, the next move reaches it.
        // The loop must then stop even though the button is still held.
        shell.SetThresholdTarget(shell.OpenedRatio + 0.001f);
        World.Mouse(World.OnScreen(stone.transform.position + new Vector3(0.5f, 0f, 0f)));
        Assert.DoesNotContain("Machine_Working_LP", Playing());
        World.Button(0, false);

        World.Key(KeyCode.Escape);
        // Spends all but 100 coins before ending the day twice.
        DataManager.Instance.SpendCoins(DataManager.Instance.Coins - 100);
        World.Click("EndToday");
        World.Frames(3);
        World.Click("Complete");
        World.Click("EndToday");
        World.Seconds(2f);
        Assert.Equal(new[] { "GameOver" }, Playing());
    }
}
