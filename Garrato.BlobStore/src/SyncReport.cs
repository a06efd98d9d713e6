namespace Garrato.BlobStore;

/// <summary>
/// Byte and chunk counts of one sync; progress callbacks receive BytesTransferred.
/// </summary>
public class SyncReport : IProgressReporting
{
    private readonly List<(Func<long, Task> CallBack, object Owner)> _callBacks = new();

    public Guid BlobStoreId { get; set; }
    public long TotalBytes { get; set; }
    public long BytesTransferred { get; set; }
    public int TotalChunks { get; set; }
    public int ChunksTransferred { get; set; }

    public void ReportProgress()
    {
        (Func<long, Task> CallBack, object Owner)[] callBacks;
        lock (_callBacks)
            callBacks = _callBacks.ToArray();

        foreach (var (callBack, _) in callBacks)
            _ = callBack(BytesTransferred);
    }

    public void RegisterProgressCallBack(Func<long, Task> progressCallBack, object owner)
    {
        lock (_callBacks)
            _callBacks.Add((progressCallBack, owner));
    }

    public void DeRegisterProgressCallBack(Func<long, Task> progressCallBack, object owner)
    {
        lock (_callBacks)
            _callBacks.Remove((progressCallBack, owner));
    }
}
