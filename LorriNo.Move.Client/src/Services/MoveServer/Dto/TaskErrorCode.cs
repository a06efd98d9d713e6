/*
 * Task error codes 1 to 6, then InvalidConfig at 10; no member is 0.
 */
namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    public enum TaskErrorCode
    {
        Unknown = 1,
        IllegalUsernamePwd = 2,
        NotEnoughDiskSpace = 3,
        AccessDeniedOrEncryptionFailure = 4,
        UnableToConnect = 5,
        DriveInternalError = 6,
        InvalidConfig = 10
    }
}
