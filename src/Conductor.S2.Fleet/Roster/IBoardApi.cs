namespace Conductor.S2.Fleet;

/// <summary>
/// What the fleet tool asks of a board over plain HTTP: reads such as
/// <c>/api/status</c>, and posts to its action doors.
/// </summary>
public interface IBoardApi
{
    /// <summary>The body of <c>GET {path}</c> against <paramref name="ip"/>, or
    /// null on anything that is not a 2xx answer in time: a board that is not
    /// there, a firmware without that door, and a refusal are the same fact to
    /// a verification - the board must be PROVEN, and a board that cannot be
    /// reached is not.</summary>
    Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default);

    /// <summary>The body of <c>POST {path}</c> with <paramref name="body"/>
    /// against <paramref name="ip"/>. Null on the same conditions as
    /// <see cref="GetAsync"/>, and always null for a transport that cannot
    /// post.</summary>
    Task<string?> PostAsync(string ip, string path, string body,
        CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// The same POST, but the answer's own STATUS is kept instead of thrown
    /// away with everything else a bad status amounts to.
    ///
    /// <para>A board that is BUSY says so with an HTTP 503 and a reason, and
    /// conflating that with "not asked, or asked and refused" reads a board in
    /// the middle of an update as one that refused. A caller that needs to act
    /// on that has to SEE it; <see cref="PostAsync"/> is the simpler door when
    /// a non-2xx really is only a failure.</para>
    ///
    /// <para>A transport that cannot report a status falls back to the POST
    /// whole: a 200 if it answered with a body, a 0 if it did not - so an old
    /// implementation loses a distinction it never had, not behaviour.</para>
    /// </summary>
    public async Task<BoardPostResult> PostDetailedAsync(
        string ip, string path, string body, CancellationToken cancellationToken = default)
    {
        // This fallback never sees a real status: any non-null body, even an empty one, becomes
        // 200, and null becomes not transported with status 0.
        var answer = await PostAsync(ip, path, body, cancellationToken).ConfigureAwait(false);
        // A transport that overrides neither PostAsync nor this method gets the default null from
        // PostAsync, so every post reports not transported.
        return answer is null
            ? new BoardPostResult(Transported: false, StatusCode: 0, Body: null)
            : new BoardPostResult(Transported: true, StatusCode: 200, Body: answer);
    }
}

/// <summary>What a POST to a board actually came back with.</summary>
/// <param name="Transported">The board answered at all. False is a dead wire
/// or a hung port - nothing was heard, so NOTHING is known about whether the
/// board acted on anything.</param>
/// <param name="StatusCode">The board's HTTP status, or 0 for a transport
/// that cannot see it. 503 is the board saying it is busy.</param>
public sealed record BoardPostResult(bool Transported, int StatusCode, string? Body);
