// The start of the game on the engine stand-in: loads StartScene, then turns typed commands into
// mouse, keys and button clicks, running frames of 1/60 s.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Frame step of 1/60 s, about 0.0167 s; the wait command converts seconds into a count of
    /// these frames.
    /// </summary>
    public const float Frame = 1f / 60f;
    const string Usage = "commands: click NAME | key A|S|Escape | mouse X Y | press [B] | release [B] | scroll DY | wait SECONDS | screen | quit";

    public static void Main() => Run(Console.In);

    /// <summary>Plays the game from StartScene with the commands read from input, one a line, until quit or the end of input.</summary>
    public static void Run(TextReader input)
    {
        // Scene builders must be registered before LoadScene, or the name would have nothing to
        // build.
        Scenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene("StartScene");
        // The load requested above takes effect at the end of this first frame, so the second
        // frame is where the scene's objects first run, before any command is read.
        StandIn.RunFrame(Frame);
        StandIn.RunFrame(Frame);
        Console.WriteLine(Usage);
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // Words are split on single spaces with empty entries dropped, so "  mouse  10 20 "
            // gives three words and a blank line is skipped without being echoed.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit") break;
            // A false result means an unknown command, a wrong word count or an unparsable
            // argument; the usage is printed and reading goes on.
            if (!Execute(words)) Console.WriteLine(Usage);
        }
        // Quit runs both on the quit command and at the end of input.
        StandIn.Quit();
    }

    /// <summary>
    /// Returns true when the command was carried out; every handled command except screen then runs
    /// one common frame, or two when the scene changed.
    /// </summary>
    static bool Execute(string[] w)
    {
        // Arguments parse with the invariant culture, so "0.5" reads the same on any locale; a
        // missing word gives the fallback and a malformed one throws FormatException, caught
        // below.
        float Number(int i, float fallback) => w.Length > i ? float.Parse(w[i], CultureInfo.InvariantCulture) : fallback;
        try
        {
            switch (w[0])
            {
                // The when guards send a wrong word count to default; click takes the first
                // active, enabled button with that exact name, and a miss is printed but still
                // counts as handled.
                case "click" when w.Length == 2:
                    var button = StandIn.FindAll<Button>().FirstOrDefault(b => b.name == w[1] && b.isActiveAndEnabled);
                    if (button == null) Console.WriteLine($"no active button {w[1]}");
                    else button.onClick.Invoke();
                    break;
                case "key" when w.Length == 2:
                    // Enum.Parse matches names case-sensitively, so "key escape" throws
                    // ArgumentException and prints the usage.
                    StandIn.SetKey(Enum.Parse<KeyCode>(w[1]));
                    break;
                case "mouse" when w.Length == 3:
                    StandIn.SetMouse(Number(1, 0), Number(2, 0));
                    break;
                // Press and release have no count guard: with no argument the button is 0, extra
                // words are ignored, and the cast truncates, so "press 1.9" means button 1.
                case "press":
                case "release":
                    StandIn.SetMouseButton((int)Number(1, 0), w[0] == "press");
                    break;
                case "scroll" when w.Length == 2:
                    StandIn.SetScroll(Number(1, 0));
                    break;
                case "wait" when w.Length == 2:
                    // The loop runs one frame fewer than the total because the common frame after
                    // the switch runs the last one; "wait 0.5" gives 0.5 / (1/60) = 30 frames, 29
                    // here plus 1 after, and "wait 0" still gives one frame.
                    int frames = Math.Max(1, (int)Math.Round(Number(1, 0) / Frame));
                    for (int i = 1; i < frames; i++) StandIn.RunFrame(Frame);
                    break;
                // Screen runs its own frame and returns early, skipping the common frame and the
                // scene check, so it advances exactly one frame.
                case "screen":
                    StandIn.RunFrame(Frame);
                    PrintScreen();
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            return false;
        }
        // The scene name is read before the frame so that a load finishing during it can be
        // detected.
        string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        StandIn.RunFrame(Frame);
        // A scene loaded at the end of that frame starts in the next one, before the next command.
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != scene) StandIn.RunFrame(Frame);
        return true;
    }

    /// <summary>What a player would see: the view, the texts, the buttons, the dialogs, the stones and the jewelry on display.</summary>
    public static void PrintScreen()
    {
        var cam = Camera.main;
        Console.WriteLine($"scene {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}; camera at ({cam.transform.position.x:0.##}, {cam.transform.position.y:0.##}) size {cam.orthographicSize:0.##}");
        // Texts with no content are left out, and line breaks become spaces so each element prints
        // on one line.
        foreach (var t in StandIn.FindAll<TMP_Text>().Where(t => !string.IsNullOrEmpty(t.text)))
            Console.WriteLine($"  text {t.name}: {t.text.Replace('\n', ' ')}");
        foreach (var b in StandIn.FindAll<Button>().Where(b => b.isActiveAndEnabled))
            Console.WriteLine($"  button {b.name}");
        // Dialogs are listed by their runtime type name, with no active filter, unlike the buttons
        // above.
        foreach (var d in StandIn.FindAll<BaseUI>())
            Console.WriteLine($"  dialog {d.GetType().Name}");
        foreach (var stone in StandIn.FindAll<JadeiteRough>())
        {
            // The stone's world position is projected through the main camera, then printed
            // rounded to whole pixels.
            var p = cam.WorldToScreenPoint(stone.transform.position);
            var shell = stone.GetComponentInChildren<ShellScratchReveal>();
            // Only child sprite renderers whose names begin with "ValuePoint_" count as markers.
            int markers = stone.GetComponentsInChildren<SpriteRenderer>().Count(r => r.name.StartsWith("ValuePoint_"));
            // OpenedRatio prints as a percentage with no decimals, so 0.256 shows as about 26
            // percent.
            Console.WriteLine($"  stone {stone.name} at screen ({p.x:0}, {p.y:0}) price {stone.PurchasePrice:0} opened {shell.OpenedRatio:P0} value {shell.StoneValue:0} markers {markers}");
        }
        foreach (var j in StandIn.FindAll<JadeJewelry>())
            Console.WriteLine($"  jewelry {j.name} price {j.SellPrice:0}");
    }
}
