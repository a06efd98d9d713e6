/*
 * Decides whether a sync task may run for the carrier (provider) currently detected and the
 * providers configured on the vessel. It checks the task's transfer rules in a fixed order and
 * returns at the first check that applies. A task with no rules, or with carrier detection
 * disabled, is always allowed. Otherwise the result depends on whether any providers are
 * configured, whether the current provider is known, and whether the task's provider list contains
 * it.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace LorriNo.Sync.Client.Common
{
    public static class CarrierDetectionEvaluator
    {
        /// <summary>
        /// The order of checks decides which rule wins. For example, with no providers configured
        /// and an unknown provider, only BlockOnNoProviders is consulted, so BlockOnUnknownProvider
        /// never takes effect. configuredProviders must not be null, because LINQ Any throws on
        /// null.
        /// </summary>
        [SuppressMessage("Style", "IDE0063:Use simple 'using' statement", Justification = "Refactoring is made for readability")]
        public static bool Evaluate(ISyncConfiguration configuration, Guid currentProvider, string currentProviderName, Guid[] configuredProviders, ILogger logger)
        {
            var rules = configuration.TransferRules;
            logger.LogDebug("Evaluating the task {Task} to check for status changes", configuration.Name);

            // With no transfer rules there is nothing to enforce, so the task is allowed.
            if (rules == null)
            {
                logger.LogDebug("The task {Task} has no transfer rules", configuration.Name);
                return true;
            }
            if (rules.EnableProviders == false)
            {
                logger.LogDebug("The task {Task} has carrier detection disabled", configuration.Name);
                return true;
            }
            // Together with the next branch, an empty configuredProviders array always returns
            // here, so the checks below only see a non-empty array.
            if (configuredProviders.Any() == false && rules.BlockOnNoProviders)
            {
                logger.LogDebug("The task {Task} is blocked when there are no carriers available on the boat", configuration.Name);
                return false;
            }
            if (configuredProviders.Any() == false && rules.BlockOnNoProviders == false)
            {
                logger.LogDebug("The task {Task} is allowed to run when there are no carriers available on the boat", configuration.Name);
                return true;
            }
            // A provider of default (Guid.Empty) is treated as unknown.
            if (rules.BlockOnUnknownProvider && currentProvider == default)
            {
                logger.LogDebug("The task {Task} is blocked when the provider is unknown", configuration.Name);
                return false;
            }
            if (rules.BlockOnUnknownProvider == false && currentProvider == default)
            {
                logger.LogDebug("The task {Task} is allowed when the provider is unknown", configuration.Name);
                return true;
            }
            // When a provider is known but the task lists no providers, the task is blocked.
            if (rules.Providers.Any() == false)
            {
                logger.LogDebug("The task {Task} has no configured providers", configuration.Name);
                return false;
            }

            // For example, with Providers {A, B}, a current provider C returns false and a current
            // provider A returns true.
            if (rules.Providers.Contains(currentProvider) == false)
            {
                logger.LogDebug("The current provider {Provider} is not configured in the task {Task}", currentProviderName, configuration.Name);

                return false;
            }

            if (rules.Providers.Contains(currentProvider))
            {
                logger.LogDebug("The current provider {Provider} is allowed for the task {Task}", currentProviderName, configuration.Name);
                return true;
            }

            if (rules.Providers.Intersect(configuredProviders).Any() == false)
            {
                logger.LogDebug("The task {Task} has providers configured that does not exists on this ship", configuration.Name);
                return false;
            }

            logger.LogWarning("Evaluation of carrier detection failed!");
            return false;
        }



    }
}
