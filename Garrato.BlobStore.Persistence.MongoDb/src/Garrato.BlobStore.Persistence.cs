/*
 * Exception that records a blob store id and names that id in its ToString text.
 */
using System;

public class TopKeyNotFoundException : Exception
{
    private readonly Guid _blobStoreId;

    public TopKeyNotFoundException(Guid blobStoreId)
    {
        _blobStoreId = blobStoreId;
    }

    public override string ToString()
    {
        // The id message comes before the base exception text.
        return $"Top key not found for blob store id {_blobStoreId}\n\r{base.ToString()}";
    }
}
