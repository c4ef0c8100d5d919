/*
 * Tests building reference packages from ETS observations and checking observations against
 * reference profiles and runtime provenance. ReferencePackageWriter.CreateArtifacts turns a
 * Fixtures observation and context into named file bytes, with a sealed manifest whose
 * packageSha256 covers every file except diagnostics.json. Refusals come as a
 * ReferencePackageException whose Errors list all problems found. ReferenceProfiles and Provenance
 * return violation texts that the tests compare whole and in order. Each test starts from
 * Fixtures.SystemB or a System1 variant and changes only what its case needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EtsReference.Format;
using Xunit;

public class ReferencePackageTests
{
    [Fact]
    public void CreatesWritesAndSealsAPackage()
    {
        // The default context has no secrets, so redaction plays no part in this test.
        var artifacts = ReferencePackageWriter.CreateArtifacts(Fixtures.SystemB(), Fixtures.Context());

        // Keys come back in ordinal order; the image file name carries the segment index 00, the
        // relative address space, object 4 and offset 00000000.
        Assert.Equal(new[] { "diagnostics.json", "image/00-relative-obj4-00000000.data.bin", "load-procedure.json", "manifest.json", "raw-summary.json" }, artifacts.Keys);
        Assert.Equal(new byte[] { 1, 2, 3 }, artifacts["image/00-relative-obj4-00000000.data.bin"]);
        var manifest = artifacts["manifest.json"];
        Assert.True(ReferencePackageWriter.IsManifestSealed(manifest));
        var json = Fixtures.Json(manifest);
        // The stored hash must equal the hash recomputed over the artifacts, which is how a reader
        // can check the package.
        Assert.Equal(ReferencePackageWriter.PackageHash(artifacts), json.Member("packageSha256"));
        // The program id is the InlineData of the fixture's LdCtrlWriteProp node, and its first
        // four hex digits are the manufacturer id 0083.
        Assert.Equal("0083B00132", json.Member("applicationProgram.programIdBytes"));
        Assert.Equal("0083", json.Member("applicationProgram.manufacturerId"));
        // The profile is chosen from the fixture's mask version MV-07B0.
        Assert.Equal("knx-systemb-07b0-tp1-full", json.Member("profile.id"));
        Assert.Equal("full", json.Member("options.download"));
        Assert.Equal("relative-memory/obj4/+0", ((JsonLite.Object)((List<object>)json.Member("imageSegments"))[0]).Member("semanticKey"));
        Assert.Equal("LdCtrlWriteProp", ((JsonLite.Object)((List<object>)Fixtures.Json(artifacts["load-procedure.json"]).Member("nodes"))[0]).Member("element"));

        // The diagnostics are outside the package hash; every other file is inside it.
        var changedLog = new Dictionary<string, byte[]>(artifacts) { ["diagnostics.json"] = new byte[] { 1 } };
        // The diagnostics file was replaced by a single byte, yet the hash is unchanged.
        Assert.Equal(ReferencePackageWriter.PackageHash(artifacts), ReferencePackageWriter.PackageHash(changedLog));
        var changedImage = new Dictionary<string, byte[]>(artifacts) { ["image/00-relative-obj4-00000000.data.bin"] = new byte[] { 9 } };
        Assert.NotEqual(ReferencePackageWriter.PackageHash(artifacts), ReferencePackageWriter.PackageHash(changedImage));

        var tampered = Encoding.UTF8.GetBytes(Fixtures.Text(manifest).Replace("Switch actuator", "Switch actuatoR"));
        // One changed letter in the device name breaks the seal, so the seal covers the manifest's
        // own content.
        Assert.False(ReferencePackageWriter.IsManifestSealed(tampered));
        // Sealing an object with no package hash member throws.
        Assert.Throws<InvalidOperationException>(() => ReferencePackageWriter.SealManifest(Encoding.UTF8.GetBytes("{}")));

        var directory = Path.Combine(Path.GetTempPath(), "package-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(directory, "image"));
            // Two files are planted before writing: one named like a generated image file and one
            // with a different name.
            File.WriteAllBytes(Path.Combine(directory, "image", "07-stale-00000000.data.bin"), new byte[1]);
            File.WriteAllBytes(Path.Combine(directory, "image", "notes.bin"), new byte[1]);
            ReferencePackageWriter.Write(artifacts, directory);
            // Only the stale generated-looking file is gone; the other file stays, so Write does
            // not empty the image directory wholesale.
            Assert.Equal(new[] { "00-relative-obj4-00000000.data.bin", "notes.bin" }, Directory.GetFiles(Path.Combine(directory, "image")).Select(Path.GetFileName).OrderBy(n => n));
            // The manifest is written byte for byte as returned in the artifacts.
            Assert.Equal(manifest, File.ReadAllBytes(Path.Combine(directory, "manifest.json")));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void RefusesEvidenceThatCannotBeTrusted()
    {
        var observation = Fixtures.SystemB();
        // The added segment has a 1-byte mask for 2 data bytes and the same location as the
        // fixture's segment, and the association format 3 adds a third error.
        observation.Segments.Add(new ObservedSegment { AddressSpace = "RelativeMemory", InterfaceObjectRef = 4, PropertyId = 7, Data = new byte[2], Mask = new byte[1], EtsLocationText = "RelativeMemory 4" });
        var context = Fixtures.Context();
        context.AssociationFormatBytes = 3;
        var errors = Assert.Throws<ReferencePackageException>(() => ReferencePackageWriter.CreateArtifacts(observation, context)).Errors;
        // All three problems appear in one exception, in this order, so the writer keeps checking
        // after the first error.
        Assert.Equal(new[]
        {
            "ETS segment RelativeMemory 4: mask length 1 differs from data length 2",
            "two ETS segments share the location relative-memory/obj4/+0",
            "association format must be 2 or 4",
        }, errors);

        var unknown = Fixtures.Context();
        unknown.ProvenanceKind = "guess";
        Assert.Contains("unknown provenance kind 'guess'", Assert.Throws<ReferencePackageException>(() => ReferencePackageWriter.CreateArtifacts(Fixtures.SystemB(), unknown)).Errors);
        var empty = new EtsObservation();
        // An observation with no segments is refused rather than written as an empty package.
        Assert.Contains("ETS returned no image segment", Assert.Throws<ReferencePackageException>(() => ReferencePackageWriter.CreateArtifacts(empty, Fixtures.Context())).Errors);
    }

    [Fact]
    public void NoSecretReachesAFile()
    {
        var observation = Fixtures.SystemB();
        // The secret is placed where it would reach manifest.json, and in a warning.
        observation.DeviceName = "Switch s3cret";
        observation.Warnings.Add("ETS said s3cret");
        var refusal = Assert.Throws<ReferencePackageException>(() => ReferencePackageWriter.CreateArtifacts(observation, Fixtures.Context("s3cret")));
        // The message names the file that would have held the secret; no artifacts are returned.
        Assert.StartsWith("the project password (or a key ETS derived from it) occurs in manifest.json", refusal.Message);
        // The warning is redacted in place on the observation passed in, even though the call
        // fails.
        Assert.Equal("ETS said <redacted>", observation.Warnings[0]);
    }

    [Fact]
    public void FailureDiagnosticsAreRedacted()
    {
        var observation = new EtsObservation
        {
            Failure = new OracleFailure { StepId = "S04", Message = "wrong key s3cret", Exceptions = { new OracleExceptionRecord { Type = "E", Message = "s3cret", StackTrace = "at s3cret" } } },
            EtsLog = { new EtsLogRecord { Level = "ERROR", Logger = "L", Message = "s3cret" } },
        };
        // Failure diagnostics can be written for an observation that never succeeded; the extra
        // error texts are redacted as well.
        var bytes = ReferencePackageWriter.CreateFailureDiagnostics(observation, Fixtures.Context("s3cret"), new[] { "failed with s3cret" });
        var json = Fixtures.Json(bytes);
        Assert.Equal(false, json.Member("success"));
        Assert.Equal(new[] { "failed with <redacted>" }, json.Strings("errors"));
        Assert.Equal("wrong key <redacted>", json.Member("failure.message"));
        // The check runs over the whole text, so stack traces and ETS log messages are covered
        // too.
        Assert.DoesNotContain("s3cret", Fixtures.Text(bytes));
        // The association format is listed first among the fields that cannot be compared offline.
        Assert.Equal("association-format", ((JsonLite.Object)((List<object>)json.Member("notComparableOffline"))[0]).Member("field"));
    }

    [Fact]
    public void APartialDownloadIsRecordedAsResearch()
    {
        var observation = Fixtures.SystemB();
        observation.LoadOptionsChoiceName = "parameters";
        var json = Fixtures.Json(ReferencePackageWriter.CreateArtifacts(observation, Fixtures.Context())["manifest.json"]);
        Assert.Equal("partial", json.Member("options.download"));
        Assert.Equal("parameters", json.Member("research.loadOptions"));
        // The recorded meaning starts with the ETS flag name and its value 0x01.
        Assert.StartsWith("PartialLoadParameters 0x01", (string)json.Member("research.loadOptionsMeaning"));
    }
}

public class ReferenceProfileTests
{
    /// <summary>
    /// Reshapes the SystemB fixture into a System1 one: mask version MV-0012, the Bcu1 management
    /// model, and one standard-memory segment at 0x100 whose bytes at offsets 4 to 7 are 00 83 01
    /// 12.
    /// </summary>
    private static EtsObservation System1(byte[] mask)
    {
        var observation = Fixtures.SystemB();
        observation.ApplicationProgramData.Clear();
        observation.ApplicationProgramData.AddRange(new[]
        {
            Fixtures.Value("MaskVersionId", "MV-0012"), Fixtures.Value("LoadProcedureStyle", "DefaultProcedure"), Fixtures.Value("IsSecureEnabled", "false"),
            Fixtures.Value("IsIPEnabled", "false"), Fixtures.Value("IsRfMultiDevice", "false"), Fixtures.Value("Ets3HawkPlugin", "00000000-0000-0000-0000-000000000000"),
            Fixtures.Value("Ets4HawkPlugin", ""), Fixtures.Value("PeiType", "0"),
        });
        observation.ApplicationProgramDetails.AddRange(new[]
        {
            Fixtures.Value("Options.LegacyNoOptimisticWrite", "false"), Fixtures.Value("Options.LegacyNoMemoryVerifyMode", "false"),
            Fixtures.Value("Options.LegacyDoNotReportPropertyWriteErrors", "false"), Fixtures.Value("Options.LegacyPatchManufacturerIdInTaskSegment", "false"),
            Fixtures.Value("GroupCommunicationPartProperties.DynamicManagement", "true"), Fixtures.Value("CouplerCapabilities", null),
        });
        observation.MaskVersionData[0] = Fixtures.Value("ManagementModel", "Bcu1");
        // The mask is optional; a null mask leaves every data byte usable.
        observation.Segments[0] = new ObservedSegment { AddressSpace = "StandardMemory", StartAddress = 0x100, Data = new byte[] { 0, 0, 0, 0, 0x00, 0x83, 0x01, 0x12, 9 }, Mask = mask };
        return observation;
    }

    [Fact]
    public void ResolvesTheProfileByMask()
    {
        var accepted = System1(null);
        Assert.Same(ReferenceProfiles.System1, ReferenceProfiles.Resolve(accepted, out var none));
        Assert.Empty(none);
        // The program id is read from data bytes 4 to 7, giving "00830112".
        Assert.Equal("00830112", ReferencePackageWriter.ProgramIdBytes(accepted));
        // A mask of 0x00 at offset 6 covers one of the program id bytes, so no id is returned.
        Assert.Null(ReferenceProfiles.System1.ProgramIdBytes(System1(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0xFF })));
        Assert.Equal("--association-format 4 does not match the profile knx-system1-0012-tp1-full: " + ReferenceProfiles.System1.AssociationFormatReason,
            ReferenceProfiles.System1.AssociationFormatViolation(4));
        Assert.Null(ReferenceProfiles.SystemB.AssociationFormatViolation(4));

        var unknown = Fixtures.SystemB();
        unknown.ApplicationProgramData[0] = Fixtures.Value("MaskVersionId", "MV-5705");
        Assert.Null(ReferenceProfiles.Resolve(unknown, out var outside));
        // An unknown mask version resolves to no profile, and the single message lists each known
        // mask version with its profile id.
        Assert.StartsWith("ApplicationProgramData.MaskVersionId is 'MV-5705', outside every reference profile (MV-07B0: knx-systemb-07b0-tp1-full; ", outside.Single());
    }

    [Fact]
    public void ReportsEveryProfileMismatch()
    {
        var observation = System1(null);
        // Five changes: two values removed, IsSecureEnabled set to true, a second Ets3HawkPlugin
        // added, CouplerCapabilities removed and a second program id set.
        observation.ApplicationProgramData.RemoveAll(v => v.Name == "PeiType" || v.Name == "IsIPEnabled");
        observation.ApplicationProgramData[2] = Fixtures.Value("IsSecureEnabled", "true");
        observation.ApplicationProgramData.Add(Fixtures.Value("Ets3HawkPlugin", "plug"));
        observation.ApplicationProgramDetails.RemoveAll(v => v.Name == "CouplerCapabilities");
        observation.SecondApplicationProgramId = "M-0083_A-0001";
        var violations = ReferenceProfiles.System1.Violations(observation);
        // A missing value is reported either with its expected value or, for PeiType, as a value
        // the profile accepts in any form; the extra Ets3HawkPlugin entry gives no violation.
        Assert.Equal(new[]
        {
            "ApplicationProgramData.IsSecureEnabled is 'true', the profile knx-system1-0012-tp1-full requires 'false'",
            "ApplicationProgramData.IsIPEnabled was not reported by ETS (expected 'false')",
            "ApplicationProgramData.PeiType was not reported by ETS (the profile knx-system1-0012-tp1-full accepts any value and records it)",
            "ApplicationProgramData.CouplerCapabilities was not reported by ETS (expected null)",
            "IProjectData.GetDeviceApplicationProgramId(1) returned 'M-0083_A-0001' (PEI program / second application program is outside the profile)",
        }, violations);

        observation.AcceptSecureProgram = true;
        // AcceptSecureProgram lifts only the IsSecureEnabled rule.
        Assert.DoesNotContain(violations[0], ReferenceProfiles.System1.Violations(observation));
    }

    [Fact]
    public void TheBimM112ProgramIdNeedsItsCarriersToAgree()
    {
        var observation = Fixtures.SystemB();
        observation.Nodes.Clear();
        observation.Nodes.Add(new ObservedNode { Xml = "<LdCtrlWriteProp ObjIdx=\"3\" PropId=\"13\" InlineData=\"0083B00132\" />" });
        // The program id now comes from two nodes, the WriteProp InlineData and the task segment's
        // runtime ApplicationID.
        observation.Nodes.Add(new ObservedNode { Xml = "<LdCtrlTaskSegment LsmIdx=\"3\" />", Runtime = { Fixtures.Value("ApplicationID", "0083b00132") } });
        // The two sources match even though one is written in lower case, so the comparison
        // ignores case.
        Assert.Equal("0083B00132", ReferenceProfiles.System7.ProgramIdBytes(observation));
        observation.Nodes[1].Runtime[0] = Fixtures.Value("ApplicationID", "0083B00133");
        // When the two sources disagree, System7 returns no id rather than choosing one.
        Assert.Null(ReferenceProfiles.System7.ProgramIdBytes(observation));
    }

    [Fact]
    public void ProvenanceOfTheEtsRuntime()
    {
        var observation = Fixtures.SystemB();
        observation.MethodPath.Clear();
        observation.HostCodePage = null;
        // Four assemblies: one whose hash changed, Knx.Ets.Sdk loaded twice under names that
        // differ only in case, and one loaded in memory.
        observation.LoadedAssemblies.AddRange(new[]
        {
            new LoadedAssemblyRecord { Name = "Knx.Ets.HawkNET", Location = @"C:\ETS6\Knx.Ets.HawkNET.dll", FromEtsDirectory = true, Sha256 = "aa" },
            new LoadedAssemblyRecord { Name = "Knx.Ets.Sdk", Location = @"C:\Temp\Knx.Ets.Sdk.dll", Sha256 = "bb" },
            new LoadedAssemblyRecord { Name = "knx.ets.sdk", Location = @"C:\ETS6\Knx.Ets.Sdk.dll", FromEtsDirectory = true },
            new LoadedAssemblyRecord { Name = "Knx.Ets.Common", Location = "", InMemory = true },
        });
        // The before-run hash table is keyed by file name without regard to case.
        var violations = Provenance.Violations(observation, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["knx.ets.hawknet.dll"] = "AB" });
        // Eight violations in a fixed order: hash changes, duplicate loads, wrong locations,
        // missing hashes, required assemblies not loaded, then the method path and code page.
        Assert.Equal(new[]
        {
            @"Knx.Ets.HawkNET: SHA-256 changed during the run (AB before, aa after)",
            @"Knx.Ets.Sdk was loaded 2 times (C:\Temp\Knx.Ets.Sdk.dll, C:\ETS6\Knx.Ets.Sdk.dll)",
            @"Knx.Ets.Sdk was loaded from 'C:\Temp\Knx.Ets.Sdk.dll', not from the ETS installation directory",
            "Knx.Ets.Sdk: SHA-256 of the loaded file is missing",
            "Knx.Ets.ObjectModel was not loaded in the ETS AppDomain; the result cannot come from the ETS pipeline",
            @"ETS assembly Knx.Ets.Sdk was loaded from outside the ETS installation directory: 'C:\Temp\Knx.Ets.Sdk.dll'",
            "the ETS method path is empty",
            "the host code page of the ETS process (Encoding.Default) was not recorded",
        }, violations);

        var context = Fixtures.Context();
        context.ProvenanceKind = Provenance.EtsRuntime;
        // With EtsRuntime provenance, CreateArtifacts refuses the same observation and lists these
        // violations among its errors.
        Assert.Contains("the ETS method path is empty", Assert.Throws<ReferencePackageException>(() => ReferencePackageWriter.CreateArtifacts(observation, context)).Errors);
    }
}
