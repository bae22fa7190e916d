/*
 * Checks the simulation driver's devices. A turnout stays moving with an unknown position until a
 * test-controlled transit delay ends. A throttle speed above the range is limited to 1.0. Stopping
 * the driver empties its device list.
 */
namespace Conductor.Tests;

using Conductor.Hal;
using Conductor.Model;
using Conductor.Simulation;

public sealed class SimulationTests
{
	[Fact]
	public async Task SimulatedTurnoutIsInTransitUntilTheDelayEnds()
	{
		var transit = new TaskCompletionSource();
		// The transit delay is a task the test completes itself, so the turnout stays in transit
		// until SetResult.
		var driver = new SimulationDriver((_, _) => transit.Task);
		await driver.StartAsync();
		// Starting twice still leaves four devices, so a second start adds no copies.
		await driver.StartAsync();

		Assert.Equal(4, driver.Devices.Count);
		var turnout = (IAccessory)driver.Devices.Single(d => d.Id == DeviceId.Parse("sim:turnout:2"));
		var throwing = turnout.SetPositionAsync(AccessoryPosition.Reverse).AsTask();
		Assert.True(turnout.IsMoving);
		Assert.Equal(AccessoryPosition.Unknown, turnout.Position);
		transit.SetResult();
		await throwing;
		Assert.Equal(AccessoryPosition.Reverse, turnout.Position);
		Assert.False(turnout.IsMoving);

		var loco = driver.Devices.OfType<IThrottle>().Single();
		await loco.SetTractionAsync(1.5, TractionDirection.Reverse);
		// The requested traction of 1.5 is reported as speed 1.0.
		Assert.Equal(1.0, loco.Speed);
		await driver.StopAsync();
		Assert.Empty(driver.Devices);
	}
}
