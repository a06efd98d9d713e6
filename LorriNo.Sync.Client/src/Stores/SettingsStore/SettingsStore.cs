/*
 * Keeps one IConfiguration per relative settings path, built on the writable JSON source, and
 * reads or writes single keys through it. The path cache and the semaphore are static, so all
 * derived stores share them and every read and write runs one at a time. GetConfigurationForPath
 * takes no lock and relies on callers holding the semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using MediatR;

namespace LorriNo.Sync.Client.Stores.SettingsStore
{
    /// <summary>
    /// Base class for handling strongly typed settings store.
    /// This class is abstract to force usage of strongly typed store.
    /// </summary>
    public abstract class SettingsStore
    {
        private static readonly Dictionary<string, IConfiguration> pathConfigurations = [];
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        private IConfiguration GetConfigurationForPath(string path)
        {
            var fullpath = Path.Combine(AppContext.BaseDirectory, path);

            // Runs before the cache lookup, so a deleted file is recreated on every access. It
            // also runs before Build, which needs the file because the source is not optional.
            if (!File.Exists(fullpath))
            {
                File.WriteAllText(fullpath, System.Text.Json.JsonSerializer.Serialize(new { }));
            }

            if (pathConfigurations.TryGetValue(path, out IConfiguration value))
            {
                return value;
            }

            var configuration = pathConfigurations[path] = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .Add<WritableJsonConfigurationSource>(s =>
                {
                    s.Path = path;
                    s.Optional = false;
                    // The provider rewrites this file on Set, and ReloadOnChange reloads the
                    // configuration after that write.
                    s.ReloadOnChange = true;
                })
                .Build();

            return configuration;
        }

        protected string? Read(string settingFilePath, string settingsKey)
        {
            semaphore.Wait();

            try
            {
                return GetConfigurationForPath(settingFilePath)[settingsKey];
            }
            catch (InvalidDataException)
            {
                // An InvalidDataException reads as null, the same result as a missing key.
                return null;
            }
            finally
            {
                semaphore.Release();
            }
        }

        protected void Write(string settingPath, string settingsKey, string value)
        {
            semaphore.Wait();
            try
            {
                GetConfigurationForPath(settingPath)[settingsKey] = value;
            }
            catch (InvalidDataException)
            {
                // Recovery discards the file and its cached configuration, so the retry rebuilds
                // from a fresh empty object. Earlier settings in that file are lost, and a second
                // failure is not caught here.
                var fullPath = Path.Combine(AppContext.BaseDirectory, settingPath);
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

                if (pathConfigurations.ContainsKey(settingPath))
                {
                    pathConfigurations.Remove(settingPath);
                }

                GetConfigurationForPath(settingPath)[settingsKey] = value;
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
