/*
 * `Provenance` names the compiler assemblies a run must load and checks an `EtsObservation`
 * against them. It returns readable violation texts, and an empty list means none were found.
 * `ReferencePackageContext` bundles the tool identity, the inputs and the pre-run file hashes that
 * are passed as `preloadSha256`. `ReferencePackageException` carries a list of such error texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtsReference.Format
{
    public static class Provenance
    {
        public const string EtsRuntime = "ets-runtime";
        public const string SyntheticTestFixture = "synthetic-test-fixture";

        /// <summary>
        /// `Violations` checks each of these names. The optional names below are exposed only
        /// through `CompilerAssemblies`.
        /// </summary>
        public static readonly string[] RequiredCompilerAssemblies = new[]
        {
            "Knx.Ets.HawkNET", "Knx.Ets.Sdk", "Knx.Ets.ObjectModel",
        };

        public static readonly string[] OptionalCompilerAssemblies = new[]
        {
            "Knx.Ets.Xml.ObjectModel", "Knx.Ets.DynamicData", "Knx.Ets.Ids",
            "Knx.Ets.CalculatedParameters", "Knx.Falcon", "ETS6N",
            "Knx.Ets.Common", "Knx.Ets.ViewModel",
        };

        public static IEnumerable<string> CompilerAssemblies => RequiredCompilerAssemblies.Concat(OptionalCompilerAssemblies);

        /// <summary>
        /// Reports problems as strings rather than throwing, except on null arguments.
        /// `preloadSha256` maps a file name to the hash taken before the run.
        /// </summary>
        public static List<string> Violations(EtsObservation observation, IReadOnlyDictionary<string, string> preloadSha256)
        {
            if (observation == null) throw new ArgumentNullException(nameof(observation));
            if (preloadSha256 == null) throw new ArgumentNullException(nameof(preloadSha256));
            List<string> violations = new List<string>();
            foreach (string name in RequiredCompilerAssemblies)
            {
                // Names are matched ignoring case.
                var candidates = observation.LoadedAssemblies.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0)
                {
                    violations.Add(name + " was not loaded in the ETS AppDomain; the result cannot come from the ETS pipeline");
                    // With no loaded copy there is nothing for the per-copy checks to inspect.
                    continue;
                }
                // Duplicate loads are reported, and each copy still goes through the checks below.
                if (candidates.Count > 1)
                    violations.Add(name + " was loaded " + candidates.Count + " times (" + string.Join(", ", candidates.Select(a => a.Location)) + ")");
                foreach (var loaded in candidates)
                {
                    if (!loaded.FromEtsDirectory) violations.Add(name + " was loaded from '" + loaded.Location + "', not from the ETS installation directory");
                    if (string.IsNullOrEmpty(loaded.Sha256)) violations.Add(name + ": SHA-256 of the loaded file is missing");
                    // The file name is the text after the last slash or backslash of `Location`.
                    // If it has no entry in `preloadSha256`, no comparison is made and no
                    // violation is added.
                    string fileName = loaded.Location.Split(new[] { '\\', '/' }).Last();
                    string preSha256;
                    // Hex digests are compared ignoring case, so "AB…" and "ab…" are equal.
                    if (preloadSha256.TryGetValue(fileName, out preSha256) && !string.Equals(preSha256, loaded.Sha256, StringComparison.OrdinalIgnoreCase))
                        violations.Add(name + ": SHA-256 changed during the run (" + preSha256 + " before, " + loaded.Sha256 + " after)");
                }
            }
            // Covers every "Knx.Ets." assembly, required or not. Copies from the global assembly
            // cache and in-memory loads are exempt from the directory rule.
            foreach (var unexpected in observation.LoadedAssemblies.Where(a => a.Name.StartsWith("Knx.Ets.", StringComparison.OrdinalIgnoreCase) && !a.FromEtsDirectory && !a.GlobalAssemblyCache && !a.InMemory))
                violations.Add("ETS assembly " + unexpected.Name + " was loaded from outside the ETS installation directory: '" + unexpected.Location + "'");
            if (observation.MethodPath.Count == 0) violations.Add("the ETS method path is empty");
            // `HostCodePage` is nullable, so "not recorded" stays distinct from every real code
            // page.
            if (observation.HostCodePage == null) violations.Add("the host code page of the ETS process (Encoding.Default) was not recorded");
            return violations;
        }
    }

    public sealed class InputFileRecord
    {
        public InputFileRecord(string role, string name, string sha256)
        {
            Role = role;
            Name = name;
            Sha256 = sha256;
        }
        public string Role { get; }
        public string Name { get; }
        public string Sha256 { get; }
    }

    public sealed class ReferencePackageContext
    {
        public string ToolName { get; set; } = "EtsReferenceDumper";
        public string ToolVersion { get; set; } = "1.0.0";
        public string ProvenanceKind { get; set; } = Provenance.EtsRuntime;
        public string EtsDirectory { get; set; } = string.Empty;
        public string RequestedDevice { get; set; }
        public int AssociationFormatBytes { get; set; }
        public List<InputFileRecord> Inputs { get; set; } = new List<InputFileRecord>();
        /// <summary>
        /// Keys ignore case, so a file name from a loaded location finds its hash regardless of
        /// casing when this dictionary is passed to `Violations`.
        /// </summary>
        public Dictionary<string, string> PreloadSha256 { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public SecretRedactor Secrets { get; set; } = SecretRedactor.None;
    }

    public sealed class ReferencePackageException : Exception
    {
        /// <summary>
        /// The message joins the errors with "; ", so an empty list gives an empty message while
        /// `Errors` keeps the separate items.
        /// </summary>
        public ReferencePackageException(IReadOnlyList<string> errors)
            : base(string.Join("; ", errors)) { Errors = errors; }
        public IReadOnlyList<string> Errors { get; }
    }
}
