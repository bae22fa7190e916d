namespace Conductor.S2.Config;

/// <summary>
/// The small enumerated settings, with the names the console shows for their values.
///
/// mqttDelivery: 0 is a fire-and-forget publish, 1 waits for the broker to
/// acknowledge.
/// </summary>
public static class NamedSettings
{
    /// <summary>
    /// The board stores the values 0 and 1. The labels are only what the console shows for them.
    /// </summary>
    public static readonly IReadOnlyList<SchemaChoice> MqttDelivery =
    [
        new(0, "Async - fire and forget"),
        new(1, "Sync - broker acknowledges")
    ];

    /// <summary>The board's own page name for motorType (0 = KATO, 1 = STALL).</summary>
    public static readonly IReadOnlyList<SchemaChoice> MotorType =
    [
        new(0, "Kato (100ms pulse)"),
        new(1, "Stall (5s pulse)")
    ];
}
