using System.Runtime.CompilerServices;

namespace LorriNo.Sync.Client.Services.Sqlite;

public static class BatchExtensions
{
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

    public static async IAsyncEnumerable<IReadOnlyList<T>> ToBatches<T>(this IAsyncEnumerable<T> source, int size,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var batch = new List<T>(size);
        await foreach (var item in source.WithCancellation(cancellationToken))
        {
            batch.Add(item);
            if (batch.Count == size)
            {
                yield return batch;
                batch = new List<T>(size);
            }
        }

        if (batch.Count > 0)
            yield return batch;
    }
}
