using System;
using System.Collections.Generic;
using System.Linq;

namespace Conductor.S2.Flash;

/// <summary>
/// The USB-serial devices attached to this PC, split into programming leads and
/// CAN adaptors.
/// </summary>
public sealed record AttachedHardware
{
    public const string LeadMissing = "Plug the board's programming lead into this PC and this becomes available. It is found by itself - there is no port to choose.";
    public const string CanAdaptorMissing = "Plug the CAN adaptor into this PC and this becomes available. It is the USB adaptor that joins this computer to the layout's wire.";
    public const string LeadWaitingFor = "needs the programming lead";
    public const string CanAdaptorWaitingFor = "needs the CAN adaptor";

    public required IReadOnlyList<RoledCandidate> Leads { get; init; }

    public required IReadOnlyList<RoledCandidate> CanAdaptors { get; init; }

    public bool HasLead => Leads.Count > 0;

    public bool HasCanAdaptor => CanAdaptors.Count > 0;

    /// <summary>
    /// Both lists empty, so HasLead and HasCanAdaptor are false.
    /// </summary>
    public static AttachedHardware None { get; } = new AttachedHardware
    {
        Leads = Array.Empty<RoledCandidate>(),
        CanAdaptors = Array.Empty<RoledCandidate>(),
    };

    /// <summary>
    /// The CAN session's own port is always the CAN adaptor; every other port takes
    /// the role it has been given. Ports named in <paramref name="canAdaptorPorts"/>
    /// that were not enumerated are added as CH340 adaptors. Leads are ordered with
    /// recovery leads first, then those that cannot be the CAN adaptor, then by port.
    /// </summary>
    public static AttachedHardware Classify(
        IReadOnlyList<UsbSerialCandidate> candidates,
        PortRoles? roles,
        string? canSessionPort,
        IReadOnlyList<string>? canAdaptorPorts = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        var leads = new List<RoledCandidate>();
        var canAdaptors = new List<RoledCandidate>();
        foreach (UsbSerialCandidate candidate in candidates)
        {
            // The session port match ignores case and overrides any stored role. With no roles, or
            // a port they do not name, the role is Unknown.
            PortRole role = string.Equals(candidate.Port, canSessionPort, StringComparison.OrdinalIgnoreCase)
                ? PortRole.CanAdaptor
                : roles?.RoleOf(candidate.Port) ?? PortRole.Unknown;
            var roled = new RoledCandidate(candidate, role, Label(candidate, role));
            // Only the CanAdaptor role goes to adaptors; Programming, Unknown and any other role
            // are offered as leads.
            if (role == PortRole.CanAdaptor)
                canAdaptors.Add(roled);
            else
                leads.Add(roled);
        }

        // An enumerated port keeps the role it was classified with even if listed here. A port
        // listed twice is added once.
        foreach (string port in canAdaptorPorts ?? Array.Empty<string>())
        {
            if (candidates.Any(c => string.Equals(c.Port, port, StringComparison.OrdinalIgnoreCase))
                || canAdaptors.Any(a => string.Equals(a.Candidate.Port, port, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The added entry assumes a CH340 bridge with fixed device ids and an empty last
            // field.
            var adaptor = new UsbSerialCandidate(port, "CH340", "VID_1A86&PID_7523", "");
            canAdaptors.Add(new RoledCandidate(adaptor, PortRole.CanAdaptor, Label(adaptor, PortRole.CanAdaptor)));
        }

        return new AttachedHardware
        {
            Leads =
            [
                .. leads
                    .OrderByDescending(c => c.Role == PortRole.Programming)
                    .ThenByDescending(c => CannotBeTheCanAdaptor(c.Candidate.Bridge))
                    .ThenBy(c => c.Candidate.Port, StringComparer.OrdinalIgnoreCase),
            ],
            CanAdaptors =
            [
                .. canAdaptors.OrderBy(c => c.Candidate.Port, StringComparer.OrdinalIgnoreCase),
            ],
        };
    }

    /// <summary>Only a CH340 bridge can be the CAN adaptor.</summary>
    public static bool CannotBeTheCanAdaptor(string? bridge) =>
        !string.Equals(bridge, "CH340", StringComparison.OrdinalIgnoreCase);

    public static string Label(UsbSerialCandidate candidate, PortRole role)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Two spaces separate the parts, as in "COM4  CH340".
        string label = candidate.Port + "  " + candidate.Bridge;
        if (role != PortRole.CanAdaptor)
            return label;
        return label + "  - your CAN adaptor, not a programming lead";
    }
}
