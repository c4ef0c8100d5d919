/*
 * Turns one recorded observation of a device-image run into a package: a sorted map from
 * package-relative file names to bytes, which Write or WriteFailure then put on disk.
 * CreateArtifacts runs in a fixed order. It validates the observation, scrubs secrets from it, and
 * copies each image segment into numbered data and mask files. It then builds the procedure and
 * raw-summary JSON, then the diagnostics, and last the manifest. The manifest must come last
 * because it hashes the files already in the map and is then sealed with a SHA-256 of itself. A
 * final leak scan over every artifact can still reject the whole package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace EtsReference.Format {
  /// <summary>
  /// Holds no mutable state: every member is a constant, a readonly table or regex, or a static
  /// method, so calls from several threads share nothing that changes.
  /// </summary>
  public static class ReferencePackageWriter {
    /// <summary>
    /// Written as the "format" member at the top of the manifest, procedure, raw summary and
    /// diagnostics documents alike.
    /// </summary>
    public const string FormatVersion = "ets-reference/1";

    /// <summary>
    /// These names are keys in the artifact map and also file names in the output directory;
    /// PrepareDirectory deletes exactly these four before a new package or failure log is written.
    /// </summary>
    public const string ManifestFile = "manifest.json";
    public const string ProcedureFile = "load-procedure.json";
    public const string RawSummaryFile = "raw-summary.json";
    public const string DiagnosticsFile = "diagnostics.json";
    /// <summary>
    /// Segment files are stored under keys of the form "image/NN-stem.data.bin"; PrepareDirectory
    /// uses this name to find and clear old segment files.
    /// </summary>
    public const string ImageDirectory = "image";

    // The ETS implementation entry the oracle executes.
    public const string EntryPoint =
      "Knx.Ets.Hawk.Impl.DeviceImage.CreateImage(" +
      "object deviceInstance, string targetMaskVersion, " +
      "bool has4ByteAssociationTableEntries, Knx.Ets.Hawk.DeviceAccessType deviceAccess, " +
      "Knx.Ets.Hawk.LoadDeviceOptions options)";

    // The manifest field that seals the manifest: it declares the SHA-256 of the manifest with this value zeroed.
    public const string ManifestSelfHashName = "manifestSha256";

    /// <summary>
    /// Emitted in the manifest's "research" object, which only exists for partial downloads or runs
    /// that accepted a secure program.
    /// </summary>
    public const string ResearchDocument = "research/ets6/PARTIAL_AND_SECURE_IMAGES.md";
    // The ETS type, namespace and method names below are product identifiers.
    public const string ProtectedKeyPath =
      "Knx.Ets.Common.Security.KeyProviderHelper.GetKeyProvidersForPassword(password); " +
      "IProjectConversionService.ExtractProtectedProjectExportToTemporaryDirectory(project, keyProviders, TempFolder); " +
      "IProjectConversionService.GetDataStoreForTempDirectory(TempFolder); " +
      "ProjectCollection.Import(dataStore, ..., " +
      "accessKey: keyProviders.OfType<IAccessKeyProvider>().First(), ...); " +
      "Project.CheckAccess(keyProviders, keepAccessKey: true); " +
      "Project.Open(acceptedKey)";

    /// <summary>
    /// Written as the "source" of the etsHostEncoding object, which WriteProvenance emits only when
    /// the observation carries a host code page.
    /// </summary>
    public const string HostEncodingSource =
      "System.Text.Encoding.Default of the dumper process, in which the ETS pipeline runs (.NET Framework 4.8: the Windows ANSI " +
      "code page of the host); ETS ParameterFormatter.Apply encodes text parameters with it when neither the product " +
      "(TextParameterEncoding) nor the project (ProjectInformation/@CodePage) names an encoding";

    /// <summary>
    /// Each entry pairs a field key with the reason its value is only settled while talking to a
    /// real device; WriteNotComparable renders such pairs as field/reason objects.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> NotComparableOffline =
      new[] {
        Pair("association-format",
             "association table record width: ETS reads the PID_TABLE type of interface object 2 from the device (DeviceManagement.DetermineAssociationTableEntrySizeAsync); " +
             "supplied by the caller for both tools"),
        Pair("write-memory.verify-mode",
             "device auto-verify versus read-back: WriteRelMem.GetWriteOptions decides at execution from EnableMemoryAutoVerify / master data feature VerifyMode; only the Verify flag of the node is offline"),
        Pair("write-memory.raw-size",
             "ETS WriteBase clamps Size to the image segment at execution; the comparator compares the clamped length (rule M-WRITE) and shows the raw Size for information"),
        Pair("write-property.length",
             "count x element size of the property descriptor that ETS reads from the device at execution"),
        Pair("load-state.buffer", "PID 5 load-state control buffer and the expected load states are built by DeviceManagement.WriteLoadControlAsync at execution"),
        Pair("allocate-segment.fill-optimization", "which bytes equal to Fill are skipped after a Mode=1 allocation (LoadControlContext.OptimizeWrite at execution)"),
        Pair("read-property.data", "LoadImageProp reads the property (download stamp) from the device"),
        Pair("map-error.runtime-lookup", "error mappings take effect only when a device returns an error during execution"),
      };

    /// <summary>
    /// Keeps the table above compact; nothing else is done with the key or value.
    /// </summary>
    private static KeyValuePair<string, string> Pair(string key, string value) {
      return new KeyValuePair<string, string>(key, value);
    }

    /// <summary>
    /// Sixty-four '0' characters, the length of a hex SHA-256; WriteManifest writes it as the
    /// self-hash placeholder, and sealing and checking splice it back in before hashing.
    /// </summary>
    private static readonly string ZeroHash = new string('0', 64);
    /// <summary>
    /// Matches "manifestSha256" : "&lt;64 lowercase hex digits&gt;" with any whitespace around the
    /// colon; group 1 is the digits alone, so its Index is where the hash is spliced. Uppercase hex
    /// or a value of another length is not matched.
    /// </summary>
    private static readonly Regex ManifestSelfHash =
      new Regex("\"" + ManifestSelfHashName + "\"\\s*:\\s*\"([0-9a-f]{64})\"", RegexOptions.CultureInvariant);

    /// <summary>
    /// Deterministic identifier of the package: the SHA-256 over every artifact except diagnostics (an environment log whose
    /// paths and timing are not reproducible) and the manifest itself (which declares this hash).
    /// </summary>
    public static string PackageHash(IReadOnlyDictionary<string, byte[]> artifacts) {
      // Diagnostics entries are filtered out here, and the manifest's key is passed on to
      // Hashing.PackageHash. WriteManifest calls this before the manifest is in the map.
      return Hashing.PackageHash(artifacts.Where(a => a.Key != DiagnosticsFile), ManifestFile);
    }

    /// <summary>
    /// Decodes the manifest as UTF-8 without a BOM and finds the single self-hash value. It
    /// replaces that value with zeros, hashes the result, and writes the hash in its place. Because
    /// the value is zeroed before hashing, sealing an already sealed manifest yields the same bytes
    /// again.
    /// </summary>
    public static byte[] SealManifest(byte[] manifest) {
      var text = new UTF8Encoding(false).GetString(manifest);
      var matches = ManifestSelfHash.Matches(text);
      // Zero or several matches would leave the splice point ambiguous, so the manifest is
      // rejected instead of guessed at.
      if (matches.Count != 1)
        throw new InvalidOperationException("the manifest must contain exactly one " + ManifestSelfHashName + " member");
      var match = matches[0];
      // The splice keeps every character before the captured value and every character after its
      // 64 digits, so the text keeps its length and only the value changes.
      var zeroed = text.Substring(0, match.Groups[1].Index) + ZeroHash + text.Substring(match.Groups[1].Index + 64);
      // For IsManifestSealed to find the value again, the inserted hash has to fit the regex's
      // 64-lowercase-hex form.
      var hash = Hashing.Sha256(new UTF8Encoding(false).GetBytes(zeroed));
      // The sealed bytes differ from the input only inside the 64-character value; all other text
      // is re-encoded unchanged.
      return new UTF8Encoding(false).GetBytes(
        text.Substring(0, match.Groups[1].Index) + hash + text.Substring(match.Groups[1].Index + 64));
    }

    /// <summary>
    /// True when the manifest declares the SHA-256 of itself with its own hash value replaced by '0' — the exact inverse of
    /// <see cref="SealManifest"/>, and the check a reader of a corpus package applies.
    /// </summary>
    public static bool IsManifestSealed(byte[] manifest) {
      // Mirrors SealManifest step by step, so a manifest passes only if its declared value equals
      // the hash of its zeroed form.
      var text = new UTF8Encoding(false).GetString(manifest);
      var matches = ManifestSelfHash.Matches(text);
      // Missing or repeated self-hash members make the manifest unsealed rather than raising an
      // error, unlike SealManifest.
      if (matches.Count != 1)
        return false;
      var match = matches[0];
      var zeroed = text.Substring(0, match.Groups[1].Index) + ZeroHash + text.Substring(match.Groups[1].Index + 64);
      // Ordinal comparison: a declared hash that differs from the computed one only in letter case
      // fails the check.
      return string.Equals(Hashing.Sha256(new UTF8Encoding(false).GetBytes(zeroed)), match.Groups[1].Value, StringComparison.Ordinal);
    }

    /// <summary>Builds the complete artifact map from an ETS observation; throws if the evidence is not trustworthy or a secret would reach a file.</summary>
    public static SortedDictionary<string, byte[]> CreateArtifacts(EtsObservation observation, ReferencePackageContext context) {
      // Both arguments are required; the caller gets an argument error before any validation or
      // scrubbing runs.
      if (observation == null) throw new ArgumentNullException("observation");
      if (context == null) throw new ArgumentNullException("context");

      // Every violation is collected first and thrown together, so one failed run reports all its
      // problems at once.
      var violations = Validate(observation, context);
      if (violations.Count > 0)
        throw new ReferencePackageException(violations);

      // No secret may remain in the observation that flows into the package.
      context.Secrets.ScrubDiagnostics(observation);

      // The profile's own violations are discarded here because Validate already added them and
      // threw if there were any.
      var profile = ReferenceProfiles.Resolve(observation, out _);

      // Ordinal key order makes iteration, and therefore writing and hashing, independent of
      // culture and insertion order.
      var artifacts = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
      var manifestSegments = new List<(int Index, ObservedSegment Segment, SegmentLocation Location, string DataFile, string MaskFile)>();
      // Segment i gets a two-digit minimum index prefix: segment 3 becomes
      // "image/03-<stem>.data.bin", segment 120 becomes "image/120-…", which PrepareDirectory's
      // two-or-more-digit pattern still recognises.
      for (int i = 0; i < observation.Segments.Count; i++) {
        var segment = observation.Segments[i];
        var location = SegmentLocation.FromEts(segment.AddressSpace, segment.InterfaceObjectRef, segment.Occurrence, segment.PropertyId, segment.StartAddress, segment.PtrResource);
        var stem = "image/" + i.ToString("D2", CultureInfo.InvariantCulture) + "-" + location.FileStem;
        var dataFile = stem + ".data.bin";
        // The artifact gets its own copy of the array, so later changes to the observation's
        // segment bytes do not alter what is written or hashed.
        artifacts[dataFile] = (byte[])segment.Data.Clone();
        string maskFile = null;
        // Validate has already ensured any mask has the same length as its data, so the mask file
        // lines up byte for byte with the data file.
        if (segment.Mask != null) {
          maskFile = stem + ".mask.bin";
          artifacts[maskFile] = (byte[])segment.Mask.Clone();
        }
        manifestSegments.Add((i, segment, location, dataFile, maskFile));
      }
      // Procedure and raw summary must be in the map before the manifest is built: WriteManifest
      // reads files[ProcedureFile] and files[RawSummaryFile] and would throw on a missing key.
      artifacts[ProcedureFile] = WriteProcedure(observation);
      artifacts[RawSummaryFile] = WriteRawSummary(observation, profile);
      // Diagnostics are built with no errors, so their "success" flag mirrors observation.Success,
      // which Validate required to be true.
      artifacts[DiagnosticsFile] = WriteDiagnostics(observation, context, Array.Empty<string>());
      // The manifest is written with the zero placeholder and sealed immediately, so the map never
      // holds an unsealed manifest.
      artifacts[ManifestFile] = SealManifest(WriteManifest(observation, context, profile, manifestSegments, artifacts));

      // The scan runs over every finished artifact, the sealed manifest included; on any hit the
      // map is discarded and nothing reaches disk.
      var leaks = context.Secrets.FindLeaks(artifacts);
      if (leaks.Count > 0)
        throw new ReferencePackageException(
          new[] { "the project password (or a key ETS derived from it) occurs in " + string.Join(", ", leaks) + "; the package is not written so that no secret reaches a file" });

      return artifacts;
    }

    /// <summary>Diagnostics of a failed run, written after the ETS pipeline did not produce a usable observation.</summary>
    public static byte[] CreateFailureDiagnostics(EtsObservation observation, ReferencePackageContext context, IEnumerable<string> errors) {
      // Errors are redacted before being passed in and again inside WriteDiagnostics, which also
      // redacts steps, log entries, warnings and trace lines.
      context.Secrets.ScrubDiagnostics(observation);
      var bytes = WriteDiagnostics(observation, context, errors.Select(e => context.Secrets.Redact(e)).ToList());
      // A log that somehow still contains the secret must not be written at all.
      if (context.Secrets.ContainsSecret(bytes))
        return WriteDiagnostics(null, context, new[] { "the run failed; its log contained a secret value and was withheld" });
      return bytes;
    }

    /// <summary>
    /// Clears the previous package first, then writes each key as a path below the output
    /// directory, turning '/' into the platform separator and creating the image subdirectory as
    /// needed.
    /// </summary>
    public static void Write(IReadOnlyDictionary<string, byte[]> artifacts, string outputDirectory) {
      PrepareDirectory(outputDirectory);
      foreach (var artifact in artifacts) {
        var destination = Path.Combine(outputDirectory, artifact.Key.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        File.WriteAllBytes(destination, artifact.Value);
      }
    }

    /// <summary>
    /// After clearing, only diagnostics.json is written, so a failed run leaves no manifest that a
    /// reader could take for a valid package.
    /// </summary>
    public static void WriteFailure(byte[] diagnostics, string outputDirectory) {
      PrepareDirectory(outputDirectory);
      File.WriteAllBytes(Path.Combine(outputDirectory, DiagnosticsFile), diagnostics);
    }

    /// <summary>
    /// Creates the directory if needed and deletes only names this writer produces, so a new write
    /// never mixes with files from an older package.
    /// </summary>
    private static void PrepareDirectory(string outputDirectory) {
      Directory.CreateDirectory(outputDirectory);
      // A partial old package must not survive next to a new manifest.
      foreach (var name in new[] { ManifestFile, ProcedureFile, RawSummaryFile, DiagnosticsFile }) {
        var path = Path.Combine(outputDirectory, name);
        if (File.Exists(path)) File.Delete(path);
      }
      var images = Path.Combine(outputDirectory, ImageDirectory);
      if (!Directory.Exists(images)) return;
      // Only files the writer would overwrite are removed; anything else that shares the directory is left untouched.
      var own = new Regex(@"^\d{2,}-[A-Za-z0-9-]+\.(data|mask)\.bin$", RegexOptions.CultureInvariant);
      foreach (var path in Directory.GetFiles(images, "*.bin").Where(path => own.IsMatch(Path.GetFileName(path))))
        File.Delete(path);
    }

    /// <summary>
    /// Never throws for bad content; it returns the full list of problems, and an empty list means
    /// the observation may be packaged.
    /// </summary>
    private static List<string> Validate(EtsObservation observation, ReferencePackageContext context) {
      var violations = new List<string>();
      if (!observation.Success) violations.Add("the ETS observation is not successful");
      if (observation.Segments.Count == 0) violations.Add("ETS returned no image segment");
      if (observation.Nodes.Count == 0) violations.Add("ETS returned no load procedure node");
      if (string.IsNullOrEmpty(observation.ApplicationProgramId)) violations.Add("ETS reported no application program id");
      if (string.IsNullOrEmpty(observation.TargetMaskVersion)) violations.Add("the target mask version is missing");
      foreach (var segment in observation.Segments) {
        // Mask and data must have equal lengths because the mask describes the data byte by byte.
        if (segment.Mask != null && segment.Mask.Length != segment.Data.Length)
          violations.Add(string.Format(CultureInfo.InvariantCulture, "ETS segment {0}: mask length {1} differs from data length {2}",
            segment.EtsLocationText, segment.Mask.Length, segment.Data.Length));
      }
      // Segments are grouped by the same location key the manifest uses; a key shared by three
      // segments still yields a single violation.
      var locations = observation.Segments.GroupBy(s => SegmentLocation.FromEts(s.AddressSpace, s.InterfaceObjectRef, s.Occurrence, s.PropertyId, s.StartAddress, s.PtrResource).Key);
      foreach (var duplicate in locations.Where(g => g.Count() > 1))
        violations.Add("two ETS segments share the location " + duplicate.Key);
      // Only 2 or 4 are accepted because the manifest maps 4 to "FourByte" and every other value
      // to "TwoByte".
      if (context.AssociationFormatBytes != 2 && context.AssociationFormatBytes != 4)
        violations.Add("association format must be 2 or 4");
      // "ets-runtime" evidence is checked against the preload hash; "synthetic-test-fixture"
      // passes without provenance checks; any other kind is a violation.
      if (context.ProvenanceKind == "ets-runtime") {
        violations.AddRange(Provenance.Violations(observation, context.PreloadSha256));
      } else if (context.ProvenanceKind != "synthetic-test-fixture") {
        violations.Add("unknown provenance kind '" + context.ProvenanceKind + "'");
      }

      List<string> profileViolations;
      var profile = ReferenceProfiles.Resolve(observation, out profileViolations);
      violations.AddRange(profileViolations);
      // When no profile resolves, the association-format check is skipped and only the profile
      // resolver's own violations remain.
      var associationViolation = profile == null ? null : profile.AssociationFormatViolation(context.AssociationFormatBytes);
      if (associationViolation != null) violations.Add(associationViolation);
      return violations;
    }

    /// <summary>
    /// Member order follows the call order below, which keeps the canonical bytes stable;
    /// packageSha256 and the zeroed self-hash come last.
    /// </summary>
    private static byte[] WriteManifest(EtsObservation observation, ReferencePackageContext context, ReferenceProfile profile,
        List<(int Index, ObservedSegment Segment, SegmentLocation Location, string DataFile, string MaskFile)> segments,
        SortedDictionary<string, byte[]> files) {
      return CanonicalJson.Write(w => {
        w.StartObject();
        w.String("format", FormatVersion);
        w.StartObject("tool"); w.String("name", context.ToolName); w.String("version", context.ToolVersion); w.EndObject();
        WriteProvenance(w, observation, context);
        w.StartArray("inputs");
        foreach (var input in context.Inputs) {
          w.StartObject(); w.String("role", input.Role); w.String("name", input.Name); w.String("sha256", input.Sha256); w.EndObject();
        }
        // The derived record is appended inside the "inputs" array, after the caller-declared
        // inputs.
        if (observation.DerivedInput != null) {
          WriteDerivedInput(w, observation.DerivedInput, context);
        }
        w.EndArray();
        WriteProtection(w, observation);
        w.StartObject("device");
        w.String("requested", context.RequestedDevice);
        w.String("id", observation.DeviceId);
        w.String("individualAddress", observation.DeviceIndividualAddress);
        w.String("name", observation.DeviceName);
        w.EndObject();
        w.StartObject("applicationProgram");
        w.String("id", observation.ApplicationProgramId);
        // ID fields arrive as decimal text and are shown as zero-padded hex: "131" with 4 digits
        // becomes "0083"; non-numeric text gives null.
        w.String("manufacturerId", Hex(ValueRendering.Find(observation.ApplicationProgramIdFields, "ManufacturerId"), 4));
        w.String("applicationNumber", Hex(ValueRendering.Find(observation.ApplicationProgramIdFields, "DeviceType"), 4));
        w.String("applicationVersion", Hex(ValueRendering.Find(observation.ApplicationProgramIdFields, "Version"), 2));
        w.String("name", ValueRendering.Find(observation.ApplicationProgramData, "Name"));
        w.String("maskVersionId", ValueRendering.Find(observation.ApplicationProgramData, "MaskVersionId"));
        w.String("loadProcedureStyle", ValueRendering.Find(observation.ApplicationProgramData, "LoadProcedureStyle"));
        w.String("isSecureEnabled", ValueRendering.Find(observation.ApplicationProgramData, "IsSecureEnabled"));
        w.String("secondApplicationProgramId", observation.SecondApplicationProgramId);
        // Attribute values the profile records in addition to the observed ones.
        foreach (var (etsName, attribute) in profile.RecordedApplicationProgramValues)
          w.String(attribute, ValueRendering.Find(observation.ApplicationProgramData, etsName));
        w.String("programIdBytes", profile.ProgramIdBytes(observation));
        w.String("programIdSource", profile.ProgramIdSource);
        w.EndObject();
        // The second program's details get their own object only when its ID is non-empty; the ID
        // member above is written either way.
        if (!string.IsNullOrEmpty(observation.SecondApplicationProgramId)) {
          w.StartObject("applicationProgram2");
          w.String("id", observation.SecondApplicationProgramId);
          w.String("manufacturerId", Hex(ValueRendering.Find(observation.SecondApplicationProgramIdFields, "ManufacturerId"), 4));
          w.String("applicationNumber", Hex(ValueRendering.Find(observation.SecondApplicationProgramIdFields, "DeviceType"), 4));
          w.String("applicationVersion", Hex(ValueRendering.Find(observation.SecondApplicationProgramIdFields, "Version"), 2));
          w.String("name", ValueRendering.Find(observation.SecondApplicationProgramData, "Name"));
          w.String("maskVersionId", ValueRendering.Find(observation.SecondApplicationProgramData, "MaskVersionId"));
          w.String("loadProcedureStyle", ValueRendering.Find(observation.SecondApplicationProgramData, "LoadProcedureStyle"));
          w.String("isSecureEnabled", ValueRendering.Find(observation.SecondApplicationProgramData, "IsSecureEnabled"));
          w.String("programIdBytes", profile.SecondProgramIdBytes(observation));
          w.String("programIdSource", profile.SecondProgramIdSource);
          w.EndObject();
        }
        w.StartObject("mask");
        w.String("id", observation.TargetMaskVersion);
        w.String("version", Hex(ValueRendering.Find(observation.MaskVersionData, "Version"), 4));
        w.String("name", ValueRendering.Find(observation.MaskVersionData, "Name"));
        w.String("managementModel", ValueRendering.Find(observation.MaskVersionData, "ManagementModel"));
        w.String("mediumType", ValueRendering.Find(observation.MaskVersionData, "MediumTypeID"));
        w.EndObject();
        w.StartObject("profile");
        w.String("id", profile.Id);
        w.String("check", profile.CheckDescription);
        w.EndObject();
        w.StartObject("options");
        // The download is full unless the record names a partial load option.
        w.String("download", LoadOptionsChoice.IsPartial(observation.LoadOptionsChoiceName) ? "partial" : "full");
        w.String("accessType", observation.AccessType);
        w.String("loadDeviceOptions", observation.LoadDeviceOptions);
        // Rendered as eight uppercase hex digits: a value of 5 becomes "00000005".
        w.String("loadDeviceOptionsValue", observation.LoadDeviceOptionsValue.ToString("X8", CultureInfo.InvariantCulture));
        w.String("associationFormat", context.AssociationFormatBytes == 4 ? "FourByte" : "TwoByte");
        w.Boolean("has4ByteAssociationTableEntries", observation.Has4ByteAssociationTableEntries);
        w.String("targetMaskVersion", observation.TargetMaskVersion);
        w.String("imageBuildOptionsSource", "the arguments passed to DeviceImage.CreateImage; ETS converts them to InternalLoadDeviceOptions itself");
        w.EndObject();
        // A full download that does not accept a secure program writes no "research" member at
        // all.
        if (LoadOptionsChoice.IsPartial(observation.LoadOptionsChoiceName) || observation.AcceptSecureProgram) {
          w.StartObject("research");
          w.String("document", ResearchDocument);
          if (LoadOptionsChoice.IsPartial(observation.LoadOptionsChoiceName)) {
            w.String("loadOptions", observation.LoadOptionsChoiceName);
            w.String("loadOptionsMeaning", LoadOptionsChoice.MeaningOf(observation.LoadOptionsChoiceName));
          }
          w.Boolean("acceptSecureProgram", observation.AcceptSecureProgram);
          w.String("note", "ETS's own output of a research run; not a full-download reference of the profile (see the document)");
          w.EndObject();
        }
        // Holds one entry, the association format, which is supplied by the caller rather than
        // observed.
        w.StartArray("deviceDerivedInputs");
        w.StartObject();
        w.String("name", "associationFormat"); w.String("value", context.AssociationFormatBytes == 4 ? "FourByte" : "TwoByte");
        w.String("source", profile.AssociationFormatSource); w.String("reason", profile.AssociationFormatReason);
        w.EndObject();
        w.EndArray();
        // Uses the resolved profile's list rather than the NotComparableOffline table of this
        // class.
        WriteNotComparable(w, profile.NotComparableOffline);
        w.StartObject("result"); w.Number("requiredApduLength", observation.RequiredApduLength); w.EndObject();
        w.StartArray("imageSegments");
        foreach (var entry in segments) {
          w.StartObject();
          w.Number("index", entry.Index);
          w.String("semanticKey", entry.Location.Key);
          w.String("space", entry.Location.Space);
          w.Number("objectIndex", entry.Location.ObjectIndex);
          w.Number("propertyId", entry.Location.PropertyId);
          w.Number("offset", entry.Location.Offset);
          w.String("classification", entry.Location.Classification);
          w.StartObject("etsLocation");
          w.String("addressSpace", entry.Segment.AddressSpace);
          w.Number("interfaceObjectRef", entry.Segment.InterfaceObjectRef);
          w.Number("occurrence", entry.Segment.Occurrence);
          w.Number("propertyId", entry.Segment.PropertyId);
          w.Number("startAddress", entry.Segment.StartAddress);
          w.Number("ptrResource", entry.Segment.PtrResource);
          w.EndObject();
          // "length" is the count of bytes actually stored in the data file, while "etsSize" is
          // the Size that was reported; the two are recorded separately.
          w.Number("length", entry.Segment.Data.Length);
          w.Number("etsSize", entry.Segment.Size);
          w.String("dataFile", entry.DataFile);
          w.String("dataSha256", Hashing.Sha256(entry.Segment.Data));
          // `absent` means ETS exposed no byte-level update mask for the segment — not that every byte is updateable, which
          // is what an explicit mask containing only 0xFF would express.
          w.String("mask", entry.Segment.Mask == null ? "absent" : "explicit");
          if (entry.MaskFile != null) {
            w.String("maskFile", entry.MaskFile);
            w.String("maskSha256", Hashing.Sha256(entry.Segment.Mask));
          }
          w.EndObject();
        }
        w.EndArray();
        w.StartObject("loadProcedure");
        w.String("file", ProcedureFile);
        w.Number("nodes", observation.Nodes.Count);
        // These hashes cover the bytes already in the map, which is why CreateArtifacts adds these
        // files before building the manifest.
        w.String("sha256", Hashing.Sha256(files[ProcedureFile]));
        w.EndObject();
        w.StartObject("rawSummary");
        w.String("file", RawSummaryFile);
        w.String("sha256", Hashing.Sha256(files[RawSummaryFile]));
        w.EndObject();
        w.StartObject("diagnostics");
        w.String("file", DiagnosticsFile);
        w.Boolean("hashed", false);
        w.String("note", "run log (steps, warnings, licensing state, trace); environment-dependent and therefore not part of the deterministic package hash");
        w.EndObject();
        // Computed over the map as it stands: diagnostics are filtered out and the manifest is not
        // yet in it.
        w.String("packageSha256", PackageHash(files));
        // Placeholder of zeros; SealManifest overwrites it with the manifest's own hash.
        w.String(ManifestSelfHashName, ZeroHash);
        w.EndObject();
      });
    }

    /// <summary>
    /// When no input has the role "project", the derivedFrom name and sha256 are written from null
    /// values.
    /// </summary>
    private static void WriteDerivedInput(CanonicalJson w, DerivedInputRecord derived, ReferencePackageContext context) {
      // The role "project" stays with the protected archive; this extra record identifies the derived cleartext view by
      // digest, length and per-entry identity, so that a reader relocating a local copy can verify it offline.
      var protectedProject = context.Inputs.FirstOrDefault(i => i.Role == "project");
      w.StartObject();
      w.String("role", "derivedProject");
      w.String("name", derived.FileName);
      w.String("sha256", derived.Sha256);
      w.String("kind", "ets-decrypted-local-comparison-input");
      w.Number("length", derived.Length);
      w.StartObject("derivedFrom");
      w.String("role", "project"); w.String("name", protectedProject?.Name); w.String("sha256", protectedProject?.Sha256);
      w.EndObject();
      w.String("method", derived.Method);
      w.String("purpose", "local ETS-versus-ETStoMac comparison only; written outside every git working tree and deleted after the run");
      w.StartArray("entries");
      // Entries are sorted by path ordinally so the manifest bytes do not depend on the order they
      // were recorded in.
      foreach (var entry in derived.Entries.OrderBy(e => e.Path, StringComparer.Ordinal)) {
        w.StartObject(); w.String("path", entry.Path); w.String("sha256", entry.Sha256); w.Number("length", entry.Length); w.EndObject();
      }
      w.EndArray();
      w.EndObject();
    }

    /// <summary>
    /// Protected project IDs are sorted for stable output, while key provider types keep their
    /// recorded order.
    /// </summary>
    private static void WriteProtection(CanonicalJson w, EtsObservation observation) {
      var protection = observation.Protection;
      w.StartObject("protection");
      w.Boolean("archivePasswordProtected", protection.ArchivePasswordProtected);
      w.StartArray("protectedProjectIds");
      foreach (var id in protection.ProtectedProjectIds.OrderBy(i => i, StringComparer.Ordinal)) w.StringValue(id);
      w.EndArray();
      w.Boolean("projectPasswordProtected", protection.ProjectPasswordProtected);
      // The key path text appears only for password-protected archives; otherwise the member is
      // written from null.
      w.String("etsKeyPath", protection.ArchivePasswordProtected ? ProtectedKeyPath : null);
      w.StartArray("keyProviderTypes"); foreach (var type in protection.KeyProviderTypes) w.StringValue(type); w.EndArray();
      w.String("extractionKeyProvider", protection.ExtractionKeyProviderType);
      w.String("importAccessKeyProvider", protection.ImportAccessKeyProviderType);
      w.String("openKeyProvider", protection.OpenKeyProviderType);
      w.String("secretPolicy", "the password is passed only to ETS APIs; it is not written, logged, hashed or used as an identifier");
      w.EndObject();
    }

    private static void WriteProvenance(CanonicalJson w, EtsObservation observation, ReferencePackageContext context) {
      w.StartObject("provenance");
      w.String("kind", context.ProvenanceKind);
      w.String("etsHostExecutable", observation.EtsHostExecutable);
      w.String("etsProductName", observation.EtsProductName);
      w.String("etsProductVersion", observation.EtsProductVersion);
      w.String("etsFileVersion", observation.EtsFileVersion);
      w.String("clrVersion", observation.RuntimeVersion);
      w.Boolean("process64Bit", observation.Is64BitProcess);
      w.String("etsDirectory", context.EtsDirectory);
      // A reader replaying an encoded-string parameter must use this host code page (ETS ParameterFormatter.Apply).
      if (observation.HostCodePage is int hostCodePage) {
        w.StartObject("etsHostEncoding");
        w.Number("codePage", hostCodePage);
        w.String("webName", observation.HostCodePageName);
        w.String("source", HostEncodingSource);
        w.EndObject();
      }
      w.String("entryPoint", EntryPoint);
      w.StartArray("methodPath"); foreach (var call in observation.MethodPath) w.StringValue(call); w.EndArray();
      w.StartArray("compilerAssemblies");
      // Walks the compiler assembly names in their fixed order and writes every loaded assembly
      // whose name matches case-insensitively: a name loaded twice yields two entries, one never
      // loaded yields none.
      foreach (var name in Provenance.CompilerAssemblies)
        foreach (var assembly in observation.LoadedAssemblies.Where(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
          WriteAssembly(w, assembly, context, Array.IndexOf(Provenance.RequiredCompilerAssemblies, name) >= 0);
      w.EndArray();
      w.String("allLoadedAssemblies", "diagnostics.json (the full set depends on background work of ETS and is not part of the deterministic package)");
      w.StartArray("masterData");
      foreach (var property in observation.MasterData) WriteValue(w, property);
      w.EndArray();
      w.EndObject();
    }

    /// <summary>
    /// A null "required" leaves the member out; diagnostics pass null, the manifest always passes a
    /// value.
    /// </summary>
    private static void WriteAssembly(CanonicalJson w, LoadedAssemblyRecord assembly, ReferencePackageContext context, bool? required) {
      w.StartObject();
      w.String("name", assembly.Name);
      w.String("version", assembly.Version);
      w.String("fullName", assembly.FullName);
      w.String("location", assembly.Location);
      // A relative path is given only for assemblies loaded from the ETS directory; the absolute
      // location is kept in both cases.
      w.String("relativeToEtsDirectory", assembly.FromEtsDirectory ? RelativeTo(context.EtsDirectory, assembly.Location) : null);
      w.String("sha256", assembly.Sha256);
      w.Boolean("fromEtsDirectory", assembly.FromEtsDirectory);
      w.Boolean("globalAssemblyCache", assembly.GlobalAssemblyCache);
      w.Boolean("inMemory", assembly.InMemory);
      if (required.HasValue) w.Boolean("required", required.Value);
      w.EndObject();
    }

    private static void WriteNotComparable(CanonicalJson w, IReadOnlyList<KeyValuePair<string, string>> notComparableOffline) {
      w.StartArray("notComparableOffline");
      foreach (var entry in notComparableOffline) {
        w.StartObject(); w.String("field", entry.Key); w.String("reason", entry.Value); w.EndObject();
      }
      w.EndArray();
    }

    /// <summary>
    /// Nodes are written in observation order, each with its index, the attributes parsed from its
    /// XML, and the raw XML itself.
    /// </summary>
    private static byte[] WriteProcedure(EtsObservation observation) {
      return CanonicalJson.Write(w => {
        w.StartObject();
        w.String("format", FormatVersion);
        w.String("source", "Knx.Ets.Hawk.Impl.DeviceImageResult.Procedure: final LoadProcedure after FinalizeLoadProcedureTask and DataFacade.FinalizeImage");
        w.Number("nodeCount", observation.Nodes.Count);
        w.StartArray("nodes");
        for (int i = 0; i < observation.Nodes.Count; i++) {
          var node = observation.Nodes[i];
          w.StartObject();
          w.Number("index", i);
          w.String("etsType", node.EtsType);
          w.String("xmlType", node.XmlType);
          // Blank or malformed XML yields a null element name and no attributes instead of an
          // exception.
          var (element, attributes) = ParseElement(node.Xml);
          w.String("element", element);
          w.StartObject("attributes");
          foreach (var attribute in attributes) w.String(attribute.Key, attribute.Value);
          w.EndObject();
          w.Boolean("isActive", node.IsActive);
          w.String("appliesTo", node.AppliesTo);
          w.Boolean("secureOnly", node.SecureOnly);
          w.String("transformedFrom", node.TransformedFrom);
          w.StartArray("errorHandlers"); foreach (var handler in node.ErrorHandlers) w.StringValue(handler); w.EndArray();
          w.StartArray("properties"); foreach (var property in node.Properties) WriteValue(w, property); w.EndArray();
          w.StartArray("runtime"); foreach (var value in node.Runtime) WriteValue(w, value); w.EndArray();
          w.String("xml", node.Xml);
          w.String("etsFormat", node.EtsFormat);
          w.EndObject();
        }
        w.EndArray();
        w.String("etsProcedureText", observation.ProcedureFormat);
        w.EndObject();
      });
    }

    /// <summary>
    /// The same program-data lists as the manifest, unrendered; details are added only when the
    /// profile checks them.
    /// </summary>
    private static byte[] WriteRawSummary(EtsObservation observation, ReferenceProfile profile) {
      return CanonicalJson.Write(w => {
        w.StartObject();
        w.String("format", FormatVersion);
        w.StartObject("deviceImageResult");
        w.Number("requiredApduLength", observation.RequiredApduLength);
        w.Number("imageSegmentCount", observation.Segments.Count);
        w.Number("procedureNodeCount", observation.Nodes.Count);
        w.StartArray("segments");
        for (int i = 0; i < observation.Segments.Count; i++) {
          var seg = observation.Segments[i];
          w.StartObject();
          w.Number("index", i);
          w.String("etsSegment", seg.EtsSegmentText);
          w.String("etsLocation", seg.EtsLocationText);
          w.Number("etsSize", seg.Size);
          w.EndObject();
        }
        w.EndArray();
        w.EndObject();
        w.StartObject("etsImageAndProcedure");
        w.String("source", "DeviceImageResult.ToImageAndProcedure(targetMaskVersion)");
        w.Number("imageSegmentCount", observation.ImageAndProcedureSegmentCount);
        w.String("procedure", observation.ImageAndProcedureText);
        w.EndObject();
        WriteValues(w, "applicationProgramData", observation.ApplicationProgramData);
        WriteValues(w, "applicationProgramId", observation.ApplicationProgramIdFields);
        WriteValues(w, "maskVersionData", observation.MaskVersionData);
        if (profile.ChecksApplicationProgramDetails)
          WriteValues(w, "applicationProgramDetails", observation.ApplicationProgramDetails);
        // Uses the same non-empty second-ID test as the manifest, so both files list a second
        // program or neither does.
        if (!string.IsNullOrEmpty(observation.SecondApplicationProgramId)) {
          WriteValues(w, "secondApplicationProgramData", observation.SecondApplicationProgramData);
          WriteValues(w, "secondApplicationProgramId", observation.SecondApplicationProgramIdFields);
        }
        w.EndObject();
      });
    }

    /// <summary>
    /// Accepts a null observation (the withheld-log fallback); every observation-derived section
    /// then falls back to an empty list or null.
    /// </summary>
    private static byte[] WriteDiagnostics(EtsObservation observation, ReferencePackageContext context, IReadOnlyCollection<string> errors) {
      return CanonicalJson.Write(w => {
        var redactor = context.Secrets;
        w.StartObject();
        w.String("format", FormatVersion);
        // A supplied error marks the run unsuccessful even when the observation itself claims
        // success.
        var success = observation != null && observation.Success && errors.Count == 0;
        w.Boolean("success", success);
        w.Boolean("fallbackUsed", false);
        w.String("fallbackPolicy", "none: when the real ETS pipeline cannot be reached the dumper fails; it never computes a reference itself and never uses ETStoMac");
        w.String("provenanceKind", context.ProvenanceKind);
        w.StartArray("errors");
        foreach (var error in errors) w.StringValue(redactor.Redact(error));
        w.EndArray();
        if (observation != null) {
          var protection = observation.Protection;
          w.StartObject("protection");
          w.Boolean("archivePasswordProtected", protection.ArchivePasswordProtected);
          w.Boolean("projectPasswordProtected", protection.ProjectPasswordProtected);
          w.Boolean("passwordSupplied", protection.PasswordSupplied);
          w.String("passwordChannel", protection.PasswordChannel);
          w.Boolean("passwordReleasedAfterOpen", protection.PasswordReleased);
          w.StartArray("keyProviderTypes"); foreach (var type in protection.KeyProviderTypes) w.StringValue(type); w.EndArray();
          w.String("extractionKeyProvider", protection.ExtractionKeyProviderType);
          w.String("importAccessKeyProvider", protection.ImportAccessKeyProviderType);
          w.String("openKeyProvider", protection.OpenKeyProviderType);
          w.EndObject();
          // An explicit null is written rather than leaving the member out, so readers always find
          // the key.
          if (observation.DerivedInput == null) w.Null("derivedInput");
          else {
            w.StartObject("derivedInput");
            w.String("fileName", observation.DerivedInput.FileName);
            w.String("sha256", observation.DerivedInput.Sha256);
            w.Number("entries", observation.DerivedInput.Entries.Count);
            w.EndObject();
          }
        }
        w.StartArray("steps");
        foreach (var step in observation?.Steps ?? new List<OracleStepRecord>()) {
          w.StartObject(); w.String("id", step.Id); w.String("description", redactor.Redact(step.Description));
          w.String("status", step.Status); w.String("detail", redactor.Redact(step.Detail)); w.EndObject();
        }
        w.EndArray();
        if (observation?.Failure == null) w.Null("failure");
        else {
          var failure = observation.Failure;
          w.StartObject("failure");
          w.String("stepId", failure.StepId); w.String("stepDescription", redactor.Redact(failure.StepDescription)); w.String("message", redactor.Redact(failure.Message));
          w.StartArray("exceptions");
          foreach (var exception in failure.Exceptions) {
            w.StartObject(); w.String("type", exception.Type); w.String("message", redactor.Redact(exception.Message)); w.String("stackTrace", redactor.Redact(exception.StackTrace)); w.EndObject();
          }
          w.EndArray();
          w.EndObject();
        }
        if (observation != null) {
          // The log section appears only when entries were captured or capturing failed; an empty,
          // error-free capture writes nothing.
          if (observation.EtsLog.Count > 0 || observation.EtsLogCaptureError != null) {
            w.StartArray("etsLog");
            foreach (var entry in observation.EtsLog) {
              w.StartObject(); w.String("level", entry.Level); w.String("logger", entry.Logger); w.String("message", redactor.Redact(entry.Message)); w.String("exception", redactor.Redact(entry.Exception)); w.EndObject();
            }
            w.EndArray();
            w.String("etsLogCaptureError", redactor.Redact(observation.EtsLogCaptureError));
          }
        }
        w.StartArray("warnings");
        foreach (var warning in observation?.Warnings ?? new List<string>()) w.StringValue(redactor.Redact(warning));
        w.EndArray();
        WriteValues(w, "licensing", observation?.Licensing ?? new List<ObservedValue>());
        WriteValues(w, "hostState", observation?.HostState ?? new List<ObservedValue>());
        w.StartArray("loadedAssemblies");
        // Sorted by name and then location, so the diagnostics list does not depend on the order
        // assemblies happened to load.
        foreach (var assembly in (observation?.LoadedAssemblies ?? new List<LoadedAssemblyRecord>()).OrderBy(a => a.Name, StringComparer.Ordinal).ThenBy(a => a.Location, StringComparer.Ordinal))
          WriteAssembly(w, assembly, context, null);
        w.EndArray();
        // A failed run still carries the limitations of its own profile; without one, the System B list is used.
        var diagnosticsProfile = observation == null ? null : ReferenceProfiles.Resolve(observation, out _);
        var notComparableOffline = (diagnosticsProfile ?? ReferenceProfiles.SystemB).NotComparableOffline;
        WriteNotComparable(w, notComparableOffline);
        w.StartArray("trace"); foreach (var line in observation?.TraceLines ?? new List<string>()) w.StringValue(redactor.Redact(line)); w.EndArray();
        w.EndObject();
      });
    }

    /// <summary>
    /// Emits a named array of name/type/value objects in the order the values are given.
    /// </summary>
    private static void WriteValues(CanonicalJson w, string name, IEnumerable<ObservedValue> values) {
      w.StartArray(name);
      foreach (var value in values) WriteValue(w, value);
      w.EndArray();
    }

    /// <summary>
    /// Every observed value has the same three string members, whatever its type.
    /// </summary>
    private static void WriteValue(CanonicalJson w, ObservedValue value) {
      w.StartObject(); w.String("name", value.Name); w.String("type", value.Type); w.String("value", value.Value); w.EndObject();
    }

    /// <summary>Parses one XML element into its local name and attributes, in document order.</summary>
    public static (string Element, List<KeyValuePair<string, string>> Attributes) ParseElement(string xml) {
      var attributes = new List<KeyValuePair<string, string>>();
      // Null, empty or whitespace-only input returns a null name with an empty list.
      if (string.IsNullOrWhiteSpace(xml)) return (null, attributes);
      try {
        var element = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
        // Namespace declarations are skipped and names reduced to local names, so prefixed
        // attributes a:x and b:x both appear as "x".
        foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
          attributes.Add(new KeyValuePair<string, string>(attribute.Name.LocalName, attribute.Value));
        return (element.Name.LocalName, attributes);
      } catch (XmlException) {
        return (null, attributes);
      }
    }

    /// <summary>Hex rendering of ETS ProgramId facets, selected by mask version. Unknown masks fall back to System B.</summary>
    public static string ProgramIdBytes(EtsObservation observation) {
      // Chooses the profile by the program's MaskVersionId; a missing or unknown mask uses System
      // B rather than failing.
      return (ReferenceProfiles.ForMask(ValueRendering.Find(observation.ApplicationProgramData, "MaskVersionId")) ?? ReferenceProfiles.SystemB).ProgramIdBytes(observation);
    }

    /// <summary>
    /// Returns null for null input, and also for text that is not plain decimal digits.
    /// </summary>
    private static string Hex(string decimalValue, int digits) {
      if (decimalValue == null) return null;
      ulong value;
      // NumberStyles.None rejects signs, whitespace and separators: "-1", " 5" and "1,000" all
      // return null.
      if (!ulong.TryParse(decimalValue, NumberStyles.None, CultureInfo.InvariantCulture, out value)) return null;
      // The digit count is a minimum width only: "70000" with 4 digits renders as "11170".
      return value.ToString("X" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With no directory the path comes back unchanged; otherwise a prefix is stripped and the rest
    /// turned to forward slashes.
    /// </summary>
    private static string RelativeTo(string directory, string path) {
      if (string.IsNullOrEmpty(directory)) return path;
      // Trailing slashes are trimmed before one separator is appended, so "C:\ETS\" and "C:\ETS"
      // both act as the root "C:\ETS\" on Windows.
      var root = directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
      // Case-insensitive: under directory "C:\ETS", the path "C:\ets\Bin\X.dll" becomes
      // "Bin/X.dll".
      if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return path.Substring(root.Length).Replace('\\', '/');
      // A second attempt with a backslash root covers Windows-style paths when the platform
      // separator is '/'; a path under neither root is returned as is.
      var slashRoot = directory.TrimEnd('\\', '/') + "\\";
      return path.StartsWith(slashRoot, StringComparison.OrdinalIgnoreCase) ? path.Substring(slashRoot.Length).Replace('\\', '/') : path;
    }
  }
}
