using System.Globalization;
using System.Text.Json;

namespace Conductor.S2.Fleet;

/// <summary>
/// Restarting one board through its own reboot door, and proving that it
/// actually restarted rather than only that a board is answering now.
///
/// <para>The proof is the board's identity on /api/status (hostname and
/// canId), taken before the restart and again once it is back. When neither
/// answer names a board, this says "restarted-unwitnessed" rather than
/// claiming more.</para>
/// </summary>
public static partial class BoardRestart
{
    /// <summary>The board's own reboot door. A board whose firmware lacks it
    /// answers 404.</summary>
    public const string RebootPath = "/api/actions/reboot";
    public const string StatusPath = "/api/status";

    /// <summary>
    /// <para>One board, restarted and proven back as itself.</para>
    ///
    /// <para>Each phase earns its own line in the report - "the POST returned"
    /// is not "the reboot happened".</para>
    ///
    /// <para>1. a witness is taken off /api/status FIRST. A board that does
    /// not answer there is not sent a restart.</para>
    ///
    /// <para>2. POST reboot. A 404 is named for what it is (firmware without
    /// this door) and a 503 for what the board itself said - busy with an
    /// update - rather than both being a generic refusal. Everything else the
    /// board answers is reported as what it answered.</para>
    ///
    /// <para>3. the board is watched until it goes off the air, then until it
    /// answers AGAIN. The answer is then compared with the witness before the
    /// reboot: a board that is answering with a different identity is a
    /// different board, and "restarted" would be a lie about the one that was
    /// asked.</para>
    /// </summary>
    public static async Task<RestartReport> RestartAsync(
        IBoardApi api, string ip, RestartPacing? pacing = null,
        CancellationToken cancellationToken = default)
    {
        // A null api fails here, before the board is touched or any request is sent.
        ArgumentNullException.ThrowIfNull(api);
        pacing ??= new RestartPacing();
        var detail = new List<string>();

        var before = await api.GetAsync(ip, StatusPath, cancellationToken).ConfigureAwait(false);
        if (before is null)
        {
            return new RestartReport
            {
                Outcome = "unreachable",
                Detail = [ip + " did not answer " + StatusPath + " - no restart was sent"],
            };
        }
        // A status body that is not a JSON object, or not JSON at all, still gives a witness that
        // names nothing, and the restart goes ahead.
        var witness = Witness.From(before);
        detail.Add("before: " + witness.Describe());

        var sent = await api.PostDetailedAsync(ip, RebootPath, "{}", cancellationToken).ConfigureAwait(false);
        // Nothing was heard back, so whether the board acted is unknown; this is reported apart
        // from a refusal.
        if (!sent.Transported)
        {
            return new RestartReport
            {
                Outcome = "unanswered",
                Detail = [.. detail, ip + " did not answer " + RebootPath],
            };
        }

        // Only exactly 200 counts as accepted; any other status, including another 2xx, ends here.
        if (sent.StatusCode != 200)
        {
            var why = sent.StatusCode switch
            {
                404 => "this board's firmware has no " + RebootPath + " door (HTTP 404)",
                503 => "the board is busy with an update and asked to be tried again later"
                    + (string.IsNullOrWhiteSpace(sent.Body) ? "" : " - " + sent.Body.Trim()),
                _ => RebootPath + " answered HTTP " + sent.StatusCode
                    + (string.IsNullOrWhiteSpace(sent.Body) ? "" : " - " + sent.Body.Trim()),
            };
            return new RestartReport
            {
                Outcome = sent.StatusCode == 503 ? "busy" : "refused",
                Detail = [.. detail, why],
            };
        }
        detail.Add("restart accepted");

        // Watch for the board to actually DO it before asking it anything
        // again: a board that never went off the air is not one the restart
        // touched, and waiting for it to come back would prove nothing but
        // that it was there.
        var off = await PollAsync(api, ip, wantAnswer: false,
            pacing.AwayTimeout, pacing, cancellationToken).ConfigureAwait(false);
        // PollAsync returns an empty string when the board went away, so only null means the away
        // budget ran out.
        if (off is null)
        {
            return new RestartReport
            {
                Outcome = "never-left",
                Detail = [.. detail, "the board never stopped answering within "
                    + pacing.AwayTimeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
                    + "s - it cannot be proven to have restarted"],
            };
        }
        detail.Add("the board went off the air");

        var back = await PollAsync(api, ip, wantAnswer: true,
            pacing.BackTimeout, pacing, cancellationToken).ConfigureAwait(false);
        // Any reply stops the watch, but an empty body is treated like no reply and ends as lost.
        if (string.IsNullOrEmpty(back))
        {
            return new RestartReport
            {
                Outcome = "lost",
                Detail = [.. detail, "it did not answer again within "
                    + pacing.BackTimeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
                    + "s - the board is off the air, not restarted"],
            };
        }

        var after = Witness.From(back);
        // A contradiction is checked before the unwitnessed case, so two answers that name
        // different boards always report as a different board.
        if (witness.Contradicts(after, out var how))
        {
            return new RestartReport
            {
                Outcome = "different-board",
                Detail = [.. detail, "a different board is answering at " + ip + " now: " + how],
            };
        }
        if (!witness.Names && !after.Names)
        {
            return new RestartReport
            {
                Outcome = "restarted-unwitnessed",
                Detail = [.. detail, "something is answering at " + ip + " again, but neither answer named "
                    + "a board - this cannot be proven to be the same one"],
            };
        }

        detail.Add("back as itself: " + after.Describe());
        return new RestartReport { Outcome = "restarted", Detail = detail };
    }

