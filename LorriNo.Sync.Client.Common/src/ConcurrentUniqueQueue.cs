using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace LorriNo.Sync.Client;

/// <summary>
/// Concurrent queue that ensures that each item is only queued once at any given time. 
/// That is, in <see cref="Enqueue(T)"/> if the given item already exists in the queue,
/// then <see cref="Enqueue(T)"/> will return false. It will exist "as is".
/// 
/// The internal structure is essentially just the combination of a <see cref="ConcurrentQueue{T}"/> and
/// a <see cref="ConcurrentDictionary{TKey, TValue}"/>. The reason for the combination is that we
/// want the queue to be unique with regards to the items on the queue and nothing else. (The elements
/// of a <see cref="ConcurrentDictionary{TKey, TValue}"/> are exposed to the programmer as KeyValue-pairs)
/// </summary>
/// <typeparam name="T">
/// The item type of the queue.
/// </typeparam>
public class ConcurrentUniqueQueue<T>
{
    /// <summary>
    /// Holds one key per item that is waiting in _stack, compared with the comparer given to the
    /// constructor; the value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<T, int> _itemUnique;
    private readonly ConcurrentQueue<T> _stack;

    public ConcurrentUniqueQueue() : this(EqualityComparer<T>.Default)
    {
    }

    public ConcurrentUniqueQueue(IEqualityComparer<T> comparer)
    {
        _stack = new ConcurrentQueue<T>();
        _itemUnique = new ConcurrentDictionary<T, int>(comparer);
    }

    public bool Enqueue(T item)
    {
        // TryAdd reports whether the item was absent, so an item already waiting is neither queued
        // twice nor changed, and false is returned.
        var isUnique = _itemUnique.TryAdd(item, 1);
        if (isUnique) _stack.Enqueue(item);
        return isUnique;
    }

    public bool TryDequeue([NotNullWhen(true)] out T? result)
    {
        var success = _stack.TryDequeue(out result);
        // The item is removed from the set only after it leaves the queue, so it can be queued
        // again once dequeued.
        if (success) _itemUnique.TryRemove(result!, out _);
        return success;
    }
    
    /// <summary>
    /// Peeking leaves the set as it is, so the peeked item still counts as queued.
    /// </summary>
    public bool TryPeek([NotNullWhen(true)] out T? result)
    {
        return _stack.TryPeek(out result);
    }
    
}
