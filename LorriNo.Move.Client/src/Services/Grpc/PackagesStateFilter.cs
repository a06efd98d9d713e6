/*
 * Package list filter with implicit values, All 0 through Errors 3.
 */
namespace LorriNo.Move.Client.Services.Grpc
{
    public enum PackagesStateFilter
    {
        All,
        InProgress,
        Finished,
        Errors,
    }
}
