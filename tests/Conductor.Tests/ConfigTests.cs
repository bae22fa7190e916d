/*
 * Tests the settings backup and restore code directly against an emulated fleet, with no app
 * process. FleetBackup takes and restores whole-fleet files, matching boards by the CAN id each
 * reports rather than by address. SettingsDocument reads, writes and diffs a board's exported JSON
 * through schema field paths. RoutesRestore splits routes out of an export and batches them within
 * a byte limit and a count limit, and FleetBackupFile round-trips its own JSON format.
 */
namespace Conductor.Tests;

using Conductor.S2.Config;
using Conductor.S2.Emulation;

public sealed class ConfigTests
{
	/// <summary>
	/// Any attempt to open a WebSocket session throws, so each test here also proves its path needs
	/// no WebSocket.
	/// </summary>
	private static readonly Func<string, CancellationToken, Task<IWsConfigSession>> NoWs =
		(_, _) => throw new InvalidOperationException("no WS in these runs");

	private static EmulatedReplaceableFleet Fleet(params EmulatedReplaceableBoard[] boards) => new(boards);

	[Fact]
	public async Task BackupReadsEachBoardsOwnCanIdAndNamesTheOneThatDidNotAnswer()
	{
		var api = Fleet(new("10.0.0.1", "serv8-a", 401), new("10.0.0.2", "serv8-b", 402));
		var targets = new[] { "10.0.0.1", "10.0.0.2", "10.0.0.3" }.Select(ip => new BackupTarget { Ip = ip }).ToList();

		var file = await FleetBackup.TakeAsync(api, NoWs, targets, DateTimeOffset.UnixEpoch, TextWriter.Null);

		// The silent board keeps CanId 0 and a null product, and its entry stays in the file with
		// a note rather than being dropped.
		Assert.Equal([401u, 402u, 0u], file.Boards.Select(b => b.CanId));
		Assert.Equal(["Servo-8", "Servo-8", null], file.Boards.Select(b => b.Product));
		Assert.False(file.IsFullCoverage);
		Assert.Contains("did not answer", file.Boards[2].Note);
		// UnixEpoch is written as a UTC timestamp with a trailing Z.
		Assert.Equal("1970-01-01T00:00:00Z", file.Taken);
	}

	[Fact]
	public async Task RestoreFindsEachBoardByItsCanIdAndWritesNothingForOneAbsentFromTheFleet()
	{
		var api = Fleet(new EmulatedReplaceableBoard("10.0.0.2", "serv8-new", 402));
		// Builds a backup entry for the given CAN id from an emulated export.
		BoardBackup Of(uint canId) => new() { CanId = canId, Product = "Servo-8", Export = EmulatedReplaceableBoard.Export("serv8-new", canId, "Yard") };

		// The file holds 403 and 402 but the fleet has only 402, so 403 is reported absent and
		// exactly one import is posted, to 402's address.
		var report = await FleetBackup.RestoreAsync(api, NoWs, new FleetBackupFile { Taken = "t", Boards = [Of(403), Of(402)] },
			[new BackupTarget { Ip = "10.0.0.2", CanId = 402 }], TextWriter.Null);

		Assert.Equal(["absent", "restored"], report.Boards.Select(b => b.Outcome));
		Assert.Equal([("10.0.0.2", "/api/settings/import")], api.Posts);
	}

	[Fact]
	public void SettingsDocumentReadsAndWritesByTheSchemasPaths()
	{
		var schema = ConfigSchema.ForProduct(5)!;
		var channels = schema.Groups.Single(g => g.Repeat is not null);
		var board = schema.Groups.Single(g => g.Repeat is null);
		var document = new SettingsDocument(EmulatedReplaceableBoard.Export("serv8-a", 401, "Bench"));
		SchemaField Field(SchemaGroup g, string key) => g.Fields.Single(f => f.Key == key);

		// Reads row 2 of the repeated channel group; the board-level group takes no row.
		Assert.Equal(163, document.Read(Field(channels, "feedbackVport"), channels, 2));
		Assert.Equal(401, document.Read(Field(board, "settings.canId"), board));
		document.Write(Field(channels, "reversed"), channels, true, 7);
		document.Write(Field(board, "location"), board, "Yard");

		// Diff compares the original export with the edited one and returns one line per changed
		// path; true shows as 1 against the stored 0. The lines are sorted so their order does not
		// matter.
		Assert.Equal(["channels[7].reversed: 0 -> 1", "location: \"Bench\" -> \"Yard\""],
			SettingsDocument.Diff(document.Raw, document.ToJson()).Order());
		// Row 8 fails with FormatException while row 7 was writable, so a read past the export's
		// rows is refused rather than defaulted.
		Assert.Throws<FormatException>(() => document.Read(Field(channels, "rangeLow"), channels, 8));
	}

