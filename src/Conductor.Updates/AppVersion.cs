using System.Globalization;

namespace Conductor.Updates;

/// <summary>
/// Conductor's own version, and the comparison that decides whether an announced release
/// is newer.
/// </summary>
public static class AppVersion
{
    /// <summary>The release as the project builds it - what an update compares announced releases against.</summary>
    public const string Current = "0.9.80";

    /// <summary>
    /// Compare dotted versions numerically per component. Missing components count as zero,
    /// as does any component that does not parse as a number.
    /// </summary>
    public static int Compare(string a, string b)
    {
        // A component that fails to parse counts as 0, including one too large for int or
        // "2-beta". So "1.2-beta" equals "1.0".
        static int[] Parts(string v) => v.Trim().Split('.')
            .Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0)
            .ToArray();

        int[] left = Parts(a), right = Parts(b);
        // Missing components count as zero, so "1.0" and "1.0.0" compare equal.
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int l = i < left.Length ? left[i] : 0;
            int r = i < right.Length ? right[i] : 0;
            if (l != r) return l.CompareTo(r);
        }
        return 0;
    }
}
