using System;
using System.Diagnostics;

namespace Radiance;

/// <summary>Bracket a long run's output so the caller can tell how far along it is and how long each part took.</summary>
public sealed class MrtRunLog
{
    /// <summary>
    /// Every progress line begins with this prefix, e.g. "{%} 40".
    /// </summary>
    private const string ProgressKey = "{%} ";

    private Stopwatch? _stage;
    private string? _stageName;
    private int _stageTo;
    private readonly object _gate = new object();
    private readonly Stopwatch _total = Stopwatch.StartNew();

    /// <summary>Start a stage. <paramref name="from"/>/<paramref name="to"/> are the overall-progress percentages it spans.</summary>
    public void Stage(string name, int from, int to)
    {
        // Stage state and console output change under one lock, so lines from parallel callers
        // never split a stage's output.
        lock (_gate)
        {
            // Starting a stage closes the previous one, so its timing line prints before the new
            // stage name.
            EndStageCore();
           _stageName = name;
           _stageTo = to;
           _stage = Stopwatch.StartNew();
            Console.WriteLine(name + "...");
            Percent(from);
        }
    }

    /// <summary>Something worth knowing that isn't a stage boundary — a batch count, a cache hit.</summary>
    public void Detail(string message)
    {
        lock (_gate) Console.WriteLine("  " + message);
    }

    /// <summary>A stage ran in chunks: <paramref name="fraction"/> (<c>done / total</c>) puts it part-way
    /// through its span.</summary>
    public void Advance(int from, double fraction)
    {
        // Example: stage ending at 60, from 20, fraction 0.5 prints 40. _stageTo stays from the
        // last Stage call even after EndStage.
        lock (_gate)
            Percent(from + (int)((_stageTo - from) * Math.Clamp(fraction, 0, 1)));
    }

    public void EndStage()
    {
        lock (_gate) EndStageCore();
    }

    public void Finish()
    {
        lock (_gate)
        {
            EndStageCore();
            Percent(100);
            Console.WriteLine("MRT run finished in " + Format(_total.Elapsed));
        }
    }

    private void EndStageCore()
    {
        // With no open stage nothing is printed, so calling EndStage or Finish twice adds no extra
        // lines.
        if (_stage == null) return;
        Console.WriteLine("  " + _stageName + " done in " + Format(_stage.Elapsed));
        _stage = null;
        _stageName = null;
    }

    private static void Percent(int value)
        => Console.WriteLine(ProgressKey + Math.Clamp(value, 0, 100).ToString());

    /// <summary>Seconds below a minute, so the quality choice's effect is visible; minutes and seconds above.</summary>
    private static string Format(TimeSpan t) =>
        t.TotalSeconds < 60 ? $"{t.TotalSeconds:F1} s" : $"{(int)t.TotalMinutes} min {t.Seconds:D2} s";
}
