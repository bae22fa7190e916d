/*
 * Holds a length in millimetres behind a private constructor, so values come only from the
 * factories or arithmetic; FromMetres(1.5) stores 1500 and prints "1500 mm". Add and Subtract
 * return new values and allow negative results.
 */
using System.Globalization;

namespace Conductor.Model;

public readonly record struct Length
{
    private Length(double millimetres) => Millimetres = millimetres;

    public double Millimetres { get; }

    public double Metres => Millimetres / 1000.0;

    public static Length Zero => new(0.0);

    public static Length FromMillimetres(double millimetres) => new(millimetres);

    public static Length FromMetres(double metres) => new(metres * 1000.0);

    public Length Add(Length other) => new(Millimetres + other.Millimetres);

    public Length Subtract(Length other) => new(Millimetres - other.Millimetres);

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Millimetres:0.###} mm");
}
