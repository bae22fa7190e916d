namespace Conductor.Geometry;

/// <summary>
/// How a drop joins to what is already on the board (core INTERACTIONS.md): the nearest free port within a screen
/// radius when <see cref="ToPorts"/>, else the grid when <see cref="ToGrid"/>, else what was dropped. Held by the
/// session; <see cref="Default"/> is the documented 34-pixel radius with ports on and the grid off, so per-call and
/// test code keeps that behaviour without threading four values everywhere.
/// </summary>
/// <param name="RadiusPx">Port joins only; zero or less turns port joins off.</param>
/// <param name="ToPorts">Whether the nearest free port within the radius is offered at all.</param>
/// <param name="ToGrid">Whether the cursor falls to the nearest grid line when no port is in range.</param>
/// <param name="GridMm">The grid spacing; the round lines on the board.</param>
public readonly record struct SnapSettings(double RadiusPx = SnapSettings.DefaultRadiusPx, bool ToPorts = true, bool ToGrid = false, double GridMm = 50)
{
    /// <summary>The radius at which a port tolerance is used unscaled.</summary>
    public const double DefaultRadiusPx = 34;

    /// <summary>The docs' 34 px, ports on, grid off, a 50 mm grid.</summary>
    public static SnapSettings Default { get; } = new(RadiusPx: DefaultRadiusPx, ToPorts: true, ToGrid: false, GridMm: 50);

    /// <summary>How a port tolerance is scaled: a port join uses the radius; zero when ports are off.</summary>
    public double Scale(double toleranceMm) => ToPorts && !(RadiusPx <= 0)
        ? toleranceMm * RadiusPx / DefaultRadiusPx
        : 0;

    /// <summary>Rounds a world coordinate to the grid when <see cref="ToGrid"/>; unchanged otherwise.</summary>
    public double Round(double value) => ToGrid && !(GridMm <= 0)
        ? Math.Round(value / GridMm, MidpointRounding.AwayFromZero) * GridMm
        : value;

    /// <summary>
    /// With ports on, the radius is shown: "ports and grid, within 34 px". With only the grid on,
    /// its spacing is shown: "grid of 50 mm". The invariant culture keeps the numbers the same in
    /// every locale.
    /// </summary>
    public override string ToString() => ToPorts || ToGrid
        ? $"{(ToPorts && ToGrid ? "ports and grid" : ToPorts ? "ports" : "grid")}{(ToPorts ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $", within {RadiusPx:0} px") : string.Create(System.Globalization.CultureInfo.InvariantCulture, $" of {GridMm:0} mm"))}"
        : "off";
}
