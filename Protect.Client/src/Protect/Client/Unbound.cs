/*
 * Keeps an external Unbound process alive and configured through a shared UnboundRunner. A
 * background loop checks every second that the process runs, about every 20 seconds that it
 * responds, and about every 10 minutes whether the configuration changed. A failed check throws
 * SupervisorException, which the loop catches in order to stop, reconfigure and restart the
 * process. Notifier receives MediatR notifications from the server link and pushes configuration
 * when a change notice arrives or the connection reopens. Every call on the runner happens inside
 * a lock on the runner object, so the loop, the handlers and StopAsync never drive it at the same
 * time.
 */
using LanvoTec.ClientNotification;
using MediatR;
using Protect.Client.Exceptions;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Messages;
using Microsoft.Extensions.Configuration;

namespace Protect.Client
{
    public class Unbound : BackgroundService
    {
        private readonly ILogger<Unbound> _logger;
        private readonly UnboundRunner _unboundRunner;
        
        public Unbound(ILogger<Unbound> logger, UnboundRunner runner, IConfiguration configuration)
        {
            _logger = logger;
            _unboundRunner = runner;
            _logger.LogInformation("Awaiting LanvoTec connection on: {ConfigServer}", configuration["ShipClientUrl"]);
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The loop runs on a thread-pool task that is started but not awaited. ExecuteAsync
            // therefore returns at once, and the loop ends only through the token or its own
            // exceptions.
            Task.Run(async () =>
            {
                _logger.LogInformation("Starting supervision");
                try
                {
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Timing: 20 one-second waits separate responsiveness checks, about 20
                            // s. Thirty such rounds come before each configuration check, 30 × 20
                            // s = 600 s, or 10 minutes.
                            for (var ii = 0; ii < 30; ii++)
                            {
                                for (var i = 0; i < 20; i++)
                                {
                                    lock (_unboundRunner)
                                    {
                                        if (!_unboundRunner.IsRunning())
                                        {
                                            throw new SupervisorException("Unbound process is not running", SupervisorException.Reason.NotRunning);
                                        }
                                    }

                                    var waitHalfSecond = TimeSpan.FromSeconds(1);
                                    // Passing the token makes shutdown surface here as
                                    // TaskCanceledException, which the outer handler catches.
                                    await Task.Delay(waitHalfSecond, stoppingToken);
                                }

                                lock (_unboundRunner)
                                {
                                    if (!_unboundRunner.IsActive())
                                    {
                                        throw new SupervisorException("Unbound seems unresponsive", SupervisorException.Reason.NotActive);
                                    }
                                }
                            }

                            lock (_unboundRunner)
                            {
                                // Configuration is pushed to the running process only when
                                // UpdateConfiguration returns true.
                                if (_unboundRunner.UpdateConfiguration())
                                {
                                    _unboundRunner.UpdateRunningConfig();
                                }
                            }
                        }
                        catch (SupervisorException ex)
                        {
                            lock (_unboundRunner)
                            {
                                // Re-tests the failed condition under the lock, so a process that
                                // recovered between the throw and this point is left running.
                                if (!stoppingToken.IsCancellationRequested &&
                                    ex.reason == SupervisorException.Reason.NotRunning && !_unboundRunner.IsRunning() ||
                                    ex.reason == SupervisorException.Reason.NotActive && !_unboundRunner.IsActive())
                                {
                                    _logger.LogTrace(ex.StackTrace);
                                    _logger.LogDebug("Unable to contact Unbound: {ErrorMessage}", ex.Message);
                                    // Order matters: stop the process, refresh the configuration,
                                    // start the process again, then push the configuration to the
                                    // new instance.
                                    _unboundRunner.Stop();
                                    _unboundRunner.UpdateConfiguration();
                                    _unboundRunner.Run(false);
                                    _unboundRunner.UpdateRunningConfig();
                                }
                            }

                            // Yields before the next round of checks begins.
                            await Task.Yield();
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // Reached when the token cancels a delay; the process is stopped before the
                    // loop task ends.
                    _logger.LogInformation("Shutting down Unbound");
                    lock (_unboundRunner)
                    {
                        _unboundRunner.Stop();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogCritical(e,"Fatal error");
                    // Any other exception is logged as critical and then terminates the whole
                    // process immediately through FailFast.
                    Environment.FailFast("Unhandled exception", e);
                    throw;
                }
            });
        }
        
        /// <summary>
        /// Runs the action, then returns false whatever the action did.
        /// </summary>
        private static bool False(Action action)
        {
            action();
            return false;
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Stopping");
            // The base call signals the stopping token, which ends the loop. The runner is also
            // stopped here directly, so this does not depend on the loop task reaching its own
            // cancellation handler.
            await base.StopAsync(stoppingToken);
            lock (_unboundRunner)
            {
                _unboundRunner.Stop();
            }
        }

        /// <summary>
        /// MediatR's assembly scan in Program registers these handlers. They receive the same
        /// singleton runner as the loop and take the same lock.
        /// </summary>
        public class Notifier :
            INotificationHandler<LanvoTecNotification>,
            INotificationHandler<LanvoTecConnectionOpened>
        {
            private readonly UnboundRunner _unbound;
            private readonly ILogger<Unbound> _logger;

            public Notifier(UnboundRunner unbound, ILogger<Unbound> logger)
            {
                _unbound = unbound;
                _logger = logger;
            }
            public Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
            {
                // Only this topic triggers any work; other notifications complete without effect.
                // A change notice always pushes configuration, unlike the reconnect handler below.
                if (notification.Topic == "GarratoProtect.ConfigChanged")
                {
                    lock (_unbound)
                    {
                        _logger.LogInformation("Configuration changed");
                        _unbound.UpdateConfiguration();
                        _unbound.UpdateRunningConfig();
                    }
                }
                return Task.CompletedTask;
            }

            public Task Handle(LanvoTecConnectionOpened notification, CancellationToken cancellationToken)
            {
                _logger.LogInformation("LanvoTec connected, updating configuration");

                lock (_unbound)
                {
                    // On each new connection the configuration is fetched again, and it is pushed
                    // only if UpdateConfiguration returns true.
                    if (_unbound.UpdateConfiguration())
                    {
                        _unbound.UpdateRunningConfig();
                    }
                }
                
                return Task.CompletedTask;
            }
        }
    }
}
