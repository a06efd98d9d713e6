/*
 * Links one task configuration to a CancellationTokenSource. Each Evaluate call re-runs the
 * carrier rules for the new carrier. When the rules reject it, the token is cancelled and the
 * registration removes itself from its evaluator. Dispose only removes the registration; it does
 * not cancel the token.
 */
using LorriNo.Sync.Client.Common;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorriNo.Sync.Client.Services.CarrierDetectionServices
{
    internal sealed class CarrierChangeTaskEvaluatorRegistration : ICarrierChangeEvaluatorCancellable, IDisposable
    {
        private readonly CarrierChangeTaskEvaluator _evaluator;
        private readonly ISyncConfiguration _configuration;
        private CancellationTokenSource _cts = new();

        public CarrierChangeTaskEvaluatorRegistration(CarrierChangeTaskEvaluator evaluator, ISyncConfiguration configuration)
        {
            _configuration = configuration;
            _evaluator = evaluator;
        }

        /// <summary>
        /// Callers watch this token to stop the task once its carrier rule no longer holds.
        /// </summary>
        public CancellationToken CancellationToken => _cts.Token;

        public void Evaluate(Guid providerId, string providerName, Guid[] configuredProviders)
        {
            // NullLogger discards the evaluator's debug messages for these re-evaluations.
            var isValid = CarrierDetectionEvaluator.Evaluate(_configuration, providerId, providerName, configuredProviders, NullLogger.Instance);
            if (!isValid)
            {
                _cts?.Cancel();
                _evaluator.DeRegister(this);
            }
        }

        public void Dispose()
        {
            _evaluator.DeRegister(this);
        }
    }
}
