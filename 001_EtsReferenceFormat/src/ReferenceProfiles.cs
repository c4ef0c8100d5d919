/*
 * Defines a fixed set of reference profiles, one per mask version, and checks values observed from
 * a device configuration tool against the profile for the observed mask version. Resolve reads
 * MaskVersionId from the observation, picks the profile through ForMask and collects violations as
 * readable messages. ProgramIdBytes and SecondProgramIdBytes pull the application program id out
 * of the observed load-control nodes or memory image segments, using the carrier the profile
 * names. Each profile also carries text-only facts: the association record width rule and the
 * aspects that cannot be compared offline.
 */
namespace EtsReference.Format;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Immutable outside the assembly: properties have internal setters and the constructor is
/// internal. The profile instances live in ReferenceProfiles, and callers only read them and run
/// checks.
/// </summary>
public sealed class ReferenceProfile
{
    /// <summary>
    /// Internal so that only object initializers inside this assembly, such as those in
    /// ReferenceProfiles, can build profiles.
    /// </summary>
    internal ReferenceProfile()
    {
    }

    public string Id { get; internal set; } = string.Empty;
    public string MaskVersionId { get; internal set; } = string.Empty;
    public string ManagementModel { get; internal set; } = string.Empty;
    public string Summary { get; internal set; } = string.Empty;
    public string CheckDescription { get; internal set; } = string.Empty;
    /// <summary>
    /// Null means the caller may pass any association record width; a number means
    /// AssociationFormatViolation rejects every other width.
    /// </summary>
    public int? RequiredAssociationFormatBytes { get; internal set; }
    public string AssociationFormatSource { get; internal set; } = string.Empty;
    public string AssociationFormatReason { get; internal set; } = string.Empty;
    /// <summary>
    /// Selects the branch ProgramIdBytes takes: a single WriteProp node, a memory image range, or
    /// the default branch that merges WriteProp and task segment values.
    /// </summary>
    public ProgramIdCarrier ProgramIdCarrier { get; internal set; }
    public int ProgramIdObjectIndex { get; internal set; }
    public long ProgramIdAddress { get; internal set; }
    /// <summary>
    /// Used only by the ImageMemory carrier, as the number of bytes read from the image; System1
    /// overrides the default with 4.
    /// </summary>
    public int ProgramIdLength { get; internal set; } = 5;
    public string ProgramIdSource { get; internal set; } = string.Empty;
    /// <summary>
    /// Null means the profile allows no second application program, so Violations flags any
    /// observed second program id.
    /// </summary>
    public int? SecondProgramIdObjectIndex { get; internal set; }
    public string? SecondProgramIdSource { get; internal set; }
    public int? FirstAppObjectIndex { get; internal set; }
    public bool? SupportsMemoryVerifyMode { get; internal set; }

    /// <summary>
    /// Inserted into violation messages after the offending value, e.g. "... is 'true', the profile
    /// knx-system1-0012-tp1-full requires 'false'".
    /// </summary>
    internal string RequirementPhrase { get; set; } = string.Empty;
    /// <summary>
    /// Name/value pairs that must be reported with exactly this value under ordinal comparison; the
    /// second program is checked against the same list.
    /// </summary>
    internal (string Name, string Expected)[] ApplicationProgramRequirements { get; set; } = [];
    internal (string Property, string Expected)[] DetailRequirements { get; set; } = [];
    /// <summary>
    /// Names that must be reported but may carry only an empty value or EmptyGuid.
    /// </summary>
    internal string[] ReportedEmptyApplicationProgramValues { get; set; } = [];
    /// <summary>
    /// Only the Name is checked, and only for presence; the Pattern is exposed through
    /// RecordedApplicationProgramValues.
    /// </summary>
    internal (string Name, string Pattern)[] RecordedApplicationProgramValuesList { get; set; } = [];
    /// <summary>
    /// Detail names that must be reported with a null value; an empty string does not count as null
    /// here.
    /// </summary>
    internal string[] ReportedNullDetails { get; set; } = [];
    internal string[] RecordedDetailValues { get; set; } = [];
    public IReadOnlyList<(string Name, string Pattern)> RecordedApplicationProgramValues => this.RecordedApplicationProgramValuesList;
    /// <summary>
    /// False only when the profile has no detail requirements, null-detail names or recorded detail
    /// names; SystemB has none of these, so it is false there and true for the other three
    /// profiles.
    /// </summary>
    public bool ChecksApplicationProgramDetails => this.DetailRequirements.Length > 0 || this.ReportedNullDetails.Length > 0 || this.RecordedDetailValues.Length > 0;
    public IReadOnlyList<string> AcceptedDetailValues => this.RecordedDetailValues;
    /// <summary>
    /// Key/explanation pairs naming what can only be decided when the download runs, so a
    /// comparison made beforehand must leave them out.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> NotComparableOffline { get; internal set; } = [];

