using System;
using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.Persistence;

/// <summary>One train as saved: where (piece + edge) and how long.</summary>
/// <remarks>
/// The RUN is not saved: a reloaded train comes back
/// stopped; length and position are physical facts, speed is not.
/// </remarks>
public readonly record struct SavedTrain(TrackPosition Where, double LengthMm);

/// <summary>One marker as saved: where, and whether still armed.</summary>
public readonly record struct SavedMarker(TrackPosition Where, bool Armed);

/// <summary>One turnout's state: its branched road at the moment of saving.</summary>
public readonly record struct SavedTurnout(PieceId Piece, int Road);

/// <summary>The saved view. Not the plan's: the plan is the layout, this is how you were looking at it.</summary>
public readonly record struct SavedView(double ScaleX100, double CentreX, double CentreY);

/// <summary>An address saved with the layout: which piece, what kind of point (decoder, for now), what number.</summary>
public readonly record struct SavedBinding(PieceId Piece, string Kind, string Address);

/// <summary>
/// A dismissed issue as saved: its key (issue kind + what it is about) and the note.
/// </summary>
public readonly record struct SavedDismissal(string Key, string Reason);

/// <summary>
/// A layout file: the plan PLUS everything else about a session worth keeping.
/// It also carries a NAME: not a display name, but the plan's section name
/// among the application's libraries.
/// </summary>
public sealed record LayoutDocument
{
    /// <summary>The layout itself.</summary>
    public required LayoutPlan Plan { get; init; }

    /// <summary>
    /// The plan's name: its section name among your own track libraries.
    /// Defaults to "Layout" when none is given.
    /// </summary>
    public string Name { get; init; } = "Layout";

    /// <summary>The trains.</summary>
    public IReadOnlyList<SavedTrain> Trains { get; init; } = Array.Empty<SavedTrain>();

    /// <summary>The markers (armed or spent).</summary>
    public IReadOnlyList<SavedMarker> Markers { get; init; } = Array.Empty<SavedMarker>();

    /// <summary>The turnout states.</summary>
    public IReadOnlyList<SavedTurnout> Turnouts { get; init; } = Array.Empty<SavedTurnout>();

    /// <summary>The view, if one was saved.</summary>
    public SavedView? View { get; init; }

    /// <summary>Addresses bound to the plan's pieces.</summary>
    public IReadOnlyList<SavedBinding> Bindings { get; init; } = Array.Empty<SavedBinding>();

    /// <summary>Dismissed issues (kind + subject + note).</summary>
    public IReadOnlyList<SavedDismissal> Dismissals { get; init; } = Array.Empty<SavedDismissal>();

    /// <summary>The track library the plan's pieces come from.</summary>
    public string Library { get; init; } = "setrack-oo";
}
