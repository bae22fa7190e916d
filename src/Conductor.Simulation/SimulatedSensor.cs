/*
 * Simulates a detector whose state is set from inside the assembly. SetActive raises Changed with
 * the device id and new state, but only on a real transition.
 */
using System;
using Conductor.Hal;
using Conductor.Model;

namespace Conductor.Simulation;

/// <summary>A block detector that reports changes when a section toggles it.</summary>
internal sealed class SimulatedSensor : ISensor
{
    /// <inheritdoc />
    public DeviceId Id { get; }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public DeviceCapabilities Capabilities => DeviceCapabilities.Sensing;

    /// <inheritdoc />
    public DeviceState State => DeviceState.Online;

    /// <inheritdoc />
    public bool IsActive { get; private set; }

    /// <inheritdoc />
    public event EventHandler<SensorChangedEventArgs>? Changed;

    public SimulatedSensor(DeviceId id, string displayName)
    {
        this.Id = id;
        this.DisplayName = displayName;
    }

    internal void SetActive(bool isActive)
    {
        // Equal values return early, so SetActive(true) called twice raises one event, not two.
        if (isActive == this.IsActive)
        {
            return;
        }

        this.IsActive = isActive;
        // IsActive is updated before the event, so handlers that read it see the new value.
        this.Changed?.Invoke(this, new SensorChangedEventArgs(this.Id, isActive));
    }
}
