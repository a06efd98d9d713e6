/*
 * Keeps the client's set of sync tasks in line with the platform by polling on a ten-minute
 * periodic timer started in PreStart. Each poll downloads every configuration for LorriNo.Sync,
 * deserializes it and compares it by task id with the configurations the client already holds. New
 * tasks go to the source or destination supervisor. Changed tasks are replaced on one supervisor
 * and removed from the other. Tasks missing from the platform are removed from both. Any failure
 * during a poll is logged as a warning, and the next attempt waits for the following timer tick.
 */
using System.Collections.Immutable;
using System.Text.Json;

using Akka.Actor;
using Akka.Event;
using Akka.Hosting;
using Akka.Util.Internal;

using LanvoTec.Services.DigitalPlaformClient;


using LorriNo.Sync.Client.Actors.Destination;
using LorriNo.Sync.Client.Actors.ErrorReporting;
using LorriNo.Sync.Client.Actors.Source;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.LiveLink;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client.Actors.ConfigurationPoller
{
    public sealed class ConfigurationPollerActor : ReceiveActor, IWithTimers
    {
        #region Fields
        private readonly ILoggingAdapter _logger = Context.GetLogger();
        private readonly IConfigurationList _configurationList;
        private readonly ILanvoTecClientService _lanvoTecClient;
        private readonly Lazy<IActorRef> _sourceTaskSupervisorLazy;
        private readonly Lazy<IActorRef> _destinationTaskSupervisorLazy;
        private readonly Lazy<IActorRef> _errorReportingActorLazy;
        /// <summary>
        /// Case-insensitive matching lets a JSON property such as name bind to a DTO property Name.
        /// </summary>
        private JsonSerializerOptions _options = new()
        {
            PropertyNameCaseInsensitive = true,
        };
        #endregion

        public ConfigurationPollerActor(ILanvoTecClientService lanvoTecClient, IConfigurationList configurationList, IActorRegistry actorRegistry)
        {
            _configurationList = configurationList;
            _lanvoTecClient = lanvoTecClient;
            // Lazy defers each registry lookup until a poll first reads Value, so these actors
            // only need to be registered by that point.
            _sourceTaskSupervisorLazy = new Lazy<IActorRef>(() => actorRegistry.Get<SourceTaskSupervisorActor>());
            _destinationTaskSupervisorLazy = new Lazy<IActorRef>(() => actorRegistry.Get<DestinationTaskSupervisorActor>());
            _errorReportingActorLazy = new Lazy<IActorRef>(() => actorRegistry.Get<ErrorReportingActor>());

            //only listen for timer polling, nothing else should call the actor
            ReceiveAsync<ConfigurationPollerMessages.PollConfiguration>(HandlePollConfiguration);
        }


        public ITimerScheduler Timers { get; set; } = null!;//Will be set by akka after IWithTimers has been subscribed


        protected override void PreStart()
        {
            //Poll for new configurations every 10 minutes
            Timers.StartPeriodicTimer(ActorNames.Timers.PollConfigurations, new ConfigurationPollerMessages.PollConfiguration(), TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// Runs under ReceiveAsync, so the actor takes no other message until this poll finishes,
        /// and two polls never overlap.
        /// </summary>
        private async Task HandlePollConfiguration(ConfigurationPollerMessages.PollConfiguration arg)
        {
            try
            {
                //Get the current configuration from the lanvoTec
                _logger.Debug("Polling for configurations");

                var configurationsInPlatform = await GetConfigurations().ConfigureAwait(false);

                //Get the current configuration in the client
                var configurationsInClient = _configurationList.GetConfigurations().ToDictionary(k => k.TaskId);

                // Passes the error reporter every task id present in the platform, before any
                // supervisor message is sent.
                _errorReportingActorLazy.Value.Tell(new ErrorReportingMessages.RemoveErrorsForDeletedTasks([.. configurationsInPlatform.Keys]));

                //Go through the configuration from the lanvoTec
                foreach (var (taskId, newTask) in configurationsInPlatform)
                {
                    if (!configurationsInClient.TryGetValue(taskId, out var oldTask))
                    {
                        //This is a new task in the lanvoTec
                        if (newTask.IsSource)
                        {
                            // Sent with no sender, so any reply from the supervisor is not routed
                            // back to this actor.
                            _sourceTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.AddConfiguration(newTask), ActorRefs.Nobody);
                        }
                        else
                        {
                            _destinationTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.AddConfiguration(newTask), ActorRefs.Nobody);
                        }
                    }
                    else if (!newTask.Equals(oldTask))
                    {
                        //The configuration have changed 
                        if (newTask.Disabled)//If the configuration has been disabled, tell both supervisors to replace the configuration (and implicit stop the task)
                        {
                            _sourceTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.ReplaceConfiguration(newTask));
                            _destinationTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.ReplaceConfiguration(newTask));
                        }
                        else if (newTask.IsSource)
                        {
                            _sourceTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.ReplaceConfiguration(newTask));
                            // Removing from the opposite supervisor covers a task whose IsSource
                            // flag flipped between polls. For example, a task that was a
                            // destination and is now a source is replaced on the source supervisor
                            // and removed from the destination one.
                            _destinationTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
                        }
                        else
                        {
                            _destinationTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.ReplaceConfiguration(newTask));
                            _sourceTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
                        }
                    }
                }

                //Check configurations that has now been removed
                foreach (var (taskId, oldTask) in configurationsInClient)
                {
                    // A task id held by the client but absent from the platform is removed from
                    // both supervisors, because the stored role is not checked.
                    if (!configurationsInPlatform.ContainsKey(taskId))
                    {
                        //The task has been removed in the lanvoTec
                        _sourceTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
                        _destinationTaskSupervisorLazy.Value.Tell(new TaskSupervisorMessages.RemoveConfiguration(taskId));
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. A failure inside GetConfigurations happens before
                // any error-reporting or supervisor message is sent.
                _logger.Warning("Failed to fetch configurations from LanvoTec.Client; Message {ErrorMessage}", ex.Message);
            }
        }

        private async Task<Dictionary<Guid, ISyncConfiguration>> GetConfigurations()
        {
            var syncConfigurations = new Dictionary<Guid, ISyncConfiguration>();
            var configurations = await _lanvoTecClient.GetConfigs("LorriNo.Sync").ConfigureAwait(false);
            foreach (var (taskId, value) in configurations)
            {
                // The task id comes from the platform's key, not from the JSON body, and each
                // value becomes a SyncConfigurationDto wrapped with that id.
                syncConfigurations[taskId] = new LanvoTecSyncConfiguration(taskId, value.Deserialize<SyncConfigurationDto>(_options)!);
            }

            return syncConfigurations;
        }
    }

}
