/*
 * A reported sync error for one file or folder, sortable so that reports come out in a stable
 * order. Entries are ordered by joined path, then name, then folders before files, then details,
 * then change type, with all string comparisons ordinal. FileErrorCode plays no part in the
 * ordering.
 */
using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Client.Services.Revision
{
    public class SynchronizeErrorReport : IComparable
    {
        public IEnumerable<string> Path { get; init; } = [];

        public string Name { get; init; }

        public bool IsFolder { get; init; }

        public StateChange ChangeType { get; init; }

        public string Details { get; init; }

        public LorriNo.Sync.Rest.v2.FileErrorCode FileErrorCode { get; init; }

        public int CompareTo(object obj)
        {
            // Throws for null or for any other type, because neither matches the pattern.
            if (obj is not SynchronizeErrorReport o)
                throw new ArgumentException("Compared object is not ErrorReport");

            // Path segments are joined with "/" before comparing, so ["a","b"] compares as "a/b".
            // A null Path compares as null, which CompareOrdinal orders before any string.
            var compare = string.CompareOrdinal(
                Path == null ? null : string.Join("/", Path),
                o.Path == null ? null : string.Join("/", o.Path));
            if (compare != 0) return compare;

            compare = string.CompareOrdinal(Name, o.Name);
            if (compare != 0) return compare;

            // When exactly one side is a folder, the folder sorts first: a file compared with a
            // folder returns 1.
            if (o.IsFolder != IsFolder)
                return o.IsFolder ? 1 : -1;

            compare = string.CompareOrdinal(Details, o.Details);
            if (compare != 0) return compare;

            // Change type is the last tie-breaker; entries equal in every compared field return 0.
            compare = ChangeType.CompareTo(o.ChangeType);
            if (compare != 0) return compare;
            return 0;
        }
    }
}
