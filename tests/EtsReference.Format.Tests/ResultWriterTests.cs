/*
 * Tests of two result writers: ApplyResultWriter turns an observation of applied operations,
 * per-device outputs and extra problems into findings, a summary and JSON, and ResignResultWriter
 * does the same for a re-signing record. Each test builds an EtsObservation from Fixtures or
 * inline, calls Evaluate, and passes that result to Write, so the JSON reports what Evaluate
 * decided. The JSON is read back through Fixtures.Json and dotted member paths such as
 * "changeSet.operations". The secret given to Fixtures.Context must appear as "<redacted>"
 * wherever a written string is checked.
 */
using System.Collections.Generic;
using System.Linq;
using EtsReference.Format;
using Xunit;

public class ApplyResultTests
{
    /// <summary>
    /// SystemB with four operations: index 0 accepted, 1 rejected, 2 not applied, and 3 with no
    /// Status. It also gets four log records at WARN, ERROR, ERROR and INFO, and two of them are
    /// multiline so the tests can show that only the first line is reported.
    /// </summary>
    private static EtsObservation Applied()
    {
        var observation = Fixtures.SystemB();
        // The accepted operation's After value is the test secret, which is why
        // operations[0].after in the JSON must come out redacted.
        observation.ApplyOperations.AddRange(new[]
        {
            new ApplyOperationRecord { Index = 0, Id = "a", Op = "set-parameter", Target = "1.1.4 P-1", Status = "accepted", Before = "1", After = "s3cret" },
            new ApplyOperationRecord { Index = 1, Id = "b", Op = "link", Target = "1.1.4 object 3 0/1/4", Status = "rejected", ExceptionType = "Knx.Ets.Error", ExceptionMessage = "no such object" },
            new ApplyOperationRecord { Index = 2, Op = "set-flags", Target = "1.1.4 object 3", Status = "not-applied", Detail = "flags unchanged" },
            new ApplyOperationRecord { Index = 3, Id = "d", Op = "unlink", Target = "1.1.4 object 3 0/1/4" },
        });
        // The assertions expect the WARN record and the Import ERROR as known notices and the
        // Model ERROR as an entry to review. The INFO record is not reported anywhere.
        observation.EtsLog.AddRange(new[]
        {
            new EtsLogRecord { Level = "WARN", Logger = "Knx.Ets", Message = "Invoke dispatcher not to main thread but to managed thread id 7" },
            new EtsLogRecord { Level = "ERROR", Logger = "Knx.Ets.Import", Message = "Failed to extract P-0FE3.zip from container x.knxproj\nsecond line" },
            new EtsLogRecord { Level = "ERROR", Logger = "Knx.Ets.Model", Message = "broken link\nat line 2" },
            new EtsLogRecord { Level = "INFO", Logger = "Knx.Ets", Message = "opened" },
        });
        return observation;
    }

    [Fact]
    public void EvaluatesAndWritesTheApplyResult()
    {
        var observation = Applied();
        // An export record adds the "ETS exported the changed project" clause to the summary and
        // fills export.keyProvider in the JSON.
        observation.Export = new ExportRecord { FileName = "out.knxproj", Sha256 = new string('b', 64), Length = 10, PasswordProtected = true, KeyProvider = "AccessKey" };
        var devices = new List<AppliedDeviceOutput>
        {
            new AppliedDeviceOutput { Device = "1.1.4", Status = "written", Directory = "devices/1.1.4" },
            new AppliedDeviceOutput { Device = "1.1.5", Errors = { "no image", "s3cret in the log" } },
        };
        var changes = new ChangeSet { Format = ChangeSet.FormatName, Operations = { new ChangeOperation(), new ChangeOperation() } };

        // Findings come in this order: the extra problems passed in, then the operations by index,
        // then the devices.
        var result = ApplyResultWriter.Evaluate(observation, devices, new[] { "host check failed" });

        Assert.False(result.Ok);
        // Operation 0 was accepted, so it gives no finding. Operation 3 has no status and comes
        // after a non-accepted one, so it is reported as skipped. Operation 2 has no Id, so its
        // quoted id is left out. Device 1.1.5 was not written, so its errors are joined with "; ".
        Assert.Equal(new[]
        {
            "host check failed",
            "operation 1 'b' (link 1.1.4 object 3 0/1/4): ETS rejected it (Knx.Ets.Error: no such object)",
            "operation 2 (set-flags 1.1.4 object 3): not applied: flags unchanged",
            "operation 3 'd' (unlink 1.1.4 object 3 0/1/4): skipped after an operation that was not accepted",
            "no reference for 1.1.5: no image; s3cret in the log",
        }, result.Findings);
        // Each entry is "LEVEL Logger: first line of the message". The Import error is not listed
        // here because it matched a known notice.
        Assert.Equal(new[] { "ERROR Knx.Ets.Model: broken link" }, result.EtsLogEntries);
        Assert.Equal(new[] { "WARN Knx.Ets: Invoke dispatcher not to main thread but to managed thread id 7", "ERROR Knx.Ets.Import: Failed to extract P-0FE3.zip from container x.knxproj" },
            result.KnownNotices.Select(n => n.Key));
        // Each known notice carries a non-null explanation alongside its key.
        Assert.All(result.KnownNotices, n => Assert.NotNull(n.Value));
        // Only index 0 was accepted (1 of 4), one of the two devices has Status "written", the
        // export exists, and one log entry remains. The clauses are joined by "; ".
        Assert.Equal("ETS accepted 1 of 4 operation(s); 1 of 2 device reference(s) written; ETS exported the changed project; 1 ETS log entr(y/ies) to review", result.Summary);

        // Evaluate leaves the secret in result.Findings, as the expected list above shows. Write
        // redacts the findings with the secret from the context.
        var json = Fixtures.Json(ApplyResultWriter.Write(observation, Fixtures.Context("s3cret"), changes, devices, result));
        Assert.Equal("apply-result/1", json.Member("format"));
        Assert.Equal(false, json.Member("ok"));
        // changeSet.operations holds the number of operations in the change set (2 here), written
        // as a JSON number, not the operations themselves.
        Assert.Equal("2", ((JsonLite.Number)json.Member("changeSet.operations")).Text);
        Assert.Equal("no reference for 1.1.5: no image; <redacted> in the log", json.Strings("findings")[4]);
        Assert.Equal("AccessKey", json.Member("export.keyProvider"));
        Assert.Equal(4, ((List<object>)json.Member("operations")).Count);
        Assert.Equal("<redacted>", ((JsonLite.Object)((List<object>)json.Member("operations"))[0]).Member("after"));
        Assert.Equal(2, ((List<object>)json.Member("knownNotices")).Count);
    }

