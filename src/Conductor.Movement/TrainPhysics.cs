namespace Conductor.Movement;

/// <summary>
/// The speed arithmetic for trains.
///
/// All lengths are millimetres and all speeds millimetres per second. Conversions to scale miles
/// per hour are kept here so the 1:76.2 ratio lives in one place rather than in every place that
/// draws a speed.
/// </summary>
public static class TrainPhysics
{
    /// <summary>The scale ratio: the prototype is 76.2 times the size of the model.</summary>
    public const double Scale = 76.2;

    /// <summary>
    /// Convert millimetres per second to scale miles per hour.
    /// </summary>
    public static double ToScaleMph(double millimetresPerSecond) =>
        millimetresPerSecond * Scale / 1000.0 * 3.6 / 1.609344;

    /// <summary>The inverse of <see cref="ToScaleMph"/>.</summary>
    public static double FromScaleMph(double scaleMph) =>
        scaleMph * 1.609344 / 3.6 * 1000.0 / Scale;

    /// <summary>
    /// The highest speed from which a train can stop within <paramref name="distanceMm"/>, minus
    /// a margin.
    ///
    /// From v² = 2·a·d: constant braking from speed v travels v²/2a before reaching zero.
    /// </summary>
    public static double ApproachSpeed(double distanceMm, double brakeRateMmPerSec2,
        double marginMm)
    {
        double usable = distanceMm - marginMm;
        // Returns zero when the margin uses up the whole distance. Example: distance 500, margin
        // 100, brake 200 gives sqrt(2·200·400) = 400 mm/s.
        return !(usable <= 0.0) ? Math.Sqrt(2.0 * brakeRateMmPerSec2 * usable) : 0.0;
    }

    /// <summary>The distance needed to stop from <paramref name="speedMmPerSec"/> — the inverse.</summary>
    public static double StoppingDistance(double speedMmPerSec, double brakeRateMmPerSec2) =>
        !(brakeRateMmPerSec2 <= 0.0) ? speedMmPerSec * speedMmPerSec / (2.0 * brakeRateMmPerSec2)
                                     : double.PositiveInfinity;

    /// <summary>
    /// Move <paramref name="currentMmPerSec"/> towards <paramref name="targetMmPerSec"/> at the
    /// stated rate, without overshooting. Braking and acceleration use separate rates.
    /// </summary>
    public static double Approach(double currentMmPerSec, double targetMmPerSec,
        double accelerateMmPerSec2, double brakeMmPerSec2, double deltaSeconds)
    {
        // The Min and Max clamps stop the result at the target. Example: current 100, target 300,
        // accelerate 50, delta 0.5 gives 125.
        if (targetMmPerSec > currentMmPerSec)
            return Math.Min(targetMmPerSec, currentMmPerSec + accelerateMmPerSec2 * deltaSeconds);
        // This branch also covers target equal to current, which returns the target unchanged.
        // Example: current 100, target 0, brake 400, delta 0.5 gives max(0, −100) = 0 rather than
        // a negative speed.
        return Math.Max(targetMmPerSec, currentMmPerSec - brakeMmPerSec2 * deltaSeconds);
    }
}
