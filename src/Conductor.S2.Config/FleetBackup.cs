/*
 * Captures and restores board configuration across a fleet. TakeAsync visits targets one at a
 * time: it fetches each board's HTTP settings export, looks up a schema from the export's product,
 * and fetches the WS document when the schema defines one. Boards that do not answer, or that have
 * no schema, are still recorded. RestoreAsync matches each backup entry to a live board by CAN id
 * or hostname and refuses a product mismatch. It keeps read-only fields at their live values,
 * posts the import (in route batches when it is oversized), sets WS fields that differ, sends the
 * save, and re-reads the export to verify. RestoreAsAsync aims one entry at a chosen board, and
 * Diff compares two backup files.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Conductor.S2.Fleet;

namespace Conductor.S2.Config;

/// <summary>Take a fleet-wide configuration backup and restore it. Writes nothing but each board's OWN configuration, only under restore, and verifies every write.</summary>
public static class FleetBackup {
  /// <summary>Capture every target's configuration. <paramref name="connectWs"/> is how a board with a WS session surface gets one.</summary>
  public static async Task<FleetBackupFile> TakeAsync(IBoardApi api, Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, IReadOnlyList<BackupTarget> targets, DateTimeOffset taken, TextWriter console, CancellationToken cancellationToken = default) {
    // connectWs and console are not checked here; a null console fails on the first board's log
    // line.
    ArgumentNullException.ThrowIfNull(api);
    ArgumentNullException.ThrowIfNull(targets);
    var boards = new List<BoardBackup>();
    foreach (var target in targets) {
      // Boards are captured sequentially, so one slow board delays the rest, and the list keeps
      // the order of targets.
      boards.Add(await TakeOneAsync(api, connectWs, target, console, cancellationToken).ConfigureAwait(false));
    }
    // The capture time is stored as UTC text with whole seconds and a trailing Z, independent of
    // the machine's culture.
    return new FleetBackupFile { Taken = taken.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), Boards = boards };
  }

  private static async Task<BoardBackup> TakeOneAsync(IBoardApi api, Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, BackupTarget target, TextWriter console, CancellationToken cancellationToken) {
    // A null export means no answer. The board is then kept as an identity-only entry, which
    // restore later skips because Export is null.
    var export = await api.GetAsync(target.Ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
    if (export == null) {
      await console.WriteLineAsync($"  {target.Ip}: no answer - identity recorded, nothing captured").ConfigureAwait(false);
      return new BoardBackup { CanId = target.CanId ?? 0, Hostname = target.Hostname, Name = target.Name, Mac = target.Mac, Ip = target.Ip, FirmwareMajor = target.FirmwareMajor, Note = "board did not answer /api/settings/export at capture time" };
    }
    // The product comes from the export itself, not from the target, so the schema always matches
    // what the board says it is.
    var product = ExportProduct(export);
    var schema = product == null ? null : ConfigSchema.ForExportProduct(product);
    // A known target CAN id wins; otherwise the id is read from the export through the schema; 0
    // stands for unknown, and restore then matches by hostname instead.
    var canId = target.CanId ?? (schema == null ? 0u : ReadCanId(schema, export) ?? 0u);
    if (schema == null) {
      await console.WriteLineAsync($"  {target.Ip}: product '{product ?? "?"}' has no schema yet - export kept verbatim, restore will need a schema").ConfigureAwait(false);
      return new BoardBackup { CanId = canId, Hostname = target.Hostname, Name = target.Name, Mac = target.Mac, Product = product, Ip = target.Ip, FirmwareMajor = target.FirmwareMajor, Export = export, Note = $"no schema ships for '{product ?? "?"}' - captured verbatim, not restorable yet" };
    }
    string? wsText = null;
    string? wsNote = null;
    var ws = schema.Ws;
    if (ws != null) {
      try {
        // Only socket, IO, invalid-operation and cancellation errors are turned into a note, and
        // only while the caller has not cancelled; a caller cancellation still propagates.
        await using var session = await connectWs(target.Ip, cancellationToken).ConfigureAwait(false);
        var answer = await session.RequestAsync(ws.Request, ws.Prefix, WsTimeout, cancellationToken).ConfigureAwait(false);
        // The answer starts with the prefix, so a prefix of length n is cut by dropping the first
        // n characters.
        wsText = answer == null ? null : answer[ws.Prefix.Length..];
        if (answer == null) wsNote = $"{ws.Request} went unanswered - the WS document is not in this backup";
      } catch (Exception e) when ((e is System.Net.WebSockets.WebSocketException or IOException or InvalidOperationException or OperationCanceledException) && !cancellationToken.IsCancellationRequested) {
        wsNote = $"WS connect failed ({e.Message}) - the WS document is not in this backup";
      }
    }
    // Fixed column widths (id 4, product 12, IP 15, bytes 5) keep the per-board lines aligned.
    await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"  {canId,4}  {schema.Product,-12} at {target.Ip,-15} {export.Length,5} bytes{(wsText == null ? "" : $" + {wsText.Length} ws")}{(wsNote == null ? "" : $"  ({wsNote})")}")).ConfigureAwait(false);
    return new BoardBackup { CanId = canId, Hostname = target.Hostname, Name = target.Name, Mac = target.Mac, Product = product, Ip = target.Ip, FirmwareMajor = target.FirmwareMajor, Export = export, Ws = wsText, Note = wsNote };
  }

  /// <summary>Restore a backup onto the board bus: identity checked per board, then that board's OWN settings, then the WS document, each written only where it differs, each verified by a re-read.</summary>
  public static async Task<RestoreReport> RestoreAsync(IBoardApi api, Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, FleetBackupFile file, IReadOnlyList<BackupTarget> live, TextWriter console, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(file);
    ArgumentNullException.ThrowIfNull(live);
    var boards = new List<BoardRestoreResult>();
    // Each entry's result is logged as soon as it is known; failures come back as results, so
    // later boards still run.
    foreach (var board in file.Boards) {
      var result = await RestoreOneAsync(api, connectWs, board, live, cancellationToken).ConfigureAwait(false);
      boards.Add(result);
      await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"  {result.CanId,4}  {result.Outcome,-13} {string.Join("; ", result.Detail)}")).ConfigureAwait(false);
    }
    return new RestoreReport { Boards = boards };
  }

  private static async Task<BoardRestoreResult> RestoreOneAsync(IBoardApi api, Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, BoardBackup board, IReadOnlyList<BackupTarget> live, CancellationToken cancellationToken) {
    // Entries captured without an export carry their capture-time note as the skip reason.
    if (board.Export == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "skipped", Detail = [board.Note ?? "nothing was captured for this board"] };
    var schema = board.Product == null ? null : ConfigSchema.ForExportProduct(board.Product);
    if (schema == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "skipped", Detail = [$"no schema for '{board.Product ?? "?"}' - captured verbatim, not restorable"] };
    // A nonzero id compares only the low 11 bits, so a backup id 0x805 matches a live id 5. With
    // id 0 the hostname is compared case-insensitively, and a backup without a hostname never
    // matches.
    var target = board.CanId != 0 ? live.FirstOrDefault(t => t.CanId is { } c && c != 0 && (c & 0x7FF) == (board.CanId & 0x7FF)) : live.FirstOrDefault(t => t.Hostname is { } liveHost && board.Hostname is { } backupHost && string.Equals(liveHost, backupHost, StringComparison.OrdinalIgnoreCase));
    if (target == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "absent", Detail = ["not on the bus now - nothing was written"] };
    var liveExport = await api.GetAsync(target.Ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
    if (liveExport == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = [$"{target.Ip} did not answer /api/settings/export"] };
    // The live product decides the identity check; a live export without a product yields null and
    // is refused.
    var liveProduct = ExportProduct(liveExport);
    // Never push a document at whatever happens to hold this id - that is how an address is handed to the wrong board.
    if (!string.Equals(liveProduct, board.Product, StringComparison.OrdinalIgnoreCase)) return new BoardRestoreResult { CanId = board.CanId, Outcome = "refused", Detail = [$"canId {board.CanId} is now a '{liveProduct ?? "?"}', the backup is a '{board.Product}' - identity is assigned, not restored"] };
    var detail = new List<string>();
    // Read-only fields keep the board's live values; only the board's own settings are written back.
    var exportText = board.Export;
    // Both documents are parsed so values can be compared field by field rather than as text.
    var liveDoc = new SettingsDocument(liveExport);
    var wantedDoc = new SettingsDocument(board.Export);
    var kept = 0;
    foreach (var group in schema.Groups.Where(g => g.Source == "http")) {
      // A group without Repeat is treated as one instance at index 0.
      var n = group.Repeat?.Count ?? 1;
      foreach (var field in group.Fields.Where(f => f.ReadOnly)) {
        for (var i = 0; i < n; i++) {
          var now = liveDoc.Read(field, group, i);
          var want = wantedDoc.Read(field, group, i);
          // A live value that is missing, or equal to the backup's, leaves the backup untouched;
          // otherwise the live value replaces it, e.g. backup 3 and live 7 means 7 is written.
          if (now == null || Equals(now, want)) continue;
          wantedDoc.Write(field, group, now, i);
          kept += 1;
          detail.Add(string.Create(CultureInfo.InvariantCulture, $"{field.Key} stays the board's own: {now} (backup said {want})"));
        }
      }
    }
    // The text is reserialized only when a value was replaced, so an untouched backup keeps its
    // exact bytes for the ordinal comparisons below.
    if (kept > 0) exportText = wantedDoc.ToJson();
    // This alignment runs on every restore, whether or not any field was kept, and its notes join
    // the detail.
    exportText = SettingsDocument.AlignBoardOwned(exportText, liveExport, out var ownDetail);
    detail.AddRange(ownDetail);
    var written = false;
    // An ordinal match skips the HTTP write entirely; WS fields can still be written afterwards.
    if (!string.Equals(exportText, liveExport, StringComparison.Ordinal)) {
      // A payload too large for a single import is replayed in route batches instead.
      bool needsBatching;
      try {
        // A FormatException here ends the board as failed before anything is sent.
        needsBatching = schema.RoutesBatch != null && RoutesRestore.NeedsBatching(exportText, schema.RoutesBatch);
      } catch (FormatException e) {
        return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = [..detail, $"the backup could not be read: {e.Message} - nothing was written"] };
      }
      if (needsBatching) {
        // A null result means every route was confirmed; any other result is the board's final
        // failure and is returned as is.
        var batched = await RestoreRoutesSequencedAsync(api, target.Ip, schema, schema.RoutesBatch!, board.CanId, exportText, detail, cancellationToken).ConfigureAwait(false);
        if (batched != null) return batched;
        written = true;
      } else {
        var r = await api.PostAsync(target.Ip, schema.WritePath, exportText, cancellationToken).ConfigureAwait(false);
        if (r == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = [$"{target.Ip} did not answer {schema.WritePath}"] };
        written = true;
        detail.Add($"import posted ({exportText.Length} bytes)");
      }
    }
    var wsWritten = 0;
    string? wsFailed = null;
    // WS restore needs both a schema WS document and a captured one; an entry whose WS request
    // went unanswered at capture has none.
    if (schema.Ws is { } wsDoc && board.Ws != null) {
      try {
        await using var session = await connectWs(target.Ip, cancellationToken).ConfigureAwait(false);
        // The answer carries the prefix ahead of the document - strip it before comparing.
        var liveWs = await session.RequestAsync(wsDoc.Request, wsDoc.Prefix, WsTimeout, cancellationToken).ConfigureAwait(false);
        // This return skips the save and the verify re-read, even if the HTTP import above was
        // already posted.
        if (liveWs == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = [..detail, $"{wsDoc.Request} went unanswered - WS document not restored"] };
        var wantWs = new SettingsDocument(board.Ws);
        var haveWs = new SettingsDocument(liveWs[wsDoc.Prefix.Length..]);
        foreach (var group in schema.Groups.Where(g => g.Source == "ws")) {
          foreach (var field in group.Fields.Where(f => f.WsSet != null)) {
            for (var i = 0; i < (group.Repeat?.Count ?? 1); i++) {
              var want = wantWs.Read(field, group, i);
              // Fields the backup lacks are never sent, and equal fields are skipped, so only
              // differing values go out.
              if (want == null || Equals(want, haveWs.Read(field, group, i))) continue;
              // Expand fills the set-command template with the channel index and the wanted value.
              await session.SendNowAsync(Expand(field.WsSet!, i, want)).ConfigureAwait(false);
              wsWritten++;
              // Each set is followed by the 25 ms pace; the delay observes cancellation.
              await Task.Delay(WsPace, cancellationToken).ConfigureAwait(false);
            }
          }
        }
        // The WS save command goes out only when at least one field was set.
        if (wsWritten > 0) {
          await session.SendNowAsync(wsDoc.Save).ConfigureAwait(false);
          written = true; detail.Add(string.Create(CultureInfo.InvariantCulture, $"{wsWritten} ws fields written, {wsDoc.Save} sent"));
        }
      } catch (Exception e) when ((e is System.Net.WebSockets.WebSocketException or IOException or InvalidOperationException or OperationCanceledException) && !cancellationToken.IsCancellationRequested) {
        wsFailed = $"WS connect failed ({e.Message}) - WS document not restored";
        detail.Add(wsFailed);
      }
    }
    // The board-side save is sent only when something was written.
    if (written && schema.SaveCommand is { } saveAfterWrite) {
      try {
        // A fresh session carries the schema's save command; written may come from the HTTP import
        // or from WS sets.
        await using var session = await connectWs(target.Ip, cancellationToken).ConfigureAwait(false);
        await session.SendNowAsync(saveAfterWrite).ConfigureAwait(false);
        detail.Add($"{saveAfterWrite} sent");
      } catch (Exception e) when ((e is System.Net.WebSockets.WebSocketException or IOException or InvalidOperationException or OperationCanceledException) && !cancellationToken.IsCancellationRequested) {
        wsFailed = $"WS connect failed ({e.Message}) - {saveAfterWrite} not sent";
        detail.Add(wsFailed);
      }
    }
    // What the board now reports is compared against what was written.
    var verify = await api.GetAsync(target.Ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
    if (verify == null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = [..detail, "no answer on the verify re-read"] };
    // An ordinal match skips parsing; otherwise Diff lists field differences, and an empty list
    // counts as field-identical.
    var normalized = string.Equals(verify, exportText, StringComparison.Ordinal);
    var differing = normalized ? Array.Empty<string>() : SettingsDocument.Diff(exportText, verify);
    if (differing.Count > 0) return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = [..detail, $"verify re-read differs: {string.Join(", ", differing.Take(3))}"] };
    // A WS failure marks the board failed even when the HTTP settings verified; its message is
    // already in detail.
    if (wsFailed != null) return new BoardRestoreResult { CanId = board.CanId, Outcome = "failed", Detail = detail };
    // Checked after the verify step, so a board that needed no write is still re-read before
    // reporting already-exact.
    if (!written) return new BoardRestoreResult { CanId = board.CanId, Outcome = "already-exact", Detail = [..detail, "live settings already match the backup - nothing written"] };
    detail.Add(normalized ? "verified byte-identical" : "verified field-identical");
    return new BoardRestoreResult { CanId = board.CanId, Outcome = "restored", Detail = detail };
  }

  /// <summary>The oversized import: the settings without routes first, then the routes a batch at a time, the first batch wiping and the last flushing; a failed run is retried once whole. Null when every route was confirmed.</summary>
  private static async Task<BoardRestoreResult?> RestoreRoutesSequencedAsync(IBoardApi api, string ip, ConfigSchema schema, RoutesBatchSpec spec, uint canId, string payload, List<string> detail, CancellationToken cancellationToken) {
    // Split separates the routes from the other settings, and Batches groups the route sources
    // under both the byte limit and the route-count limit.
    string rest;
    IReadOnlyList<string> sources;
    IReadOnlyList<string> previous;
    try {
      (rest, sources) = RoutesRestore.Split(payload, spec.RoutesKey);
      previous = RoutesRestore.Batches(sources, spec.BatchBytes, spec.BatchRoutes);
    } catch (FormatException e) {
      return new BoardRestoreResult { CanId = canId, Outcome = "failed", Detail = [..detail, $"the backup could not be split for the batch path: {e.Message} - nothing was written"] };
    }
    // The settings go first without routes; if that post is unanswered, the routes are not
    // touched.
    var reset = await api.PostAsync(ip, schema.WritePath, rest, cancellationToken).ConfigureAwait(false);
    if (reset == null) return new BoardRestoreResult { CanId = canId, Outcome = "failed", Detail = [..detail, $"{ip} did not answer {schema.WritePath} (settings phase) - routes untouched"] };
    detail.Add($"settings posted without routes ({rest.Length} bytes)");
    // There are at most two runs, and each restarts at batch 0 so the first post wipes again.
    for (var run = 1; run <= 2; run++) {
      var restored = 0;
      var firstMissed = -1;
      for (var i = 0; i < previous.Count; i++) {
        // Position picks the query: one batch gets wipe and flush, the first of several gets wipe,
        // the last gets flush; with 3 batches the sequence is wipe, none, flush.
        var wipe = i == 0 && i == previous.Count - 1 ? "?wipe=1&flush=1" : i == 0 ? "?wipe=1" : i == previous.Count - 1 ? "?flush=1" : "";
        var r = await api.PostAsync(ip, spec.Path + wipe, previous[i], cancellationToken).ConfigureAwait(false);
        // A null count stops the run at this batch and records its index; a later run resends from
        // the start.
        var n = RoutesRestore.RestoredCount(r);
        if (n == null) { firstMissed = i; break; }
        restored += n.Value;
      }
      // Success needs every batch answered and the confirmed counts to sum to the route total; 118
      // of 120 confirmed triggers the retry.
      if (firstMissed < 0 && restored == sources.Count) {
        detail.Add(string.Create(CultureInfo.InvariantCulture, $"{sources.Count} routes restored in {previous.Count} batches (wipe -> flush)"));
        return null;
      }
      if (run == 2) {
        // The missed batch is reported one-based, so index 0 reads as batch 1.
        var at = firstMissed < 0 ? "" : string.Create(CultureInfo.InvariantCulture, $", batch {firstMissed + 1} of {previous.Count} unanswered");
        return new BoardRestoreResult { CanId = canId, Outcome = "failed", Detail = [..detail, string.Create(CultureInfo.InvariantCulture, $"route batches failed twice ({restored} of {sources.Count} confirmed{at}) - the board's routes were wiped and are not fully rewritten; it runs no reliable routes until a restore completes - run restore again")] };
      }
      detail.Add(string.Create(CultureInfo.InvariantCulture, $"batch run {run} incomplete ({restored} of {sources.Count} confirmed) - retrying whole from the wipe"));
    }
    return null; // unreachable
  }

  /// <summary>Put one backup entry onto a chosen live board, the entry taking the target's identity. Selection is left to the caller.</summary>
  public static async Task<BoardRestoreResult> RestoreAsAsync(IBoardApi api, Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, BoardBackup board, BackupTarget target, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(board);
    ArgumentNullException.ThrowIfNull(target);
    // With neither identity, RestoreOneAsync could not match the target at all.
    if (target.CanId is null && target.Hostname is null) throw new ArgumentException("the duplicate target needs an identity - a CAN id or a hostname", nameof(target));
    // The entry is copied with the target's identity, and the live list holds only that target, so
    // matching finds it. The product check still refuses a different product. A CAN id of 0 with
    // no hostname still ends as absent.
    return await RestoreOneAsync(api, connectWs, board with { CanId = target.CanId ?? 0, Hostname = target.Hostname }, new List<BackupTarget> { target }, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>The two files' differences - boards matched by identity, each board's settings compared against the other file, the WS document too - stable text only, so two backups diff cleanly.</summary>
  public static IReadOnlyList<string> Diff(FleetBackupFile left, FleetBackupFile right) {
    ArgumentNullException.ThrowIfNull(left);
    ArgumentNullException.ThrowIfNull(right);
    var detail = new List<string>();
    // Entries are keyed by IdentityOf; two entries with the same identity in one file make
    // ToDictionary throw.
    var aBoards = left.Boards.ToDictionary(IdentityOf, StringComparer.OrdinalIgnoreCase);
    var bBoards = right.Boards.ToDictionary(IdentityOf, StringComparer.OrdinalIgnoreCase);
    // The union is sorted case-insensitively so the output order is stable across runs.
    foreach (var id in aBoards.Keys.Union(bBoards.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase)) {
      var inA = aBoards.TryGetValue(id, out var a);
      var inB = bBoards.TryGetValue(id, out var b);
      // The product name comes from the first backup when the board is there, else from the
      // second.
      var name = (inA ? a!.Product : b!.Product) ?? "?";
      if (!inA) { detail.Add($"{id} {name}: only in the second backup"); continue; }
      if (!inB) { detail.Add($"{id} {name}: only in the first backup"); continue; }
      // Settings and WS documents are compared only when both files captured them; one-sided
      // captures produce no line.
      if (a!.Export != null && b!.Export != null) detail.AddRange(SettingsDocument.Diff(a.Export, b.Export!).Select(d => $"{id} {name}: {d}"));
      if (a.Ws != null && b!.Ws != null) detail.AddRange(SettingsDocument.Diff(a.Ws, b.Ws).Select(d => $"{id} {name}: ws {d}"));
      // An IP change is reported only when both addresses are known.
      if (a.Ip != b!.Ip && a.Ip != null && b.Ip != null) detail.Add($"{id} {name}: ip {a.Ip} -> {b.Ip}");
    }
    return detail;
  }

  /// <summary>
  /// A nonzero CAN id is used as decimal text; otherwise the hostname; otherwise "at " plus the IP,
  /// or "at ?" when that is missing too.
  /// </summary>
  private static string IdentityOf(BoardBackup board) => board.CanId == 0 ? board.Hostname ?? "at " + (board.Ip ?? "?") : board.CanId.ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// {ch0} is the zero-based index and {ch} the one-based one, so index 2 gives 2 and 3; {value} is
  /// formatted with the invariant culture.
  /// </summary>
  private static string Expand(string template, int index, object value) =>
    template.Replace("{ch0}", index.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
      .Replace("{ch}", (index + 1).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
      .Replace("{value}", Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.Ordinal);

  /// <summary>The export document's own product, or null when the board sent none.</summary>
  public static string? ExportProduct(string export) {
    try {
      using var doc = JsonDocument.Parse(export);
      // A missing product property or unparsable JSON both yield null, which callers treat as
      // having no schema.
      return doc.RootElement.TryGetProperty("product", out var p) ? p.GetString() : null;
    } catch (JsonException) {
      return null;
    }
  }

  /// <summary>The board's CAN id as its export reports it, read from a read-only, non-repeated http field whose key ends in canId; null when none is readable.</summary>
  public static uint? ReadCanId(ConfigSchema schema, string export) {
    try {
      var doc = new SettingsDocument(export);
      // Only non-repeated HTTP groups are searched, so the read always uses index 0.
      foreach (var group in schema.Groups.Where(g => g.Source == "http" && g.Repeat == null)) {
        foreach (var field in group.Fields.Where(f => f.ReadOnly && f.Key.EndsWith("canId", StringComparison.OrdinalIgnoreCase))) {
          // The first such field whose value reads as an int wins and is cast to uint; fields of
          // other types are passed over.
          if (doc.Read(field, group, 0) is int raw) return (uint)raw;
        }
      }
    } catch (FormatException) {
      // Unreadable export; the caller keeps the identity it actually knows.
    }
    return null;
  }

  // Pause between WS set-commands, and how long a WS request waits for its answer.
  private static readonly TimeSpan WsPace = TimeSpan.FromMilliseconds(25);
  /// <summary>
  /// Both the capture request and the restore request wait this long for the prefixed answer.
  /// </summary>
  private static readonly TimeSpan WsTimeout = TimeSpan.FromSeconds(5);
}
