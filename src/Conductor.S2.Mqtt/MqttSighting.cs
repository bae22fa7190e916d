namespace Conductor.S2.Mqtt;

/// <summary>
/// One announce, as the census keeps it: the announce, plus the two
/// things the badge cares about - whether the broker stored it (the
/// board is gone) and when, on the broker session's own stopwatch.
/// </summary>
/// <param name="Announce">The master's announce payload.</param>
/// <param name="Retained">Whether the broker stored it as a ghost of a board gone dark.</param>
/// <param name="At">When the sighting was observed, on the broker session's stopwatch.</param>
public readonly record struct MqttSighting(
	MqttAnnounce Announce,
	bool Retained,
	TimeSpan At);
