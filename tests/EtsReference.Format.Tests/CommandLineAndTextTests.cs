/*
 * Tests three helpers: DumpCommandLine.Parse, which turns argument arrays into a parsed line or an
 * error text, GroupAddressText, which converts between group address text and its 16-bit number,
 * and CanonicalJson, whose writer must give byte-identical output and refuse unbalanced documents.
 * The command-line tests pin exact error texts, including that password-like arguments are never
 * echoed back. One test builds a temporary directory containing a .git folder to check where
 * decrypted output may go, and it deletes that directory in a finally block.
 */
using System;
using System.IO;
using System.Text;
using EtsReference.Format;
using Xunit;

public class DumpCommandLineTests
{
    /// <summary>
    /// Parse reports failure by returning null and setting the out error; the helper asserts the
    /// null so every caller only needs to check the text.
    /// </summary>
    private static string Error(params string[] args)
    {
        Assert.Null(DumpCommandLine.Parse(args, out var error));
        return error;
    }

    [Fact]
    public void ParsesADump()
    {
        var line = DumpCommandLine.Parse(new[] { "dump", "--project", "a.KNXPROJ", "--device", "1.1.20", "--association-format", "4", "--out", "out",
            "--access", "local2", "--load-options", "parameters,group", "--project-password-stdin", "--trace" }, out var error);

        Assert.Null(error);
        Assert.Equal("1.1.20", line.Device);
        Assert.Equal(4, line.AssociationFormatBytes);
        // The short value local2 is stored as the longer access type name.
        Assert.Equal("LocalEmi2", line.AccessType);
        // parameters,group combines to 0x03; the partial-download test in ReferencePackageTests
        // shows parameters alone is 0x01.
        Assert.Equal(0x03, line.LoadDeviceOptionsValue);
        // The channel is recorded, never the password itself, since only stdin is named here.
        Assert.Equal("stdin", line.PasswordChannel);
        Assert.True(line.Trace);
    }

    [Fact]
    public void RefusesWithoutRepeatingTheArgument()
    {
        Assert.StartsWith("--project-password is not accepted", Error("dump", "--project-password=secret"));
        // The stray argument "secret" could be a password, so the message names the accepted
        // commands but not the argument.
        Assert.Equal("unknown command (expected dump, dump-many, list-devices, import-check, apply, resign or probe; the argument is not repeated)", Error("secret"));
        // Unknown options are identified by position (argument 3 here), not by text.
        Assert.Equal("unknown option at argument 3 (the argument is not repeated)", Error("probe", "--trace", "secret"));
        Assert.Equal("--project-password-env needs the name of an environment variable (letters, digits, underscore), not a value", Error("list-devices", "--project-password-env", "my secret"));
        // Option values must match exactly; "all" is refused and is not echoed.
        Assert.Equal("--load-options must be full, parameters, group, parameters,group, prefer-partial (the value is not repeated)", Error("dump", "--load-options", "all"));
        Assert.Equal("missing command", Error());
    }

    [Fact]
    public void OptionRules()
    {
        Assert.Equal("option --trace given twice", Error("probe", "--trace", "--trace"));
        Assert.Equal("option --device given twice", Error("dump", "--device", "1.1.1", "--device", "1.1.2"));
        // A following option is not taken as a value, so "--trace" after "--out" leaves --out
        // without one.
        Assert.Equal("option --out needs a value", Error("probe", "--out", "--trace"));
        Assert.StartsWith("--master-data is not accepted", Error("dump", "--master-data", "x"));
        Assert.Equal("use either --project-password-env or --project-password-stdin, not both", Error("list-devices", "--project", "a.knxproj", "--project-password-env", "PW", "--project-password-stdin"));
        Assert.Equal("--changes and --export are only accepted by apply", Error("dump", "--changes", "c.json"));
        Assert.Equal("--load-options and --accept-secure-program are only accepted by dump and dump-many", Error("apply", "--load-options", "full"));
        // "04" is refused although it means 4 as a number, so the value is compared as text.
        Assert.Equal("--association-format must be 2 or 4", Error("dump", "--association-format", "04"));
        // Values are case-sensitive: "Remote" is refused.
        Assert.Equal("--access must be remote or local2", Error("dump", "--access", "Remote"));
        Assert.Equal("probe accepts only --ets-dir, --out and --trace", Error("probe", "--project", "a.knxproj"));
    }

