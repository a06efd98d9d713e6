/*
 * Decides whether a move configuration may transfer, based on the current network provider and on
 * free disk space. SetProvider records the current provider and the providers configured for this
 * client, then raises ParametersChanged. CanDownload and CanUpload reject disabled configs and
 * then run the shared provider rule chain. CanStartUpload checks space before delegating to
 * CanUpload, while CanStartDownload checks space only. Every answer is returned as a bool plus a
 * FilterResult carrying the failure reason.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Client.Services.Filter;

public class FilterService : IFilterService
{
    private readonly ILogger<IFilterService> _logger;
    /// <summary>
    /// Bound to the drive holding the content root. AvailableFreeSpace is read on each space check,
    /// so its value reflects the disk at the time of the call.
    /// </summary>
    private DriveInfo _driveInfo;
    /// <summary>
    /// Stays empty until SetProvider is called, so a config that blocks on no providers fails every
    /// provider check before then.
    /// </summary>
    public IEnumerable<Guid> ConfiguredProviders { get; private set; } = Array.Empty<Guid>();
    /// <summary>
    /// Guid.Empty stands for an unknown provider and is the value until SetProvider runs.
    /// </summary>
    public Guid ProviderId { get; private set; }
    public string ProviderName { get; private set; } = "Unknown";
    public event EventHandler? ParametersChanged;

    public FilterService(ILogger<IFilterService> logger)
    {
        _logger = logger;
        _driveInfo = new DriveInfo(Path.GetPathRoot(Program.GetContentRoot())!);
    }

    /// <summary>
    /// Rules are checked in order and the first match decides. Each earlier success short-circuits
    /// the rest. For example, EnableProviders true, BlockOnNoProviders false and no configured
    /// providers succeeds whatever ProviderId is.
    /// </summary>
    private bool CheckTransferRules(TransferRules? transferRules, out FilterResult filterResult)
    {
        _logger.LogDebug("Checking transfer rules.");

        if (transferRules == null)
        {
            _logger.LogDebug("No transfer rules are set.");
            filterResult = FilterResult.Success();
            return true;
        }
        if (!transferRules.EnableProviders)
        {
            _logger.LogDebug("Enable providers is set to false.");
            filterResult = FilterResult.Success();
            return true;
        }

        if (transferRules.BlockOnNoProviders == false && !ConfiguredProviders.Any())
        {
            _logger.LogDebug("No providers configured, but block on no provider is false.");
            filterResult = FilterResult.Success();
            return true;
        }

        // Together with the previous check, this handles both cases of an empty
        // ConfiguredProviders. Later checks can therefore assume it has entries.
        if (transferRules.BlockOnNoProviders && !ConfiguredProviders.Any())
        {
            _logger.LogDebug("No providers configured, but block on no provider is true.");
            filterResult = FilterResult.Failed("No providers configured", FailureReason.Provider);
            return false;
        }

        if (transferRules.BlockOnUnknownProvider == false && ProviderId == Guid.Empty)
        {
            _logger.LogDebug("Unknown provider, but block on unknown provider is set to false.");
            filterResult = FilterResult.Success();
            return true;
        }

        // Past this point ProviderId is known, meaning it is not Guid.Empty.
        if (transferRules.BlockOnUnknownProvider && ProviderId == Guid.Empty)
        {
            _logger.LogDebug("Unknown provider and block on unknown provider is set to true.");
            filterResult = FilterResult.Failed("Unknown provider", FailureReason.Provider);
            return false;
        }

        // A task that enables provider rules but lists no providers is always refused.
        if (!transferRules.Providers.Any())
        {
            _logger.LogDebug("No providers configured for task.");
            filterResult = FilterResult.Failed("No provider set in configuration", FailureReason.Provider);
            return false;
        }


        if (transferRules.Providers.Select(x => x.ProviderId).Contains(ProviderId))
        {
            _logger.LogDebug("Task can transfer on current provider.");
            filterResult = FilterResult.Success();
            return true;
        }

        // Reached only when the current provider is not in the task's list. This check separates
        // the case where none of the client's configured providers appear in the task's list.
        if (!transferRules.Providers.Select(x => x.ProviderId).Intersect(ConfiguredProviders).Any())
        {
            _logger.LogDebug("No providers configured for the client matches providers in the configuration");

            filterResult = FilterResult.Failed(
                "No providers configured for the client matches providers in the configuration", FailureReason.Provider);
            return false;
        }

        if (!transferRules.Providers.Select(x => x.ProviderId).Contains(ProviderId))
        {
            _logger.LogDebug("Current provider does not match provider in configuration");

            filterResult = FilterResult.Failed("Current provider does not match provider in configuration",
                FailureReason.Provider);
            return false;
        }
        filterResult = FilterResult.Failed(
            "Failed to check provider",
            FailureReason.Provider);
        return false;

    }

    public bool CanDownload(MoveConfig moveConfig, out FilterResult filterResult)
    {
        if (moveConfig.Disabled)
        {
            filterResult = FilterResult.Failed("Config is disabled", FailureReason.DisabledTask);
            return false;
        }

        return CheckTransferRules(moveConfig.TransferRules, out filterResult);
    }

    public bool CanUpload(MoveConfig moveConfig, out FilterResult filterResult)
    {
        if (moveConfig.Disabled)
        {
            filterResult = FilterResult.Failed("Config is disabled", FailureReason.DisabledTask);
            return false;
        }

        return CheckTransferRules(moveConfig.TransferRules, out filterResult);
    }

    /// <summary>
    /// All three values are replaced before the event fires, so subscribers see a consistent state.
    /// </summary>
    public void SetProvider(Guid providerId, string providerName, Guid[] configuredProviders)
    {
        _logger.LogInformation($"New provider with name {providerName} and id {providerId}");

        ProviderId = providerId;
        ProviderName = providerName;
        ConfiguredProviders = configuredProviders;
        ParametersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Space needed is the file total times 1 when the local source shares the content-root drive,
    /// or times 2 otherwise. For example, three 100 MB files on another drive need 600 MB. Space is
    /// checked before the disabled and provider rules.
    /// </summary>
    public bool CanStartUpload(MoveConfig config, Dictionary<string, DuaFile> files, out FilterResult filterResult)
    {
        var factor = CheckIfTaskIsOnSameDrive(config) ? 1 : 2;

        var totalSize = factor * files.Values.Sum(file => file.Size);

        if (totalSize > _driveInfo.AvailableFreeSpace)
        {
            filterResult = FilterResult.Failed("Not enough available space.", FailureReason.NotEnoughSpace);
            return false;
        }

        return CanUpload(config, out filterResult);
    }

    /// <summary>
    /// Uses a factor of 3 on the same drive and 2 otherwise, so a 500 MB package on the same drive
    /// needs 1500 MB. CanDownload's disabled and provider rules are not run here.
    /// </summary>
    public bool CanStartDownload(MoveConfig config, Package package, out FilterResult filterResult)
    {
        var factor = CheckIfTaskIsOnSameDrive(config) ? 3 : 2;

        var totalSize = factor * package.Files.Sum(file => file.Size);

        if (totalSize > _driveInfo.AvailableFreeSpace)
        {
            filterResult = FilterResult.Failed("Not enough available space.", FailureReason.NotEnoughSpace);
            return false;
        }

        filterResult = FilterResult.Success();
        return true;
    }

    /// <summary>
    /// Only local sources are compared. Other location types count as being on a different drive.
    /// The two path roots are compared as plain strings.
    /// </summary>
    private bool CheckIfTaskIsOnSameDrive(MoveConfig moveConfig)
    {
        if (moveConfig.SourceLocationType == LocationType.Local)
        {
            var parentFolder = Path.GetPathRoot(Program.GetContentRoot());
            var taskFolder = Path.GetPathRoot(moveConfig.Location);

            return taskFolder == parentFolder;
        }
        return false;
    }
}

/// <summary>
/// Instances come only from the two factories, since the setters are private. A success always has
/// FailureReason.None and a null description.
/// </summary>
public class FilterResult
{
    public bool Ok { get; private set; }
    public FailureReason FailureReason { get; private set; }
    public string? ReasonDescription { get; private set; }

    public static FilterResult Success()
    {
        return new FilterResult()
        {
            Ok = true,
            FailureReason = FailureReason.None,
            ReasonDescription = null
        };
    }

    public static FilterResult Failed(string reason, FailureReason failureReason)
    {
        return new FilterResult()
        {
            Ok = false,
            ReasonDescription = reason,
            FailureReason = failureReason
        };
    }
}
