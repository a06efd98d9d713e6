/*
 * Reply records that persistence actors send back: top-key listings, affected row counts, removed
 * blob file counts and active container file paths.
 */
using Garrato.BlobStore.Persistence.Sqlite.Providers;

namespace Garrato.BlobStore.Persistence.Sqlite.Actors;

public sealed class Responses
{
    public sealed record FetchAllTopKeyInformation(TopKeyInformationDto[] TopKeyInformationDtos);

    public sealed record Success(int NumberOfRowsAffected);

    public sealed record RemovedUnusedBlobFiles(int FilesRemovedCount);

    public sealed record ActiveContainerFilePaths(string[] ContainerFilePaths);
}