    /// <summary>How many polls fit in the budget - at least one.</summary>
    private static int Attempts(TimeSpan budget, TimeSpan poll)
        => poll <= TimeSpan.Zero ? 1 : Math.Max(1, (int)Math.Ceiling(budget / poll));

    /// <summary>
    /// <paramref name="wantAnswer"/> true is "until something answers" (the
    /// board is back); false is "until several rounds in a row do not" (the
    /// board has actually gone). Returns the answer, or null at the budget.
    /// A single silent round is not enough to say a board is away: one is as
    /// likely to be a dropped request on a board still running, and the thing
    /// being checked then would be that the board did NOT restart.
    /// </summary>
    private static async Task<string?> PollAsync(
        IBoardApi api, string ip, bool wantAnswer, TimeSpan budget, RestartPacing pacing,
        CancellationToken cancellationToken)
    {
        // Ceiling division, so a 31s budget polled every 2s gives 16 attempts; a zero or negative
        // poll gives a single attempt.
        var attempts = Attempts(budget, pacing.Poll);
        var deadline = pacing.Now() + budget;
        var misses = 0;
        // Both bounds apply: the deadline counts delay and request time together, and the attempt
        // cap still ends the loop when Now does not advance.
        for (var attempt = 0; attempt < attempts && pacing.Now() < deadline; attempt++)
        {
            // The wait comes before each request, so the first check is one poll interval after
            // the call, not immediately.
            await pacing.Delay(pacing.Poll, cancellationToken).ConfigureAwait(false);
            var answer = await api.GetAsync(ip, StatusPath, cancellationToken).ConfigureAwait(false);
            if (wantAnswer)
            {
                if (answer is not null)
                {
                    return answer;
                }

                continue;
            }
            if (answer is null)
            {
                // A MissesForAway of zero or below is treated as one.
                if (++misses >= Math.Max(1, pacing.MissesForAway))
                {
                    // An empty string rather than null, so the caller can tell "went away" from
                    // "budget ran out".
                    return "";
                }

                continue;
            }
            // Any answer resets the count, so only consecutive silent rounds make the board away.
            misses = 0;
        }

        return null;
    }

    private readonly partial record struct Witness(string? Hostname, uint? CanId)
    {
        public static Witness From(string status)
        {
            try
            {
                using var document = JsonDocument.Parse(status);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return default;
                }
                string? hostname = null;
                if (root.TryGetProperty("hostname", out var h) && h.ValueKind == JsonValueKind.String)
                {
                    hostname = h.GetString();
                }
                // canId is taken either as a JSON number or as a string
                // holding one.
                uint? canId = null;
                if (root.TryGetProperty("canId", out var c))
                {
                    // A negative, fractional or out-of-range number, or a string that does not
                    // parse as a uint, leaves canId null rather than failing.
                    if (c.ValueKind == JsonValueKind.Number && c.TryGetUInt32(out var n))
                    {
                        canId = n;
                    }
                    else if (c.ValueKind == JsonValueKind.String
                        && uint.TryParse(c.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    {
                        canId = n;
                    }
                }
                return new Witness(hostname, canId);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                // Malformed JSON gives a witness that names nothing instead of throwing out of the
                // restart.
                return default;
            }
        }

        /// <summary>
        /// For example "node-a, canId 7", "canId 7", or the bare hostname when only one field is
        /// known.
        /// </summary>
        public string Describe()
            => Hostname is null && CanId is null
                ? "a board that names itself in neither field"
            : Hostname is null ? $"canId {CanId}"
            : CanId is null ? Hostname
            : $"{Hostname}, canId {CanId}";

        /// <summary>Two witnesses that CAN be shown to name two different
        /// boards. A field one of them has and the other lacks is the same
        /// board reporting thinner after the reboot - never a contradiction,
        /// or no restart could ever be confirmed. A canId of 0 names no board.
        /// Hostnames are compared case-insensitively, so a board that reports
        /// its hostname in a different case is not taken for a different
        /// board.</summary>
        public bool Contradicts(Witness other, out string how)
        {
            // Hostnames are checked first, so when both fields differ, how names the hostnames.
            if (Hostname is not null && other.Hostname is not null
                && !string.Equals(Hostname, other.Hostname, StringComparison.OrdinalIgnoreCase))
            {
                how = Hostname + " left, " + other.Hostname + " answered";
                return true;
            }
            // A canId of 0 on either side is skipped, so a board reporting 0 after the reboot is
            // not taken for another.
            if (CanId is uint a and > 0 && other.CanId is uint b and > 0 && a != b)
            {
                how = $"canId was {a}, is now {b}";
                return true;
            }
            how = "";
            return false;
        }
    }
}
