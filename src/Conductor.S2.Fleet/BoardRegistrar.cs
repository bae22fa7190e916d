using System.Text.Json;

namespace Conductor.S2.Fleet;

/// <summary>What one sweep over the fleet did.</summary>
public sealed record BoardRegistrationSweep(int Attempted, int Registered, IReadOnlyList<BoardRegistrationResult> Results)
{
    /// <summary>A sweep that had nothing to say.</summary>
    public static readonly BoardRegistrationSweep Nothing = new(0, 0, Array.Empty<BoardRegistrationResult>());
}

/// <summary>
/// Finishes the cloud registration of every board MegaConsole can reach,
/// as soon as MegaConsole has one.
/// <para>
/// The board is asked to register itself to the console's account with
/// <c>POST /api/cloud/register</c>, then to complete its own side with
/// <c>POST /api/reg/complete</c>.  A failure before the cloud accepts the
/// registration leaves the board exactly as before.
/// </para>
/// </summary>
public sealed class BoardRegistrar
{
    /// <summary>
    /// Times a board's registration is tried before it is given up on.  A
    /// board that did not answer or was refused is asked again on the next
    /// sweep; any other outcome settles at once.
    /// </summary>
    public const int TransientAttempts = 3;

    private readonly FleetModel _fleet;
    private readonly IBoardApi _api;
    private readonly Func<ConsoleRegistration?> _console;
    private readonly Action<string>? _log;
    private readonly HashSet<string> _settled = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _tries = new(StringComparer.OrdinalIgnoreCase);

    public BoardRegistrar(
        FleetModel fleet,
        IBoardApi api,
        Func<ConsoleRegistration?> console,
        Action<string>? log = null)
    {
        _fleet = fleet;
        _api = api;
        _console = console;
        _log = log;
    }

    /// <summary>What one board should be made to do, on its own evidence.</summary>
    public static BoardRegistrationVerdict Decide(FleetBoard board, ConsoleRegistration? console)
    {
        // The checks run in this order so the verdict names the first missing fact. RegState 1 is
        // the only value read as registered; any other number means Register.
        if (console == null) return BoardRegistrationVerdict.ConsoleNotRegistered;
        if (board.Ip == null) return BoardRegistrationVerdict.NoAddress;
        if (board.Mac == null) return BoardRegistrationVerdict.MacUnknown;
        if (board.RegState == null) return BoardRegistrationVerdict.StateUnknown;
        return board.RegState == 1
            ? BoardRegistrationVerdict.AlreadyRegistered
            : BoardRegistrationVerdict.Register;
    }

    /// <summary>Asks every board that needs it to register to MegaConsole's account.</summary>
    /// <remarks>
    /// Registering is two steps: the board asks the cloud to register it to
    /// the console's account, then it is asked to complete its own side.
    /// </remarks>
    public async Task<BoardRegistrationSweep> SweepAsync(CancellationToken cancellationToken = default)
    {
        // The console registration is read once per sweep, so every board in one sweep goes to the
        // same account.
        var console = _console();
        if (console == null)
            return BoardRegistrationSweep.Nothing;

        var results = new List<BoardRegistrationResult>();
        var registered = 0;
        foreach (var board in _fleet.Boards.Where(b => b.Ip != null))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Not every host has said what it is registered to yet.
            if (board.RegState == null)
            {
                // Boards lists the same board objects the model updates, so Decide reads the state
                // applied here. A failed fetch leaves RegState null, and Decide skips the board
                // this sweep.
                var status = await _api.GetAsync(board.Ip!, "/api/reg/status", cancellationToken)
                    .ConfigureAwait(false);
                if (status != null)
                    _fleet.ApplyRegistrationStatus(board.Key, status);
            }

            var verdict = Decide(board, console);
            if (verdict != BoardRegistrationVerdict.Register)
                continue;

            var mac = board.Mac!;
            if (_settled.Contains(mac))
                continue;

            var outcome = await RegisterAsync(board, console, cancellationToken).ConfigureAwait(false);
            // BoardRegistrar: _settled and _tries are keyed by MAC, case-insensitively, and last
            // as long as this registrar. A board whose key or address changes is still recognised.
            results.Add(outcome);
            _log?.Invoke(outcome.Note);

            // A board whose cloud step succeeded counts as registered, even when its own
            // confirmation failed.
            if (outcome.Outcome is BoardRegistrationOutcome.Registered
                or BoardRegistrationOutcome.RegisteredPromptPending)
                registered++;

            // Settle at once unless the trouble is of a kind that can
            // pass, and stop after a few tries even then.
            var settleAtOnce = outcome.Outcome is not (
                BoardRegistrationOutcome.BoardSilent or BoardRegistrationOutcome.Refused);
            if (settleAtOnce)
            {
                _settled.Add(mac);
                continue;
            }
            // Only a silent or refused board gets here. With TransientAttempts at 3, it is tried
            // on three sweeps. The third failure settles it, so a fourth sweep skips it.
            var tries = _tries.TryGetValue(mac, out var earlier) ? earlier + 1 : 1;
            _tries[mac] = tries;
            if (tries >= TransientAttempts)
                _settled.Add(mac);
        }

