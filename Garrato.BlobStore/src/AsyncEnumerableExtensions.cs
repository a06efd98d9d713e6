namespace Garrato.BlobStore;

public static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Batches of at most size items; the last batch may be shorter.
    /// </summary>
    public static IAsyncEnumerable<T[]> Grouped<T>(this IAsyncEnumerable<T> source, int size) => source.Chunk(size);
}
