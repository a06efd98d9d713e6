/*
 * Serves the CLI's gRPC calls: running the blob store cleanup with live log output, restarting
 * that cleanup from its initial maintenance states, and asking the configuration poller actor for
 * a new poll. The cleanup steps log through CliLogger, which streams each entry to the caller as a
 * CleanupResponse and also forwards it to the service logger. Stream writes are chained so they
 * never overlap, and the final success or error response is written only after that chain has
 * drained. Each cleanup call resolves its services from a new DI scope that lasts for the call.
 */
using LorriNo.Sync.Client.Actors.ConfigurationPoller;
using LorriNo.Sync.Client.Grpc;
using LorriNo.Sync.Client.Services.BlobStoreCleanup;
using LorriNo.Sync.Client.Stores.Settings;
using static LorriNo.Sync.Client.Actors.ConfigurationPoller.ConfigurationPollerMessages;

namespace LorriNo.Sync.Client.Services.Grpc
{
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    using global::Grpc.Core;

    using Akka.Actor;
    using Akka.Hosting;

    using Stores.SettingsStore;
    using SyncClientCliBase = LorriNo.Sync.Client.Grpc.SyncClientCli.SyncClientCliBase;

    public class CliGrpcServer : SyncClientCliBase
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<CliGrpcServer> _logger;
     
        public CliGrpcServer(IServiceProvider serviceProvider, ILogger<CliGrpcServer> logger)
        {
            this._serviceProvider = serviceProvider;
            this._logger = logger;
        }
        public override async Task BlobstoreCleanupStart(CleanupRequest request, IServerStreamWriter<CleanupResponse> responseStream, ServerCallContext context)
        {
            CliLogger? cliLogger = null;
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();
                var cleanup = scope.ServiceProvider.GetRequiredService<IBlobStoreCleanup>();
                // The steps run in this order, each awaited before the next; an exception from any
                // step skips the rest and goes to the catch below.
                var functions = new List<Func<ILogger, CancellationToken, Task>>
                {
                    cleanup.TopKeyCleanup,
                    cleanup.RefCountCleanup,
                    cleanup.DeleteUnusedChunks
                };
                cliLogger = new CliLogger(responseStream, _logger);
                foreach (var func in functions)
                {
                    await func(cliLogger, context.CancellationToken);
                }
                // Waiting for all queued log lines makes the Success response the last message on
                // the stream and keeps it from overlapping a pending write.
                await cliLogger.WhenWritesCompleteAsync();
                await responseStream.WriteAsync(new CleanupResponse() { Success = true });
            }
            catch (Exception e)
            {
                if (cliLogger != null)
                {
                    // cliLogger is still null if resolving the services failed; otherwise its
                    // pending lines are drained before the error response for the same reason as
                    // on success.
                    await cliLogger.WhenWritesCompleteAsync();
                }
                await responseStream.WriteAsync(new CleanupResponse() { Success = false, Message = "Error: " + e.Message });
            }
        }

        public override async Task BlobstoreCleanupRestart(CleanupRequest request, IServerStreamWriter<CleanupResponse> responseStream, ServerCallContext context)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ICustomSettingsStore>();
                // Both persisted maintenance states go back to NotStarted before the same sequence
                // as BlobstoreCleanupStart runs. Errors in the cleanup steps are answered by that
                // method's own catch; this one reports failures from resolving or writing the
                // settings.
                settings.WriteEnum(CustomSettingsKey.MaintenanceTopKeyState, MaintenanceTopKeyState.NotStarted);
                settings.WriteEnum(CustomSettingsKey.MaintenanceChunkRefCountState, MaintenanceChunkRefCountState.NotStarted);
                await BlobstoreCleanupStart(request, responseStream, context);
            }
            catch (Exception e)
            {
                await responseStream.WriteAsync(new CleanupResponse() { Success = false, Message = "Error: " + e.Message });
            }
        }

        public override Task<ReloadConfigsResponse> ReloadConfigs(ReloadConfigsRequest request, ServerCallContext context)
        {
            try
            {
                var registry = _serviceProvider.GetRequiredService<IActorRegistry>();
                if (!registry.TryGet<ConfigurationPollerActor>(out var configurationPollerActorRef))
                {
                    return Task.FromResult(new ReloadConfigsResponse
                    {
                        Success = false,
                        Message = "ConfigurationPollerActor not registered"
                    });
                }

                // Tell only enqueues the message, so Success here means the poll was queued, not
                // that any configuration has been reloaded.
                configurationPollerActorRef.Tell(new PollConfiguration());
                return Task.FromResult(new ReloadConfigsResponse
                {
                    Success = true,
                    Message = "Configuration poll queued, refresh is asynchronous"
                });
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "ReloadConfigs failed");
                return Task.FromResult(new ReloadConfigsResponse
                {
                    Success = false,
                    Message = "Error: " + e.Message
                });
            }
        }

        /// <summary>
        /// Logger handed to the cleanup steps for one streaming call; its queued writes must be
        /// awaited through WhenWritesCompleteAsync before anything else writes to the same stream.
        /// </summary>
        internal class CliLogger : ILogger
        {
            private IServerStreamWriter<CleanupResponse> _responseStream;
            private ILogger _internalLogger;
            private readonly object _writeLock = new object();
            private Task _pendingWrite = Task.CompletedTask;

            public CliLogger(IServerStreamWriter<CleanupResponse> responseStream, ILogger internalLogger)
            {
                _responseStream = responseStream;
                _internalLogger = internalLogger;
            }
            public IDisposable BeginScope<TState>(TState state)
            {
                return _internalLogger.BeginScope(state);
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Every level is streamed to the CLI; the internal logger still applies its own
                // filtering when Log forwards to it.
                return true;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // The write is not awaited. gRPC stream writers allow only one pending write at a
                // time, so each write is queued behind the previous one.
                var response = new CleanupResponse() { Severity = (int)logLevel, Message = state?.ToString() };
                // The lock makes reading and replacing the chain tail one step when steps log from
                // several threads, so each write still waits for the one queued before it.
                lock (_writeLock)
                {
                    _pendingWrite = WriteAfterAsync(_pendingWrite, response);
                }
                _internalLogger.Log(logLevel, eventId, state, exception, formatter);
            }

            internal Task WhenWritesCompleteAsync()
            {
                lock (_writeLock)
                {
                    // The current tail completes only after every line logged before this call has
                    // been written.
                    return _pendingWrite;
                }
            }

            private async Task WriteAfterAsync(Task previous, CleanupResponse response)
            {
                // Each link catches its own write error, so previous never faults and one failed
                // line does not stop the lines queued behind it.
                await previous;
                try
                {
                    await _responseStream.WriteAsync(response);
                }
                catch (Exception e)
                {
                    _internalLogger.LogWarning(e, "Streaming cleanup log line to CLI failed");
                }
            }
        }
    }
}
