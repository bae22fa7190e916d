namespace Conductor.S2.Config;

/// <summary>
/// A board's config WebSocket session: send a command, or send one and await the reply
/// that starts with a prefix (null on timeout). <see cref="LiveWsClient"/> is the real one.
/// </summary>
public interface IWsConfigSession : IAsyncDisposable
{
    /// <summary>
    /// A missed reply comes back as null rather than throwing, so callers must check.
    /// </summary>
    Task<string?> RequestAsync(string command, string replyPrefix, TimeSpan timeout, CancellationToken cancellationToken = default);

    ValueTask SendNowAsync(string command);
}
