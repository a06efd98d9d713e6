/*
 * Lets upload work for a task be cancelled when that task's configuration is deleted.
 * GetCancellable registers a per-task token source. ConfigurationDeleted cancels the registration
 * and removes it. Disposing either a registration or the listener removes the entries from the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LorriNo.Sync.BlobTransferStatus.Services;

public class ConfigurationDeletedListener : IDisposable
{
    private readonly Dictionary<Guid, IConfigurationDeletedListenerCancellable> _registrations = new();

    public IConfigurationDeletedListenerCancellable GetCancellable(Guid taskId)
    {
        var instance = new ConfigurationDeletedListenerRegistration(this, taskId);

        // Dictionary.Add throws ArgumentException if the task already has a registration, so each
        // task can hold only one at a time.
        _registrations.Add(taskId, instance);

        return instance;
    }
    
    public void ConfigurationDeleted(Guid taskId)
    {
        // An id with no registration is ignored.
        if (_registrations.TryGetValue(taskId, out var registration))
            registration.Cancel();
    }
    
    public void DeRegister(Guid taskId)
    {
        _registrations.Remove(taskId);
    }

    public void Dispose()
    {
        // Keys are copied to an array first, because each registration's Dispose calls DeRegister,
        // which removes entries from the dictionary.
        var keys = _registrations.Keys.ToArray();
        for (var i = keys.Length - 1; i >= 0; i--)
        {
            _registrations[keys[i]].Dispose();
        }
    }
}

internal sealed class ConfigurationDeletedListenerRegistration : IConfigurationDeletedListenerCancellable
{
    private readonly ConfigurationDeletedListener _listener;
    private readonly Guid _taskId;
    private CancellationTokenSource _cts = new();

    public ConfigurationDeletedListenerRegistration(ConfigurationDeletedListener listener, Guid taskId)
    {
        _taskId = taskId;
        _listener = listener;
    }

    public CancellationToken CancellationToken => _cts.Token;

    public void Cancel()
    {
        // Cancels the token before removing the registration, so code holding the token sees the
        // cancellation even after the entry is gone.
        _cts?.Cancel();
        _listener.DeRegister(_taskId);
    }

    public void Dispose()
    {
        _listener.DeRegister(_taskId);
    }
}
