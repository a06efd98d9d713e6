/*
 * Contract for creating named child actors from callbacks registered per actor type beforehand.
 */
using System;
using Akka.Actor;

namespace Garrato.BlobStore.Actors;

public interface IActorFactory 
{    
    IActorRef CreateActor<T>(IActorContext context, string name, params object[] args) where T : ActorBase;
    void RegisterCallBack<T>(Func<ActorSystem, object[], Props> func) where T : ActorBase;
}
