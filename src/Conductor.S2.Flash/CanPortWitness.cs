namespace Conductor.S2.Flash;

/// <summary>
/// The one path by which the CAN adaptor's port is recorded as such. It starts empty: binding a port is not
/// knowing what it is. The record is made only after the adaptor answers.
/// </summary>
public sealed class CanPortWitness
{
    private readonly PortRoles? _roles;
    private bool _recorded;

    public CanPortWitness(PortRoles? roles)
    {
        _roles = roles;
    }

    /// <summary>Marks the port as the candidate being identified. Nothing is recorded here.</summary>
    public string? Port { get; private set; }

    public string? Bind(string? port)
    {
        // Binding replaces any earlier candidate and records nothing; only ConfirmHeard files a
        // port under a role.
        Port = port;
        return port;
    }

    public void Release()
    {
        Port = null;
    }

    /// <summary>
    /// Records the port against the CAN adaptor role. Called only once the adaptor has been heard, so a
    /// port that merely looks right is never filed under a role. A failed write leaves the port unrecorded.
    /// </summary>
    public void ConfirmHeard()
    {
        // Only the first successful record counts; later calls do nothing. With no bound port or
        // no role store there is nothing to record.
        if (_recorded || Port is not { } port || _roles is null) return;
        // Set before the write and cleared again only on an I/O or access failure, so a later call
        // can retry.
        _recorded = true;
        try
        {
            _roles.Record(port, PortRole.CanAdaptor);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The adaptor answered, but the record could not be written.
            _recorded = false;
        }
    }
}
