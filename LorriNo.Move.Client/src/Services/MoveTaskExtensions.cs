/*
 * Checks where move tasks may point, compares paths and builds share paths. IsValidLocation
 * expands a location to a full path and rejects it when it starts with any path from
 * GetForbiddenPaths, or when it is a bare drive or volume root. GetForbiddenPaths is lazy, so the
 * folders are looked up again on every check.
 */
using System;
using System.Collections.Generic;
using LorriNo.Move.Client.Models;
using System.IO;

namespace LorriNo.Move.Client.Services
{
    public static class MoveTaskExtensions
    {
        public static bool IsValidLocation(this string location, out string forbiddenPath)
        {
            forbiddenPath = null;

            // A null or empty location counts as valid and leaves forbiddenPath null.
            if (string.IsNullOrEmpty(location))
                return true;

            // Expands relative segments such as ".." so they cannot slip past the prefix test.
            location = Path.GetFullPath(location!);

            foreach (var forbidden in GetForbiddenPaths())
            {
                // GetFolderPath returns an empty string for folders the platform lacks, and an
                // empty prefix would match every location.
                if (string.IsNullOrEmpty(forbidden))
                    continue;

                if (location.StartsWith(forbidden, StringComparison.OrdinalIgnoreCase))
                {
                    forbiddenPath = forbidden;
                    return false;
                }
            }

            var fullPath = Path.GetFullPath(location);
            var rootPath = Path.GetPathRoot(fullPath);
            // A location such as "C:\" has itself as its root, so the test rejects it and reports
            // "C:\" as the forbidden path.
            if (fullPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                forbiddenPath = rootPath;
                return false;
            }

            return true;
        }

        public static bool IsLocationEqual(this string? basePath, string? checkPath)
        {
            try
            {
                // A null argument makes GetFullPath throw, and the catch turns that into false.
                var fullBasePath = Path.GetFullPath(basePath!);
                var fullCheckPath = Path.GetFullPath(checkPath!);
                return fullCheckPath.Equals(fullBasePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string ConvertWindowsShareToPath(this WindowsShareLocation windowsShare)
        {
            // Server "srv", share "data" and path "a\b" give \\srv\data\a\b.
            var path = $@"\\{windowsShare.ServerAddress}\{windowsShare.ShareName}\{windowsShare.Path}";
            return path;
        }

        private static IEnumerable<string?> GetForbiddenPaths()
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Program.GetContentRoot();

            if (OperatingSystem.IsWindows())
            {
                yield return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                yield return @"C:\Users";
            }
        }
    }
}