    /// <summary>
    /// Runs every check in a fixed order and returns all failures, never stopping at the first one;
    /// an empty list means the observation matches. The order only affects the order of messages.
    /// Messages for details also use the "ApplicationProgramData." prefix.
    /// </summary>
    public List<string> Violations(EtsObservation observation)
    {
        if (observation is null) throw new ArgumentNullException(nameof(observation));
        var violations = new List<string>();
        foreach (var requirement in this.ApplicationProgramRequirements)
        {
            var value = ValueRendering.Find(observation.ApplicationProgramData, requirement.Name);
            // A secure program is let through only for the IsSecureEnabled requirement, only when
            // the observation opts in, and only when the reported value is exactly "true"; any
            // other value still goes through Expect.
            if (observation.AcceptSecureProgram && requirement.Name == SecureEnabledName && value == "true")
                continue;
            this.Expect(violations, "ApplicationProgramData." + requirement.Name, value, requirement.Expected);
        }
        // A missing entry and a non-empty entry are reported differently; an entry that is present
        // but empty or EmptyGuid passes.
        foreach (var name in this.ReportedEmptyApplicationProgramValues)
        {
            var value = observation.ApplicationProgramData.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            if (value is null)
                violations.Add("ApplicationProgramData." + name + " was not reported by ETS (expected none)");
            else if (!string.IsNullOrEmpty(value.Value) && value.Value != EmptyGuid)
                violations.Add("ApplicationProgramData." + name + " is '" + value.Value + "', " + this.RequirementPhrase + " requires none");
        }
        // Any value passes as long as the name was reported at all.
        foreach (var required in this.RecordedApplicationProgramValuesList)
        {
            if (ValueRendering.Find(observation.ApplicationProgramData, required.Name) is null)
                violations.Add("ApplicationProgramData." + required.Name + " was not reported by ETS (" + this.RequirementPhrase + " accepts any value and records it)");
        }
        foreach (var requirement in this.DetailRequirements)
            this.Expect(violations, "ApplicationProgramData." + requirement.Property, ValueRendering.Find(observation.ApplicationProgramDetails, requirement.Property), requirement.Expected);
        foreach (var name in this.RecordedDetailValues)
        {
            if (ValueRendering.Find(observation.ApplicationProgramDetails, name) is null)
                violations.Add("ApplicationProgramData." + name + " was not reported by ETS (" + this.RequirementPhrase + " accepts any value and records it)");
        }
        // Looks up the entry itself rather than using Find, so that "not reported" can be told
        // apart from "reported with a null value".
        foreach (var name in this.ReportedNullDetails)
        {
            var value = observation.ApplicationProgramDetails.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            if (value is null)
                violations.Add("ApplicationProgramData." + name + " was not reported by ETS (expected null)");
            else if (value.Value is not null)
                violations.Add("ApplicationProgramData." + name + " is '" + value.Value + "', " + this.RequirementPhrase + " requires null");
        }
        // MediumTypeID is fixed to "MT-0" for every profile, whereas the management model comes
        // from the profile.
        this.Expect(violations, "IMaskVersionData.ManagementModel", ValueRendering.Find(observation.MaskVersionData, "ManagementModel"), this.ManagementModel);
        this.Expect(violations, "IMaskVersionData.MediumTypeID", ValueRendering.Find(observation.MaskVersionData, "MediumTypeID"), "MT-0");
        // Both null and empty count as no program, so the observation needs a first application
        // program id.
        if (string.IsNullOrEmpty(observation.ApplicationProgramId))
            violations.Add("IProjectData.GetDeviceApplicationProgramId(0) returned no application program");
        // Only SystemB sets SecondProgramIdObjectIndex, so for the other profiles any second
        // program id becomes a violation.
        if (!string.IsNullOrEmpty(observation.SecondApplicationProgramId))
        {
            if (this.SecondProgramIdObjectIndex is null)
                violations.Add("IProjectData.GetDeviceApplicationProgramId(1) returned '" + observation.SecondApplicationProgramId + "' (PEI program / second application program is outside the profile)");
            else
                this.SecondProgramViolations(observation, violations);
        }
        return violations;
    }

