using Conductor.S2.Link;

namespace Conductor.S2.Protocol;

/// <summary>
/// The frames the host builds.
/// </summary>
public static class S2Frames
{
    /// <summary>
    /// The presence probe: host ID, control type, subtype 1, zero-padded to DLC 8.
    /// </summary>
    public static CanFrame PresenceProbe() => CanFrame.Create(
        id: HostTxPolicy.HostId,
        payload: [8, 1, 0, 0, 0, 0, 0, 0],
        remote: false,
        extended: false);
}
