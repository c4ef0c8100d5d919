/*
 * Each test gets a temporary folder, builds small ZIP archives and fake ETS folders in it, and
 * runs ExportRunner.Run with a progress sink that ignores everything. Each failure is compared by
 * kind, exit code and exact message: 2 for invalid input, 3 when ETS is unavailable, 5 when a
 * password is needed. Version classification, Inspect, DefaultOutputPath and ResultJson.Write are
 * checked as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using EtsReference.Format;
using SeldeVio;
using Xunit;

/// <summary>The checks of an export before ETS runs, through ExportRunner.Run as both user interfaces call it.</summary>
public class ExportRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "seldevio-" + Guid.NewGuid().ToString("N"));

    public ExportRunnerTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Every entry holds the same "&lt;KNX/&gt;" text; only the entry names matter to the checks.
    /// </summary>
    private string Archive(string name, params string[] entries)
    {
        var path = Path.Combine(_folder, name);
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    writer.Write("<KNX/>");
        return path;
    }

    /// <summary>An ETS folder holding the given files, each a few bytes without a version resource.</summary>
    private string EtsFolder(IEnumerable<string> files)
    {
        // The folder name is fixed, so later calls add files to the same ETS6 folder.
        var folder = Path.Combine(_folder, "ETS6");
        Directory.CreateDirectory(folder);
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), "not a program");
        return folder;
    }

    /// <summary>
    /// Only the paths, the password and the overwrite flag vary between runs.
    /// </summary>
    private static ExportOutcome Run(string input, string output = null, string etsDirectory = null, ProjectPassword password = null, bool overwrite = false)
        => ExportRunner.Run(new ExportOptions { InputPath = input, OutputPath = output, EtsDirectory = etsDirectory, Password = password, AllowOverwrite = overwrite }, new SilentProgress());

    private static void Failed(ExportOutcome outcome, FailureKind kind, int exitCode, string message)
    {
        Assert.False(outcome.Success);
        Assert.Equal(kind, outcome.Failure);
        Assert.Equal(exitCode, outcome.ExitCode);
        Assert.Equal(message, outcome.Message);
    }

    [Fact]
    public void ChecksTheInputAndOutputBeforeEts()
    {
        var missing = Path.Combine(_folder, "missing.knxproj");
        // The input checks run in this order: the file exists, it is a ZIP, it has a project
        // folder, and it holds a single project.
        Failed(Run(missing), FailureKind.InvalidInput, 2, "the project file '" + missing + "' does not exist");
        var text = Path.Combine(_folder, "notes.knxproj");
        File.WriteAllText(text, "no zip");
        Failed(Run(text), FailureKind.InvalidInput, 2, "'" + text + "' cannot be read as a project archive (.knxproj is a ZIP file)");
        var empty = Archive("empty.knxproj", "knx_master.xml");
        Failed(Run(empty), FailureKind.InvalidInput, 2, "'" + empty + "' is not an ETS project file (no project folder inside)");
        var several = Archive("several.knxproj", "P-0001/0.xml", "P-0002.zip");
        // One plain and one protected project count as several projects.
        Failed(Run(several), FailureKind.InvalidInput, 2, "'" + several + "' contains several projects; ETS imports one project from a file");

        var plain = Archive("Haus.knxproj", "P-0FE3/0.xml");
        Failed(Run(plain, plain), FailureKind.InvalidInput, 2, "the output file must differ from the input file; the input is never modified");
        var nowhere = Path.Combine(_folder, "no-folder", "out.knxproj");
        Failed(Run(plain, nowhere), FailureKind.InvalidInput, 2, "the output folder '" + Path.GetDirectoryName(nowhere) + "' does not exist");
        Failed(Run(plain, _folder), FailureKind.InvalidInput, 2, "'" + _folder + "' is a folder");
        var existing = Path.Combine(_folder, "Haus (ETS).knxproj");
        File.WriteAllText(existing, "old");
        // With no output given, the default is "<name> (ETS).knxproj" beside the input, and an
        // existing file there is refused.
        Failed(Run(plain), FailureKind.InvalidInput, 2, "the output file '" + existing + "' exists already; it is never overwritten without an explicit choice");

        var protectedInput = Archive("Locked.knxproj", "P-0FE3.zip");
        // A protected project without a password stops with exit code 5 before ETS is looked for.
        Failed(Run(protectedInput), FailureKind.PasswordRequired, 5, "the project is password protected; the project password is needed");
    }

    [Fact]
    public void ChecksTheEtsFolderBeforeStartingIt()
    {
        var plain = Archive("Haus.knxproj", "P-0FE3/0.xml");
        var nothing = Path.Combine(_folder, "nothing");
        // An existing output with --overwrite gets past the input checks; the password never outlives the run.
        var existing = Path.Combine(_folder, "old.knxproj");
        File.WriteAllText(existing, "old");
        var password = new ProjectPassword("pw");
        // With overwrite set, the run gets past the existing output and stops at the missing ETS
        // folder, yet the password is still cleared.
        var outcome = Run(plain, existing, nothing, password, overwrite: true);
        Failed(outcome, FailureKind.EtsUnavailable, 3, "the directory '" + nothing + "' does not exist");
        Assert.Equal(EtsSupport.NotFound, outcome.Ets.Support);
        Assert.True(password.IsCleared);

        var folder = EtsFolder(new[] { "ETS6N.exe.config" });
        // A folder without ETS6N.exe is rejected, even if other ETS files are there.
        Failed(Run(plain, etsDirectory: folder), FailureKind.EtsUnavailable, 3, "'" + folder + "' contains no ETS6N.exe (this is not an ETS 6 installation)");

        EtsFolder(new[] { "ETS6N.exe", "Autofac.dll" });
        outcome = Run(plain, etsDirectory: folder);
        Assert.Equal(EtsSupport.Incomplete, outcome.Ets.Support);
        // Only the start and end of the comma-separated list of missing files are checked.
        Assert.StartsWith("required ETS files are missing in '" + folder + "': Knx.Ets.HawkNET.dll, Knx.Ets.Sdk.dll,", outcome.Message);
        Assert.EndsWith("log4net.dll, Knx.Ets.XmlSigning.dll", outcome.Message);
        Assert.Equal(3, outcome.ExitCode);

        // Every required file is there, but ETS6N.exe carries no version: nothing is started.
        EtsFolder(EtsReferenceDumper.EtsInstallation.RequiredFiles);
        outcome = Run(plain, etsDirectory: folder);
        // A missing version is shown as "?" and is unsupported.
        Failed(outcome, FailureKind.EtsUnavailable, 3, "ETS ? is not supported; this tool works with ETS 6 only");
        Assert.Equal(EtsSupport.Unsupported, outcome.Ets.Support);
        Assert.True(outcome.GlobalStoresUnchanged && outcome.InputUnchanged);
        // The failed run leaves no work directories behind.
        Assert.Empty(ExportRunner.SweepWorkDirectories());

        var problems = new List<string>();
        // Locate drops the trailing separator from the returned directory.
        Assert.Equal(folder, EtsReferenceDumper.EtsInstallation.Locate(folder + Path.DirectorySeparatorChar, problems).Directory);
        File.Delete(Path.Combine(folder, "log4net.dll"));
        Assert.Null(EtsReferenceDumper.EtsInstallation.Locate(folder, problems));
        // Each missing required file is reported with its full path.
        Assert.Equal(new[] { "required ETS file " + Path.Combine(folder, "log4net.dll") + " does not exist" }, problems);
    }

    [Theory]
    [InlineData("6.4.8718", "Tested")]
    [InlineData("6.4.8718.5", "Tested")]
    [InlineData("6.4", "Untested")]
    [InlineData("6.5.9000.0", "Untested")]
    [InlineData("5.7.7", "Unsupported")]
    [InlineData("?", "Unsupported")]
    public void ClassifiesEtsVersions(string version, string support) => Assert.Equal(support, EtsDetector.Classify(version).ToString());

    [Fact]
    public void InspectsACandidateWithoutEts()
    {
        // Inspect reads the archive alone, without ETS, and finds one protected project next to
        // knx_master.xml.
        var inspection = ExportRunner.Inspect(Archive("Locked.knxproj", "P-0FE3.zip", "knx_master.xml"));
        Assert.True(inspection.IsValid && inspection.IsProtected);
        Assert.Equal("P-0FE3", inspection.ProjectId);
        Assert.True(inspection.Length > 0);
        // A missing file is reported as a problem code instead of an exception.
        Assert.Equal("file-missing", ExportRunner.Inspect(Path.Combine(_folder, "none.knxproj")).Problem);
        Assert.Equal(Path.Combine(_folder, "Haus (ETS).knxproj"), ExportRunner.DefaultOutputPath(Path.Combine(_folder, "Haus.knxproj")));
    }

    [Fact]
    public void WritesTheResultAsJson()
    {
        // Quotes and a backslash in the path exercise JSON escaping. The EtsRunResult is attached
        // after the run so its fields can be checked too.
        var missing = Path.Combine(_folder, "a \"quoted\"\\name.knxproj");
        var outcome = Run(missing);
        outcome.Run = new EtsRunResult { FailedStep = "import", Notes = { "line\nbreak\u0001" }, Messages = { new EtsMessage { Level = "ERROR", Text = "bad" } },
                                         InputSignatures = { new DirectoryState { Name = "P-0FE3", State = "SignatureFoundAndInvalid" } } };

        var json = (JsonLite.Object)JsonLite.Parse(System.Text.Encoding.UTF8.GetBytes(ResultJson.Write(outcome)));
        var members = new Dictionary<string, object>();
        foreach (var member in json.Members)
            members.Add(member.Key, member.Value);
        Assert.Equal("seldevio-result/1", members["format"]);
        Assert.Equal(false, members["success"]);
        Assert.Equal("2", ((JsonLite.Number)members["exitCode"]).Text);
        Assert.Equal("InvalidInput", members["failure"]);
        Assert.Equal("import", members["failedStep"]);
        Assert.Equal("the project file '" + missing + "' does not exist", members["message"]);
        Assert.Null(members["etsDirectory"]);
        // inputDevices is -1 for this outcome, whose input never existed.
        Assert.Equal("-1", ((JsonLite.Number)members["inputDevices"]).Text);
        // Signatures are written as "Name=State" and messages as "LEVEL: text". Notes keep line
        // breaks and control characters after a round trip.
        Assert.Equal(new object[] { "P-0FE3=SignatureFoundAndInvalid" }, (List<object>)members["inputSignatures"]);
        Assert.Equal(new object[] { "ERROR: bad" }, (List<object>)members["etsMessages"]);
        Assert.Equal(new object[] { "line\nbreak\u0001" }, (List<object>)members["notes"]);
    }

    /// <summary>
    /// Ignores every progress callback, so tests only observe the returned outcome.
    /// </summary>
    private sealed class SilentProgress : ExportProgress
    {
        public override void StepStarted(string stepId, string detail)
        {
        }

        public override void StepFinished(string stepId, bool ok, string detail)
        {
        }

        public override void Trace(string line)
        {
        }
    }
}
