/*
 * Checks the loss-test feature in three ways. The first is a full run between two adaptors opened
 * on one VirtualBus, with short stage timings and the report written to a file under Home. The
 * second checks LossLedger's counting of sequence numbers. The third checks that running the
 * command without ports prints its usage. Home and Run come from TempHome.
 */
namespace Conductor.Tests;

using System.Text.Json;
using Conductor.App;
using Conductor.S2.Emulation;
using Conductor.S2.Link;

public sealed class LossTestTests : TempHome
{
	[Fact]
	public async Task CleanLinkPassesEveryStageAndFindsItsCeiling()
	{
		var bus = new VirtualBus();
		await using var a = bus.CreateAdaptor();
		await using var b = bus.CreateAdaptor();
		await a.OpenAsync(CanBusMode.Normal);
		await b.OpenAsync(CanBusMode.Normal);
		var path = Path.Combine(Home, "loss.json");
		var options = new LossTestOptions
		{
			PortA = "a", PortB = "b", RampTop = 400, DwellSeconds = 0.05, SoakSeconds = 0.1,
			ProbeRate = 500, ProbeSeconds = 0.05, ReportPath = path,
		};

		// With no loss on a virtual bus, the run climbs to RampTop. The report holds one probe
		// stage, ten ramp stages and one soak stage, in that order.
		var report = await LossTest.RunAsync(options, a, b, TextWriter.Null);

		Assert.True(report.Passed);
		Assert.Equal(400, report.MeasuredCeiling);
		Assert.Equal(["probe", .. Enumerable.Repeat("ramp", 10), "soak"], report.Stages.Select(s => s.Kind));
		Assert.All(report.Stages, s => Assert.Equal((0, 0), (s.Missing, s.Duplicates)));
		// Every frame the counting side transmitted is received across the stages. This agrees
		// with the zero missing and zero duplicate counts above.
		Assert.Equal(report.Stages.Sum(s => s.Received), report.CountingSideTransmitted);
		Assert.True(report.CountingSideSilent);
		Assert.Equal(400, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("MeasuredCeiling").GetDouble());
	}

	[Fact]
	public void LedgerFromZeroCountsAMissingADuplicateAndAnOutOfOrderFrame()
	{
		var ledger = new LossLedger();
		// Trace: 0 and 1 arrive in order, 3 skips 2, the second 3 repeats, 2 then arrives late,
		// and 4 follows. The expected tuple is 6 observed and then three ones, which the test name
		// reads as one missing, one duplicate and one out-of-order frame.
		foreach (var sequence in new uint[] { 0, 1, 3, 3, 2, 4 })
		{
			ledger.Observe(sequence);
		}

		Assert.Equal((6L, 1L, 1L, 1L), ledger.Snapshot());
		// The only gap is 2, recorded with 2 as both its first and last number.
		Assert.Equal([(2u, 2u)], ledger.SampleGaps);
	}

	[Fact]
	public void LossTestWithoutPortsPrintsItsUsage()
	{
		var (code, output) = Run("loss-test");

		// Missing ports give exit code 2 along with the usage line.
		Assert.Equal(2, code);
		Assert.Contains("usage: conductor-app loss-test --port-a", output);
	}
}