        // A sweep that tried no board returns the shared Nothing instance, not an empty result
        // list.
        return results.Count == 0
            ? BoardRegistrationSweep.Nothing
            : new BoardRegistrationSweep(results.Count, registered, results);
    }

    private async Task<BoardRegistrationResult> RegisterAsync(
        FleetBoard board,
        ConsoleRegistration console,
        CancellationToken cancellationToken)
    {
        var label = LabelOf(board);

        // Step one: the board asks the cloud to register it to this email.
        var adopt = await _api.PostDetailedAsync(
            board.Ip!, "/api/cloud/register", BuildPayload(board, console), cancellationToken)
            .ConfigureAwait(false);

        // Transport failure is tested first, because a status code means nothing without an
        // answer.
        if (!adopt.Transported)
            return new BoardRegistrationResult(
                board.Key, label, BoardRegistrationVerdict.Register, BoardRegistrationOutcome.BoardSilent,
                $"{label}: no answer while registering it - will try again next time MegaConsole runs.");
        // This is checked before the general non-2xx test. Old firmware is then reported as
        // NotSupported and settled at once, instead of being retried as Refused.
        if (adopt.StatusCode == 404)
            return new BoardRegistrationResult(
                board.Key, label, BoardRegistrationVerdict.Register, BoardRegistrationOutcome.NotSupported,
                $"{label}: this firmware cannot be registered from MegaConsole - register it on its own page.");
        if (adopt.StatusCode is < 200 or >= 300)
            return new BoardRegistrationResult(
                board.Key, label, BoardRegistrationVerdict.Register, BoardRegistrationOutcome.Refused,
                $"{label}: the registration service did not accept it (HTTP {adopt.StatusCode}) - " +
                "nothing on the board was changed.");

        // Step two: the board completes its own side of the registration.
        var complete = await _api.PostDetailedAsync(board.Ip!, "/api/reg/complete", "{}", cancellationToken)
            .ConfigureAwait(false);
        if (complete is { Transported: true, StatusCode: >= 200 and < 300 })
        {
            _fleet.MarkRegisteredByConsole(board.Key, promptCleared: true);
            return new BoardRegistrationResult(
                board.Key, label, BoardRegistrationVerdict.Register, BoardRegistrationOutcome.Registered,
                $"{label}: registered to {console.Email}.");
        }

        // The cloud has accepted it, so its page stops asking at its next
        // check-in, but the board itself has not confirmed it yet.
        _fleet.MarkRegisteredByConsole(board.Key, promptCleared: false);
        // RegState is left as it was, so Decide may still say Register later. This outcome settles
        // the MAC, though, so this registrar does not ask the board again.
        return new BoardRegistrationResult(
            board.Key, label, BoardRegistrationVerdict.Register, BoardRegistrationOutcome.RegisteredPromptPending,
            $"{label}: registered to {console.Email} - its page stops asking at its next check-in.");
    }

    /// <summary>
    /// Builds the body the board's /api/cloud/register expects: the MAC and
    /// the console's name and email, plus the product, hostname and firmware
    /// version only where the board has reported them.
    /// </summary>
    private static string BuildPayload(FleetBoard board, ConsoleRegistration console)
    {
        var body = new Dictionary<string, object>
        {
            ["mac"] = board.Mac!,
            ["name"] = console.CustomerName,
            ["email"] = console.Email,
        };
        // Optional fields are left out rather than sent as null. An empty product name or hostname
        // counts as not reported.
        if (board.ProductId is { } product)
            body["productId"] = (int)product;
        if (board.ProductName is { Length: > 0 } productName)
            body["productName"] = productName;
        if (board.Hostname is { Length: > 0 } hostname)
            body["hostname"] = hostname;
        if (board.FirmwareMajor is { } firmware)
            body["firmwareVersion"] = firmware;
        return JsonSerializer.Serialize(body);
    }

    /// <summary>
    /// Hostname first, then product name, then the address; empty strings are passed over.
    /// </summary>
    private static string LabelOf(FleetBoard board) =>
        board.Hostname is { Length: > 0 } hostname ? hostname :
        board.ProductName is { Length: > 0 } name ? name :
        $"the board at {board.Ip}";
}