    [Fact]
    public void CommandRules()
    {
        // The association format is required for dump and has no default.
        Assert.Equal("--association-format is required (device-derived input, 2 or 4)", Error("dump", "--project", "a.knxproj", "--device", "1.1.1", "--out", "o"));
        Assert.Equal("--project must be a .knxproj file", Error("dump", "--project", "a.zip", "--device", "1.1.1", "--association-format", "2", "--out", "o"));
        Assert.StartsWith("--derived-project-out is only used for password-protected projects", Error("import-check", "--project", "a.knxproj", "--out", "o", "--derived-project-out", "d.knxproj"));
        Assert.StartsWith("--keep-work-dir is not accepted with a project password", Error("apply", "--project", "a.knxproj", "--changes", "c.json", "--association-format", "2", "--out", "o", "--keep-work-dir", "--project-password-stdin"));
        // "1/1/20" and "1_1_20" would map to the same output directory, and the clash is found
        // during parsing, before anything is written.
        Assert.StartsWith("two --device values give the same output directory name", Error("dump-many", "--project", "a.knxproj", "--device", "1/1/20", "--device", "1_1_20", "--association-format", "2", "--out", "o"));
        // The comparison ignores case, so "A.KNXPROJ" still matches "a.knxproj".
        Assert.Equal("--out must not be the --project file (an existing file is never overwritten)", Error("resign", "--project", "a.knxproj", "--out", "A.KNXPROJ"));
        Assert.Equal("list-devices accepts only --project, --project-password-env/--project-password-stdin, --ets-dir and --trace", Error("list-devices", "--project", "a.knxproj", "--out", "o"));

        var many = DumpCommandLine.Parse(new[] { "dump-many", "--project", "a.knxproj", "--device", "1.1.20", "--device", "1.1.21", "--association-format", "2", "--out", "o" }, out _);
        Assert.Equal(new[] { "1.1.20", "1.1.21" }, many.Devices);
        // For dump-many, Device holds the first of the Devices.
        Assert.Equal("1.1.20", many.Device);
    }

    [Fact]
    public void DecryptedDataStaysOutOfGitWorkingTrees()
    {
        // A unique temporary directory with a .git subfolder is enough for the parser to treat it
        // as a git working tree.
        var tree = Path.Combine(Path.GetTempPath(), "dump-git-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(tree, ".git"));
        try
        {
            var work = Path.Combine(tree, "work");
            Assert.StartsWith("--work-dir '" + work + "' is inside the git working tree '" + tree + "'",
                Error("dump", "--project", "a.knxproj", "--device", "1.1.1", "--association-format", "2", "--out", "o", "--work-dir", work, "--project-password-stdin"));
            Assert.StartsWith("--export '", Error("apply", "--project", "a.knxproj", "--changes", "c.json", "--association-format", "2", "--out", "o", "--export", Path.Combine(tree, "e.knxproj")));
            // The same work directory is accepted without a password, so the check depends on
            // decrypted data being involved.
            Assert.NotNull(DumpCommandLine.Parse(new[] { "dump", "--project", "a.knxproj", "--device", "1.1.1", "--association-format", "2", "--out", "o", "--work-dir", work }, out _));
            Assert.StartsWith("--derived-project-out '", DerivedInput.ValidateTarget(Path.Combine(tree, "d.knxproj")));
            Assert.Equal("--derived-project-out must name a .knxproj file", DerivedInput.ValidateTarget(Path.Combine(tree, "d.zip")));
        }
        finally
        {
            // Recursive delete also removes the empty .git folder created above.
            Directory.Delete(tree, true);
        }
    }
}

public class GroupAddressTextTests
{
    /// <summary>
    /// Three-level text packs main*2048 + middle*256 + sub, two-level packs main*2048 + sub, and a
    /// plain number up to 65535 is taken as is; for example 31/2047 gives 31*2048 + 2047 = 65535.
    /// </summary>
    [Theory]
    [InlineData("0/1/4", 260)]
    [InlineData(" 31/7/255 ", 65535)]
    [InlineData("0/260", 260)]
    [InlineData("31/2047", 65535)]
    [InlineData("65535", 65535)]
    [InlineData("65536", null)]
    [InlineData("32/0/0", null)]
    [InlineData("0/8/0", null)]
    [InlineData("0/2048", null)]
    [InlineData("1/ 2", null)]
    [InlineData("-1", null)]
    [InlineData("1/2/3/4", null)]
    [InlineData("", null)]
    public void Parses(string text, int? value) => Assert.Equal(value, GroupAddressText.Parse(text));

