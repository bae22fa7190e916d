namespace Conductor.Tests;

public sealed class MqttLaneTests : TempHome
{
	[Fact]
	public void MqttLaneCheckPasses()
	{
		var (code, output) = Run("mqtt-lane-check");

		Assert.True(code == 0, output);
		Assert.Equal(11, output.Split('\n').Count(l => l.Contains("[ OK ]")));
	}
}
