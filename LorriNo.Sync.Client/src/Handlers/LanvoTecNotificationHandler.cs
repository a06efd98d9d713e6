/*
 * Reacts to LanvoTec notifications by topic and keeps the local actor-based sync tasks in step
 * with the server's configuration. On startup, every local destination task is signalled to check
 * for updates, and then the configurations are reconciled; a config-change topic only reconciles.
 * The plain sync topic signals the one destination task whose id is the message, and the
 * malware-scan topic forwards the scan result to the malware poller actor. CheckConfigs fetches
 * all configs, migrates each task's database, compares task ids with the local configuration list,
 * and tells the source and destination supervisor actors to add, replace or remove tasks.
 */
using Akka.Actor;
using Akka.Hosting;
using LanvoTec.Messages;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.Client.Actors.Destination;
using LorriNo.Sync.Client.Actors.MalwarePoller;
using LorriNo.Sync.Client.Actors.Source;
using LorriNo.Sync.Client.Actors;
using LorriNo.Sync.Client.Infrastructure.RuntimeMigrations;
using LorriNo.Sync.Client.Services.LiveLink;
using LorriNo.Sync.Client.Stores;
using MediatR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using LorriNo.Sync.Client.Common;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Handlers;
public class LanvoTecNotificationHandler : INotificationHandler<LanvoTecNotification>
{
    /// <summary>
    /// _lock and _isRunning are static, so the reentry guard covers every handler instance the
    /// container creates.
    /// </summary>
    private static object _lock = new();
    private static bool _isRunning = false;
    /// <summary>
    /// Case-insensitive property names for config payloads; the scan report is deserialized without
    /// these options.
    /// </summary>
    private JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    private readonly IConfigurationList _configurationList;
    private readonly ILanvoTecClientService _lanvoTec;
    private readonly Microsoft.Extensions.Logging.ILogger<LanvoTecNotificationHandler> _logger;
    private readonly TaskMigrations _taskMigrations;
    private readonly IActorRegistry _actorRegistry;
    private readonly IActorRef _sourceTaskSupervisor;
    private readonly IActorRef _destinationTaskSupervisor;

    public LanvoTecNotificationHandler(
        IConfigurationList configurationList,
        ILanvoTecClientService lanvoTec,
        TaskMigrations taskMigrations,
        Microsoft.Extensions.Logging.ILogger<LanvoTecNotificationHandler> logger,
        IActorRegistry actorRegistry)
    {
        _configurationList = configurationList;
        _taskMigrations = taskMigrations;
        _logger = logger;
        _actorRegistry = actorRegistry;
        _lanvoTec = lanvoTec;

        // Both supervisors are looked up once at construction and reused for every notification.
        _sourceTaskSupervisor = actorRegistry.Get<SourceTaskSupervisorActor>();
        _destinationTaskSupervisor = actorRegistry.Get<DestinationTaskSupervisorActor>();
    }