    /// <summary>
    /// Returns early with a single message when no data was reported for the second program,
    /// because every later check would otherwise report each name as missing.
    /// </summary>
    private void SecondProgramViolations(EtsObservation observation, List<string> violations)
    {
        if (observation.SecondApplicationProgramData.Count == 0)
        {
            violations.Add("ETS reported no ApplicationProgramData for the second application program '" + observation.SecondApplicationProgramId + "'");
            return;
        }
        // Unlike the first program, there is no secure-program bypass here, so IsSecureEnabled
        // must be exactly "false".
        foreach (var requirement in this.ApplicationProgramRequirements)
            this.Expect(violations, "second ApplicationProgramData." + requirement.Name, ValueRendering.Find(observation.SecondApplicationProgramData, requirement.Name), requirement.Expected);
        // The plugin names are hard-coded here instead of read from
        // ReportedEmptyApplicationProgramValues, so they apply even to SystemB, whose list is
        // empty.
        foreach (var name in new[] { "Ets3HawkPlugin", "Ets4HawkPlugin" })
        {
            var value = observation.SecondApplicationProgramData.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));
            if (value is null)
                violations.Add("second ApplicationProgramData." + name + " was not reported by ETS (expected none)");
            else if (!string.IsNullOrEmpty(value.Value) && value.Value != EmptyGuid)
                violations.Add("second ApplicationProgramData." + name + " is '" + value.Value + "', " + this.RequirementPhrase + " requires none");
        }
        // Only checks that some id fields were reported, not their values.
        if (observation.SecondApplicationProgramIdFields.Count == 0)
            violations.Add("ETS reported no ApplicationProgramId fields for the second application program");
    }

    /// <summary>
    /// Returns the expected value of the first requirement with that exact name, or null when the
    /// profile does not constrain it; e.g. System1 with "LoadProcedureStyle" returns
    /// "DefaultProcedure".
    /// </summary>
    public string? RequiredApplicationProgramValue(string name)
    {
        return this.ApplicationProgramRequirements.Where(r => string.Equals(r.Name, name, StringComparison.Ordinal)).Select(r => r.Expected).FirstOrDefault();
    }

    /// <summary>
    /// Returns null when the width is accepted. For example, System1 requires 2, so passing 4
    /// yields "--association-format 4 does not match the profile knx-system1-0012-tp1-full: "
    /// followed by the reason; SystemB accepts any width.
    /// </summary>
    public string? AssociationFormatViolation(int associationFormatBytes)
    {
        if (this.RequiredAssociationFormatBytes is null || associationFormatBytes == this.RequiredAssociationFormatBytes.Value)
            return null;
        return "--association-format " + associationFormatBytes.ToString(CultureInfo.InvariantCulture)
            + " does not match the profile " + this.Id + ": " + this.AssociationFormatReason;
    }

    /// <summary>
    /// Returns the program id as a hex string, or null when the carrier gives nothing usable; the
    /// result comes from observed nodes or segments, never from the profile itself.
    /// </summary>
    public string? ProgramIdBytes(EtsObservation observation)
    {
        if (observation is null) throw new ArgumentNullException(nameof(observation));
        switch (this.ProgramIdCarrier)
        {
            // Returns the first matching LdCtrlWriteProp in node order, even if later nodes match
            // as well.
            case ProgramIdCarrier.WriteProp:
                return WritePropInlineData(observation, this.ProgramIdObjectIndex);
            case ProgramIdCarrier.ImageMemory:
                return ImageBytes(observation, this.ProgramIdAddress, this.ProgramIdLength);
            // Used by the WritePropAndTaskSegment carrier: gathers the WriteProp inline data and
            // each task segment ApplicationID for the same object index, and returns a value only
            // when all of them agree.
            default:
                var candidates = new List<string>();
                var inline = WritePropInlineData(observation, this.ProgramIdObjectIndex);
                if (inline is not null)
                    candidates.Add(inline);
                var index = this.ProgramIdObjectIndex.ToString(CultureInfo.InvariantCulture);
                foreach (var node in observation.Nodes)
                {
                    var (tag, attributes) = ReferencePackageWriter.ParseElement(node.Xml);
                    if (tag != "LdCtrlTaskSegment")
                        continue;
                    // The XML attribute wins over the reported property for LsmIdx, the same order
                    // used for ObjIdx in WritePropInlineData.
                    var lsmIdx = Attribute(attributes, "LsmIdx") ?? ValueRendering.Find(node.Properties, "LsmIdx");
                    var value = ValueRendering.Find(node.Runtime, "ApplicationID");
                    // Values starting with "!" are skipped, so they neither count as a candidate
                    // nor block agreement.
                    if (lsmIdx == index && value is not null && !value.StartsWith("!", StringComparison.Ordinal))
                        candidates.Add(value);
                }
                // Compares without regard to case, so "0083A1" and "0083a1" collapse into one
                // entry and the first spelling is kept; two different ids, or no candidates at
                // all, give null.
                var distinct = candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return distinct.Count == 1 ? distinct[0] : null;
        }
    }

    /// <summary>
    /// Yields a value only when the profile defines a second object index and the observation
    /// actually reported a second program id; otherwise null.
    /// </summary>
    public string? SecondProgramIdBytes(EtsObservation observation)
    {
        if (observation is null) throw new ArgumentNullException(nameof(observation));
        return this.SecondProgramIdObjectIndex is { } index && !string.IsNullOrEmpty(observation.SecondApplicationProgramId)
            ? WritePropInlineData(observation, index)
            : null;
    }

    public override string ToString() => this.Id;

    /// <summary>
    /// Matches only a write of property 13 of the given object, starting at element 1 with a count
    /// of 1.
    /// </summary>
    private static string? WritePropInlineData(EtsObservation observation, int objectIndex)
    {
        var index = objectIndex.ToString(CultureInfo.InvariantCulture);
        foreach (var node in observation.Nodes)
        {
            var (tag, attributes) = ReferencePackageWriter.ParseElement(node.Xml);
            if (tag != "LdCtrlWriteProp")
                continue;
            // ObjIdx and PropId prefer the XML attribute over the reported property, while
            // StartElement and Count below prefer the property; swapping either order changes
            // which value wins when the two disagree.
            var objIdx = Attribute(attributes, "ObjIdx") ?? ValueRendering.Find(node.Properties, "ObjIdx");
            var propId = Attribute(attributes, "PropId") ?? ValueRendering.Find(node.Properties, "PropId");
            // A missing StartElement or Count defaults to "1", so nodes that omit them still
            // match.
            var startElement = ValueRendering.Find(node.Properties, "StartElement") ?? Attribute(attributes, "StartElement") ?? "1";
            var count = ValueRendering.Find(node.Properties, "Count") ?? Attribute(attributes, "Count") ?? "1";
            // Comparisons are against decimal text, so "4" matches object index 4 while a padded
            // form such as "04" does not.
            if (objIdx == index && propId == "13" && startElement == "1" && count == "1")
                return ValueRendering.Find(node.Properties, "InlineData") ?? Attribute(attributes, "InlineData");
        }
        return null;
    }

    /// <summary>
    /// Takes the first StandardMemory segment that fully contains the range [address, address +
    /// length). A partly covered range skips that segment rather than joining bytes from two
    /// segments.
    /// </summary>
    private static string? ImageBytes(EtsObservation observation, long address, int length)
    {
        foreach (var segment in observation.Segments)
        {
            // Bounds are computed in long, so address + length cannot overflow int even for large
            // addresses.
            if (!string.Equals(segment.AddressSpace, "StandardMemory", StringComparison.Ordinal)
                || address < segment.StartAddress
                || address + length > segment.StartAddress + segment.Data.Length)
                continue;
            // For System1, with address 0x104 (260) and a segment starting at 256, the offset is 4
            // and bytes 4..7 are read.
            var offset = (int)(address - segment.StartAddress);
            // When the image mask marks any byte of the range as not fully set, the method returns
            // null at once instead of trying another segment.
            if (segment.Mask is not null && Enumerable.Range(offset, length).Any(i => segment.Mask[i] != 0xFF))
                return null;
            // Each byte becomes two uppercase hex digits, so 4 bytes give an 8-character string.
            return string.Concat(Enumerable.Range(offset, length).Select(i => segment.Data[i].ToString("X2", CultureInfo.InvariantCulture)));
        }
        return null;
    }

    /// <summary>
    /// Returns the value of the first attribute whose key matches exactly, or null when there is
    /// none.
    /// </summary>
    private static string? Attribute(List<KeyValuePair<string, string>> attributes, string name)
    {
        return attributes.Where(a => a.Key == name).Select(a => a.Value).FirstOrDefault();
    }

    /// <summary>
    /// Adds at most one message: one for a missing value, another for a value that differs under
    /// ordinal, case-sensitive comparison.
    /// </summary>
    private void Expect(List<string> violations, string name, string? actual, string expected)
    {
        if (actual is null)
        {
            violations.Add(name + " was not reported by ETS (expected '" + expected + "')");
            return;
        }
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
            violations.Add(name + " is '" + actual + "', " + this.RequirementPhrase + " requires '" + expected + "'");
    }

    private const string SecureEnabledName = "IsSecureEnabled";
    /// <summary>
    /// A reported value equal to this text counts as no value in the "expected none" checks.
    /// </summary>
    private const string EmptyGuid = "00000000-0000-0000-0000-000000000000";
}

