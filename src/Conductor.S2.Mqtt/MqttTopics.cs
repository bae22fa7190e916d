namespace Conductor.S2.Mqtt;

/// <summary>
/// The MPC topic scheme: the well-known topics, the per-port, turnout and sensor topic prefixes,
/// and topic-filter matching.
/// </summary>
public static class MqttTopics
{
    /// <summary>The "who" topic.</summary>
    public const string Who = "MPC/who";

    /// <summary>The announce topic.</summary>
    public const string Announce = "MPC/announce";

    /// <summary>"MPC/vPort/" + virtual-port number.</summary>
    public const string VPortPrefix = "MPC/vPort/";

    /// <summary>track/turnout/ + turnout number.</summary>
    public const string TurnoutPrefix = "track/turnout/";

    /// <summary>track/sensor/ + sensor number.</summary>
    public const string SensorPrefix = "track/sensor/";

    /// <summary>
    /// Extracts the positive number from a vPort, turnout or sensor topic ("MPC/vPort/202");
    /// <c>null</c> for anything else.
    /// </summary>
    public static int? VPortOf(string topic)
    {
        // Prefixes are tried in order and the first match wins; the number alone does not say
        // which prefix matched.
        foreach (var prefix in new[] { VPortPrefix, TurnoutPrefix, SensorPrefix })
        {
            // Zero, negative or non-numeric suffixes ("MPC/vPort/abc") fall through to null.
            if (topic.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(topic.AsSpan(prefix.Length), out var v)
                && v > 0)
            {
                return v;
            }
        }
        return null;
    }

    /// <summary>MQTT-style matching, supporting the + and # wildcards.</summary>
    public static bool Matches(string filter, string topic)
    {
        var f = filter.Split('/');
        var t = topic.Split('/');
        for (var i = 0; i < f.Length; i++)
        {
            // '#' matches the rest, including nothing, so "a/#" matches "a"; a '#' anywhere but
            // last never matches.
            if (f[i] == "#")
            {
                return i == f.Length - 1;
            }
            if (i >= t.Length)
            {
                return false;
            }
            if (f[i] != "+" && !string.Equals(f[i], t[i], StringComparison.Ordinal))
            {
                return false;
            }
        }
        // Without this, "a/+" would match "a/b/c".
        return t.Length == f.Length;
    }
}
