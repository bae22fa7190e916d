/*
 * Describes one schematic piece by its form, length in millimetres and branch angle in degrees.
 * Line, Turnout and OfLength pass every length through Checked. Line fixes the branch at zero and
 * Turnout defaults it to 45 degrees. ToString uses the invariant culture, so its text does not
 * depend on locale.
 */
using System.Globalization;

namespace Conductor.Model;

public readonly record struct SchematicSpec(
    SchematicForm Form,
    double LengthMm,
    double BranchDegrees)
{
    public const double DefaultBranchDegrees = 45.0;
    public const double DefaultLengthMm = 600.0;

    public static SchematicSpec Line(double lengthMm) =>
        new(SchematicForm.Line, Checked(lengthMm), 0.0);

    public static SchematicSpec Turnout(double lengthMm, double branchDegrees = DefaultBranchDegrees) =>
        new(SchematicForm.Turnout, Checked(lengthMm), branchDegrees);

    public double BranchRadians => BranchDegrees * Math.PI / 180.0;

    public SchematicSpec OfLength(double lengthMm) => this with { LengthMm = Checked(lengthMm) };

    public override string ToString() =>
        Form == SchematicForm.Turnout
            ? string.Create(CultureInfo.InvariantCulture, $"diagram turnout {LengthMm:0} mm at {BranchDegrees:0.#} deg")
            : string.Create(CultureInfo.InvariantCulture, $"diagram line {LengthMm:0} mm");

    private static double Checked(double lengthMm)
    {
        // NaN fails every comparison, so the negated test rejects NaN as well as zero and
        // negatives; infinity is caught separately.
        if (!(lengthMm > 0.0) || double.IsInfinity(lengthMm))
        {
            throw new ArgumentOutOfRangeException(nameof(lengthMm), lengthMm,
                "A schematic piece needs a positive length.");
        }

        return lengthMm;
    }
}