    [Fact]
    public void IdsAndThreeLevelText()
    {
        // An id is either GA-n on its own or ends in _GA-n after a prefix; "XGA-5", a missing
        // number and a space in the prefix all fail.
        Assert.True(GroupAddressText.IsId("GA-5"));
        Assert.True(GroupAddressText.IsId("P-0FE3-0_GA-1_GA-12"));
        Assert.False(GroupAddressText.IsId("XGA-5"));
        Assert.False(GroupAddressText.IsId("GA-"));
        Assert.False(GroupAddressText.IsId("a b_GA-1"));
        // ThreeLevel reverses the packing: 260 splits into 0/1/4.
        Assert.Equal("0/1/4", GroupAddressText.ThreeLevel(260));
        Assert.Equal("31/7/255", GroupAddressText.ThreeLevel(65535));
    }
}

public class CanonicalJsonTests
{
    [Fact]
    public void WritesTheSameBytesEveryTime()
    {
        // One document uses every writer call so a single expected string covers escaping, nesting
        // and empty containers.
        var bytes = CanonicalJson.Write(w =>
        {
            w.StartObject();
            w.String("name", "a\"b\\\n\u0001é");
            w.Number("n", -12);
            w.Boolean("ok", true);
            w.Null("none");
            w.StartArray("empty");
            w.EndArray();
            w.StartArray("list");
            w.StringValue(null);
            w.StartObject();
            w.EndObject();
            w.EndArray();
            w.EndObject();
        });

        Assert.Equal("{\n  \"name\": \"a\\\"b\\\\\\n\\u0001é\",\n  \"n\": -12,\n  \"ok\": true,\n  \"none\": null,\n  \"empty\": [],\n  \"list\": [\n    null,\n    {}\n  ]\n}\n",
            Encoding.UTF8.GetString(bytes));
        // A first byte other than 0xEF shows no UTF-8 byte order mark is written.
        Assert.NotEqual(0xEF, bytes[0]);
        // Hex output is upper case with two digits per byte.
        Assert.Equal("0AFF", CanonicalJson.Hex(new byte[] { 0x0A, 0xFF }));
    }

    [Fact]
    public void RefusesAnUnbalancedDocument()
    {
        // Six misuses, in order: an object left open, a name with no value, a name inside an
        // array, a value with no name inside an object, two top-level values, and an array closed
        // as an object.
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Write(w => w.StartObject()));
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Write(w => { w.StartObject(); w.Name("a"); w.EndObject(); }));
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Write(w => { w.StartArray(); w.Name("a"); }));
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Write(w => { w.StartObject(); w.StringValue("x"); }));
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Write(w => { w.StringValue("x"); w.StringValue("y"); }));
        Assert.Throws<InvalidOperationException>(() => CanonicalJson.Write(w => { w.StartArray(); w.EndObject(); }));
    }
}