    [Fact]
    public void NothingDumpedIsAFindingOnlyWhenNothingElseExplainsIt()
    {
        // With no operations, no devices and no failure, the only finding is that nothing was
        // dumped.
        var clean = Fixtures.SystemB();
        var result = ApplyResultWriter.Evaluate(clean, new AppliedDeviceOutput[0], new string[0]);
        Assert.Equal(new[] { "no device was dumped after the changes" }, result.Findings);

        // Once a step failure is recorded, it replaces the "nothing dumped" finding instead of
        // being added to it.
        clean.Success = false;
        clean.Failure = new OracleFailure { StepId = "S05", Message = "ETS threw" };
        Assert.Equal(new[] { "ETS step S05 failed: ETS threw" }, ApplyResultWriter.Evaluate(clean, new AppliedDeviceOutput[0], new string[0]).Findings);

        // One written device and no operations give an Ok result. The summary then has no export
        // clause and no log clause.
        var written = ApplyResultWriter.Evaluate(Fixtures.SystemB(), new[] { new AppliedDeviceOutput { Device = "1.1.4", Status = "written" } }, new string[0]);
        Assert.True(written.Ok);
        Assert.Equal("ETS accepted 0 of 0 operation(s); 1 of 1 device reference(s) written", written.Summary);
        // Slashes become underscores while the dash and dot stay: "1/1/4-x.y" becomes "1_1_4-x.y".
        Assert.Equal("1_1_4-x.y", ApplyResultWriter.DeviceFileStem("1/1/4-x.y"));
    }

    [Fact]
    public void WritesTheActivityManifestInIdOrder()
    {
        var device = Fixtures.SystemB();
        device.Activity = new ActivityRecord
        {
            IsActivityCalculated = "true",
            Parameters = { new ParameterActivityRecord { Id = "P-2", Value = "s3cret" }, new ParameterActivityRecord { Id = "P-10", Active = "true" } },
            ComObjects = { new ComObjectActivityRecord { Id = "O-1", Links = { "0/1/4" } } },
        };
        // The manifest lists parameters by id in string order, not numeric order: "P-10" comes
        // before "P-2" because '1' sorts before '2'.
        var json = Fixtures.Json(ApplyResultWriter.WriteActivity(device, Fixtures.Context("s3cret")));
        var parameters = ((List<object>)json.Member("parameters")).Cast<JsonLite.Object>().ToList();
        Assert.Equal(new object[] { "P-10", "P-2" }, parameters.Select(p => p.Member("id")));
        // After sorting, parameters[1] is P-2, whose value was the secret.
        Assert.Equal("<redacted>", parameters[1].Member("value"));

        // Without an Activity record, a document is still written, carrying an errors array.
        var missing = Fixtures.Json(ApplyResultWriter.WriteActivity(Fixtures.SystemB(), Fixtures.Context()));
        Assert.Equal(new[] { "no activity was recorded" }, missing.Strings("errors"));
    }
}

