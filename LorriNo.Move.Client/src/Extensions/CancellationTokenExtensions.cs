/*
 * Wraps a token in a task that completes when the token is cancelled. The caller must dispose the
 * returned registration. For a token that can never be cancelled, the task never completes.
 */
namespace LorriNo.Move.Client.Extensions
{
    public static class CancellationTokenExtensions
    {
        public static (Task AsTask, CancellationTokenRegistration Registration) WhenCancelled(
            this CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The completion source goes in as callback state instead of being captured; if the
            // token is already cancelled, Register runs the callback at once and the task starts
            // out complete.
            var registration = cancellationToken.Register(s => ((TaskCompletionSource<bool>)s!).SetResult(true), tcs);
            return (tcs.Task, registration);
        }
    } 
}
