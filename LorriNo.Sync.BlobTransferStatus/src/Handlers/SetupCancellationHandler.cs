/*
 * Wraps the rest of the blob transfer chain in a cancellation token. The token fires when the
 * carrier no longer allows the selected task's configuration, when that configuration is removed
 * or paused, or when the caller cancels. The handler looks up the configuration for context.Item,
 * so an earlier handler must have set Item, and it fails the context when no configuration is
 * found. Each source logs its own reason when it cancels.
 */
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.BlobTransferStatus.Services;
using LorriNo.Sync.Client.Services.CarrierDetectionServices;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus.Handlers;

public class SetupCancellationHandler : ChainHandler<BlobTransferContext>, IDisposable
{
    private readonly IConfigurationList _configurationList;
    /// <summary>
    /// Created in the constructor from the notifier service and disposed together with this
    /// handler.
    /// </summary>
    private CarrierChangeTaskEvaluator _carrierChangeTaskEvaluator;
    private readonly ConfigurationDeletedListener _configurationDeletedListener;

    public SetupCancellationHandler(IConfigurationList configurationList,
        CarrierDetectionNotifierService carrierDetectionNotifierService,
        ConfigurationDeletedListener configurationDeletedListener)
    {
        _configurationList = configurationList;
        _configurationDeletedListener = configurationDeletedListener;
        _carrierChangeTaskEvaluator = new CarrierChangeTaskEvaluator(carrierDetectionNotifierService);
    }
    public override async Task Handle(BlobTransferContext context, CancellationToken cancellationToken = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        
        var config = _configurationList
            .GetConfiguration(context.Item.TaskId);
        
        if (config is null)
        {
            context.SetFailure("Failed to get configurations");
            return;
        }
        
        // The using declarations keep both cancellables and the linked source alive until Next
        // returns, so cancellation covers the whole downstream chain and the registrations end
        // with it.
        using var ctsStatus = _carrierChangeTaskEvaluator.GetCancellable(config);
        ctsStatus.CancellationToken.Register(() =>
        {
            context.Logger.LogInformation(
                "The configuration cannot transmit on current carrier; Cancelling transmission of blobs");
        });
        
        using var configurationDeletedToken = _configurationDeletedListener.GetCancellable(config.TaskId);
        configurationDeletedToken.CancellationToken.Register(() =>
        {
            context.Logger.LogInformation("The configuration was removed or paused; Cancelling transmission of blobs");
        });
        
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(
            ctsStatus.CancellationToken,
            configurationDeletedToken.CancellationToken,
            cancellationToken);
        await base.Next(context, cts.Token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        ((IDisposable)_carrierChangeTaskEvaluator).Dispose();
    }
}
