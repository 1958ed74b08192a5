// Test helper: a fresh stand-in world with the host's scenes, and the player's input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    public const float Frame = 1f / 60f;

    /// <summary>Forgets everything, points persistentDataPath and dataPath at a new temp folder and loads a scene as the game does.</summary>
    public static void Load(string scene = "SampleScene")
    {
        Fresh();
        Scenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
        Frames(2);
    }

    /// <summary>An empty world with its own data folders, for the public calls that need no scene.</summary>
    public static string Fresh()
    {
        StandIn.Reset();
        // As in a new process: no singleton is left marked as quitting by an earlier test's quit.
        foreach (var t in typeof(GameManager).Assembly.GetTypes())
            if (t.BaseType is { IsGenericType: true } b && b.GetGenericTypeDefinition() == typeof(SingletonMono<>))
                b.GetField("s_applicationIsQuitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        string dir = Path.Combine(Path.GetTempPath(), "JadeGameTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Application.persistentDataPath = dir;
        Application.dataPath = Path.Combine(dir, "Assets");
        return dir;
    }

    public static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) StandIn.RunFrame(Frame);
    }

    public static void Seconds(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / Frame)));

    public static void Click(string button)
    {
        var b = StandIn.FindAll<Button>().FirstOrDefault(x => x.name == button && x.isActiveAndEnabled)
            ?? throw new InvalidOperationException("no active button " + button);
        b.onClick.Invoke();
        Frames();
    }

    public static bool HasButton(string button) => StandIn.FindAll<Button>().Any(x => x.name == button && x.isActiveAndEnabled);

    public static void Key(KeyCode key)
    {
        StandIn.SetKey(key);
        Frames();
    }

    public static void Mouse(Vector3 screen)
    {
        StandIn.SetMouse(screen.x, screen.y);
        Frames();
    }

    public static void Button(int button, bool down)
    {
        StandIn.SetMouseButton(button, down);
        Frames();
    }

    public static string Text(string objectName) => StandIn.FindAll<TMP_Text>().FirstOrDefault(t => t.name == objectName)?.text;

    public static T Find<T>(string objectName = null) where T : Component =>
        StandIn.FindAll<T>().FirstOrDefault(c => objectName == null || c.name == objectName);

    /// <summary>Screen point of a world position through the main camera.</summary>
    public static Vector3 OnScreen(Vector3 world) => Camera.main.WorldToScreenPoint(world);

    /// <summary>From the start of SampleScene: closes the tutorial and finishes buying, so the workshop (round 3) is showing.</summary>
    public static void ToWorkshop()
    {
        Click("Close");
        Click("Complete");
    }

    /// <summary>Right-clicks a stone to focus it.</summary>
    public static void Focus(JadeiteRough stone)
    {
        Mouse(OnScreen(stone.transform.position));
        Button(1, true);
        Button(1, false);
    }
}
