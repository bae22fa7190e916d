namespace Conductor.Runtime;

/// <summary>
/// A bounded queue from one producer (the UI thread) to one consumer (the tick thread). Nothing
/// is locked and nothing is allocated after construction: each side only moves its own counter.
/// </summary>
public sealed class CommandRing<T>
{
    private readonly T[] _items;
    private long _head; // next to dequeue; written by the consumer
    private long _tail; // next to enqueue; written by the producer

    public CommandRing(int capacity) => _items = new T[capacity];

    /// <summary>Queues an item; false when the ring is full and the item was not queued.</summary>
    public bool TryEnqueue(T item)
    {
        long tail = _tail;
        // The counters only grow, so tail minus head is the number queued. At capacity the ring is
        // full and the item is refused.
        if (tail - Volatile.Read(ref _head) >= _items.Length) return false;
        _items[tail % _items.Length] = item;
        // The volatile write makes the filled slot visible before the new count, so the consumer
        // never reads a slot that is not yet written.
        Volatile.Write(ref _tail, tail + 1);
        return true;
    }

    /// <summary>Takes the oldest item; false when the ring is empty.</summary>
    public bool TryDequeue(out T item)
    {
        long head = _head;
        if (head == Volatile.Read(ref _tail))
        {
            item = default!;
            return false;
        }

        item = _items[head % _items.Length];
        // Clearing the slot drops the ring's reference to the item, so a dequeued item is not kept
        // alive.
        _items[head % _items.Length] = default!;
        Volatile.Write(ref _head, head + 1);
        return true;
    }
}