/// <summary>
/// Holds the four profiles and looks them up. Static initializers run in text order, so
/// LegacyOptionsFalse must stay above the profiles that use it and All must stay below them; moving
/// either would capture null.
/// </summary>
public static class ReferenceProfiles
{
    /// <summary>
    /// Shared by every profile that checks details; BimM112 may put a DynamicManagement requirement
    /// in front of these.
    /// </summary>
    private static readonly (string Name, string Expected)[] LegacyOptionsFalse =
    [
        ("Options.LegacyNoOptimisticWrite", "false"),
        ("Options.LegacyNoMemoryVerifyMode", "false"),
        ("Options.LegacyDoNotReportPropertyWriteErrors", "false"),
        ("Options.LegacyPatchManufacturerIdInTaskSegment", "false"),
    ];

    /// <summary>
    /// The only profile that allows a second application program (object 5) and leaves the
    /// association width to the caller.
    /// </summary>
    public static readonly ReferenceProfile SystemB = new ReferenceProfile
    {
        Id = "knx-systemb-07b0-tp1-full",
        MaskVersionId = "MV-07B0",
        ManagementModel = "SystemB",
        Summary = "MV-07B0, MergedProcedure, non-secure, one application program",
        RequirementPhrase = "the frozen profile",
        CheckDescription = "passed on values reported by ETS (FrozenProfile.Violations)",
        ApplicationProgramRequirements =
        [
            ("MaskVersionId", "MV-07B0"),
            ("LoadProcedureStyle", "MergedProcedure"),
            ("IsSecureEnabled", "false"),
            ("IsIPEnabled", "false"),
            ("IsRfMultiDevice", "false"),
        ],
        RequiredAssociationFormatBytes = null,
        AssociationFormatSource = "caller (--association-format)",
        AssociationFormatReason = "ETS reads the association table record width from the device online; it is not part of the project or product data",
        ProgramIdCarrier = ProgramIdCarrier.WriteProp,
        ProgramIdObjectIndex = 4,
        ProgramIdSource = "InlineData of the final LdCtrlWriteProp ObjIdx=4 PropId=13 StartElement=1 Count=1 (patched by ETS PatchApplicationProgramIdTask)",
        SecondProgramIdObjectIndex = 5,
        SecondProgramIdSource = "InlineData of the final LdCtrlWriteProp ObjIdx=5 PropId=13 StartElement=1 Count=1 (MV-07B0 resource PeiprogId, patched by ETS PatchApplicationProgramIdTask for the second application program)",
        FirstAppObjectIndex = 6,
        NotComparableOffline = ReferencePackageWriter.NotComparableOffline,
    };

