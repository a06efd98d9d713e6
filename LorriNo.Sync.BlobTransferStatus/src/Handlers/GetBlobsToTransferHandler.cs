/*
 * Picks one sync job that is ready for transfer and hands it down the blob transfer chain.
 * TakeSyncItems streams the ready jobs from the sync state service and keeps only those whose task
 * has a configuration that CarrierDetectionEvaluator accepts for the current carrier provider.
 * Handle collects the matching jobs and returns without calling the next handler when none remain.
 * Otherwise it picks one at random, opens a logging scope with its task id and revision, stores
 * the job on the context as Item and continues the chain.
 */
using LorriNo.Sync.Client;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Services.CarrierDetectionServices;
using LorriNo.Sync.Client.Stores;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public class GetBlobsToTransferHandler : ChainHandler<BlobTransferContext>
{
    private readonly ISyncStateService _syncStateService;
    private readonly IConfigurationList _configurationList;
    private readonly ICarrierDetectionInformation _carrierDetectionInformation;

    public GetBlobsToTransferHandler(
        ISyncStateService syncStateService,
        ICarrierDetectionInformation carrierDetectionInformation,
        IConfigurationList configurationList
        )
    {
        _syncStateService = syncStateService;
        _carrierDetectionInformation = carrierDetectionInformation;
        _configurationList = configurationList;
    }
    
    public override async Task Handle(BlobTransferContext context, CancellationToken cancellationToken = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));

        var syncItems = await TakeSyncItems(context.Logger).ToListAsync(cancellationToken);

        if (syncItems.Count == 0)
            return;

        // With three jobs, Next(3) returns an index from 0 to 2, so any of them may be chosen on a
        // given call.
        var item = syncItems.Count == 1 ? syncItems.First() : syncItems[Random.Shared.Next(syncItems.Count)];
        context.Logger.BeginScope(new Dictionary<string, object>
        {
            ["TaskId"] = item.TaskId,
            ["Revision"] = item.Revision
        });
        context.Item = item;
        
        await base.Next(context, cancellationToken);
    }
    
    private async IAsyncEnumerable<SyncJobDescription> TakeSyncItems(ILogger logger)
    {
        var configMap = _configurationList.GetConfigurations().ToDictionary(c => c.TaskId);
        // The provider id, name and configured list are read once before the loop, so every job in
        // one pass is judged against the same carrier state.
        var currentProviderId = _carrierDetectionInformation.CurrentProviderId;
        var currentProviderName = _carrierDetectionInformation.CurrentProviderName;
        var configuredProviders = _carrierDetectionInformation.GetConfiguredProviders();
        await foreach (var syncJob in _syncStateService.GetItemsReadyForSync())
        {
            if (_configurationList.GetConfiguration(syncJob.TaskId) is { } config
                && CarrierDetectionEvaluator.Evaluate(config, currentProviderId, currentProviderName, configuredProviders, logger))
            {
                yield return syncJob;
            }
        }
    }
}
