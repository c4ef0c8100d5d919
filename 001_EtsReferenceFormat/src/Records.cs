/*
 * `EtsObservation` is the serializable root of everything recorded in one run: host and process
 * facts, the chosen device, load settings, segments, nodes, logs, steps and project data. Most
 * list properties start empty, so consumers can iterate without null checks. Nested record objects
 * other than `Protection` start null and appear only when filled. `DeviceObservations` nests
 * further observations of the same type, and the smaller record classes below are the elements of
 * its lists and sub-records. The classes hold data only, with no validation.
 */
using System;
using System.Collections.Generic;

namespace EtsReference.Format
{
    /// <summary>
    /// `Provenance.Violations` reads `LoadedAssemblies`, `MethodPath` and `HostCodePage` from this
    /// class.
    /// </summary>
    [Serializable]
    public sealed class EtsObservation
    {
        public bool Success { get; set; }
        /// <summary>
        /// Nothing here ties `Failure` to `Success`, so a reader must check both rather than infer
        /// one from the other.
        /// </summary>
        public OracleFailure Failure { get; set; }
        public string EtsHostExecutable { get; set; }
        public string EtsProductName { get; set; }
        public string EtsProductVersion { get; set; }
        public string EtsFileVersion { get; set; }
        public string RuntimeVersion { get; set; }
        public bool Is64BitProcess { get; set; }
        /// <summary>
        /// Null means the code page was not captured, which `Provenance.Violations` reports.
        /// `HostCodePageName` is a separate field and is not derived from this one.
        /// </summary>
        public int? HostCodePage { get; set; }
        public string HostCodePageName { get; set; }
        public string DeviceId { get; set; }
        public string DeviceIndividualAddress { get; set; }
        public string DeviceName { get; set; }
        public string ApplicationProgramId { get; set; }
        public string SecondApplicationProgramId { get; set; }
        public string TargetMaskVersion { get; set; }
        public string AccessType { get; set; }
        public string LoadDeviceOptions { get; set; }
        /// <summary>
        /// The text form and the numeric form of the load options are stored side by side, and
        /// neither is computed from the other here.
        /// </summary>
        public long LoadDeviceOptionsValue { get; set; }
        public string LoadOptionsChoiceName { get; set; }
        public bool AcceptSecureProgram { get; set; }
        public bool Has4ByteAssociationTableEntries { get; set; }
        public int RequiredApduLength { get; set; }
        public string ProcedureFormat { get; set; }
        public string ImageAndProcedureText { get; set; }
        public int ImageAndProcedureSegmentCount { get; set; }
        /// <summary>
        /// This and the sub-records through `Resign` default to null, so consumers must null-check
        /// them.
        /// </summary>
        public DerivedInputRecord DerivedInput { get; set; }
        public string EtsLogCaptureError { get; set; }
        public ProjectSummaryRecord ProjectSummary { get; set; }
        public ArchiveCountsRecord ArchiveCounts { get; set; }
        public ActivityRecord Activity { get; set; }
        public ExportRecord Export { get; set; }
        public ResignRecord Resign { get; set; }
        public List<OracleStepRecord> Steps { get; set; } = new List<OracleStepRecord>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> TraceLines { get; set; } = new List<string>();
        public List<LoadedAssemblyRecord> LoadedAssemblies { get; set; } = new List<LoadedAssemblyRecord>();
        /// <summary>
        /// An empty path counts as a provenance violation.
        /// </summary>
        public List<string> MethodPath { get; set; } = new List<string>();
        public List<ObservedValue> MasterData { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> Licensing { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> HostState { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> ApplicationProgramData { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> SecondApplicationProgramData { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> SecondApplicationProgramIdFields { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> ApplicationProgramIdFields { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> ApplicationProgramDetails { get; set; } = new List<ObservedValue>();
        public List<ObservedValue> MaskVersionData { get; set; } = new List<ObservedValue>();
        public List<ObservedSegment> Segments { get; set; } = new List<ObservedSegment>();
        public List<ObservedNode> Nodes { get; set; } = new List<ObservedNode>();
        /// <summary>
        /// Unlike the other sub-records, this one is created eagerly, so it is never null after
        /// construction unless it is assigned null.
        /// </summary>
        public ProtectionRecord Protection { get; set; } = new ProtectionRecord();
        public List<DeviceCandidateRecord> Devices { get; set; } = new List<DeviceCandidateRecord>();
        public List<EtsLogRecord> EtsLog { get; set; } = new List<EtsLogRecord>();
        public List<ApplyOperationRecord> ApplyOperations { get; set; } = new List<ApplyOperationRecord>();
        public List<AffectedDeviceRecord> AffectedDevices { get; set; } = new List<AffectedDeviceRecord>();
        /// <summary>
        /// Holds full observations of the same type, which may in turn have their own
        /// `DeviceObservations`.
        /// </summary>
        public List<EtsObservation> DeviceObservations { get; set; } = new List<EtsObservation>();
        public List<ObservedValue> ProjectState { get; set; } = new List<ObservedValue>();
    }

    [Serializable]
    public sealed class AffectedDeviceRecord
    {
        public string Id { get; set; }
        /// <summary>
        /// Defaults to an empty string, while `Id` defaults to null.
        /// </summary>
        public string Device { get; set; } = string.Empty;
        public List<string> Reasons { get; set; } = new List<string>();
    }

    [Serializable]
    public sealed class ActivityRecord
    {
        /// <summary>
        /// Is stored as text rather than a bool, so null can mean "not captured".
        /// </summary>
        public string IsActivityCalculated { get; set; }
        public List<ParameterActivityRecord> Parameters { get; set; } = new List<ParameterActivityRecord>();
        public List<ComObjectActivityRecord> ComObjects { get; set; } = new List<ComObjectActivityRecord>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    [Serializable]
    public sealed class ParameterActivityRecord
    {
        public string Id { get; set; } = string.Empty;
        public string ParameterRef { get; set; }
        /// <summary>
        /// `Active` and `HasDefaultValue` are text, so they keep whatever form was observed,
        /// including null.
        /// </summary>
        public string Active { get; set; }
        public string Value { get; set; }
        public string HasDefaultValue { get; set; }
    }

    [Serializable]
    public sealed class ComObjectActivityRecord
    {
        public string Id { get; set; } = string.Empty;
        public string ComObjectRef { get; set; }
        public string Number { get; set; }
        public string Active { get; set; }
        public string Flags { get; set; }
        public string Priority { get; set; }
        public string SendingAddress { get; set; }
        /// <summary>
        /// Starts empty, so a communication object without links serializes as an empty list rather
        /// than null.
        /// </summary>
        public List<string> Links { get; set; } = new List<string>();
    }

    [Serializable]
    public sealed class ProjectSummaryRecord
    {
        public string Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string ProjectNumber { get; set; }
        /// <summary>
        /// Is kept as text, with no date parsing at this level.
        /// </summary>
        public string LastModified { get; set; }
        public bool IsPasswordProtected { get; set; }
        /// <summary>
        /// The counts are plain ints defaulting to 0, so a real zero cannot be told apart from a
        /// count that was never filled.
        /// </summary>
        public int DeviceCount { get; set; }
        public int InstallationCount { get; set; }
        public int AllDevicesCount { get; set; }
        public int GroupAddressCount { get; set; }
        public int GroupRangeCount { get; set; }
        public List<string> DeviceAddresses { get; set; } = new List<string>();
    }

    [Serializable]
    public sealed class ArchiveCountsRecord
    {
        /// <summary>
        /// Defaults to an empty string, so a record whose entry was never set still serializes a
        /// value.
        /// </summary>
        public string Entry { get; set; } = string.Empty;
        public int DeviceInstances { get; set; }
        public int GroupAddresses { get; set; }
        public int GroupRanges { get; set; }
    }

    [Serializable]
    public sealed class ProtectionRecord
    {
        public bool ArchivePasswordProtected { get; set; }
        public bool ProjectPasswordProtected { get; set; }
        public bool PasswordSupplied { get; set; }
        public string PasswordChannel { get; set; }
        public string ExtractionKeyProviderType { get; set; }
        public string ImportAccessKeyProviderType { get; set; }
        public string OpenKeyProviderType { get; set; }
        public bool PasswordReleased { get; set; }
        /// <summary>
        /// Is a plain list with no deduplication or ordering here, unlike `ProjectArchiveShape`,
        /// which does both.
        /// </summary>
        public List<string> ProtectedProjectIds { get; set; } = new List<string>();
        public List<string> KeyProviderTypes { get; set; } = new List<string>();
    }

    [Serializable]
    public sealed class DeviceCandidateRecord
    {
        public string IndividualAddress { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string ApplicationProgramId { get; set; }
        public string SecondApplicationProgramId { get; set; }
        public string MaskVersionId { get; set; }
        public string LoadProcedureStyle { get; set; }
        /// <summary>
        /// Is text rather than a bool, so a missing value stays null.
        /// </summary>
        public string IsSecureEnabled { get; set; }
        public string ProfileId { get; set; }
        /// <summary>
        /// Per-candidate error text that lets a failed candidate stay in the list next to the
        /// others.
        /// </summary>
        public string Error { get; set; }
        public List<string> ProfileViolations { get; set; } = new List<string>();
    }
}
