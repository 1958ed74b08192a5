/*
 * Reports milliseconds since this class was first touched, from one shared stopwatch.
 */
using System.Diagnostics;

public static class RealtimeClock
{
    private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public static long ElapsedMilliseconds => stopwatch.ElapsedMilliseconds;
}
