using Akka.Actor;

namespace LorriNo.Sync.Client.Actors;

/// <summary>
/// Creates child actors of the given context; args are constructor parameters the container cannot supply.
/// </summary>
public interface IActorFactory
{
    IActorRef CreateActor<TActor>(IActorContext context, string? name = null, Func<Props, Props>? wrapProps = null)
        where TActor : ActorBase;

    IActorRef CreateActor<TActor>(IActorContext context, object[] args, string? name = null, Func<Props, Props>? wrapProps = null)
        where TActor : ActorBase;
}