public class ResignResultTests
{
    /// <summary>
    /// A successful re-signing: the project directory goes from an invalid to a valid signature and
    /// is signed again, and M-0083 stays valid. 0.xml is unchanged while the .signature file
    /// changed.
    /// </summary>
    private static EtsObservation Resigned() => new EtsObservation
    {
        Success = true,
        Resign = new ResignRecord
        {
            ProjectId = "P-0FE3",
            ProjectName = "Haus s3cret",
            OutputSha256 = new string('c', 64),
            Directories =
            {
                new ResignDirectoryRecord { Name = "P-0FE3", Before = "SignatureFoundAndInvalid", After = "ProjectSignatureFoundAndValid", Signed = true },
                new ResignDirectoryRecord { Name = "M-0083", Before = "SignatureFoundAndValid", After = "SignatureFoundAndValid" },
            },
            Files =
            {
                new ResignFileRecord { Path = "P-0FE3/0.xml", BeforeSha256 = "1", AfterSha256 = "1" },
                new ResignFileRecord { Path = "P-0FE3.signature", BeforeSha256 = "1", AfterSha256 = "2" },
            },
        },
    };

    [Fact]
    public void AcceptsAProjectSignedAgainAndWritesIt()
    {
        var observation = Resigned();
        var result = ResignResultWriter.Evaluate(observation, new string[0]);
        Assert.True(result.Ok);
        // "2 director(y/ies)" counts both directories with a result state, and "1 file(s)" counts
        // only 0.xml. The changed P-0FE3.signature is not a finding while ProjectId is P-0FE3.
        Assert.Equal("ETS signed P-0FE3 again: 2 top-level director(y/ies) accepted by ETS's signature check, 1 file(s) of the decrypted result byte-equal to the input", result.Summary);

        var json = Fixtures.Json(ResignResultWriter.Write(observation, Fixtures.Context("s3cret"), result, "new.knxproj"));
        Assert.Equal("resign-result/1", json.Member("format"));
        Assert.Equal("new.knxproj", json.Member("output.fileName"));
        // The project name is redacted inside the string, so the rest of it is kept.
        Assert.Equal("Haus <redacted>", json.Member("project.name"));
        Assert.Equal(true, ((JsonLite.Object)((List<object>)json.Member("directories"))[0]).Member("signedAgain"));
    }

    [Fact]
    public void ReportsEveryMismatch()
    {
        var observation = Resigned();
        var record = observation.Resign;
        // Each change produces one finding: no result state for M-0083, an unsigned project
        // directory, no output hash, and three file records that are before-only, after-only and
        // differing.
        record.Directories[1].After = null;
        record.Directories[0].Signed = false;
        record.OutputSha256 = null;
        record.Files.Add(new ResignFileRecord { Path = "a.xml", BeforeSha256 = "1" });
        record.Files.Add(new ResignFileRecord { Path = "b.xml", AfterSha256 = "1" });
        record.Files.Add(new ResignFileRecord { Path = "c.xml", BeforeSha256 = "1", AfterSha256 = "2" });

        var result = ResignResultWriter.Evaluate(observation, new[] { "the output exists" });
        // The extra problem comes first, then the directories, the signing check and the files,
        // and the missing output comes last. A missing After state is shown as "(not checked)".
        Assert.Equal(new[]
        {
            "the output exists",
            "directory M-0083: ETS's signature check says (not checked) for the result (before: SignatureFoundAndValid)",
            "the project directory was not signed",
            "file a.xml of the decrypted input is missing in the decrypted result",
            "file b.xml is only in the decrypted result",
            "file c.xml differs between the decrypted input and the decrypted result",
            "no project file was written",
        }, result.Findings);
        // The count of 7 includes the extra problem passed in.
        Assert.Equal("the re-signing of P-0FE3 failed: 7 finding(s)", result.Summary);

        record.ProjectId = null;
        // With no ProjectId, P-0FE3.signature is no longer treated as the project's own signature,
        // so its changed hash becomes a finding.
        Assert.Contains("file P-0FE3.signature differs between the decrypted input and the decrypted result", ResignResultWriter.Evaluate(observation, new string[0]).Findings);
    }

    [Fact]
    public void AMissingRecordKeepsTheShape()
    {
        // No Resign record and a failed step: the step failure is the only finding.
        var failed = new EtsObservation { Failure = new OracleFailure { StepId = "R02", Message = "no signer" } };
        var result = ResignResultWriter.Evaluate(failed, new string[0]);
        Assert.Equal(new[] { "ETS step R02 failed: no signer" }, result.Findings);
        Assert.Equal("the project was not re-signed", result.Summary);

        // The JSON keeps its shape without a record: output and etsCalls.sign are null, files is
        // an empty array, and the failure is still written.
        var json = Fixtures.Json(ResignResultWriter.Write(failed, Fixtures.Context(), result, "new.knxproj"));
        Assert.Null(json.Member("output"));
        Assert.Null(json.Member("etsCalls.sign"));
        Assert.Empty((List<object>)json.Member("files"));
        Assert.Equal("R02", json.Member("failure.stepId"));
        // Success with neither a Resign record nor a failure gives its own finding.
        Assert.Equal(new[] { "ETS reported nothing about the re-signing" }, ResignResultWriter.Evaluate(new EtsObservation { Success = true }, new string[0]).Findings);
    }
}
