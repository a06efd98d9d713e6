namespace Garrato.BlobStore.Exceptions;

/// <summary>
/// Exception thrown when a chunk referenced by a model level no longer exists within the local container.
/// </summary>
public class ChunkContainerFileNotFoundException : Exception
{
    /// <summary>
    /// The message is passed unchanged to the base Exception.
    /// </summary>
    public ChunkContainerFileNotFoundException(string message) : base(message)
    {
    }
}