    public Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        // A null notification or an unknown topic completes without doing anything.
        return notification?.Topic switch
        {
            "LorriNo.Sync.Startup" => HandleConnected(),
            "LorriNo.Sync.Shutdown" => Shutdown(),
            "LorriNo.Sync.ConfigChanged" => CheckConfigs(),
            "LorriNo.Sync" => CheckServerUpdates(notification.Message),
            "LorriNo.Sync.MalwarePackageScanned" => CheckMalwareRevisionScanned(notification.Message),
            _ => Task.CompletedTask
        };
    }

    private Task HandleConnected()
    {
        IEnumerable<ISyncConfiguration> destinations = _configurationList.GetConfigurations()
            .Where(c => c.IsSource == false)
            .ToList();

        foreach (ISyncConfiguration config in destinations)
        {
            _destinationTaskSupervisor.Tell(new DestinationTaskSupervisorMessages.SignalUpdateAvailable(config.TaskId));
        }

        // The update signals go out before reconciliation, so they reach only tasks already in the
        // local list.
        return CheckConfigs();
    }

    private async Task CheckConfigs()
    {
        // The check and the set happen under the lock, so only one caller gets through; a
        // concurrent call returns at once, and its reconciliation is not queued or retried.
        lock (_lock)
        {
            if (_isRunning)
            {
                return;
            }
            else
            {
                _isRunning = true;
            }
        }

        try
        {
            // try to get configs.
            _logger.LogInformation("Getting configuration from LanvoTec");

            Dictionary<Guid, JsonObject> configs;
            // A fetch failure is logged without the exception and ends this run; the finally block
            // still clears the running flag.
            try
            {
                configs = await _lanvoTec.GetConfigs("LorriNo.Sync");
            }
            catch (Exception)
            {
                _logger.LogWarning("Unable to fetch configurations from LanvoTec");
                return;
            }

            Dictionary<Guid, SyncConfigurationDto> configNow = new Dictionary<Guid, SyncConfigurationDto>();
            foreach (KeyValuePair<Guid, JsonObject> kvp in configs)
            {
                // Each config is migrated, one task at a time, before any actor is told about the
                // changes.
                var c = JsonSerializer.Deserialize<SyncConfigurationDto>(kvp.Value, _options);

                configNow[kvp.Key] = c;
                await MigrateDatabase(kvp.Key, c);
            }

            Guid[] currentTaskIds = configs.Keys.ToArray();

            // get existing configurations
            List<ISyncConfiguration> oldConfig = _configurationList.GetConfigurations().ToList();
            Guid[] oldTaskIds = oldConfig.Select(c => c.TaskId).ToArray();

            // find config which does not exist in existing configs oldConfig
            IEnumerable<Guid> newIds = currentTaskIds.Except(oldTaskIds);

            // find config which does not exist in new configs
            IEnumerable<Guid> deletedIds = oldTaskIds.Except(currentTaskIds);

            // find existing configs, which exist in new and old configs.
            IEnumerable<Guid> existingIds = currentTaskIds.Intersect(oldTaskIds);

            // ToDictionary throws if the local list holds the same task id twice.
            var existingConfigLookup = oldConfig.ToDictionary(c => c.TaskId);

            // Each handler sends its messages synchronously while WhenAll enumerates the sequence,
            // so new ids are handled first, then deleted ones, then existing ones.
            await Task.WhenAll(
                newIds.Select(id => HandleNewConfig(id, configNow[id])).Concat(
                    deletedIds.Select(id => HandleDeletedConfig(id))).Concat(
                        existingIds.Select(id => HandleEditedConfig(id, configNow[id], existingConfigLookup.GetValueOrDefault(id)))));
        }
        finally
        {
            // Cleared outside the lock; it is also reached on the early return after a failed
            // fetch.
            _isRunning = false;
        }
    }

    private Task Shutdown()
    {
        return Task.CompletedTask;
    }

    private Task HandleEditedConfig(Guid taskId, SyncConfigurationDto editedConfig, ISyncConfiguration previousConfig)
    {
        // An unchanged config sends no messages.
        if (SyncConfigurationDto.Compare(editedConfig, previousConfig))
        {
            // no changes.
            return Task.CompletedTask;
        }

        var editedConfigDto = new LanvoTecSyncConfiguration(taskId, editedConfig);

        // shutdown task.
        if (editedConfigDto.Disabled)
        {
            _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.ReplaceConfiguration(editedConfigDto));
            _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.ReplaceConfiguration(editedConfigDto));
        }
        else if(editedConfigDto.IsSource)
        {
            // tell task to replace configuration with dto - dto is source.
            _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.ReplaceConfiguration(editedConfigDto));
            // The other supervisor gets a removal, so a task that switched between source and
            // destination stops on its old side.
            _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
        }
        else
        {
            _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.ReplaceConfiguration(editedConfigDto));
            _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
        }

        return Task.CompletedTask;
    }

    private Task HandleDeletedConfig(Guid taskId)
    {
        _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
        _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Declared async but never awaits, so it finishes synchronously; the sender is Nobody, so any
    /// reply is dropped.
    /// </summary>
    private async Task HandleNewConfig(Guid taskId, SyncConfigurationDto newConfig)
    {
        var d = new LanvoTecSyncConfiguration(taskId, newConfig);
        if (d.IsSource)
        {
            _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.AddConfiguration(d), ActorRefs.Nobody);
        }
        else
        {
            _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.AddConfiguration(d), ActorRefs.Nobody);
        }
    }

    private Task CheckServerUpdates(string message)
    {
        // The message must be GUID text; otherwise the Guid constructor throws FormatException,
        // which propagates to the caller of Handle.
        var taskId = new Guid(message);

        _destinationTaskSupervisor.Tell(new DestinationTaskSupervisorMessages.SignalUpdateAvailable(taskId));

        return Task.CompletedTask;
    }

    private async Task CheckMalwareRevisionScanned(string message)
    {
        try
        {
            // Uses default options, so property names must match case exactly.
            var report = JsonSerializer.Deserialize<ScanningReport>(message);

            if (report.IsClean)
            {

                // With no malware poller registered, the result is dropped, although the log line
                // below still records it.
                if (_actorRegistry.TryGet<MalwarePollerActor>(out var malwarePoller))
                {
                    malwarePoller.Tell(new MalwarePollerMessages.LiveLinkResumeRevision(report.SyncVersionId));
                }
            }
            else
            {
                if (_actorRegistry.TryGet<MalwarePollerActor>(out var malwarePoller))
                {
                    malwarePoller.Tell(new MalwarePollerMessages.LiveLinkRegisterInfectedFiles(report.SyncVersionId));
                }
            }

            _logger.LogInformation("Handing live link notification for malware scanning complete for sync version {SyncVersionId}", report.SyncVersionId);
        }
        catch (Exception ex)
        {
            // Any failure, including bad JSON or a null report, is logged and not rethrown.
            _logger.LogError(ex, "Failed to handle malware revision scanned");
        }
    }

    /// <summary>
    /// A failure here propagates out of CheckConfigs and stops the rest of that reconciliation.
    /// </summary>
    private Task MigrateDatabase(Guid taskId, SyncConfigurationDto configuration)
    {
        return _taskMigrations.MigrateDestinationType(taskId, configuration);
    }
}

/// <summary>
/// The shape of the malware-scan notification payload.
/// </summary>
internal record ScanningReport(Guid SyncVersionId, bool IsClean);
