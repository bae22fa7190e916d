/*
 * Simulates an accessory whose position change is a wait of a fixed transit time through a delay
 * function handed in by the caller. While it waits, Position reads Unknown and IsMoving is true.
 * The finally block clears IsMoving whether the wait completes, is cancelled or throws. Position
 * takes the requested value only after a completed wait, so an interrupted move leaves it Unknown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Conductor.Hal;
using Conductor.Model;

namespace Conductor.Simulation;

/// <summary>A turnout whose throw simply takes a moment, as a real one does.</summary>
internal sealed class SimulatedAccessory : IAccessory
{
    private Func<TimeSpan, CancellationToken, Task> _delay;

    private TimeSpan _transitTime;

    public SimulatedAccessory(
        DeviceId id, string displayName, TimeSpan transitTime,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        this._transitTime = transitTime;
        this._delay = delay;

        this.Id = id;
        this.DisplayName = displayName;
        this.State = DeviceState.Online;
    }

    /// <inheritdoc />
    public DeviceId Id { get; }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public DeviceCapabilities Capabilities =>
        DeviceCapabilities.Accessory | DeviceCapabilities.SlowActionFeedback;

    /// <inheritdoc />
    public DeviceState State { get; private set; }

    /// <inheritdoc />
    public AccessoryPosition Position { get; private set; }

    /// <inheritdoc />
    public bool IsMoving { get; private set; }

    /// <inheritdoc />
    public async ValueTask SetPositionAsync(AccessoryPosition position, CancellationToken cancellationToken = default)
    {
        // Setting a turnout to where it already is does nothing.
        if (position == this.Position && !this.IsMoving)
        {
            return;
        }

        this.IsMoving = true;
        // Clearing the position first means readers never see the old position during transit.
        this.Position = AccessoryPosition.Unknown;

        try
        {
            // If this throws or is cancelled, the next line is skipped and the exception
            // propagates to the caller.
            await this._delay(this._transitTime, cancellationToken).ConfigureAwait(false);
            this.Position = position;
        }
        finally
        {
            this.IsMoving = false;
        }
    }
}
