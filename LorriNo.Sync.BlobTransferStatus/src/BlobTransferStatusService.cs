/*
 * Runs a hosted background loop that repeatedly uploads pending blobs until the host stops. Each
 * pass opens a new DI scope, creates an UploadReporter over the injected WebSocket connection, and
 * runs a chain of handlers over one BlobTransferContext: get blobs, set up cancellation, start the
 * upload, upload the blobs, end the upload. Exceptions from a pass are logged and do not end the
 * loop. Each pass is followed by a one-second pause.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.BlobTransferStatus.Services;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Internal;
using LorriNo.Sync.Client.Net;
using LorriNo.Sync.BlobTransferStatus.Handlers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.BlobTransferStatus;

public class BlobTransferStatusService : BackgroundService
{
    private readonly ILogger<BlobTransferStatusService> _logger;
    private IWebSocketConnection _webSocketConnection;
    private readonly IChainHandlerResolverFactory _chainHandlerResolverFactory;
    private readonly ISyncStateService _syncStateService;
    private ILanvoTecClientService _lanvoTecClientService;

    public BlobTransferStatusService(ILanvoTecClientService lanvoTecClientService,
        IWebSocketConnection webSocketConnection,
        IChainHandlerResolverFactory chainHandlerResolverFactory,
        ISyncStateService syncStateService,
        ILogger<BlobTransferStatusService> logger)
    {
        _chainHandlerResolverFactory = chainHandlerResolverFactory;
        _syncStateService = syncStateService;
        _lanvoTecClientService = lanvoTecClientService;
        _webSocketConnection = webSocketConnection;
        _logger = logger;
    }

    /// <summary>
    /// The loop checks the stopping token only between passes. A pass that is already running ends
    /// early only through the token passed to the chain.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var _ = _logger.BeginScope(new Dictionary<string, object?>
        {
            { "Service", nameof(BlobTransferStatusService) },
        });

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A fresh scope per pass means the handlers resolved by the chain factory do not
                // outlive one run.
                using var scope = _chainHandlerResolverFactory.CreateScope();

                // The reporter wraps the connection injected into this service, so every pass
                // reuses the same connection object.
                var reporter = new UploadReporter(_webSocketConnection, _lanvoTecClientService, _syncStateService);
                try
                {
                    var context = new BlobTransferContext(reporter, _logger);

                    // The order of the links is the order in which the handlers run. Each handler
                    // continues the chain only by calling Next, so a handler that returns without
                    // it ends the pass.
                    var chain = new LanvoTec.Patterns.Chain.ChainHandlerFactory<BlobTransferContext>(scope)
                        .Link<GetBlobsToTransferHandler>()
                        .Link<SetupCancellationHandler>()
                        .Link<StartUploadHandler>()
                        .Link<UploadBlobsHandler>()
                        .Link<EndUploadHandler>();

                    // The linked source cancels when the host stops, and it can also be cancelled
                    // locally without affecting stoppingToken.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

                    await chain.RunChain(context, cts.Token);

                    // Cancels the linked token after the chain returns, so any work still holding
                    // that token is told the pass is over.
                    cts.Cancel();
                }
                finally
                {
                    // The reporter is disposed whether or not the chain throws.
                    if (reporter != null)
                        await reporter.DisposeAsync();
                }
            }
            catch (WebSocketException e)
            {
                // WebSocket errors are logged separately from other failures. Both are swallowed
                // so that the next pass can retry.
                _logger.LogError(e, "Network error in Blob Transfer Service: {message}", e.Message);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Uncaught exception occurred in Blob Transfer Service");
            }

            try
            {
                // The delay throws when stoppingToken is cancelled. The empty catch lets the loop
                // condition end the loop.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
            catch
            {
                // pass
            }
        }

        _logger.LogInformation("Exited from {Task} main loop", nameof(BlobTransferStatusService));
    }


	/// <summary>
	/// Triggered when the application host is ready to start the service.
	/// </summary>
	/// <param name="cancellationToken">Indicates that the start process has been aborted.</param>
	public override Task StartAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("Task {ServiceName} is starting", nameof(BlobTransferStatusService));

		return base.StartAsync(cancellationToken);
	}

	/// <summary>
	/// Triggered when the application host is performing a graceful shutdown.
	/// </summary>
	/// <param name="cancellationToken">
	/// Indicates that the shutdown process should no longer be graceful.
	/// </param>
	public override Task StopAsync(CancellationToken cancellationToken)
	{
		_logger.LogInformation("Task {ServiceName} was stopped", nameof(BlobTransferStatusService));

		return base.StopAsync(cancellationToken);
	}
}