    /// <summary>
    /// MV-0705 records DynamicManagement with any value, supports the memory verify mode, and uses
    /// the notes without memory-mapped load controls.
    /// </summary>
    public static readonly ReferenceProfile System7 = BimM112(
        "knx-system7-0705-tp1-full",
        "MV-0705",
        "MV-0705, BimM112, ProductProcedure, non-secure, one application program, any PeiType",
        "passed on values reported by ETS (ReferenceProfiles.System7.Violations)",
        true,
        System7NotComparable(memoryMappedLoadControls: false),
        recordsDynamicManagement: true);

    /// <summary>
    /// MV-0701 differs from MV-0705 in three flags: DynamicManagement must be "false", the memory
    /// verify mode is not supported, and the notes describe memory-mapped load controls.
    /// </summary>
    public static readonly ReferenceProfile System7Mv0701 = BimM112(
        "knx-system7-0701-tp1-full",
        "MV-0701",
        "MV-0701, BimM112, ProductProcedure, non-secure, one application program, any PeiType",
        "passed on values reported by ETS (ReferenceProfiles.System7Mv0701.Violations)",
        false,
        System7NotComparable(memoryMappedLoadControls: true),
        recordsDynamicManagement: false);

    /// <summary>
    /// Reads the program id from memory image bytes 0x104..0x107 instead of from load-control
    /// nodes.
    /// </summary>
    public static readonly ReferenceProfile System1 = new ReferenceProfile
    {
        Id = "knx-system1-0012-tp1-full",
        MaskVersionId = "MV-0012",
        ManagementModel = "Bcu1",
        Summary = "MV-0012, Bcu1, DefaultProcedure, non-secure, one application program, any PeiType",
        RequirementPhrase = "the profile knx-system1-0012-tp1-full",
        CheckDescription = "passed on values reported by ETS (ReferenceProfiles.System1.Violations)",
        ApplicationProgramRequirements =
        [
            ("MaskVersionId", "MV-0012"),
            ("LoadProcedureStyle", "DefaultProcedure"),
            ("IsSecureEnabled", "false"),
            ("IsIPEnabled", "false"),
            ("IsRfMultiDevice", "false"),
        ],
        ReportedEmptyApplicationProgramValues = ["Ets3HawkPlugin", "Ets4HawkPlugin"],
        RecordedApplicationProgramValuesList = [("PeiType", "peiType")],
        ReportedNullDetails = ["CouplerCapabilities"],
        DetailRequirements = LegacyOptionsFalse,
        RecordedDetailValues = ["GroupCommunicationPartProperties.DynamicManagement"],
        RequiredAssociationFormatBytes = 2,
        AssociationFormatSource = "caller (--association-format), which must be 2 for this profile",
        AssociationFormatReason = "ETS fixes the association record width of this mask to 2 bytes and reads nothing from the device: DeviceProfileInformation.MayHave4ByteAssociationTableEntries is true only for the GroupAssociationTable flavour AssociationTable_SystemB, MV-0012 has AssociationTable_Bcu1",
        ProgramIdCarrier = ProgramIdCarrier.ImageMemory,
        ProgramIdAddress = 0x104,
        ProgramIdLength = 4,
        ProgramIdSource = "the bytes 260..263 of the final StandardMemory image segment (master data resource ApplicationId of MV-0012: StandardMemory 260, length 4; ETS PatchApplicationProgramIdTask copies the id into the image and sets the mask to FF); null when the image does not cover them with mask FF",
        SupportsMemoryVerifyMode = false,
        NotComparableOffline = System1NotComparable(),
    };

