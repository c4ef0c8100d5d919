using System;
using System.Linq;
using EtsReference.Format;

namespace SeldeVio
{
    // Progress notifications cross the domain boundary from the ETS side.
    public abstract class ExportProgress : MarshalByRefObject
    {
        public abstract void StepStarted(string stepId, string detail);

        public abstract void StepFinished(string stepId, bool ok, string detail);

        public abstract void Trace(string line);

        /// <summary>
        /// Returning null gives an infinite lease; with the default lease, a long ETS run could
        /// disconnect the proxy and fail its progress calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // No lease: the object lives for the whole run.
            return null;
        }
    }

    internal sealed class ExportOptions
    {
        public string InputPath { get; set; } = string.Empty;

        // The file ETS creates. An existing file is never overwritten without --overwrite.
        public string OutputPath { get; set; }

        public string EtsDirectory { get; set; }

        public bool AcceptUntestedEts { get; set; }

        public bool AllowOverwrite { get; set; }

        public ProjectPassword Password { get; set; }

        public bool Trace { get; set; }
    }

    internal sealed class ExportOutcome
    {
        public bool Success { get; set; }

        public FailureKind Failure { get; set; }

        public string Message { get; set; }

        public int ExitCode { get; set; }

        public string OutputPath { get; set; }

        public EtsStatus Ets { get; set; }

        public EtsRunResult Run { get; set; }

        /// <summary>
        /// These start as true and are meant to be cleared once a change is detected.
        /// </summary>
        public bool GlobalStoresUnchanged { get; set; } = true;

        public bool InputUnchanged { get; set; } = true;

        public bool CleanupFailed { get; set; }

        public string CleanupMessage { get; set; }
    }
}
