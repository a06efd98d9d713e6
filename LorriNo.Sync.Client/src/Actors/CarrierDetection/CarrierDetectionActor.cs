/*
 * Decides for every known sync task whether it should run under the current provider, then pauses
 * or resumes it. Task configurations arrive through the actor system's event stream and are kept
 * in a lookup keyed by task id. A ChangeCarrier message stores the provider id, the provider name
 * and the configured provider list, then re-evaluates every stored task with
 * CarrierDetectionEvaluator. A true result resumes a Paused task and a false result pauses a
 * Running task, by messaging the source or the destination supervisor according to IsSource.
 * EvaluateTask only returns the evaluator's answer to its sender.
 */
using Akka.Actor;
using Akka.Event;
using Akka.Hosting;

using LorriNo.Sync.Client.Actors.Destination;
using LorriNo.Sync.Client.Actors.Source;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.CarrierDetection
{
    public sealed class CarrierDetectionActor : ReceiveActor
    {
        private readonly ILoggingAdapter _log = Context.GetLogger();
        /// <summary>
        /// Holds each TaskConfiguration as last received with ConfigurationAdded, including its
        /// Status. That status is refreshed only by a later ConfigurationAdded for the same id.
        /// </summary>
        private readonly Dictionary<Guid, TaskConfiguration> _taskLookup = [];

        private readonly IActorRef _sourceTaskSupervisor;
        private readonly IActorRef _destinationTaskSupervisor;

        /// <summary>
        /// Until the first ChangeCarrier arrives, evaluations use an empty provider id, the name
        /// Unknown and no configured providers.
        /// </summary>
        private Guid _currentProviderId = Guid.Empty;
        private string _currentProviderName = "Unknown";
        private Guid[] _configuredProviders = [];

        public CarrierDetectionActor(IActorRegistry actorRegistry)
        {
            Context.System.EventStream.Subscribe(Self, typeof(ConfigurationEvents.ConfigurationAdded));
            Context.System.EventStream.Subscribe(Self, typeof(ConfigurationEvents.ConfigurationRemoved));

            // Both supervisors are looked up once at construction, so they must already be in the
            // registry when this actor is created.
            _sourceTaskSupervisor = actorRegistry.Get<SourceTaskSupervisorActor>();
            _destinationTaskSupervisor = actorRegistry.Get<DestinationTaskSupervisorActor>();

            Receive<CarrierDetectionMessages.ChangeCarrier>(HandleChangeCarrier);
            Receive<CarrierDetectionMessages.EvaluateTask>(HandleEvaluateTask);
            Receive<ConfigurationEvents.ConfigurationAdded>(HandleConfigurationAdded);
            Receive<ConfigurationEvents.ConfigurationRemoved>(HandleConfigurationRemoved);
        }

        private void HandleEvaluateTask(CarrierDetectionMessages.EvaluateTask message)
        {
            var eval = LorriNo.Sync.Client.Common.CarrierDetectionEvaluator.Evaluate(
                 message.Configuration,
                 _currentProviderId,
                 _currentProviderName,
                 _configuredProviders,
                 _log.ToILogger());
            
            // Replies with the task id next to the boolean so the sender can match answers to
            // requests; this path sends no pause or resume.
            Sender.Tell(new CarrierDetectionMessages.EvaluateTaskResult(message.Configuration.TaskId, eval));
        }

        private void HandleConfigurationAdded(ConfigurationEvents.ConfigurationAdded @event)
        {
            // Removing first lets a repeated ConfigurationAdded for the same task id replace the
            // stored entry, where Add alone would throw on the duplicate key.
            _taskLookup.Remove(@event.Task.TaskId);
            _taskLookup.Add(@event.Task.TaskId, @event.Task);
        }

        private void HandleConfigurationRemoved(ConfigurationEvents.ConfigurationRemoved @event)
        {
            _taskLookup.Remove(@event.TaskId);
        }

        private void HandleChangeCarrier(CarrierDetectionMessages.ChangeCarrier message)
        {
            _currentProviderId = message.ProviderId;
            _currentProviderName = message.ProviderName;
            _configuredProviders = message.ConfiguredProviders;

            EvaluateTasks();
        }

        private void EvaluateTasks()
        {
            foreach (var task in _taskLookup.Values)
            {
                EvaluateCarrierDetection(task);
            }
        }

        private void EvaluateCarrierDetection(TaskConfiguration task)
        {
            var eval = LorriNo.Sync.Client.Common.CarrierDetectionEvaluator.Evaluate(
                task.Configuration,
                _currentProviderId,
                _currentProviderName,
                _configuredProviders,
                _log.ToILogger());

            if (eval)
            {
                EvaluateCarrierDetectionStart(task);
            }
            else
            {
                EvaluateCarrierDetectionStop(task);
            }
        }

        private void EvaluateCarrierDetectionStart(TaskConfiguration task)
        {
            // Only Paused leads to an action; Suspended, Running, Uninitialized, Stopped, Failed
            // and any other value are left as they are.
            switch (task.Status)
            {
                case RunStatus.Paused:
                    ResumeTask(task.Configuration);
                    break;
                case RunStatus.Suspended:
                case RunStatus.Running:
                    //Nothing to do here
                    break;
                case RunStatus.Uninitialized:
                case RunStatus.Stopped:
                case RunStatus.Failed:
                default:
                    break;//Nothing to do here
            }
        }

        private void EvaluateCarrierDetectionStop(TaskConfiguration task)
        {
            // Only a Running task is paused; a task in any other status gets no message.
            if (task.Status == RunStatus.Running)
            {
                PauseTask(task.Configuration);
            }
        }

        private void PauseTask(ISyncConfiguration configuration)
        {
            if (configuration.IsSource)
            {
                _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.PauseConfiguration(configuration.TaskId));
            }
            else
            {
                _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.PauseConfiguration(configuration.TaskId));
            }
        }

        private void ResumeTask(ISyncConfiguration configuration)
        {
            if (configuration.IsSource)
            {
                _sourceTaskSupervisor.Tell(new TaskSupervisorMessages.ResumeConfiguration(configuration.TaskId));
            }
            else
            {
                _destinationTaskSupervisor.Tell(new TaskSupervisorMessages.ResumeConfiguration(configuration.TaskId));
            }
        }
    }
}
