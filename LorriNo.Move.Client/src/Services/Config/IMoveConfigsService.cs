/*
 * Loads move configs as a dictionary keyed by Guid.
 */
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Services.Config
{
    public interface IMoveConfigsService
    {
        Task<Dictionary<Guid, MoveConfig>> GetMoveConfigs();
    }
}
