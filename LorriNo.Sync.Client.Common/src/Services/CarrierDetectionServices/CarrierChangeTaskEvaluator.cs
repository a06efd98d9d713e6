using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Services.CarrierDetectionServices
{
    /// <summary>
    /// Eventually handles a group of tasks when their carrier detection rule becomes invalid. 
    /// </summary>
    public class CarrierChangeTaskEvaluator : IDisposable
    {
        private readonly CarrierDetectionNotifierService _lanvoTecStatusService;
        /// <summary>
        /// One entry per task registered through GetCancellable; entries are removed when their
        /// task's rules fail or when they are disposed.
        /// </summary>
        private List<ICarrierChangeEvaluatorCancellable> _registrations =
            new List<ICarrierChangeEvaluatorCancellable>();

        public CarrierChangeTaskEvaluator(CarrierDetectionNotifierService lanvoTecStatusService)
        {
            _lanvoTecStatusService = lanvoTecStatusService;
            // The check runs before subscribing, so a null service causes no subscription and
            // throws ArgumentNullException.
            if (lanvoTecStatusService == null) throw new ArgumentNullException(nameof(lanvoTecStatusService));

            // Subscribing here means every carrier change re-evaluates all registered tasks until
            // Dispose unsubscribes.
            lanvoTecStatusService.CarrierChanged += HandleCarrierChanged;
        }

        /// <summary>
        /// Registers a task for evaluation.
        /// </summary>
        public ICarrierChangeEvaluatorCancellable GetCancellable(ISyncConfiguration configuration)
        {
            // The registration keeps a reference to this evaluator so that it can remove itself
            // later.
            var registration = new CarrierChangeTaskEvaluatorRegistration(this, configuration);
            _registrations.Add(registration);
            return registration;
        }

        private void HandleCarrierChanged(object sender, CarrierChangedEventArgs e)
        {
            // Iterates backwards because Evaluate may call DeRegister and remove the current
            // entry. For example, with three entries, removing the one at index 2 leaves indices 1
            // and 0 still valid.
            for (int i = _registrations.Count - 1; i >= 0; i--)
            {
                _registrations[i].Evaluate(e.ProviderId, e.ProviderName, e.ConfiguredProviders);
            }
        }

        public void DeRegister(ICarrierChangeEvaluatorCancellable registration)
        {
            // Removing an entry that is not present does nothing, so repeated deregistration is
            // harmless.
            _registrations.Remove(registration);
        }

        public void Dispose()
        {
            _lanvoTecStatusService.CarrierChanged -= HandleCarrierChanged;
            // Backwards for the same reason: each registration's Dispose removes it from the list.
            for (int i = _registrations.Count - 1; i >= 0; i--)
            {
                _registrations[i].Dispose();
            }

        }
    }
}
