/*
 * Creates child actors under the given actor context by asking Akka's dependency resolver for the
 * actor's Props. The caller can transform those Props before the actor is spawned.
 */
using Akka.Actor;
using Akka.DependencyInjection;

namespace LorriNo.Sync.Client.Actors;

public class DependencyResolverActorFactory : IActorFactory
{
    public virtual IActorRef CreateActor<TActor>(
        IActorContext context,
        string? name = null,
        Func<Props, Props>? wrapProps = null) where TActor : ActorBase
    {
        var props = DependencyResolver.For(context.System).Props<TActor>();
        if (wrapProps != null) props = wrapProps(props);
        // A null name lets Akka generate a unique child name.
        return context.ActorOf(props, name);
    }

    public virtual IActorRef CreateActor<TActor>(
        IActorContext context,
        object[] args,
        string? name = null,
        Func<Props, Props>? wrapProps = null) where TActor : ActorBase
    {
        // The explicit args go to the resolver together with the injected services for the actor's
        // constructor.
        var props = DependencyResolver.For(context.System).Props<TActor>(args);
        if (wrapProps != null) props = wrapProps(props);
        return context.ActorOf(props, name);
    }
}
