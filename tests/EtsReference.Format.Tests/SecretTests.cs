/*
 * Tests of secret handling and archive helpers. SecretInput reads a project password from an
 * environment variable, stdin or a key-by-key console reader into a ProjectPassword.
 * SecretRedactor replaces known secrets with "<redacted>" in strings, byte artefacts and whole
 * observations. DerivedInput writes a project archive from a folder, ProjectArchiveShape
 * classifies archive entry names, and SegmentLocation builds keys, file stems and classifications
 * for memory segments. The sources are passed in as a lookup delegate, a TextReader and a key
 * function, so no real environment or console is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EtsReference.Format;
using Xunit;

public class SecretInputTests
{
    [Fact]
    public void ReadsThePasswordFromANamedVariable()
    {
        // The trailing CR/LF is trimmed but the inner space is kept. ToString never shows the
        // value, and after Clear, Reveal throws.
        var password = SecretInput.FromEnvironment("PW", name => name == "PW" ? "pass word\r\n" : null, out var error);
        Assert.Null(error);
        Assert.Equal("pass word", password.Reveal());
        Assert.Equal(ProjectPassword.Redacted, password.ToString());
        password.Clear();
        Assert.True(password.IsCleared);
        Assert.Throws<InvalidOperationException>(() => password.Reveal());
    }

    [Fact]
    public void EnvironmentFailuresNeverRepeatTheName()
    {
        var looked = new List<string>();
        // A value that is not a valid variable name is refused before any lookup: the delegate is
        // never called, and the message does not echo what was given.
        Assert.Null(SecretInput.FromEnvironment("my pass", name => { looked.Add(name); return "x"; }, out var shape));
        Assert.Empty(looked);
        Assert.Equal("--project-password-env needs the name of an environment variable (letters, digits, underscore), not a value", shape);
        // An unset variable and an empty one get different messages, and neither message repeats
        // the name.
        Assert.Null(SecretInput.FromEnvironment("UNSET_1", _ => null, out var unset));
        Assert.Equal("the environment variable named by --project-password-env is not set (the name is not repeated)", unset);
        // A value of only "\n" counts as empty once the line end is trimmed.
        Assert.Null(SecretInput.FromEnvironment("EMPTY", _ => "\n", out var empty));
        Assert.Equal("the environment variable named by --project-password-env is empty (the name is not repeated)", empty);
        // A name may not start with a digit.
        Assert.False(SecretInput.IsValidEnvironmentVariableName("1PW"));
        // An empty password cannot be constructed.
        Assert.Throws<ArgumentException>(() => new ProjectPassword(""));
    }

    [Fact]
    public void ReadsStdinAndTheConsole()
    {
        // Only the first line is read, and leading and trailing spaces are kept; only the line end
        // is dropped.
        Assert.Equal(" pw ", SecretInput.FromStdin(new StringReader(" pw \r\nnext"), out _).Reveal());
        Assert.Null(SecretInput.FromStdin(new StringReader(""), out var none));
        Assert.Equal("--project-password-stdin: no password line was read from stdin", none);

        // Backspace on an empty buffer does nothing. Then "a" and "x" are typed, backspace removes
        // "x", "b" is typed, and Enter ends the input, leaving "ab".
        var keys = new Queue<ConsoleKeyInfo>(new[]
        {
            new ConsoleKeyInfo('\b', ConsoleKey.Backspace, false, false, false),
            new ConsoleKeyInfo('a', ConsoleKey.A, false, false, false),
            new ConsoleKeyInfo('x', ConsoleKey.X, false, false, false),
            new ConsoleKeyInfo('\b', ConsoleKey.Backspace, false, false, false),
            new ConsoleKeyInfo('b', ConsoleKey.B, false, false, false),
            new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false),
        });
        var prompt = new StringWriter();
        Assert.Equal("ab", SecretInput.FromConsoleWithoutEcho(keys.Dequeue, prompt, out _).Reveal());
        // The prompt is written once and ended with a newline. The typed characters never reach
        // the writer.
        Assert.Equal("project password (not shown): " + Environment.NewLine, prompt.ToString());
        // Pressing Enter straight away gives null and a message instead of an empty password.
        Assert.Null(SecretInput.FromConsoleWithoutEcho(() => new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false), new StringWriter(), out var nothing));
        Assert.Equal("--project-password-stdin: no password was entered", nothing);
    }
}

public class SecretRedactorTests
{
    [Fact]
    public void RedactsLongestFirst()
    {
        // The null and empty entries are ignored. "password" is replaced before "pass", so the
        // whole word is redacted instead of leaving "<redacted>word".
        var redactor = new SecretRedactor(new[] { "pass", null, "", "password" });
        Assert.Equal("a <redacted> and <redacted>", redactor.Redact("a password and pass"));
        Assert.Null(redactor.Redact(null));
        redactor.Add(new[] { "zz", "word!" });
        // The snapshot is ordered by length, longest first: password (8), word! (5), pass (4), zz
        // (2).
        Assert.Equal(new[] { "password", "word!", "pass", "zz" }, redactor.Snapshot());
        // Contains matches substrings: "xzzx" holds "zz".
        Assert.True(redactor.Contains("xzzx"));
        redactor.Clear();
        Assert.True(redactor.IsEmpty);
        // After Clear, nothing is redacted.
        Assert.Equal("a password", redactor.Redact("a password"));
    }

    [Fact]
    public void FindsSecretsInWrittenArtefacts()
    {
        // The secret contains a quote, so it looks different once JSON-escaped.
        var redactor = new SecretRedactor(new[] { "pa\"ss" });
        var artifacts = new Dictionary<string, byte[]>
        {
            ["a.json"] = Encoding.UTF8.GetBytes("{\"x\": \"pa\\\"ss\"}"),
            ["b.TXT"] = Encoding.Unicode.GetBytes("log pa\"ss"),
            ["c.bin"] = Encoding.UTF8.GetBytes("pa\"ss"),
            ["d.json"] = Encoding.UTF8.GetBytes("{}"),
        };
        // a.json matches through the escaped form pa\"ss, and b.TXT is written as UTF-16 with an
        // upper-case extension. c.bin holds the raw secret but is not reported, and d.json holds
        // no secret.
        Assert.Equal(new[] { "a.json", "b.TXT" }, redactor.FindLeaks(artifacts));
        Assert.Equal("pa\\\"ss", SecretRedactor.JsonEscaped("pa\"ss"));
        // None holds no secrets, so it reports nothing.
        Assert.Empty(SecretRedactor.None.FindLeaks(artifacts));
    }

    [Fact]
    public void ScrubsTheDiagnosticsOfEveryDevice()
    {
        // The secret is placed in each diagnostic field, including a warning of a nested device
        // observation. ScrubDiagnostics changes these objects in place.
        var device = new EtsObservation { Warnings = { "key s3cret" } };
        var observation = new EtsObservation
        {
            TraceLines = { "s3cret" },
            Steps = { new OracleStepRecord { Id = "S01", Detail = "with s3cret" } },
            Failure = new OracleFailure { Message = "s3cret", Exceptions = { new OracleExceptionRecord { StackTrace = "at s3cret" } } },
            EtsLog = { new EtsLogRecord { Message = "s3cret", Exception = "s3cret" } },
            ProjectSummary = new ProjectSummaryRecord { Name = "Haus s3cret" },
            ApplyOperations = { new ApplyOperationRecord { After = "s3cret", StackTop = { "s3cret" } } },
            DeviceObservations = { device },
        };
        new SecretRedactor(new[] { "s3cret" }).ScrubDiagnostics(observation);
        Assert.Equal("<redacted>", observation.TraceLines[0]);
        Assert.Equal("with <redacted>", observation.Steps[0].Detail);
        Assert.Equal("at <redacted>", observation.Failure.Exceptions[0].StackTrace);
        Assert.Equal("<redacted>", observation.EtsLog[0].Exception);
        Assert.Equal("Haus <redacted>", observation.ProjectSummary.Name);
        Assert.Equal("<redacted>", observation.ApplyOperations[0].StackTop[0]);
        Assert.Equal("key <redacted>", device.Warnings[0]);
    }
}

public class DerivedInputTests
{
    [Fact]
    public void WritesTheSameArchiveTwice()
    {
        // A unique root per run; the finally block deletes it.
        var root = Path.Combine(Path.GetTempPath(), "derived-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(root, "TempFolder");
        Directory.CreateDirectory(Path.Combine(source, "P-0FE3"));
        File.WriteAllText(Path.Combine(source, "P-0FE3", "0.xml"), "<KNX/>");
        File.WriteAllText(Path.Combine(source, "P-0FE3", "Project.xml"), "<Project/>");
        File.WriteAllText(Path.Combine(source, "P-0FE3.signature"), "sig");
        try
        {
            var first = DerivedInput.WriteArchive(source, Path.Combine(root, "one", "derived.knxproj"));
            // Waits past one second so that any wall-clock time stored in the archive would differ
            // between the two writes.
            System.Threading.Thread.Sleep(1100);
            // The trailing separator on the source must not change the entry paths.
            var second = DerivedInput.WriteArchive(source + Path.DirectorySeparatorChar, Path.Combine(root, "two", "derived.knxproj"));

            // Entries use forward slashes and are sorted: "P-0FE3.signature" precedes
            // "P-0FE3/0.xml" because '.' sorts before '/'.
            Assert.Equal(new[] { "P-0FE3.signature", "P-0FE3/0.xml", "P-0FE3/Project.xml" }, first.Entries.Select(e => e.Path));
            // Equal hashes show that the archive bytes depend only on the folder contents.
            Assert.Equal(first.Sha256, second.Sha256);
            Assert.Equal(Hashing.Sha256(Encoding.UTF8.GetBytes("<KNX/>")), first.Entries[1].Sha256);
            Assert.Equal(new FileInfo(Path.Combine(root, "one", "derived.knxproj")).Length, first.Length);
            Assert.Equal("derived.knxproj", first.FileName);
            Assert.Equal(DerivedInput.Method, first.Method);
            // Read back, the archive has one plain, unprotected project.
            Assert.Equal(new[] { "P-0FE3" }, ProjectArchiveShape.Inspect(Path.Combine(root, "one", "derived.knxproj")).PlainProjectIds);

            // An output inside the source folder is refused, an empty source throws
            // InvalidOperationException, and a missing source throws DirectoryNotFoundException.
            Assert.Throws<ArgumentException>(() => DerivedInput.WriteArchive(source, Path.Combine(source, "P-0FE3", "x.knxproj")));
            Directory.CreateDirectory(Path.Combine(root, "empty"));
            Assert.Throws<InvalidOperationException>(() => DerivedInput.WriteArchive(Path.Combine(root, "empty"), Path.Combine(root, "e.knxproj")));
            Assert.Throws<DirectoryNotFoundException>(() => DerivedInput.WriteArchive(Path.Combine(root, "missing"), Path.Combine(root, "m.knxproj")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

public class ArchiveAndSegmentTests
{
    [Fact]
    public void TheShapeOfAProjectArchive()
    {
        // "P-0fe3.zip" and "P-0FE3.zip" count as one protected id, and the first spelling is kept.
        // "P-00AB/0.xml" and the backslash form give one plain id. "x/P-1111/0.xml" and
        // "P-12345.zip" are not counted.
        var shape = ProjectArchiveShape.FromEntryNames(new[] { "knx_master.xml", "P-0fe3.zip", "P-0FE3.zip", "P-00AB/0.xml", "P-00AB\\Project.xml", "x/P-1111/0.xml", "P-12345.zip" });
        Assert.Equal(new[] { "P-0fe3" }, shape.ProtectedProjectIds);
        Assert.Equal(new[] { "P-00AB" }, shape.PlainProjectIds);
        // One protected id and one plain id make 2 projects, so there is no SingleProjectId.
        Assert.Equal(2, shape.ProjectCount);
        Assert.True(shape.IsProtected);
        Assert.Null(shape.SingleProjectId);
        Assert.Equal("P-00AB", ProjectArchiveShape.FromEntryNames(new[] { "P-00AB/0.xml", "P-00AB/Project.xml" }).SingleProjectId);
    }

    [Fact]
    public void SegmentLocationsFromEtsAndEtstoMac()
    {
        // RelativeMemory with occurrence 0 gets the short key. Its file stem writes the offset as
        // eight hex digits: 16 becomes 00000010.
        Assert.Equal("relative-memory/obj4/+16", SegmentLocation.FromEts("RelativeMemory", 4, 0, 7, 16, 0).Key);
        Assert.Equal("relative-obj4-00000010", SegmentLocation.FromEts("RelativeMemory", 4, 0, 7, 16, 0).FileStem);
        // With occurrence 1, the generic "ets:" key is used, listing ref, occ, pid, offset and
        // ptr.
        Assert.Equal("ets:RelativeMemory/ref4/occ1/pid7/+16/ptr0", SegmentLocation.FromEts("RelativeMemory", 4, 1, 7, 16, 0).Key);
        Assert.Equal("ets-userproperty-ref2-occ0-pid9-00000000-ptr3", SegmentLocation.FromEts("UserProperty", 2, 0, 9, 0, 3).FileStem);
        // SystemProperty 27 is named with its PID, StandardMemory is "Absolute Memory", and
        // UserMemory falls back to "Other".
        Assert.Equal("Download Stamp (PID 27)", SegmentLocation.FromEts("SystemProperty", 0, 0, 27, 0, 0).Classification);
        Assert.Equal("Absolute Memory", SegmentLocation.FromEts("StandardMemory", 0, 0, 0, 0x4000, 0).Classification);
        Assert.Equal("Other", SegmentLocation.FromEts("UserMemory", 0, 0, 0, 0, 0).Classification);
        Assert.Equal("Group Object Table", SegmentLocation.FromEtstoMac("relative-memory", 3, 0, 0).Classification);
        // The lower-case dashed kind from FromEtstoMac gives a value equal to the FromEts one.
        Assert.Equal(SegmentLocation.FromEts("StandardMemory", 0, 0, 0, 260, 0), SegmentLocation.FromEtstoMac("standard-memory", 0, 0, 260));
        Assert.Equal("ets:AppProperty/ref2/occ0/pid13/+0/ptr0", SegmentLocation.ApplicationProperty(7, 5, 13, 0).Key);
        Assert.Equal("property-type9-occ1-pid13-00000000", SegmentLocation.PropertyByObjectType(9, 1, 13, 0).FileStem);
        // An unknown kind throws instead of falling back to "Other".
        Assert.Throws<FormatException>(() => SegmentLocation.FromEtstoMac("eeprom", 0, 0, 0));
    }
}