    /// <summary>
    /// Order matters, because ById and ForMask return the first match; the four MaskVersionIds are
    /// all different.
    /// </summary>
    public static IReadOnlyList<ReferenceProfile> All { get; } = new[] { SystemB, System7, System7Mv0701, System1 };

    /// <summary>
    /// Exact, case-sensitive match on Id; returns null for an unknown id.
    /// </summary>
    public static ReferenceProfile? ById(string id) => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// A null mask matches none of the four profiles, since each has a non-null MaskVersionId, so
    /// it returns null.
    /// </summary>
    public static ReferenceProfile? ForMask(string? maskVersionId) => All.FirstOrDefault(p => string.Equals(p.MaskVersionId, maskVersionId, StringComparison.Ordinal));

    /// <summary>
    /// Always sets violations. When a profile is found, the list is its full check result and may
    /// be empty; otherwise the list holds one message and the method returns null.
    /// </summary>
    public static ReferenceProfile? Resolve(EtsObservation observation, out List<string> violations)
    {
        if (observation is null) throw new ArgumentNullException(nameof(observation));
        var maskVersionId = ValueRendering.Find(observation.ApplicationProgramData, "MaskVersionId");
        var profile = ReferenceProfiles.ForMask(maskVersionId);
        if (profile is not null)
        {
            violations = profile.Violations(observation);
            return profile;
        }
        // Builds the hint listed in the message, e.g. "MV-07B0: knx-systemb-07b0-tp1-full;
        // MV-0705: knx-system7-0705-tp1-full; ...".
        var known = string.Join("; ", All.Select(p => p.MaskVersionId + ": " + p.Id));
        violations = new List<string>
        {
            maskVersionId is null
                ? "ApplicationProgramData.MaskVersionId was not reported by ETS (a reference profile requires one of " + known + ")"
                : "ApplicationProgramData.MaskVersionId is '" + maskVersionId + "', outside every reference profile (" + known + ")"
        };
        return null;
    }

