/*
 * Collects network adapter information and posts it to the server when it differs from the last
 * saved report. Collection runs on a timed loop and after operating-system network change events.
 * ExecuteAsync collects every 24 hours, or every minute after a failed post. Address or
 * availability change events restart a 15-second one-shot timer, so a burst of events leads to a
 * single collection once events stop. Both paths create a DI scope, resolve INetworkService and
 * call CollectAndPostNetworkInfo, which also sets the loop interval through the shared _timedDelay
 * field.
 */
using EndpointSecurity.Client.Interface;
using EndpointSecurity.Client.Model;
using System.Net.NetworkInformation;

namespace EndpointSecurity.Client.Workers;

public class NetworkInformationWorker : BackgroundService
{
    #region Identitys
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<NetworkInformationWorker> _logger;
    #endregion

    #region Containers
    /// <summary>
    /// The loop interval that ExecuteAsync reads after each run. CollectAndPostNetworkInfo sets it
    /// to one minute after a failed post and back to 24 hours only once both the post and the save
    /// succeed.
    /// </summary>
    private TimeSpan _timedDelay = TimeSpan.FromHours(24);
    private readonly TimeSpan _debounceDelay = TimeSpan.FromSeconds(15);
    #endregion

    #region Timer
    private readonly Timer _debounceTimer;
    /// <summary>
    /// Set by both event handlers and cleared only when a callback run finishes without an
    /// exception.
    /// </summary>
    private bool _networkChangePending;
    #endregion

    public NetworkInformationWorker(ILogger<NetworkInformationWorker> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        NetworkChange.NetworkAddressChanged += NetworkAddressChangedHandler;
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChangedHandler;
        // The timer is created disarmed, with an infinite due time and period, so it runs only
        // after an event handler arms it.
        _debounceTimer = new(NetworkChangedCallback, null, Timeout.Infinite, Timeout.Infinite);
    }

    private void NetworkAddressChangedHandler(object? sender, EventArgs e)
    {
        _logger.LogDebug("Network address changed event");
        _networkChangePending = true;
        // Change pushes the due time back on every event, with no repeat period. Example: events
        // at 0 s, 5 s and 10 s fire the callback once, at 25 s.
        _debounceTimer.Change(_debounceDelay, Timeout.InfiniteTimeSpan);
    }

    private void NetworkAvailabilityChangedHandler(object? sender, EventArgs e)
    {
        _logger.LogDebug("Network availability changed event");
        _networkChangePending = true;
        _debounceTimer.Change(_debounceDelay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Declared async void because the Timer delegate returns void. No caller can observe its
    /// exceptions, so they are caught and logged here.
    /// </summary>
    private async void NetworkChangedCallback(object? state)
    {
        if (!_networkChangePending) return;

        try
        {
            _logger.LogInformation("Handling network changes");

            // Create scope inside callback, using preserved ServiceProvider
            var scope = _serviceProvider.CreateScope();

            // Resolve the service to inject into sub task 
            var networkInfoService = scope.ServiceProvider.GetRequiredService<INetworkService>();

            // Called without a cancellation token, so this run is not tied to the token that stops
            // the service.
            await CollectAndPostNetworkInfo(networkInfoService);

            _networkChangePending = false;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in {method}. Error: {error}", nameof(NetworkChangedCallback), ex.Message);
        }
    }

    private async Task CollectAndPostNetworkInfo(INetworkService networkInfoService, CancellationToken cancellationToken = default)
    {
        var currentAdapters = networkInfoService.CollectNetworkInformation(cancellationToken);

        var previousAdapters = await networkInfoService.ReadPreviousNetworkInformationAsync(cancellationToken);

        bool hasChanged = networkInfoService.CheckNetworkInfoChanged(currentAdapters, previousAdapters, cancellationToken);
        if (!hasChanged)
        {
            _logger.LogDebug("No network changes detected, not sending to server");
            return;
        }

        bool postingSuccessful = await networkInfoService.PostNetworkInformation(currentAdapters, cancellationToken);

        if (!postingSuccessful)
        {
            // Returns before saving, so the stored report stays old. The next run, one minute
            // later, sees the same difference and posts again.
            _timedDelay = TimeSpan.FromMinutes(1);
            _logger.LogWarning("Failed to send network information to server, re-run wait set to {Delay} minutes", _timedDelay.TotalMinutes);
            return;
        }

        // The report is saved only after a successful post, so the stored copy that later runs
        // compare against is what the server accepted.
        bool fileSaved = await networkInfoService.SaveReportedNetworkInformationAsync(currentAdapters, cancellationToken);
        if (!fileSaved)
        {
            _logger.LogWarning("Failed to save new network information");
            return;
        }

        if (_timedDelay != TimeSpan.FromHours(24))
        {
            _timedDelay = TimeSpan.FromHours(24);
        }

        _logger.LogInformation("Successfully sent network information to server, re-run wait set to {Delay} hours", _timedDelay.TotalHours);

    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting network information worker");

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var scope = _serviceProvider.CreateScope();

                // Resolve the service to inject into sub task 
                var networkInfoService = scope.ServiceProvider.GetRequiredService<INetworkService>();

                // The timed loop shares the collect, compare, post and save sequence with the
                // event callback.
                await CollectAndPostNetworkInfo(networkInfoService, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                _logger.LogInformation("Task Cancelled exception");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in NetworkInformationWorker. Error: {error}", ex.Message);
            }

            // The delay sits outside the try, so it also follows an error. Its cancellation
            // exception is not caught here and ends ExecuteAsync.
            await Task.Delay(_timedDelay, cancellationToken);
        }
    }
    /// <summary>
    /// Removes the handlers from the static NetworkChange events, which would otherwise keep a
    /// reference to this instance, and disposes the debounce timer.
    /// </summary>
    public override void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= NetworkAddressChangedHandler;
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChangedHandler;
        _debounceTimer.Dispose();
        base.Dispose();
    }
}
