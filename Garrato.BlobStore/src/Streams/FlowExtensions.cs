/*
 * Finds which strings occur more than once in a sequence; for a, b, a, a the result is just {a}.
 */
namespace Garrato.BlobStore.Streams;

public static class FlowExtensions
{
    public static HashSet<string> FindDuplicates(this IEnumerable<string> list)
    {
        var seenItems = new HashSet<string>();
        var duplicates = new HashSet<string>();
        foreach (var item in list)
        {
            if (!seenItems.Add(item))
            {
                duplicates.Add(item);
            }
        }

        return duplicates;
    }
}
