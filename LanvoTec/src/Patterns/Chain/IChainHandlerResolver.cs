using System;

namespace LanvoTec.Patterns.Chain
{
    public interface IChainHandlerResolver
    {
        THandler Resolve<THandler, T>()
            where THandler : ChainHandler<T>
            where T : ChainContext;
    }

    public interface IChainHandlerResolverScope : IChainHandlerResolver, IDisposable
    {
    }

    public interface IChainHandlerResolverFactory
    {
        IChainHandlerResolverScope CreateScope();
    }
}
