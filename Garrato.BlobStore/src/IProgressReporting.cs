namespace Garrato.BlobStore;

/// <summary>
/// Callbacks are keyed by owner as well as by delegate, so deregistration must pass the same owner
/// object used at registration.
/// </summary>
public interface IProgressReporting
{
    /// <summary>
    /// Report progress to callback for all owners
    /// </summary>
    void ReportProgress();

    /// <summary>
    /// Register callback to report of progress made.
    /// </summary>
    /// <param name="progressCallBack">callBack that takes number of transfered bytes</param>
    /// <param name="owner">Owner object that need to deregister the callback</param>
    void RegisterProgressCallBack(Func<long, Task> progressCallBack, object owner);

    /// <summary>
    /// Deregister callback for progress report.
    /// </summary>
    /// <param name="progressCallBack">callBack that takes number of transfered bytes</param>
    /// <param name="owner">Owner object that registered the callback</param>
    void DeRegisterProgressCallBack(Func<long, Task> progressCallBack, object owner);
}
