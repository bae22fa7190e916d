namespace Conductor.S2.Mqtt;

/// <summary>
/// One MQTT delivery, already detached from the client: the topic,
/// the payload text and whether the broker withheld it as a stored
/// report. Retained is the whole ghost test.
/// </summary>
/// <param name="Topic">The topic the message arrived on.</param>
/// <param name="Payload">The payload text.</param>
/// <param name="Retained">Whether the broker withheld it as a stored report.</param>
public readonly record struct MqttDelivery(
	string Topic,
	string Payload,
	bool Retained);
