namespace Conductor.S2.Config;

/// <summary>
/// The <b>Servo8 X</b> decoder board's movement types — BE476543
/// <c>board/Servo8.h</c> <c>htmlES[]</c>.
/// </summary>
/// <remarks>
/// The numbers are the firmware's own, and they are what the board reports and accepts
/// (<c>TY&lt;ch&gt;:&lt;n&gt;</c>, <c>defaultType</c>) — no renumbering. An id the
/// firmware no longer offers is absent here.
/// </remarks>
public static class ServoMovementTypes
{
    /// <summary>
    /// The ids are the firmware's own and are not contiguous (8 and 9 are absent), so lookups go by
    /// Id and never by position in this list.
    /// </summary>
    public static readonly IReadOnlyList<ServoMovementType> All =
    [
        new ServoMovementType(1,  "Points",     "Points: smooth eased movement between two end positions"),
        new ServoMovementType(2,  "WigWag",     "WigWag: oscillates side to side a set number of times"),
        new ServoMovementType(3,  "Sem Bounce", "Sem Bounce: semaphore arm with a small bounce at the on position"),
        new ServoMovementType(4,  "Sem Lever",  "Sem Lever: slow initial pull with re-grip pause, then faster completion - mimics a signal box lever"),
        new ServoMovementType(5,  "Spring 1",   "Spring 1: gentle bounces off a rubber buffer, 2 wide bounces"),
        new ServoMovementType(6,  "Spring 2",   "Spring 2: standard spring, 3 crisp bounces"),
        new ServoMovementType(7,  "Spring 3",   "Spring 3: gentle bounces off a rubber buffer, 2 wide bounces"),
        new ServoMovementType(10, "Spring 4",   "Spring 4: bouncing ball physics with parabolic arcs"),
    ];

    /// <summary>Look up by id. <c>null</c> for a retired or unknown id.</summary>
    public static ServoMovementType? ById(int id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// The movement type the board holds for a channel, by id — the one place a reported
    /// type is turned into something a person can read.
    /// </summary>
    /// <remarks>
    /// <b>Never returns <c>null</c>.</b> An id the page does not offer is returned as its
    /// bare number, with a description saying so — it is <b>never</b> re-written over what
    /// the board holds.
    /// </remarks>
    public static ServoMovementType Describe(int id)
    {
        // An unknown id keeps its number, so the board's value is shown unchanged rather than
        // replaced by a default. Both texts use the invariant culture so they read the same on any
        // PC locale.
        return ById(id) ?? new ServoMovementType(
            id,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Type {id}"),
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"This board holds movement type {id}, which its own setup page does not offer. It is shown so it can be seen, and left alone unless you change it."));
    }
}
