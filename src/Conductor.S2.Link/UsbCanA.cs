/*
 * Bit rates for the USB-CAN-A adaptor, with values in bits per second.
 */
namespace Conductor.S2.Link;

public enum CanBitrate
{
    Rate125K = 125_000,
}
