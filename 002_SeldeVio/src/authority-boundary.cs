/*
 * Holds the data that crosses between this tool and the ETS-side AppDomain: an ExportRequest goes
 * in and an EtsRunResult comes back, carrying EtsMessage and DirectoryState lists. All four types
 * are marked Serializable and are not MarshalByRefObject, so they cross the boundary as serialized
 * copies instead of references. Every field they hold must therefore be serializable as well.
 */
using System;
using System.Collections.Generic;
using EtsReference.Format;

namespace SeldeVio
{
    // The request that crosses into the ETS-side domain: plain, serializable data only.
    [Serializable]
    public sealed class ExportRequest
    {
        public string EtsDirectory { get; set; } = string.Empty;

        public string InputPath { get; set; } = string.Empty;

        public string WorkDirectory { get; set; } = string.Empty;

        public string WorkOutputFile { get; set; } = string.Empty;

        public ProjectPassword Password { get; set; }

        public bool Trace { get; set; }
    }

    [Serializable]
    public sealed class EtsMessage
    {
        /// <summary>
        /// When no level is set, a message counts as a warning.
        /// </summary>
        public string Level { get; set; } = "WARN";

        public string Text { get; set; } = string.Empty;
    }

    // The per-area signature state ETS 6 reports for a project.
    [Serializable]
    public sealed class DirectoryState
    {
        public string Name { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        /// <summary>
        /// Only the exact, case-sensitive state "SignatureFoundAndValid" is valid; any other text,
        /// including an empty state, is not.
        /// </summary>
        public bool IsValid => string.Equals(State, "SignatureFoundAndValid", StringComparison.Ordinal);
    }

    // The result of one run inside the ETS-side domain.
    [Serializable]
    public sealed class EtsRunResult
    {
        public bool Success { get; set; }

        public FailureKind Failure { get; set; }

        /// <summary>
        /// This is printed after "in" on the failure line, and is left out when null.
        /// </summary>
        public string FailedStep { get; set; }

        public string FailureMessage { get; set; }

        public string ProjectId { get; set; }

        public string ProjectName { get; set; }

        public bool InputProtected { get; set; }

        public int Devices { get; set; }

        public int GroupAddresses { get; set; }

        public int LicensedDevicesPerProject { get; set; }

        public string LicenceText { get; set; } = string.Empty;

        public bool LicencePassedToExport { get; set; }

        public bool CertificateWritten { get; set; }

        public bool OutputProtected { get; set; }

        public string EtsProductVersion { get; set; }

        /// <summary>
        /// -1 means the input was not counted; the console output shows it as "?".
        /// </summary>
        public int InputDevices { get; set; } = -1;

        public int InputGroupAddresses { get; set; } = -1;

        public long OutputLength { get; set; }

        public string OutputSha256 { get; set; }

        /// <summary>
        /// These lists start empty, never null, so callers can enumerate them without checks.
        /// </summary>
        public List<DirectoryState> OutputSignatures { get; set; } = new List<DirectoryState>();

        public List<DirectoryState> InputSignatures { get; set; } = new List<DirectoryState>();

        public List<string> FailureDetails { get; set; } = new List<string>();

        public List<EtsMessage> Messages { get; set; } = new List<EtsMessage>();

        public List<string> Notes { get; set; } = new List<string>();
    }
}
