/*
 * Cancelling is -1, NotStarted through Invalidated run 0 to 6, and Cancelled is 71.
 */
namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    public enum PackageTransmissionStatus
    {
        Cancelling = -1,
        NotStarted,
        Registered,
        TransmissionInProgress,
        TransmissionFailed,
        TransmissionCompleted,
        PlacedInFolder,
        Invalidated,
        Cancelled = 71
    }
}
