using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldeVio
{
    /// <summary>
    /// Fingerprint of ETS's *global* data (its product and project stores). The export must leave
    /// them exactly as it found them: the product database is a shared, download-once resource and
    /// the project store is the user's ETS state, not ours. Comparing one fingerprint of the whole
    /// store before and after a run turns "the tool does not touch ETS's global data" from a promise
    /// into a checked fact.
    /// </summary>
    internal static class GlobalStoreFingerprint
    {
        public static string[] Locations()
        {
            // ProgramData may be unset in unusual environments; the usual system location is used
            // then.
            var programData = Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData";
            // The per-user ETS cache/store (ETS6/Cache, My Products) is a global downloads & catalog
            // store, not the export project: an export must leave it untouched as well.
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? string.Empty;
            var locations = new List<string>
            {
                Path.Combine(programData, "KNX", "ETS6", "ProductStore"),
                Path.Combine(programData, "KNX", "ETS6", "ProjectStore"),
            };
            // Without LOCALAPPDATA the per-user stores are skipped rather than resolved against a
            // relative path.
            if (local.Length > 0)
            {
                locations.Add(Path.Combine(local, "KNX", "ETS6", "Cache"));
                locations.Add(Path.Combine(local, "KNX", "ETS6", "My Products"));
            }
            return locations.ToArray();
        }

        /// <summary>A stable snapshot of the stores: file count, byte total and newest timestamp per store.</summary>
        public static string[] Take()
        {
            var lines = new List<string>();
            foreach (var location in Locations())
            {
                // A missing store is part of the fingerprint, so a store created during the run
                // shows as a change.
                if (!Directory.Exists(location)) { lines.Add(location + " missing"); continue; }
                long files = 0, bytes = 0; DateTime newest = DateTime.MinValue;
                try
                {
                    foreach (var file in Directory.EnumerateFiles(location, "*", SearchOption.AllDirectories))
                    {
                        // A single file that cannot be read, for example one locked by ETS, is
                        // skipped so the rest still counts.
                        try
                        {
                            var info = new FileInfo(file);
                            files++; bytes += info.Length;
                            if (info.LastWriteTimeUtc > newest) newest = info.LastWriteTimeUtc;
                        }
                        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }
                    }
                }
                catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
                {
                    lines.Add(location + " unreadable");
                    continue;
                }
                // Content changes that keep count, size and newest timestamp are not detected;
                // this is a cheap check, not a hash of every file.
                lines.Add($"{location} files={files} bytes={bytes} newest={(files == 0 ? "none" : newest.ToString("o"))}");
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Locations are always taken in the same order, so a line-by-line ordinal comparison is
        /// enough.
        /// </summary>
        public static bool Same(string[] before, string[] after) => before.SequenceEqual(after, StringComparer.Ordinal);
    }
}
