using System.Diagnostics;

namespace Conductor.App;

/// <summary>One network heard in a scan, with whether its authentication is open.</summary>
public readonly record struct SeenNetwork(string Ssid, bool Open);

/// <summary>The host's wifi radio, driven through netsh and read from its text.</summary>
public sealed class NetshWlanConsole : IWlanConsole
{
    /// <summary>Runs a netsh argument list and returns its standard output.</summary>
    private readonly Func<string, CancellationToken, Task<string>> _run;

    public NetshWlanConsole() => _run = RunNetshAsync;

    internal NetshWlanConsole(Func<string, CancellationToken, Task<string>> run) => _run = run;

    public async Task<IReadOnlyList<SeenNetwork>> ScanAsync(CancellationToken cancellationToken = default)
        => ParseNetworks(await _run("wlan show networks mode=bssid", cancellationToken).ConfigureAwait(false));

    public async Task<string?> CurrentProfileAsync(CancellationToken cancellationToken = default)
        => ParseCurrentProfile(await _run("wlan show interfaces", cancellationToken).ConfigureAwait(false));

    public async Task<bool> ConnectOpenAsync(string ssid, CancellationToken cancellationToken = default)
    {
        var quotedName = Quoted(ssid);
        // A fresh GUID in the file name keeps concurrent connects from overwriting each other's
        // profile file.
        var profile = Path.Combine(Path.GetTempPath(), $"megaconsole-hotspot-{Guid.NewGuid():N}.xml");
        await File.WriteAllTextAsync(profile, OpenProfileXml(ssid), cancellationToken).ConfigureAwait(false);
        try
        {
            // netsh reads the file during this call, so it may only be deleted afterwards. The
            // finally removes it even when the add throws.
            await _run($"wlan add profile filename=\"{profile}\" user=current", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try { File.Delete(profile); }
            catch (IOException) { /* a stray temp file, not a correctness issue */ }
        }
        // The profile name is the SSID (the XML above sets it), so connect by name.
        await _run($"wlan connect name={quotedName}", cancellationToken).ConfigureAwait(false);
        // Passes the SSID so that being connected to some other network does not count as success.
        return await WaitConnectedAsync(ssid, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ConnectProfileAsync(string profile, CancellationToken cancellationToken = default)
    {
        await _run($"wlan connect name={Quoted(profile)}", cancellationToken).ConfigureAwait(false);
        // No SSID check here: a saved profile's name need not equal the SSID it joins.
        return await WaitConnectedAsync(expectedSsid: null, cancellationToken).ConfigureAwait(false);
    }

    public Task ForgetAsync(string ssid, CancellationToken cancellationToken = default)
        => _run($"wlan delete profile name={Quoted(ssid)}", cancellationToken);

    /// <summary>Wraps a name in the double quotes netsh expects. A quote inside it, or a
    /// trailing backslash, would end the argument early, so such a name is refused.</summary>
    private static string Quoted(string value)
    {
        if (value is not null && (value.Contains('"') || value.EndsWith('\\')))
        {
            throw new ArgumentException("This network name cannot be passed to netsh.", nameof(value));
        }
        return "\"" + value + "\"";
    }

    /// <summary>Waits a bounded time for the interface to report connected. The join is
    /// asynchronous — netsh returns before the association completes — so the caller polls
    /// the reported state rather than racing it.</summary>
    private async Task<bool> WaitConnectedAsync(string? expectedSsid, CancellationToken cancellationToken)
    {
        // Up to 20 polls one second apart, so about 20 s plus netsh run time before giving up. The
        // delay comes first because the join has only just been requested.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            var text = await _run("wlan show interfaces", cancellationToken).ConfigureAwait(false);
            if (IsConnected(text, expectedSsid))
            {
                return true;
            }
        }
        return false;
    }

    private static async Task<string> RunNetshAsync(string arguments, CancellationToken cancellationToken)
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("netsh did not start.");
        // Standard output is drained before waiting for exit. A full pipe would otherwise block
        // netsh and the wait would never finish.
        var output = await proc.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await proc.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return output;
    }

    /// <summary>Pulls every SSID out of a <c>wlan show networks</c> answer, with whether
    /// its authentication is open. Hidden networks show an empty name; they are skipped.</summary>
    internal static IReadOnlyList<SeenNetwork> ParseNetworks(string text)
    {
        var result = new List<SeenNetwork>();
        string? current = null;
        var open = false;
        foreach (var raw in text.Split('\n'))
        {
            // netsh lines end in CRLF; splitting on '\n' leaves the '\r' to strip.
            var line = raw.TrimEnd('\r').Trim();
            // Only the first colon splits, so a value that itself holds colons stays whole.
            var colon = line.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0)
            {
                continue;
            }
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // "SSID 1 : name" starts a network; "BSSID 1 : ..." is an access point under it.
            if (key.StartsWith("SSID", StringComparison.OrdinalIgnoreCase)
                && !key.Contains("BSSID", StringComparison.OrdinalIgnoreCase))
            {
                // A network is recorded only when the next SSID header arrives or the text ends.
                // An empty (hidden) name is dropped here.
                if (current is { Length: > 0 })
                {
                    result.Add(new SeenNetwork(current, open));
                }
                current = value;
                // Each new SSID starts as not open, so an Authentication line only affects the
                // network it follows.
                open = false;
            }
            else if (key.Equals("Authentication", StringComparison.OrdinalIgnoreCase))
            {
                open = value.Contains("Open", StringComparison.OrdinalIgnoreCase);
            }
        }
        // The last network has no following header, so it is flushed here.
        if (current is { Length: > 0 })
        {
            result.Add(new SeenNetwork(current, open));
        }
        return result;
    }

