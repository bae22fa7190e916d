using System;
using System.Collections.Generic;

namespace Conductor.S2.Config;

/// <summary>
/// One board among those held in a backup, so a backup can say what it holds.
/// </summary>
/// <param name="CanId">The board's CAN address.</param>
/// <param name="Product">The product's name for the board.</param>
/// <param name="HasSettings">Whether a settings record is held for the board.</param>
/// <param name="Hostname">The board's own hostname, or null when the record does not carry it.</param>
/// <param name="Name">The owner-assigned name of the board, or null when it has none.</param>
/// <param name="Mac">The board's MAC, when the record carries it.</param>
public sealed record StoredBoardSummary(
    uint CanId,
    string Product,
    bool HasSettings,
    string? Hostname = null,
    string? Name = null,
    string? Mac = null);

/// <summary>
/// A stored backup: where it is, when it was taken, an optional label and the boards it holds.
/// </summary>
public sealed record StoredBackup
{
    public required string Path { get; init; }
    /// <summary>
    /// Comparing DateTimeOffset values compares instants, so backups taken under different offsets
    /// still order correctly.
    /// </summary>
    public required DateTimeOffset Taken { get; init; }
    /// <summary>
    /// Null when the backup has no label.
    /// </summary>
    public string? Label { get; init; }
    public required IReadOnlyList<StoredBoardSummary> Boards { get; init; }
}

/// <summary>
/// One board's stored settings image, as a listing of the file that holds it.
/// </summary>
public sealed record StoredSettingsImage
{
    public required string Path { get; init; }

    /// <summary>
    /// The tail of the board's MAC that the image is stored under.
    /// </summary>
    public required string MacTail { get; init; }
    /// <summary>
    /// As with a backup, the offset is kept with the time.
    /// </summary>
    public required DateTimeOffset Taken { get; init; }
    /// <summary>
    /// A long, the type .NET uses for file lengths.
    /// </summary>
    public required long Length { get; init; }
}
