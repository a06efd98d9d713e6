/*
 * Builds the writable provider in place of the standard JSON provider.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace LorriNo.Sync.Client.Stores.SettingsStore
{
    /// <summary>
    /// Json configuration source.
    /// </summary>
    /// <seealso cref="Microsoft.Extensions.Configuration.Json.JsonConfigurationSource" />
    internal class WritableJsonConfigurationSource : JsonConfigurationSource
    {
        public override IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            // EnsureDefaults fills in the file provider from the builder's base path; the
            // provider's Set uses it to find the physical file.
            EnsureDefaults(builder);
            return new WritableJsonConfigurationProvider(this);
        }

    }
}
