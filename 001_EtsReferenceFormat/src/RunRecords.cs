using System;
using System.Collections.Generic;

namespace EtsReference.Format
{
    /// <summary>
    /// One simple value read from an ETS object: its property name, its type name and its text.
    /// </summary>
    [Serializable]
    public sealed class ObservedValue
    {
        public ObservedValue(string name, string type, string value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; }
        public string Type { get; }
        /// <summary>
        /// Null when the value was null; ValueRendering.Find relies on that.
        /// </summary>
        public string Value { get; }
    }

    /// <summary>
    /// One log4net entry ETS wrote during the run.
    /// </summary>
    [Serializable]
    public sealed class EtsLogRecord
    {
        public string Level { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
    }

    /// <summary>
    /// The step that failed and the exceptions ETS threw there, outermost first.
    /// </summary>
    [Serializable]
    public sealed class OracleFailure
    {
        public string StepId { get; set; }
        public string StepDescription { get; set; }
        public string Message { get; set; }
        public List<OracleExceptionRecord> Exceptions { get; set; } = new List<OracleExceptionRecord>();
    }

    [Serializable]
    public sealed class OracleExceptionRecord
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }

    [Serializable]
    public sealed class OracleStepRecord
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// The project file ETS exported after the changes.
    /// </summary>
    [Serializable]
    public sealed class ExportRecord
    {
        public string FileName { get; set; }
        public string Sha256 { get; set; }
        public long Length { get; set; }
        public bool PasswordProtected { get; set; }
        public string KeyProvider { get; set; }
        public string EtsCall { get; set; }
    }

    [Serializable]
    public sealed class LoadedAssemblyRecord
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; }
        public string FullName { get; set; }
        public string Location { get; set; } = string.Empty;
        public string Sha256 { get; set; }
        public bool FromEtsDirectory { get; set; }
        public bool GlobalAssemblyCache { get; set; }
        public bool InMemory { get; set; }
    }

    /// <summary>
    /// What became of one operation of a change set: what the host resolved, what ETS did with it
    /// and, for a refusal, the exception ETS threw.
    /// </summary>
    [Serializable]
    public sealed class ApplyOperationRecord
    {
        public int Index { get; set; }
        public string Id { get; set; }
        public string Op { get; set; }
        public string SourceOp { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// accepted, rejected, not-applied or skipped.
        /// </summary>
        public string Status { get; set; }
        public string EtsCall { get; set; }
        public string Resolved { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        public string Validation { get; set; }
        public List<string> SecurityImpacts { get; set; } = new List<string>();
        public string ExceptionType { get; set; }
        public string ExceptionMessage { get; set; }
        public List<string> InnerExceptions { get; set; } = new List<string>();
        public List<string> StackTop { get; set; } = new List<string>();
        public string Detail { get; set; }
        public List<string> Devices { get; set; } = new List<string>();
        public List<string> IgnoredMembers { get; set; } = new List<string>();
    }

    /// <summary>
    /// The unprotected archive DerivedInput.WriteArchive wrote, with every entry it holds.
    /// </summary>
    [Serializable]
    public sealed class DerivedInputRecord
    {
        public string FileName { get; set; }
        public string Method { get; set; }
        public string Sha256 { get; set; }
        public long Length { get; set; }
        public List<DerivedEntryRecord> Entries { get; set; } = new List<DerivedEntryRecord>();
    }

    [Serializable]
    public sealed class DerivedEntryRecord
    {
        public string Path { get; set; } = string.Empty;
        public string Sha256 { get; set; }
        public long Length { get; set; }
    }
}
