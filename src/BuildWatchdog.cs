using System.Threading;
using Rhino;

namespace ObveZo;

/// <summary>
/// Watches an SolvolinBuild that was dispatched to the panel. Two phases:
///   - ack  (12 s): the page never confirmed it took the brief — say exactly
///                  that, instead of nothing.
///   - live (6 min): the page confirmed but then went silent — say the build
///                  was interrupted.
/// Panel pulses during the live phase reset the timer.
/// </summary>
public static class BuildWatchdog
{
    private const int AckWaitMs = 12_000;
    /// <summary>
    /// 360,000 ms is 6 minutes, matching the interruption message.
    /// </summary>
    private const int LivenessMs = 360_000;

    private static readonly object Lock = new();
    private static Timer? _timer;
    private static int _phase; // 0 idle, 1 awaiting ack, 2 awaiting liveness
    /// <summary>
    /// Bumped on every reset, completion and firing; a timer callback whose captured generation is
    /// stale does nothing.
    /// </summary>
    private static int _generation;

    /// <summary>SolvolinBuild armed a fresh build; the panel has not confirmed yet.</summary>
    public static void Armed()
    {
        lock (Lock)
        {
            _phase = 1;
            // Called under Lock; Reset relies on its caller holding it.
            Reset(AckWaitMs);
        }
    }

    /// <summary>The page confirmed it is running the build.</summary>
    public static void AckReceived()
    {
        lock (Lock)
        {
            _phase = 2;
            Reset(LivenessMs);
        }
    }

    /// <summary>
    /// A panel-side signal that a build is in progress; moves to the live phase.
    /// </summary>
    public static void PulseAlive()
    {
        lock (Lock)
        {
            _phase = 2;
            Reset(LivenessMs);
        }
    }

    /// <summary>Resets the live timer, only while a build is in the live phase.</summary>
    public static void Pulse()
    {
        lock (Lock)
        {
            // Pulses while idle or awaiting ack are ignored, so they cannot revive a finished
            // build or skip the ack check.
            if (_phase == 2)
            {
                Reset(LivenessMs);
            }
        }
    }

    /// <summary>A model import succeeded: the build is done.</summary>
    public static void Complete()
    {
        lock (Lock)
        {
            _phase = 0;
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>
    /// Disposing the old timer may not stop a callback already queued; the generation check in Fire
    /// covers that race.
    /// </summary>
    private static void Reset(int ms)
    {
        _timer?.Dispose();
        var generation = ++_generation;
        // One-shot timer: Timeout.Infinite means no repeat period.
        _timer = new Timer(_ => Fire(generation), null, ms, Timeout.Infinite);
    }

    private static void Fire(int generation)
    {
        int phase;
        lock (Lock)
        {
            // A reset or completion happened after this timer was created, so this firing is
            // obsolete.
            if (generation != _generation)
            {
                return;
            }

            // State is cleared under the lock, but messages are written after it is released to
            // avoid holding Lock across UI marshalling.
            phase = _phase;
            _phase = 0;
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }

        switch (phase)
        {
            case 1:
                Line("Solvolin: the panel did not confirm the brief — click into the Solvolin panel (make sure you are signed in), then run SolvolinBuild again. If it keeps happening, run SolvolinReload to refresh the panel page.");
                break;
            case 2:
                Line("Solvolin: no progress from the panel for 6 minutes — the build was likely interrupted (the panel page can reload itself). Run SolvolinBuild again to retry.");
                break;
        }
    }

    private static void Line(string message) =>
        RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine(message));
}
