/*
 * Akka message records for deleting either one state type or all states of a task, each keyed by
 * the task's Guid.
 */
using Akka.Actor;

using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors.StateManagement;

public static class StateManagerMessages
{
    public sealed record DeleteAllStates(Guid TaskId, IActorRef? ReplyTo = null);
    public sealed record DeleteAllStatesCompleted(Guid TaskId);
    public sealed record DeleteState(Guid TaskId, StateType StateType);
}
