using System.Collections.Immutable;

namespace Conductor.App;

/// <summary>One label/value pair in a task pane, with whether the value reads as a problem.</summary>
public readonly record struct InspectorRow(string Label, string Value, bool IsWarning = false);

/// <summary>
/// What a task pane shows, as data: a title and its rows, so a pane can be checked without a layout
/// or a device to hand.
/// </summary>
public readonly record struct InspectorView(string Title, ImmutableArray<InspectorRow> Rows);
