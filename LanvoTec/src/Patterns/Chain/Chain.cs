/*
 * Builds and runs handler chains over a shared context. ChainBuilder registers handler types into
 * a ChainHandlerFactory, which resolves the handlers and runs them against the context.
 * ChainContext carries the logger and a bag of typed features that handlers share. Failures are
 * stored in that bag as features and are logged when set. Succeeded stays true only while no
 * failure feature exists.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Patterns.Chain
{
    public class ChainBuilder<T> where T : ChainContext
    {
        readonly ChainHandlerFactory<T> _factory;

        public ChainBuilder(ChainHandlerFactory<T> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// The handler is resolved and registered on the shared factory, and a new builder wraps
        /// that same factory. Links therefore accumulate across all builders made from it.
        /// </summary>
        public ChainBuilder<T> Link<TNewHandler>() where TNewHandler : ChainHandler<T>
        {
            var newHandler = _factory.Resolve<TNewHandler>();
            _factory.AddLink<TNewHandler>(newHandler);
            return new ChainBuilder<T>(_factory);
        }

        public IEnumerable<Type> GetLinks()
        {
            return _factory.GetLinks();
        }

        public Task RunChain(T context, CancellationToken cancellationToken = default)
        {
            return _factory.Run(context, cancellationToken);
        }
    }

    public abstract class ChainContext
    {
        /// <summary>
        /// Keyed by the generic argument given to SetFeature rather than the runtime type, and
        /// holding one value per key.
        /// </summary>
        readonly Dictionary<Type, IChainContextFeature> _features;

        public ChainContext(ILogger logger)
        {
            Logger = logger;

            _features = new Dictionary<Type, IChainContextFeature>();
        }

        public ILogger Logger { get; }

        public bool Succeeded => !GetFailures().Any();

        public string LastCalledHandler { get; private set; }

        public void SetFeature<T>(T feature) where T : class, IChainContextFeature
        {
            // Setting a feature of the same type again replaces the earlier one.
            _features[typeof(T)] = feature;
        }

        public bool GetFeature<T>(out T feature) where T : class, IChainContextFeature
        {
            if (_features.TryGetValue(typeof(T), out IChainContextFeature value)
                    && value as T != null)
            {
                feature = value as T;

                return true;
            }

            feature = default(T);

            return false;
        }

        /// <summary>
        /// Filters by runtime type, so unlike GetFeature it also finds features stored under other
        /// keys.
        /// </summary>
        public IEnumerable<T> GetFeatures<T>() where T : class, IChainContextFeature
        {
            return _features.Values.OfType<T>();
        }

        /// <summary>
        /// On a miss this records a RequiredFeatureFailureFeature, which makes Succeeded false.
        /// </summary>
        public bool GetRequiredFeature<T>(out T feature) where T : class, IChainContextFeature
        {
            if (_features.TryGetValue(typeof(T), out IChainContextFeature value)
                    && value as T != null)
            {
                feature = value as T;

                return true;
            }

            feature = default(T);

            SetRequiredFeatureFailure<T>();

            return false;
        }

        public void SetFailure(
            string failureMessage,
            params object[] args)
        {
            var failure = new ContextFailureFeature(failureMessage, args);
            // Stored under its own type key, so a later failure of the same kind replaces the
            // earlier one in GetFailures, though both are logged.
            SetFeature(failure);
            failure.Log(Logger);
        }

        public void SetRequiredFeatureFailure<T>()
            where T : IChainContextFeature
        {
            var failure = new RequiredFeatureFailureFeature(typeof(T));
            SetFeature(failure);
            failure.Log(Logger);
        }

        public void SetUnhandledExceptionFailure(Exception exception)
        {
            var failure = new UnhandledExceptionFailureFeature(exception);
            SetFeature(failure);
            failure.Log(Logger);
        }

        public void SetLastCalledHandler(string handlerType)
        {
            LastCalledHandler = handlerType;
        }

        public IEnumerable<IContextFailureFeature> GetFailures()
        {
            return _features.Values.OfType<IContextFailureFeature>();
        }
    }
}