    /// <summary>The profile name the interface is connected on, if it is connected.</summary>
    internal static string? ParseCurrentProfile(string text)
    {
        var connected = false;
        string? profile = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            var colon = line.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0)
            {
                continue;
            }
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key.Equals("State", StringComparison.OrdinalIgnoreCase))
            {
                // "disconnected" contains "connected", so it must be excluded explicitly.
                connected = value.Contains("connected", StringComparison.OrdinalIgnoreCase)
                            && !value.Contains("disconnected", StringComparison.OrdinalIgnoreCase);
            }
            else if (key.Equals("Profile", StringComparison.OrdinalIgnoreCase))
            {
                profile = value;
            }
        }
        // A blank profile value is reported as null, the same as not connected.
        return connected && !string.IsNullOrWhiteSpace(profile) ? profile : null;
    }

    /// <summary>Whether an interfaces answer reports a connected link, and to the expected
    /// SSID when one is given.</summary>
    internal static bool IsConnected(string interfacesText, string? expectedSsid)
    {
        var connected = false;
        string? ssid = null;
        foreach (var raw in interfacesText.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            var colon = line.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0)
            {
                continue;
            }
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key.Equals("State", StringComparison.OrdinalIgnoreCase))
            {
                connected = value.Contains("connected", StringComparison.OrdinalIgnoreCase)
                            && !value.Contains("disconnected", StringComparison.OrdinalIgnoreCase);
            }
            else if (key.Equals("SSID", StringComparison.OrdinalIgnoreCase))
            {
                ssid = value;
            }
        }
        // The SSID comparison is ordinal, so a case difference counts as a different network.
        return connected && (expectedSsid is null || string.Equals(ssid, expectedSsid, StringComparison.Ordinal));
    }

    /// <summary>A wlanapi profile document for an OPEN network, named after its SSID.</summary>
    internal static string OpenProfileXml(string ssid)
    {
        // '&' is escaped first. Otherwise the '&' of an earlier entity would be escaped again: "<"
        // would become "&amp;lt;" instead of "&lt;".
        var escaped = ssid
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&apos;", StringComparison.Ordinal);
        // Both the profile name and the SSID are the escaped SSID; ConnectOpenAsync relies on this
        // to connect by name.
        return
            "<?xml version=\"1.0\"?>\r\n" +
            "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n" +
            $"  <name>{escaped}</name>\r\n" +
            $"  <SSIDConfig><SSID><name>{escaped}</name></SSID></SSIDConfig>\r\n" +
            "  <connectionType>ESS</connectionType>\r\n" +
            "  <connectionMode>manual</connectionMode>\r\n" +
            "  <MSM><security><authEncryption>\r\n" +
            "    <authentication>open</authentication>\r\n" +
            "    <encryption>none</encryption>\r\n" +
            "    <useOneX>false</useOneX>\r\n" +
            "  </authEncryption></security></MSM>\r\n" +
            "</WLANProfile>";
    }
}