    /// <summary>
    /// Builds a profile for the BimM112 management model, using ProductProcedure and program id
    /// object 3 for every mask passed in.
    /// </summary>
    private static ReferenceProfile BimM112(string id, string mask, string summary, string check, bool supportsMemoryVerifyMode, IReadOnlyList<KeyValuePair<string, string>> notComparable, bool recordsDynamicManagement)
    {
        return new ReferenceProfile
        {
            Id = id,
            MaskVersionId = mask,
            ManagementModel = "BimM112",
            Summary = summary,
            RequirementPhrase = "the profile " + id,
            CheckDescription = check,
            ApplicationProgramRequirements =
            [
                ("MaskVersionId", mask),
                ("LoadProcedureStyle", "ProductProcedure"),
                ("IsSecureEnabled", "false"),
                ("IsIPEnabled", "false"),
                ("IsRfMultiDevice", "false"),
            ],
            ReportedEmptyApplicationProgramValues = ["Ets3HawkPlugin", "Ets4HawkPlugin"],
            RecordedApplicationProgramValuesList = [("PeiType", "peiType")],
            ReportedNullDetails = ["CouplerCapabilities"],
            DetailRequirements = recordsDynamicManagement
                ? LegacyOptionsFalse
                : new[] { ("GroupCommunicationPartProperties.DynamicManagement", "false") }.Concat(LegacyOptionsFalse).ToArray(),
            RecordedDetailValues = recordsDynamicManagement
                ? ["GroupCommunicationPartProperties.DynamicManagement"]
                : [],
            RequiredAssociationFormatBytes = 2,
            AssociationFormatSource = "caller (--association-format), which must be 2 for this profile",
            AssociationFormatReason = "ETS fixes the association record width of this mask to 2 bytes and reads nothing from the device: DeviceProfileInformation.MayHave4ByteAssociationTableEntries is true only for the GroupAssociationTable flavour AssociationTable_SystemB, " + mask + " has AssociationTable_M112, and DeviceManagement.IdentifyDeviceAsync then creates the descriptor with has4ByteAssociationTableEntries false (research/ets6/DOWNLOAD_EXECUTION.md section 1.4)",
            ProgramIdCarrier = ProgramIdCarrier.WritePropAndTaskSegment,
            ProgramIdObjectIndex = 3,
            ProgramIdSource = "the one value of the ETS program id carriers of the master data resource ApplicationId (" + mask + ": object 3 PID 13): InlineData of a final LdCtrlWriteProp ObjIdx=3 PropId=13 StartElement=1 Count=1 and the ApplicationID ETS set on the final LdCtrlTaskSegment LsmIdx=3 (PatchApplicationProgramIdTask); null when ETS reported none or different values",
            SupportsMemoryVerifyMode = supportsMemoryVerifyMode,
            NotComparableOffline = notComparable,
        };
    }

