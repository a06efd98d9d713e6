/*
 * Creates resolver scopes for the chain pattern. Each CreateScope call opens a child Autofac
 * lifetime scope and resolves an IChainHandlerResolver inside it. Handlers resolved through that
 * scope come from the child scope, which ends when the returned object is disposed.
 */
using Autofac;
using LanvoTec.Patterns.Chain;

namespace LorriNo.Sync.Client.Internal;

public class AutofacResolverFactory : IChainHandlerResolverFactory
{
    private readonly ILifetimeScope _lifetimeScope;

    public AutofacResolverFactory(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public IChainHandlerResolverScope CreateScope()
    {
        var scope = _lifetimeScope.BeginLifetimeScope();
        return new AutofacResolverScope(scope);
    }

    private sealed class AutofacResolverScope : IChainHandlerResolverScope
    {
        private readonly ILifetimeScope _scope;
        private readonly IChainHandlerResolver _resolver;

        public AutofacResolverScope(ILifetimeScope scope)
        {
            _scope = scope;
            // The resolver is taken from the child scope, so the handlers it returns belong to
            // that scope rather than to the parent.
            _resolver = scope.Resolve<IChainHandlerResolver>();
        }

        public THandler Resolve<THandler, T>()
            where THandler : ChainHandler<T>
            where T : ChainContext
        {
            return _resolver.Resolve<THandler, T>();
        }

        public void Dispose()
        {
            // Ending the child scope lets Autofac dispose the disposable components it created for
            // this scope.
            _scope.Dispose();
        }
    }
}
