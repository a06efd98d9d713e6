using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Patterns.Chain
{
    public class ChainHandlerFactory<T> where T : ChainContext
    {
        readonly IChainHandlerResolver _resolver;
        readonly List<ChainHandler<T>> _links = new List<ChainHandler<T>>();

        public ChainHandlerFactory(IChainHandlerResolver resolver)
        {
            _resolver = resolver;
        }

        public ChainBuilder<T> Link<THandler>() where THandler : ChainHandler<T>
        {
            return new ChainBuilder<T>(this).Link<THandler>();
        }

        public THandler Resolve<THandler>() where THandler : ChainHandler<T>
        {
            return _resolver.Resolve<THandler, T>();
        }

        public void AddLink<THandler>(THandler handler) where THandler : ChainHandler<T>
        {
            if (_links.Count > 0)
                _links[_links.Count - 1].Successor = handler;

            _links.Add(handler);
        }

        public IEnumerable<Type> GetLinks()
        {
            return _links.Select(x => x.GetType());
        }

        public async Task Run(T context, CancellationToken cancellationToken = default)
        {
            if (_links.Count == 0)
                return;

            try
            {
                context.SetLastCalledHandler(_links[0].GetType().Name);
                await _links[0].Handle(context, cancellationToken);
            }
            catch (Exception e)
            {
                context.SetUnhandledExceptionFailure(e);
            }
        }
    }
}
