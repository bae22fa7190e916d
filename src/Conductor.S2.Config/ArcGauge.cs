using System;

namespace Conductor.S2.Config;

/// <summary>A point on the gauge, in the gauge's view coordinates.</summary>
public readonly record struct ArcPoint(double X, double Y);

/// <summary>
/// The dial geometry. A value runs from 0 to 1 over a semicircular arc that opens
/// downwards, from the right-hand end (0) over the top to the left-hand end (1).
/// A window of values is shown as a band on that arc.
/// </summary>
public static class ArcGauge
{
    public const double CentreX = 230;
    /// <summary>
    /// The top of the arc is at y 22, and the centre line is 16 above the bottom of the 248-high
    /// view.
    /// </summary>
    public const double CentreY = 232;
    public const double Radius = 210;
    public const double ViewWidth = 460;
    public const double ViewHeight = 248;

    /// <summary>
    /// How far inside the band a press has to land to take hold of the band
    /// rather than one of its ends.
    /// </summary>
    public const double GrabThreshold = 0.06;

    /// <summary>
    /// The narrowest window that dragging an end can leave.
    /// </summary>
    public const double MinimumSpan = 0.01;

    public static ArcPoint At(double fraction)
    {
        var theta = Math.PI * Math.Clamp(fraction, 0, 1);
        // The view's y grows downwards, hence the subtraction. At(0) is (440, 232), At(0.5) is the
        // top at (230, 22), and At(1) is (20, 232).
        return new ArcPoint(CentreX + Radius * Math.Cos(theta),
                            CentreY - Radius * Math.Sin(theta));
    }

    /// <summary>
    /// The fraction of the sweep a point lies at. <c>angle = atan2(CentreY-y, x-CentreX)</c>,
    /// in radians measured from the right running anticlockwise. A point on or below
    /// the centre line is read as the right-hand end or the left-hand end, whichever
    /// side of the centre it is on.
    /// </summary>
    public static double FractionAt(double x, double y)
    {
        var dx = x - CentreX;
        var angle = Math.Atan2(CentreY - y, dx);
        // Below the centre line atan2 turns negative, so such points are pinned to the nearer end.
        // The centre itself reads as 0.
        if (angle <= 0) angle = dx >= 0 ? 0 : Math.PI;
        if (angle > Math.PI) angle = Math.PI;
        return angle / Math.PI;
    }

    /// <summary>
    /// The needle's rotation in degrees: 90 at the low end, 0 at the top and
    /// -90 at the high end.
    /// </summary>
    public static double NeedleDegrees(double fraction)
        => 90 - Math.Clamp(fraction, 0, 1) * 180;

    /// <summary>
    /// What a press takes hold of: the band when it lands well inside the window,
    /// otherwise the nearer end. The low end is taken when both are equally near.
    /// </summary>
    public static ArcGrab Grab(double at, double low, double high)
        => at > low + GrabThreshold && at < high - GrabThreshold ? ArcGrab.Band
         : Math.Abs(at - low) <= Math.Abs(at - high)             ? ArcGrab.Low
                                                                   : ArcGrab.High;

    /// <summary>
    /// Where on the band it was pressed, as an offset from its middle, taken at the
    /// press so the band does not jump to the pointer when dragged.
    /// </summary>
    public static double BandOffset(double at, double low, double high)
        => at - (low + high) / 2;

    /// <summary>
    /// The new window for a drag. A dragged band keeps its span and stops at either
    /// end of the sweep; a dragged end stays within the sweep and keeps at least
    /// <see cref="MinimumSpan"/> from the other end.
    /// </summary>
    public static (double Low, double High) Drag(
        ArcGrab grab, double at, double bandOffset, double low, double high)
    {
        switch (grab)
        {
            case ArcGrab.Band:
                var span = high - low;
                var offset = at - bandOffset;
                var l = offset - span / 2;
                var h = offset + span / 2;
                // For a span of at most 1, pinning the low end leaves h at most 1, so the next
                // check does not fire as well. A span of 0.2 pushed to l = -0.05 becomes (0, 0.2).
                if (l < 0) { h = span; l = 0; }
                if (h > 1) { l = 1 - span; h = 1; }
                return (l, h);

            case ArcGrab.Low:
                // The floor at 0 is applied last. With high below MinimumSpan, the low end sits at
                // 0 and the window is narrower than the minimum.
                return (Math.Max(0, Math.Min(at, high - MinimumSpan)), high);

            // This branch also serves ArcGrab.High.
            default:
                return (low, Math.Min(1, Math.Max(at, low + MinimumSpan)));
        }
    }
}

public enum ArcGrab { Low, Band, High }
