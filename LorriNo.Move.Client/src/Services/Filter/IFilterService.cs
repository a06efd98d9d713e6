/*
 * Gates uploads and downloads per move config. Each check returns a bool and outputs a
 * FilterResult; the start checks also receive the candidate files or package. SetProvider records
 * the provider's identity and configured providers.
 */
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Services.Filter
{
    public enum FailureReason
    {
        None = 0,
        NotEnoughSpace = 1,
        Provider = 2,
        DisabledTask = 3
    }

    public interface IFilterService
    {
        event EventHandler ParametersChanged;
        bool CanStartUpload(MoveConfig config, Dictionary<string, DuaFile> files, out FilterResult filterResult);
        bool CanUpload(MoveConfig moveConfig, out FilterResult reason);
        bool CanDownload(MoveConfig moveConfig, out FilterResult reason);
        void SetProvider(Guid providerId, string providerName, Guid[] configuredProviders);
        bool CanStartDownload(MoveConfig config, Package package, out FilterResult filterResult);
    }
}