	[Fact]
	public void SettingsDocumentFillsTheRowIntoARepeatGroupWithoutAnArray()
	{
		// The {i} in the key is replaced by the row number, so row 1 resolves to settings.out1.vp
		// and only that value changes.
		var field = new SchemaField { Key = "settings.out{i}.vp", Label = "vPort", Type = "int" };
		var group = new SchemaGroup { Title = "Outputs", Repeat = new SchemaRepeat { Count = 2 }, Fields = [field] };
		var document = new SettingsDocument("""{"settings":{"out0":{"vp":5},"out1":{"vp":6}}}""");

		document.Write(field, group, 60, 1);

		Assert.Equal("""{"settings":{"out0":{"vp":5},"out1":{"vp":60}}}""", document.ToJson());
	}

	[Fact]
	public void RoutesAreSplitOutAndBatchedWithinBothLimits()
	{
		var spec = new RoutesBatchSpec { Path = "/api/routes", RoutesKey = "routes", SingleShotRoutes = 2 };
		var payload = """{"settings":{"canId":1,"routes":[{"id":1},{"id":2},{"id":3}]}}""";

		// Three routes exceed the single-shot limit of 2, so batching is needed and count reports
		// 3.
		Assert.True(RoutesRestore.NeedsBatching(payload, spec, out var count));
		Assert.Equal(3, count);
		var (rest, routes) = RoutesRestore.Split(payload, "routes");
		Assert.Equal("""{"settings":{"canId":1}}""", rest);
		// Batches takes a byte limit and a count limit: with 8192 bytes and at most 2 per batch,
		// three routes give batches of 2 and 1.
		Assert.Equal(["""[{"id":1},{"id":2}]""", """[{"id":3}]"""], RoutesRestore.Batches(routes, 8192, 2));
		// With a 12-byte limit each batch holds one route: [{"id":1}] is 10 bytes, but two routes
		// with the comma make 19.
		Assert.Equal(["""[{"id":1}]""", """[{"id":2}]""", """[{"id":3}]"""], RoutesRestore.Batches(routes, 12, 8));
		// At 9 bytes even a one-route batch of 10 bytes cannot fit, so batching fails with
		// FormatException instead of producing an oversized batch.
		Assert.Throws<FormatException>(() => RoutesRestore.Batches(routes, 9, 8));
		Assert.Equal(3, RoutesRestore.RestoredCount("""{"restored":3}"""));
		// RestoredCount returns null when the reply has no restored field.
		Assert.Null(RoutesRestore.RestoredCount("""{"result":"ok"}"""));
	}

	[Fact]
	public void BackupFileSurvivesItsOwnFormatAndRefusesAnotherOrANewerOne()
	{
		var file = new FleetBackupFile { Taken = "2025-01-02T03:04:05Z", Label = "custody", Boards = [new BoardBackup { CanId = 7, Export = "{}" }] };

		var json = file.ToJson();
		var back = FleetBackupFile.Parse(json);

		Assert.Contains("\"format\": \"renlavex-fleet-backup\"", json);
		// IsFullCoverage is left out of the JSON.
		Assert.DoesNotContain("isFullCoverage", json);
		Assert.Equal((file.Taken, file.Label, 7u, "{}"), (back.Taken, back.Label, back.Boards[0].CanId, back.Boards[0].Export));
		Assert.Throws<FormatException>(() => FleetBackupFile.Parse(json.Replace("renlavex-fleet-backup", "other")));
		// A file claiming version 2 is refused as newer, just as another format tag or text that
		// is not JSON is refused.
		Assert.Throws<FormatException>(() => FleetBackupFile.Parse(json.Replace("\"version\": 1", "\"version\": 2")));
		Assert.Throws<FormatException>(() => FleetBackupFile.Parse("not json"));
	}
}
