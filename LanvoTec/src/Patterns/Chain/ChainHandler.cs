using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Patterns.Chain
{
    public abstract class ChainHandler<T> where T : ChainContext
    {
        internal ChainHandler<T> Successor { get; set; }

        public abstract Task Handle(T context, CancellationToken cancellationToken = default);

        // A handler that does not call Next ends the chain.
        protected Task Next(T context, CancellationToken cancellationToken)
        {
            if (Successor == null)
                return Task.CompletedTask;

            context.SetLastCalledHandler(Successor.GetType().Name);
            return Successor.Handle(context, cancellationToken);
        }
    }
}
