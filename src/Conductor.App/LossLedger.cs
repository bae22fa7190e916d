namespace Conductor.App;

/// <summary>
/// Which frames a run actually received, from the sequence numbers alone.
///
/// <para>The sequence rides in four of the eight data bytes precisely so that no
/// PAYLOAD property - length, ratio, variation - can masquerade as the thing under
/// test. It then buys more than loss: comparing what arrived with what was sent
/// finds missing, duplicated and reordered frames, with no statistics at all.
/// Pure, so the same arithmetic appears on the artifact and in the tests.</para>
/// </summary>
public sealed class LossLedger
{
    private long _highest;                       // nothing arrived yet

    /// <summary>
    /// Starts one below the first expected number, so firstExpected 0 holds -1 and a first frame of
    /// 0 is in order.
    /// </summary>
    public LossLedger(uint firstExpected = 0) => _highest = (long)firstExpected - 1;      // held as a long, so starting from zero never wraps

    public long Received { get; private set; }
    public long Missing { get; private set; }
    public long Duplicates { get; private set; }
    public long OutOfOrder { get; private set; }

    /// <summary>The first few holes, in sequence order - enough to tell a pattern
    /// (one frame lost every N) from randomness.</summary>
    private readonly List<(uint From, uint Through)> _gaps = new();
    public IReadOnlyList<(uint From, uint Through)> SampleGaps => _gaps;

    public void Observe(uint sequence)
    {
        Received++;
        if (sequence > _highest + 1)
        {
            // Example: highest 4, then 8 arrives: 5, 6 and 7 count as missing, and the gap (5, 7)
            // is noted.
            Missing += sequence - (_highest + 1);
            // Only the first five gaps are kept; later gaps still add to Missing.
            if (_gaps.Count < 5)
                _gaps.Add(((uint)(_highest + 1), sequence - 1u));
            _highest = sequence;
            return;
        }
        // A late frame that fills an earlier hole lands in OutOfOrder; Missing is never reduced
        // for it.
        if (sequence == _highest + 1)
        {
            _highest = sequence;
            return;
        }

        // At or below the highest seen: a repeat of the latest frame counts as a
        // duplicate, anything older as out of order.
        if (sequence == _highest)
            Duplicates++;
        else
            OutOfOrder++;
    }

    /// <summary>The four counts together, as they stand now.</summary>
    public (long Received, long Missing, long Duplicates, long OutOfOrder) Snapshot() =>
        (Received, Missing, Duplicates, OutOfOrder);
}
