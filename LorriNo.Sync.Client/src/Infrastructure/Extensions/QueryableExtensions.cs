/*
 * Extension methods that split a sequence into consecutive batches of a fixed size, one for
 * queryables read synchronously and one for async streams. Both yield lazily, so items are pulled
 * from the source only as batches are consumed.
 */
namespace LorriNo.Sync.Client.Infrastructure.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// For 5 items and batchSize 2 this yields [1,2], [3,4], [5]; for exactly 4 items the last pass
    /// finds no item and ends without an empty batch.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> BatchBy<T>(this IQueryable<T> collection, int batchSize)
        where T : new()
    {
        using var en = collection.AsEnumerable().GetEnumerator();

        while (true)
        {
            var batch = new List<T>();

            for (var i = 0; i < batchSize; i++)
            {
                if (!en.MoveNext())
                {
                    if (batch.Count > 0)
                    {
                        yield return batch;
                    }
                    yield break;
                }

                batch.Add(en.Current);
            }

            yield return batch;
        }
    }

    public static async IAsyncEnumerable<IReadOnlyList<T>> BatchByAsync<T>(
        this IAsyncEnumerable<T> source,
        int batchSize,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(batchSize, 0);

        var batch = new List<T>(capacity: batchSize);

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            batch.Add(item);

            if (batch.Count >= batchSize)
            {
                yield return batch;
                // A new list is started after each yield, so a batch already handed to the caller
                // is never modified.
                batch = new List<T>(capacity: batchSize);
            }
        }

        // Yield remaining items (allowed to be a smaller final batch)
        if (batch.Count > 0)
        {
            yield return batch;
        }
    }
}
