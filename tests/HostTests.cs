/*
 * Feeds Program.Run a scripted session through a TextReader, then checks the printed screens and
 * the save written by key S. Session is an iterator, so the two SaveManager reads after "key S"
 * run only when Program.Run asks for the next line, which is after it has handled key S.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class HostTests
{
    [Fact]
    public void HostSessionPrintsEachScreenAndKeySSavesTheCoins()
    {
        World.Fresh();
        bool savedAfterKeyS = false;
        int savedCoins = -1;
        IEnumerable<string> Session()
        {
            foreach (var line in new[] { "screen", "click Start", "click Close", "click Complete", "screen",
                "click EndToday", "wait 1", "click Complete", "click EndToday", "wait 1", "key S" })
                yield return line;
            savedAfterKeyS = SaveManager.Instance.HasGameData();
            savedCoins = SaveManager.Instance.LoadGameData().coins;
            yield return "screen";
        }

        string[] screens = FlowTests.Capture(() => Program.Run(new LineReader(Session()))).Split("> screen");

        // Splitting on "> screen" gives one part before the first screen command and one after
        // each of the three, so parts 1 to 3 are the three screens.
        Assert.Equal(4, screens.Length);
        Assert.Contains("scene StartScene", screens[1]);
        Assert.Contains("  button Start", screens[1]);
        Assert.Contains("scene SampleScene; camera at (0, 0)", screens[2]);
        Assert.Contains("  text DayText: 1", screens[2]);
        Assert.Contains("  text WorkCoinText: 2000", screens[2]);
        Assert.Contains("  button EndToday", screens[2]);
        Assert.Contains("  text DayText: 3", screens[3]);
        Assert.Contains("  text CoinsText: 1700", screens[3]);
        Assert.Contains("  text RentText: 租金:5000", screens[3]);
        Assert.Contains("  button Complete", screens[3]);
        Assert.True(savedAfterKeyS);
        Assert.Equal(1700, savedCoins);
    }

    sealed class LineReader : TextReader
    {
        readonly IEnumerator<string> _lines;
        public LineReader(IEnumerable<string> lines) => _lines = lines.GetEnumerator();
        /// <summary>
        /// Returns null once the lines run out, as TextReader.ReadLine does at end of input.
        /// </summary>
        public override string ReadLine() => _lines.MoveNext() ? _lines.Current : null;
    }
}
