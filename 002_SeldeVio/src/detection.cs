/*
 * Finds an ETS 6 folder and rates it. Detect takes the requested directory, or else the first
 * default location that holds ETS6N.exe. It normalises the path, checks that the directory exists
 * and that the required files are there, reads the executable's version and classifies it. Each
 * outcome it reports is an EtsStatus with a Support value, a directory and version where known,
 * and a Detail text for failures. CanRun lets tested and untested builds through alike; whether an
 * untested build may run is decided elsewhere.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EtsReferenceDumper;

namespace SeldeVio
{
    internal sealed class EtsStatus
    {
        public EtsSupport Support { get; set; }

        public string Detail { get; set; } = string.Empty;

        public string Directory { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// NotFound, Incomplete and Unsupported all give false.
        /// </summary>
        public bool CanRun => Support == EtsSupport.Tested || Support == EtsSupport.Untested;
    }

    // Finds the ETS 6 installation and classifies it. An ETS version that was not tested is
    // never presented as tested; the run needs --accept-untested-ets.
    internal static class EtsDetector
    {
        // The ETS 6 builds that count as tested.
        public static readonly string[] TestedVersions = { "6.4.8718" };

        public static EtsStatus Detect(string requestedDirectory)
        {
            // An explicit directory is taken as given, even if it does not exist; the checks below
            // handle that case.
            var directory = requestedDirectory ?? EtsInstallation.DefaultLocations().FirstOrDefault(candidate => File.Exists(Path.Combine(candidate, "ETS6N.exe")));
            if (directory == null)
            {
                return new EtsStatus
                {
                    Support = EtsSupport.NotFound,
                    Detail = "ETS 6 was not found in " + string.Join(", ", EtsInstallation.DefaultLocations().Distinct(StringComparer.OrdinalIgnoreCase)),
                };
            }
            try
            {
                // TrimEnd removes a trailing separator, so "C:\ETS6\" and "C:\ETS6" give the same
                // text.
                directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return new EtsStatus { Support = EtsSupport.NotFound, Detail = "'" + requestedDirectory + "' is not a valid directory" };
            }
            if (!Directory.Exists(directory))
                return new EtsStatus { Support = EtsSupport.NotFound, Directory = directory, Detail = "the directory '" + directory + "' does not exist" };

            var missing = EtsInstallation.RequiredFiles.Where(file => !File.Exists(Path.Combine(directory, file))).ToList();
            if (missing.Contains("ETS6N.exe"))
            {
                // Without ETS6N.exe this is no ETS installation: reject rather than call it
                // incomplete.
                return new EtsStatus { Support = EtsSupport.NotFound, Directory = directory, Detail = "'" + directory + "' contains no ETS6N.exe (this is not an ETS 6 installation)" };
            }
            // The version is read before the missing-files check, so an incomplete installation
            // still reports its version.
            var version = ReadVersion(Path.Combine(directory, "ETS6N.exe"));
            if (missing.Count > 0)
            {
                return new EtsStatus
                {
                    Support = EtsSupport.Incomplete,
                    Directory = directory,
                    Version = version,
                    Detail = "required ETS files are missing in '" + directory + "': " + string.Join(", ", missing),
                };
            }
            return new EtsStatus
            {
                Support = Classify(version),
                Directory = directory,
                Version = version,
            };
        }

        public static EtsSupport Classify(string version)
        {
            Version parsed;
            if (!Version.TryParse(version, out parsed) || parsed.Major != 6)
                return EtsSupport.Unsupported;
            // The revision is dropped and a missing build counts as 0. For example, "6.4.8718.0"
            // gives "6.4.8718", which is Tested; "6.4" gives "6.4.0", which is Untested; "5.7.1"
            // and "?" are Unsupported.
            var text = parsed.Major + "." + parsed.Minor + "." + Math.Max(parsed.Build, 0);
            return TestedVersions.Contains(text, StringComparer.Ordinal) ? EtsSupport.Tested : EtsSupport.Untested;
        }

        private static string ReadVersion(string executable)
        {
            var info = FileVersionInfo.GetVersionInfo(executable);
            foreach (var candidate in new[] { info.FileVersion, info.ProductVersion })
            {
                if (candidate == null)
                    continue;
                // The text is cut at the first space, so "6.4.8718.0 (x)" becomes "6.4.8718.0".
                // FileVersion is tried before ProductVersion, and "?" is returned when neither
                // parses; Classify rates "?" as Unsupported.
                var cut = candidate.IndexOf(' ');
                var text = cut > 0 ? candidate.Substring(0, cut) : candidate;
                if (Version.TryParse(text, out _))
                    return text;
            }
            return "?";
        }
    }
}
