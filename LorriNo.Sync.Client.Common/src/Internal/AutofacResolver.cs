/*
 * Resolves chain handlers from the Autofac lifetime scope given at construction.
 */
using Autofac;
using LanvoTec.Patterns.Chain;

namespace LorriNo.Sync.Client.Internal
{
    public class AutofacResolver : IChainHandlerResolver
    {
        private readonly ILifetimeScope _lifetimeScope;

        public AutofacResolver(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }
        public THandler Resolve<THandler, T>()
            where THandler : ChainHandler<T>
            where T : ChainContext
        {
            // Only THandler is used for the lookup; T serves only to constrain the handler type.
            return _lifetimeScope.Resolve<THandler>();
        }
    }
}
