/*
 * Names three report styles as an enum; Both is the default value, zero.
 */
using System.Threading.Channels;

namespace Conductor.S2.Emulation;

public enum PortalReportStyle
{
    Both,
    EventsOnly,
    WebSocketOnly
}
