namespace Conductor.S2.Config;

/// <summary>Page sizes the board pages share.</summary>
internal static class Geometry
{
    /// <summary>The width of a portrait board page, in points (the narrowest plan's).</summary>
    public const double Portrait = 880;
}
