namespace Conductor.S2.Config;

/// <summary>
/// One section of a schema's face (<c>ui.layout</c>): a heading over an ordered set of
/// columns. The configurator draws one table per section and a collapsible per
/// collection card — so a section is both what the reader scans by eye and what the
/// card template repeats per entry.
/// </summary>
public sealed record FaceTable
{
    /// <summary>
    /// What the rows are — "Record types", "Columns within a record", "What happens
    /// where". The heading the reader sees, and the label a collection card collapses
    /// to; free label text, the same as every title and tip.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// What one row names. One noun, never untranslated shorthand ("Bay", not "IF"):
    /// the MIDI IN IF discipline the whole configurator already follows.
    /// </summary>
    public required string RowHeading { get; init; }

    /// <summary>
    /// The columns, in draw order. They are contiguous — a table cannot skip one — but
    /// may repeat a path two ways: the face's accepted overload, "Play as"
    /// on a demo line today, its next case the S4's routing template.
    /// </summary>
    public required IReadOnlyList<FaceColumn> Columns { get; init; }

    /// <summary>
    /// A swatch behind the table's whole area, tinting the rows and every column this
    /// table draws.
    /// </summary>
    public string Tint { get; init; } = "#161C24";
}

/// <summary>
/// One column of a <see cref="FaceTable"/>: a heading and the control each row grows for
/// it. Which control is <see cref="FaceCell"/>'s business; a column is addressed and
/// labelled, not drawn-options.
/// </summary>
public sealed record FaceColumn
{
    /// <summary>
    /// Dispatch key: matches a <see cref="SchemaAffordance.Key"/> (an S4 channel's
    /// display override), else a field name relative to the row.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>Column heading; nouns, full words — "Type", not "TY".</summary>
    public required string Heading { get; init; }

    /// <summary>
    /// "navigated by" under the heading: the granularity cue the face has declared,
    /// from the SDK (<c>Conductor.Cue</c>). Tab, dots-and-cards and nesting are
    /// already navigable views; the cue names what each level is called, per
    /// SPEC 27. Overrides <see cref="Heading"/>; set only on a collection's element.
    /// </summary>
    public string? Over { get; init; }

    /// <summary>Control kind; see <see cref="FaceCellKind"/>.</summary>
    public FaceCell Cell { get; init; }

    /// <summary>
    /// Column width in points; cells scroll horizontally beneath the frozen row-heading
    /// rather than reflowing. The 74 default fits two captions per line; a column of
    /// longer captions declares its own ("Because", the Translate's why, takes 150) — a
    /// face data decision, like everything else the layout declares.
    /// </summary>
    public double Width { get; init; } = 74;

    /// <summary>
    /// Subordinate hover text — each caption's full meaning where
    /// <see cref="SchemaChoice.Help"/> does not speak to this column. Not content.
    /// </summary>
    public string? Tip { get; init; }

    /// <summary>Choices for a <see cref="FaceCellKind.Choice"/> cell; empty otherwise.</summary>
    public IReadOnlyList<SchemaChoice> Choices { get; init; } = [];

    /// <summary>
    /// A cell may be left empty (stored absent) — the answer that states an exception: a
    /// ramp where none applies, a translation with no "because" to write, an output
    /// channel with no display-letter override. A required column whose rows are all
    /// valid is an answer the schema withheld.
    /// </summary>
    public bool Optional { get; init; }

    /// <summary>
    /// Underfills the row's height; the generator's Pattern subheadline. Static, or one
    /// starred name (schema <c>ui.fills</c>): the grid's name, until the element carries
    /// that many repeats.
    /// </summary>
    public bool Fills { get; init; }

    /// <summary>
    /// A positional / no-path column (<c>Send</c> is its own field, not the row's leaf).
    /// The face-level reason to separate this from <see cref="Key"/> is an element's
    /// command key, which is named.
    /// </summary>
    public string? Send { get; init; }

    /// <summary>
    /// Fill direction, as text — "0 leads up"; <see langword="null"/> leaves it unwritten.
    /// </summary>
    public string? Leads { get; init; }
}
