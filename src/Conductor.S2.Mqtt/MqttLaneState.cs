namespace Conductor.S2.Mqtt;

/// <summary>
/// NotConfigured is the first member, so it is the default value.
/// </summary>
public enum MqttLaneState
{
    /// <summary>No broker configured.</summary>
    NotConfigured,

    Connecting,
    Live,
    Lost,
}
