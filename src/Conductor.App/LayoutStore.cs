using Conductor.Design;
using Conductor.Persistence;
using Conductor.Movement;
using Conductor.Geometry;
using Conductor.Topology;

namespace Conductor.App;

/// <summary>
/// Saving and opening a complete operating session. A layout save is a set of documents
/// (S2 REQ-022): the authored piece list, the saved views, the train and marker positions,
/// the turnout settings, and the gateway bindings, all of them needed to bring a session back
/// exactly as it was left.
/// </summary>
public static class LayoutStore
{
    /// <summary>
    /// Captures the whole session as a document. Stopped train and marker positions are saved
    /// resolved onto a piece, which costs nothing on reload and keeps the file free of records
    /// that name transient graph edges.
    /// </summary>
    public static LayoutDocument Capture(
        PlanSession session,
        string name = "Layout",
        SavedView? view = null,
        IReadOnlyList<SavedBinding>? bindings = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        var sim = session.Snapshot;
        var trains = new List<SavedTrain>(sim.TrainCount);
        for (int i = 0; i < sim.TrainCount; i++)
        {
            var train = sim.Trains[i];
            // Trains with no location are not saved and are absent after reload.
            if (train.Where.Exists)
            {
                // Every train is saved with the session's configured train length, not a length of
                // its own.
                trains.Add(new SavedTrain(train.Where, session.Railway.Options.TrainLengthMm));
            }
        }

        var markers = new List<SavedMarker>(sim.MarkerCount);
        for (int i = 0; i < sim.MarkerCount; i++)
        {
            var marker = sim.Markers[i];
            if (marker.Where.Exists)
            {
                markers.Add(new SavedMarker(marker.Where, marker.Armed));
            }
        }

        var turnouts = new List<SavedTurnout>();
        for (int i = 0; i < sim.TurnoutCount; i++)
        {
            var turnout = sim.Turnouts[i];
            // A negative road is saved as 0.
            turnouts.Add(new SavedTurnout(turnout.Piece, Math.Max(0, turnout.Road)));
        }

        var dismissed = new List<SavedDismissal>(session.Dismissals.Count);
        foreach (var dismissal in session.Dismissals.All)
        {
            dismissed.Add(new SavedDismissal(dismissal.Key, dismissal.Reason));
        }

        return new LayoutDocument
        {
            Plan = session.Plan,
            Name = name,
            Trains = trains,
            Markers = markers,
            Turnouts = turnouts,
            View = view,
            Bindings = bindings ?? [],
            Dismissals = dismissed,
        };
    }

    /// <summary>Saves the session to <paramref name="path"/> through a temp file so a crash mid-save cannot truncate the layout.</summary>
    public static void Save(
        PlanSession session,
        string path,
        string? name = null,
        SavedView? view = null,
        IReadOnlyList<SavedBinding>? bindings = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var document = Capture(session, name ?? Path.GetFileNameWithoutExtension(path), view, bindings);
        // The layout is written beside the target first. A crash mid-write leaves the old file
        // whole, at worst with a stray ".writing" file.
        string staging = path + ".writing";
        using (var stream = File.Create(staging))
        {
            // The stream closes at the end of this block, before the move; an open file could not
            // be moved.
            LayoutFile.Save(stream, document);
        }

        // Overwrite replaces an existing layout in one step instead of deleting it first.
        File.Move(staging, path, overwrite: true);
    }

    /// <summary>Opens <paramref name="path"/> and rebuilds a live session from it.</summary>
    public static PlanSession Open(string path, TrackLibrary library, RailwayOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(library);

        return Restore(OpenDocument(path), library, options);
    }

    /// <summary>Reads just the document, for callers that need the view and binding records without a session.</summary>
    public static LayoutDocument OpenDocument(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return LayoutFile.Load(stream);
    }

    /// <summary>
    /// Rebuilds a session from a document by replaying it: the plan is loaded, then the train,
    /// marker and turnout records are placed through the same messages the live layout uses.
    /// Carrying trains through the message path puts their occupancy on the claim table in the
    /// right order; writing the fields directly would leave the table empty.
    /// </summary>
    public static PlanSession Restore(LayoutDocument document, TrackLibrary library, RailwayOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(library);

        var session = new PlanSession(library, document.Plan, options);

        // Dismissals are rebuilt by dismissing each record in turn from empty; with none saved,
        // the session's own dismissals are left as they are.
        if (document.Dismissals.Count > 0)
        {
            var dismissals = IssueDismissals.Empty;
            foreach (var dismissal in document.Dismissals)
            {
                dismissals = dismissals.Dismiss(dismissal.Key, dismissal.Reason);
            }

            session.Dismissals = dismissals;
        }

        // Turnouts are set before any marker or train is placed, so the trains' claims are made
        // with every turnout already as saved.
        foreach (var turnout in document.Turnouts)
        {
            session.Railway.SetTurnout(turnout.Piece, turnout.Road);
        }

        foreach (var marker in document.Markers)
        {
            session.Railway.AddMarker(marker.Where, marker.Armed);
        }

        foreach (var train in document.Trains)
        {
            session.Railway.AddTrain(train.Where, train.LengthMm);
        }

        return session;
    }
}
