/*
 * File error codes 1 to 5; no member is 0, so default(FileErrorCode) matches none.
 */
namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    public enum FileErrorCode
    {
        Unknown = 1,
        FileToBig = 2,
        AccessDeniedOrEncryptionFailure = 3,
        AccessDenied = 4,
        WrongSignature = 5
    }
}
