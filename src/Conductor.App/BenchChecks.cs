using System.Globalization;
using System.Text.Json;
using Conductor.S2.Config;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App;

/// <summary>
/// Two checks that only need the desk and a cable: does an importExport round trip rewrite a
/// live board faithfully, and does the JSON channel move a board's own endpoint parameters
/// with nothing but the adapter power.
/// </summary>
public static class BenchChecks
{
    /// <summary>
    /// importExport's own regression test, on the desk: read /api/settings/export, force
    /// every field through <see cref="RoundTrip"/> unchanged, and send the result back to
    /// the board. Pass = the bytes went out identical and a re-read shows every schema field
    /// unchanged too. Works on whatever product is wired; the schema is chosen by the
    /// product the export names.
    /// </summary>
    public static async Task<int> RoundTripAsync(string ip, TextWriter console,
        CancellationToken cancellationToken = default)
    {
        using var api = new HttpBoardApi();

        // Which editor schema to round-trip is the board's own word.
        string? export = await api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
        // Exit code 2 means the check could not run; 1 means it ran and the board did not
        // round-trip.
        if (export is null)
        {
            await console.WriteLineAsync($"  ERROR  {ip} did not answer /api/settings/export").ConfigureAwait(false);
            return 2;
        }

        // Malformed JSON and a missing product field both end up as null, so either is reported as
        // an unknown product.
        string? product = ExportProduct(export);
        var schema = product is null ? null : ConfigSchema.ForExportProduct(product);
        if (schema is null)
        {
            // A missing product shows as '?' so the message still reads with no name.
            await console.WriteLineAsync($"  ERROR  no editor schema ships for product '{product ?? "?"}' yet")
                .ConfigureAwait(false);
            return 2;
        }

        await console.WriteLineAsync(
            $"round-trip [{schema.Product}]: {ip}{schema.ReadPath} -> write unchanged -> re-read")
            .ConfigureAwait(false);

        // The report carries either an error, a pass, or a list of field differences; the error is
        // checked first because pass and differences mean nothing when it is set.
        var report = await RoundTrip.RunAsync(api, ip, schema, cancellationToken).ConfigureAwait(false);
        if (report.Error is not null)
        {
            await console.WriteLineAsync($"  ERROR  {report.Error}").ConfigureAwait(false);
            return 2;
        }

        if (report.Pass)
        {
            await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
                $"  PASS   {report.Bytes} bytes byte-identical after an unchanged import")).ConfigureAwait(false);
            return 0;
        }

        await console.WriteLineAsync("  FAIL   re-read differs; the fields, named:").ConfigureAwait(false);
        foreach (var difference in report.Differences)
            await console.WriteLineAsync("    " + difference).ConfigureAwait(false);
        return 1;
    }

    private static string? ExportProduct(string export)
    {
        try
        {
            using var document = JsonDocument.Parse(export);
            return document.RootElement.TryGetProperty("product", out var product) ? product.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// One servo's back-and-forth over the live channel: its low limit (rangeLow) nudged
    /// 40 µs down in RAM only, the board's own feedback vPort listened to on the USB-CAN
    /// adaptor for state 3, and the nudge undone. Pass = the value read back at its original
    /// value; the feedback tells whether the servo was heard moving. No saveChgs is sent.
    /// </summary>
    public static async Task<int> ServoTestAsync(string ip, int channel, string? port, TextWriter console,
        CancellationToken cancellationToken = default)
    {
        // The schema is fixed here rather than taken from the board's export, so this check
        // assumes the board at ip matches that schema.
        var schema = ConfigSchema.ForProduct(5);
        // The single group with a Repeat is the per-servo block; Single throws if the schema has
        // none or more than one.
        var servoGroup = schema.Groups.Single(g => g.Repeat is not null);
        var rangeLow = servoGroup.Fields.Single(f => f.Key == "rangeLow");
        var feedbackVPortField = servoGroup.Fields.Single(f => f.Key == "feedbackVport");

        using var api = new HttpBoardApi();
        string? export = await api.GetAsync(ip, schema.ReadPath, cancellationToken).ConfigureAwait(false);
        if (export is null)
        {
            await console.WriteLineAsync($"  ERROR  no settings from {ip}").ConfigureAwait(false);
            return 2;
        }

        var doc = new SettingsDocument(export);
        // Channel is 1-based on the command line and in the live commands, and 0-based as the
        // group index.
        int originalLow = (int)doc.Read(rangeLow, servoGroup, channel - 1)!;
        int feedbackVPort = (int)doc.Read(feedbackVPortField, servoGroup, channel - 1)!;
        var board = schema.Groups.Single(g => g.Repeat is null);
        // These casts throw if a field reads as null, so a channel out of range or a missing field
        // stops the test before anything is sent.
        int canId = (int)doc.Read(board.Fields.Single(f => f.Key == "settings.canId"), board, 0)!;
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"servo-test: board {canId} at {ip}, channel {channel}, rangeLow {originalLow} us, " +
            $"feedback vPort {feedbackVPort}")).ConfigureAwait(false);

        string? resolved = port ?? UsbCanAPorts.Locate();
        if (resolved is null)
        {
            await console.WriteLineAsync("  ERROR  no USB-CAN adaptor to listen with").ConfigureAwait(false);
            return 2;
        }

        await using var adaptor = new UsbCanASerialAdaptor(resolved);
        await adaptor.OpenAsync(CanBusMode.Normal, cancellationToken).ConfigureAwait(false);

        var transitions = new List<string>();
        bool inTransitSeen = false;

        // Only writes to this servo's feedback vPort are kept; state 3 is the one that marks the
        // servo as heard moving.
        void Drain()
        {
            while (adaptor.Frames.TryRead(out var timestamped))
            {
                if (S2Decoder.Decode(timestamped.Frame) is not VPortWrite write ||
                    write.VPort != feedbackVPort)
                    continue;
                transitions.Add(string.Create(CultureInfo.InvariantCulture,
                    $"+{timestamped.Timestamp.TotalSeconds:0.000}s vPort {write.VPort} state {write.State} " +
                    $"from {timestamped.Frame.Id}"));
                inTransitSeen |= write.State == 3;
            }
        }

        await using var connection = await LiveWsClient
            .ConnectAsync(ip, cancellationToken).ConfigureAwait(false);

        // Each send is followed by a wait and a drain, so feedback frames are collected step by
        // step and the log stays in order.
        await connection.SendNowAsync($"MV{channel}:1").ConfigureAwait(false);
        await Task.Delay(1200, cancellationToken).ConfigureAwait(false);
        Drain();

        // The nudge is always 40 below the stored low limit, for example 1000 becomes 960, and the
        // next step puts back exactly 1000.
        int nudged = originalLow - 40;
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  nudge  LO{channel}:{nudged} (live, RAM only)")).ConfigureAwait(false);
        await connection.SendNowAsync($"LO{channel}:{nudged}").ConfigureAwait(false);
        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
        Drain();

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  restore LO{channel}:{originalLow}")).ConfigureAwait(false);
        await connection.SendNowAsync($"LO{channel}:{originalLow}").ConfigureAwait(false);
        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
        Drain();

        foreach (var transition in transitions)
            await console.WriteLineAsync("    " + transition).ConfigureAwait(false);

        string? after = await api.GetAsync(ip, schema.ReadPath, cancellationToken).ConfigureAwait(false);
        // A board that does not answer the re-read counts as not restored, the same as a wrong
        // value.
        bool restored = after is not null &&
            (int)new SettingsDocument(after).Read(rangeLow, servoGroup, channel - 1)! == originalLow;

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  feedback state-3 seen: {(inTransitSeen ? "YES" : "no")}   value restored: {(restored ? "YES" : "NO")}" +
            $"   saveChgs sent: no ({connection.Sent} ws commands)")).ConfigureAwait(false);

        if (!restored)
        {
            await console.WriteLineAsync("  FAIL   the endpoint did not read back at its original value")
                .ConfigureAwait(false);
            return 1;
        }

        // Feedback decides only PASS versus PASS?; the exit code depends on the value read back
        // alone.
        await console.WriteLineAsync(inTransitSeen
            ? "  PASS   the endpoint nudge moved the servo (its own feedback said so) and was restored"
            : "  PASS?  value round-tripped and was restored; no feedback frames heard (channel may have no feedback vPort mapped, or the move was too quick)")
            .ConfigureAwait(false);
        return 0;
    }
}
