/*
 * Drives BusAnalyser directly with bus frames and board health reports and checks the findings it
 * produces. The first test collects findings through the Raised event as frames arrive. The second
 * reads the Findings collection, which holds only what is current: the bus-off finding present at
 * minute 6 is gone by minute 17, once the rise it came from lies outside the ten-minute window.
 */
namespace Conductor.Tests;

using Conductor.S2.Analysis;
using Conductor.S2.Protocol;

public sealed class AnalysisTests
{
	[Fact]
	public void TwoBoardsWritingOneVPortRaiseADuplicatePublisher()
	{
		var analyser = new BusAnalyser();
		var raised = new List<Finding>();
		// Each finding is added to the list at the moment it is raised, so the list shows exactly
		// when the rule fired.
		analyser.Raised += raised.Add;

		// Both writes come from board 214, so repeated writes by one board raise nothing.
		analyser.OnFrame(214, new VPortWrite(256, 1, 0, 0, 0, 0), 8, TimeSpan.FromSeconds(1));
		analyser.OnFrame(214, new VPortWrite(256, 0, 0, 0, 0, 0), 8, TimeSpan.FromSeconds(2));
		Assert.Empty(raised);
		// A tag read on the same vPort from board 300 counts as a second publisher, even though it
		// is a different message type.
		analyser.OnFrame(300, new RfidTagRead(256, 1234), 8, TimeSpan.FromSeconds(3));

		var finding = Assert.Single(raised);
		Assert.Equal(("dup:256", "duplicate-publisher"), (finding.Key, finding.Rule));
		Assert.Contains("published by 2 boards: 214, 300", finding.Message);
	}

	[Fact]
	public void ABusOffCountRisingWithinTheWindowIsRaisedAndOneOutsideItIsNot()
	{
		var analyser = new BusAnalyser();

		analyser.OnHealth(7, "servos", 2, TimeSpan.Zero);
		analyser.OnHealth(7, "servos", 2, TimeSpan.FromMinutes(1));
		// Node 7's count goes from 2 to 3 at minute 6, inside the window. Node 8 goes from 5 to 6
		// only after 11 minutes, so it raises nothing.
		analyser.OnHealth(7, "servos", 3, TimeSpan.FromMinutes(6));
		analyser.OnHealth(8, "panel", 5, TimeSpan.Zero);
		analyser.OnHealth(8, "panel", 6, TimeSpan.FromMinutes(11));

		var finding = Assert.Single(analyser.Findings);
		Assert.Equal(("busoff:7", "bus-off"), (finding.Key, finding.Rule));
		Assert.Equal("servos has gone bus-off 1 time in the last 10 min - check termination and stub lengths", finding.Message);

		analyser.OnHealth(7, "servos", 3, TimeSpan.FromMinutes(17));
		Assert.Empty(analyser.Findings);
	}
}
