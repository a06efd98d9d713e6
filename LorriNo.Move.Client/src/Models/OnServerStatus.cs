/*
 * Server reporting outcome, also passed when setting package acknowledgement status.
 */
namespace LorriNo.Move.Client.Models
{
    public enum OnServerStatus
    {
        Success = 0,
        NotSent = 1,
        Failed = 2
    }
    
}
