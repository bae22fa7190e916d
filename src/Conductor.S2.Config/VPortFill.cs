using System.Globalization;

namespace Conductor.S2.Config;

/// <summary>
/// The Fill box: a starting vPort, then one of + - . in the last character.
///
///   '.'  every row gets the same number
///   '-'  row n gets the typed number minus n
///   '+'  row n gets the typed number plus n
///
/// Filled values are clamped to 0..max. A box that is empty, or whose number does
/// not parse, fills nothing.
/// </summary>
public static class VPortFill
{
    /// <summary>The values to write from the given row to the end of the column.</summary>
    /// <param name="typed">
    /// The text typed into the box: a number, optionally followed by '+', '-' or '.'.
    /// Without a suffix the result is the single number as typed.
    /// </param>
    /// <param name="row">The row the '+', '-' or '.' was typed in.</param>
    public static IReadOnlyList<int> Expand(string? typed, int row, int rows, int max)
    {
        string value = (typed ?? string.Empty).Trim();
        // A row outside 0..rows-1 fills nothing, even when the text would parse.
        if (value.Length == 0 || row < 0 || row >= rows)
        {
            return [];
        }

        // A lone suffix such as "+" leaves no digits, so the parse below fails and nothing is
        // filled.
        char suffix = value[^1];
        bool propagates = suffix is '+' or '-' or '.';

        string digits = propagates ? value[..^1] : value;
        if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seed))
        {
            return [];
        }

        if (!propagates)
        {
            return [seed];
        }

        var filled = new List<int>();
        // Offsets count from the typed row. "12+" at row 3 of 6 rows gives 12, 13, 14.
        for (int r = row; r < rows; r++)
        {
            int next = suffix switch
            {
                '+' => seed + (r - row),
                '-' => seed - (r - row),
                _ => seed // '.' every row gets the same number
            };
            // Clamping floors a descending fill at 0. "1-" at row 0 of 4 rows gives 1, 0, 0, 0.
            filled.Add(Math.Clamp(next, 0, max));
        }
        return filled;
    }
}
