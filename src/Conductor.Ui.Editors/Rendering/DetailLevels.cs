namespace Conductor.Ui.Editors.Rendering
{
    /// <summary>
    /// Chooses the canvas detail level (section 8C.6) from a zoom, and gives
    /// each level a short label.
    /// </summary>
    public static class DetailLevels
    {
        /// <summary>The detail level a fresh view at <paramref name="zoomPercent"/> uses.</summary>
        public static DetailLevel ForZoom(double zoomPercent) => zoomPercent switch
        {
            < 8 => DetailLevel.Schematic,
            < 75 => DetailLevel.Outline,
            < 200 => DetailLevel.Detailed,
            _ => DetailLevel.Inspection,
        };

        /// <summary>The short name shown for <paramref name="level"/>.</summary>
        public static string Label(this DetailLevel level) => level switch
        {
            DetailLevel.Schematic => "schematic",
            DetailLevel.Outline => "twin-rail",
            DetailLevel.Detailed => "sleepers",
            DetailLevel.Inspection => "inspection",
            _ => "unknown",
        };
    }
}
