/*
 * Transfer status values with explicit numbers from 0 to 14; NotStarted is 0 and None is 1, so the
 * two are distinct.
 */
namespace LorriNo.Move.Client.Infrastructure
{
    public enum Status
    {
        NotStarted = 0,
        None = 1,
        ScanningForMalware = 2,
        RequestError = 3,
        ServerError = 4,
        NoConnection = 5,
        Unknown = 6,
        FilterChange = 7,
        Cancelled = 8,
        Forbidden = 9,
        NotEnoughSpace = 10,
        DirectoryNotFound = 11,
        ArgumentException = 12,
        UploadCancel = 13,
        DownloadCancel = 14
    }
}
