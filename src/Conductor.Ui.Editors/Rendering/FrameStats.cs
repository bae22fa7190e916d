using System.Diagnostics;

namespace Conductor.Ui.Editors.Rendering;

/// <summary>The draw times of the frames the canvas has drawn, for the spike's report.</summary>
public sealed class FrameStats
{
    /// <summary>
    /// Milliseconds, one entry per EndDraw; nothing here removes entries, so Frames counts every
    /// frame since construction.
    /// </summary>
    private readonly List<double> m_drawMs = [];

    /// <summary>How many frames have been drawn.</summary>
    public long Frames => m_drawMs.Count;

    /// <summary>Marks the start of a frame's draw; hand the result to <see cref="EndDraw"/>.</summary>
    public static long BeginDraw() => Stopwatch.GetTimestamp();

    /// <summary>Records the draw time of the frame begun at <paramref name="started"/>.</summary>
    public void EndDraw(long started) => m_drawMs.Add(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
}
