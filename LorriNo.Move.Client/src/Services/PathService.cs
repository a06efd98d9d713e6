/*
 * Builds file system paths and file names. ComposePath joins parts into one path, and
 * SanitizeConfigName makes a name safe to use as a file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.ObjectPool;

namespace LorriNo.Move.Client.Services
{
    public class PathService
    {
        private readonly ObjectPool<StringBuilder> _stringBuilderPool;

        public PathService(ObjectPool<StringBuilder> stringBuilderPool)
        {
            _stringBuilderPool = stringBuilderPool;
        }


        public string ComposePath(params string[] parts)
        {
            // The builder is borrowed from the injected pool and is handed back in the finally
            // block, even when a null part throws.
            var sb = _stringBuilderPool.Get();
            try
            {
                // Parts ("/data", "a\b\", "/", "c") give "/data", then "/a/b", then nothing for
                // "/", then "/c", so the result is "/data/a/b/c".
                foreach (var part in parts)
                {
                    var cleanPart = part.Replace('\\', '/');

                    if (cleanPart == "/")
                        continue;

                    cleanPart = cleanPart.TrimEnd('/');

                    if (!Path.IsPathRooted(cleanPart))
                        cleanPart = "/" + cleanPart;

                    sb.Append(cleanPart);
                }

                // Slashes are turned into the platform separator only after all parts are joined.
                sb.Replace('/', Path.DirectorySeparatorChar);

                return sb.ToString();
            }
            finally
            {
                _stringBuilderPool.Return(sb);
            }
        }
        
        public string SanitizeConfigName(string configName)
        {
            if (string.IsNullOrWhiteSpace(configName))
                return "default";

            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars());
            // Each character that is not allowed in a file name becomes '_', so "a/b" turns into
            // "a_b".
            var sanitized = new string(configName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return sanitized;
        }
    }
}
