/*
 * Maps each actor type to a Props-building callback. CreateActor works only after RegisterCallBack
 * for that type, passes the context's ActorSystem and arguments to the callback, then spawns the
 * child under the given name.
 */
using System;
using System.Collections.Generic;
using Akka.Actor;

namespace Garrato.BlobStore.Actors;

public class DefaultActorFactory : IActorFactory
{
    private readonly Dictionary<Type, Func<ActorSystem, object[], Props>> _callbacks = new();

    public IActorRef CreateActor<T>(IActorContext context, string name, params object[] args) where T : ActorBase
    {
        if (!_callbacks.TryGetValue(typeof(T), out var func))
        {
            throw new InvalidOperationException("No callback registered for " + typeof(T).Name);
        }

        var p = func(context.System, args);
        return context.ActorOf(p, name);
    }

    public void RegisterCallBack<T>(Func<ActorSystem, object[], Props> func) where T : ActorBase
    {
        // Dictionary.Add throws if this type already has a callback.
        _callbacks.Add(typeof(T), func);
    }
}