    /// <summary>
    /// Copies the shared list in order, replaces the text of two keys, then appends three keys. The
    /// flag also selects which mask name the association-format text mentions: false gives MV-0705,
    /// true gives MV-0701.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> System7NotComparable(bool memoryMappedLoadControls)
    {
        var entries = new List<KeyValuePair<string, string>>();
        foreach (var entry in ReferencePackageWriter.NotComparableOffline)
        {
            // Guarded cases come first, so a key only falls through to its unguarded case when the
            // guard is false; any other key is kept unchanged.
            entries.Add(entry.Key switch
            {
                "association-format" when !memoryMappedLoadControls =>
                    Pair(entry.Key, "association table record width: for MV-0705 ETS fixes it to 2 bytes without reading the device (MayHave4ByteAssociationTableEntries is false for AssociationTable_M112); both tools get the same caller value (compared as an input)"),
                "association-format" =>
                    Pair(entry.Key, "association table record width: for MV-0701 ETS fixes it to 2 bytes without reading the device (MayHave4ByteAssociationTableEntries is false for AssociationTable_M112); both tools get the same caller value (compared as an input)"),
                "load-state.buffer" when memoryMappedLoadControls =>
                    Pair(entry.Key, "memory-mapped load state machines (MV-0701 PropertyMappedLsms=0, DeviceProfileInformation.HasMemoryMappedLoadControls): DeviceManagement.WriteLoadControlAsync writes (transition | lsm<<4) and the control data to the LoadControl_M112 resource at memory 0x0104 and polls the load status resource (0xB6EA + lsm - 1) with a 2 s limit at execution (research/ets6/DOWNLOAD_EXECUTION.md section 5.3, IL_03d2, IL_046d); the event and the 9 control bytes of each node are compared"),
                "load-state.buffer" =>
                    Pair(entry.Key, "the load-state control write (event and 9 bytes of control data of Load/Unload/LoadCompleted/AbsSegment/TaskSegment) and the expected load states are built by DeviceManagement.WriteLoadControlAsync at execution from the mask's load control resources"),
                _ => entry,
            });
        }
        // Appended after the copied entries, so these three always come last in the list.
        entries.Add(Pair("absolute-write.verify-mode", "device auto-verify, read-back or optimistic write of the memory write ETS issues after an LdCtrlAbsSegment: WriteMem.GetWriteOptions decides at execution from EnableOptimisticWrite, EnableMemoryAutoVerify and the master data VerifyMode; only its Verify flag (always true) is offline"));
        entries.Add(Pair("absolute-write.raw-size", "ETS WriteBase clamps the Size of that memory write to the image segment containing Address at execution; the comparator compares the clamped length and shows the raw Size"));
        entries.Add(Pair("compare-property.device-value", "LdCtrlCompareProp reads the property type and value from the device at execution (DeviceManagement.GetPropertyTypeByIndexAsync, ReadResourceAsync) and compares them with InlineData, Mask and Range; a mismatch stops the download"));
        return entries;
    }

    /// <summary>
    /// A fixed list of five entries, not derived from the shared writer list as the System7 notes
    /// are.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> System1NotComparable()
    {
        return new[]
        {
            Pair("association-format", "association table record width: for MV-0012 ETS fixes it to 2 bytes without reading the device (MayHave4ByteAssociationTableEntries is false for AssociationTable_Bcu1); both tools get the same caller value (compared as an input)"),
            Pair("absolute-write.raw-size", "ETS WriteBase clamps the Size of an LdCtrlWriteMem without InlineData to the image segment containing Address at execution; the comparator compares the clamped length and shows the raw Size"),
            Pair("read-memory.data", "LdCtrlLoadImageMem reads the memory range from the device at execution and merges it into the image ETS uses for the following writes"),
            Pair("compare-memory.device-value", "LdCtrlCompareMem reads the memory range from the device at execution and compares it with InlineData, Mask and Range; a mismatch stops the download"),
            Pair("map-error.runtime-lookup", "error mappings take effect only when a device returns an error during execution"),
        };
    }

    /// <summary>
    /// Shortens the many KeyValuePair constructions in the note lists above.
    /// </summary>
    private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);
}
