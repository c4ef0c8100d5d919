using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EtsReferenceDumper
{
    /// <summary>
    /// An ETS 6 installation folder with the files the export loads from it.
    /// </summary>
    internal sealed class EtsInstallation
    {
        private EtsInstallation(string directory)
        {
            Directory = directory;
            ConfigurationFile = Path.Combine(directory, "ETS6N.exe.config");
        }

        public string Directory { get; }

        /// <summary>ETS's own configuration file, with its binding redirects, for the ETS AppDomain.</summary>
        public string ConfigurationFile { get; }

        /// <summary>
        /// The ETS assemblies the export session loads, in this order.
        /// </summary>
        public static readonly string[] Assemblies =
        {
            "Knx.Ets.HawkNET", "Knx.Ets.Sdk", "Knx.Ets.ObjectModel", "Knx.Ets.Xml.ObjectModel",
            "Knx.Ets.ViewModel", "Knx.Ets.ObjectModelWindowsBase", "Knx.Ets.Common", "Autofac", "ETS6N", "log4net",
        };

        /// <summary>
        /// ETS6N.exe, its configuration file and every file the export session loads from the
        /// folder, so that a missing one is reported before a run.
        /// </summary>
        public static readonly string[] RequiredFiles = new[] { "ETS6N.exe", "ETS6N.exe.config" }
            .Concat(Assemblies.Select(name => name == "ETS6N" ? "ETS6N.exe" : name + ".dll"))
            .Concat(new[] { "Knx.Ets.XmlSigning.dll" })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        /// <summary>%ProgramFiles(x86)%\ETS6, then %ProgramFiles%\ETS6; a variable that is not set is skipped.</summary>
        public static IEnumerable<string> DefaultLocations()
        {
            foreach (var variable in new[] { "ProgramFiles(x86)", "ProgramFiles" })
            {
                var programFiles = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(programFiles))
                    yield return Path.Combine(programFiles, "ETS6");
            }
        }

        /// <summary>The installation in the folder, or null with the reasons added to problems.</summary>
        public static EtsInstallation Locate(string directory, List<string> problems)
        {
            if (string.IsNullOrEmpty(directory) || !System.IO.Directory.Exists(directory))
            {
                problems.Add("the ETS directory '" + directory + "' does not exist");
                return null;
            }
            var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            var missing = RequiredFiles.Where(file => !File.Exists(Path.Combine(full, file))).ToList();
            foreach (var file in missing)
                problems.Add("required ETS file " + Path.Combine(full, file) + " does not exist");
            return missing.Count == 0 ? new EtsInstallation(full) : null;
        }
    }
}
