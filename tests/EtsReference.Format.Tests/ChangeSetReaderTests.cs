/*
 * Exercises ChangeSetReader.Read on UTF-8 JSON built inline, checking the ChangeSet it returns or
 * the ChangeSetException it throws. The first two tests cover operations: alias spellings map onto
 * canonical names and members, and each bad entry carries its own ParseError while later entries
 * are still read. The remaining tests cover set-level rules (format, duplicate members, project
 * hash) and the exact wording and position in JSON syntax errors. The Read helper keeps every test
 * on the byte-level entry point, so the BOM and escape handling are tested as a caller would meet
 * them.
 */
using System.Linq;
using System.Text;
using EtsReference.Format;
using Xunit;

public class ChangeSetReaderTests
{
    private static ChangeSet Read(string json) => ChangeSetReader.Read(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Sixty-four lower-case hex digits, the only form the reader accepts; a third test feeds its
    /// upper-case form to prove the rejection.
    /// </summary>
    private const string Sha = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    [Fact]
    public void ReadsOperationsUnderTheirAliases()
    {
        // Each entry uses a different alias set: "operation" or "op", "ia" or "device",
        // "param-ref", "new-value", "com-object", "object-ref", and op names such as connect,
        // flags and priority.
        var changes = Read("{\"format\":\"etstomac-change-set/1\",\"source\":{\"name\":\"Haus.knxproj\",\"sha256\":\"" + Sha + "\"},\"changes\":["
                           + "{\"id\":\"a\",\"operation\":\"set-parameter-value\",\"ia\":\"1.1.4\",\"param-ref\":\"P-1\",\"new-value\":12},"
                           + "{\"id\":\"b\",\"op\":\"connect\",\"device\":\"1.1.4\",\"com-object\":\"7\",\"ga\":\"0/1/4\"},"
                           + "{\"id\":\"c\",\"op\":\"flags\",\"device\":\"1.1.4\",\"object-ref\":\"O-3\",\"flags\":\"cr-T--\",\"u\":true},"
                           + "{\"id\":\"d\",\"op\":\"priority\",\"device\":\"1.1.4\",\"number\":2,\"priority\":\"HIGH\",\"colour\":\"red\"}]}");

        Assert.Equal(Sha, changes.ProjectSha256);
        Assert.Equal("Haus.knxproj", changes.SourceName);
        // Op names come back canonical whatever alias was written, so a caller only ever compares
        // against set-parameter, link, set-flags and set-priority.
        Assert.Equal(new[] { "set-parameter", "link", "set-flags", "set-priority" }, changes.Operations.Select(o => o.Op));
        Assert.All(changes.Operations, o => Assert.Null(o.ParseError));
        // A JSON number value is kept as text, so 12 becomes "12", not an int.
        Assert.Equal("12", changes.Operations[0].Value);
        Assert.Equal("1.1.4 P-1", changes.Operations[0].Target);
        // "0/1/4" is packed as main*2048 + middle*256 + sub = 0 + 256 + 4 = 260.
        Assert.Equal(260, changes.Operations[1].AddressValue);
        Assert.Equal(7, changes.Operations[1].ComObjectNumber);
        // The text "cr-T--" has no U, so update=True can only come from the separate "u": true
        // member; the lower-case c and r still count as set flags.
        Assert.Equal("communication=True read=True write=False transmit=True update=True readOnInit=False",
            string.Join(" ", changes.Operations[2].Flags.Select(f => f.Key + "=" + f.Value)));
        Assert.Equal("high", changes.Operations[3].Priority);
        // An unrecognised member such as "colour" does not fail the operation; it is listed so the
        // caller can report it.
        Assert.Equal(new[] { "colour" }, changes.Operations[3].IgnoredMembers);
    }

    [Fact]
    public void EachOperationCarriesItsOwnParseError()
    {
        // Seven entries, each broken in a different way, including one that is the bare number 7
        // rather than an object.
        var changes = Read("{\"format\":\"etstomac-change-set/1\",\"operations\":["
                           + "{\"id\":\"a\",\"op\":\"set-parameter\",\"device\":\"1.1.4\"},"
                           + "{\"id\":\"a\",\"op\":\"rename-group-address\",\"address\":\"x_GA-12\",\"name\":\"n\"},"
                           + "{\"op\":\"create-group-address\",\"address\":\"32/0/0\"},"
                           + "{\"id\":\"bad id!\",\"op\":\"explode\"},"
                           + "{\"id\":\"e\",\"op\":\"set-flags\",\"device\":\"1.1.4\",\"object\":\"-1\",\"flags\":\"CRX\"},"
                           + "7,"
                           + "{\"id\":\"f\",\"op\":\"rename-group-address\",\"address\":\"0/1/2\",\"name\":5}]}");

        var errors = changes.Operations.Select(o => o.ParseError).ToList();
        // Several problems in one operation are joined with "; " into a single ParseError, in the
        // order shown.
        Assert.Equal("the operation needs a 'parameterRef' or a 'parameterInstance' (names the parameter instance); the operation needs a 'value'", errors[0]);
        Assert.Equal("'id' is used by an earlier operation (ids are unique)", errors[1]);
        // A reused id is an error, yet the rest of that operation is still read: the "x_GA-12"
        // address is taken as a group address id.
        Assert.Equal("x_GA-12", changes.Operations[1].GroupAddressId);
        // Main group 32 is over the 0-31 range, so the address is rejected rather than wrapped.
        Assert.Equal("'address' is not a group address (main/middle/sub, main/sub or 0-65535)", errors[2]);
        Assert.Equal("'id' must be a text of 1 to 64 characters from A-Z, a-z, 0-9, '.', '_', ':' and '-'; the operation has the unknown 'op' explode", errors[3]);
        Assert.Contains("'object' must be a non-negative object number", errors[4]);
        Assert.Contains("'flags' as text may only contain the letters C, R, W, T, U, I and '-'", errors[4]);
        Assert.Equal("the operation is not a JSON object", errors[5]);
        Assert.Equal("the operation needs a 'name' (a text, the new name)", errors[6]);
        // The missing-id count is a set-level note, not a ParseError on any single operation.
        Assert.Contains("3 operation(s) have no 'id' (etstomac-change-set/1 requires one per operation)", changes.Notes);
    }

    [Fact]
    public void FormatAndProjectHashRules()
    {
        // Both "operations" members are present; the later one wins, which is why exactly one
        // operation is read. The hash is given twice in two spellings with the same value, and
        // that is accepted.
        var unformatted = Read("{\"operations\":[],\"operations\":[{\"id\":\"x\",\"op\":\"delete-group-address\",\"address\":\"1/2\"}],\"project\":{\"sha256\":\"" + Sha + "\"},\"projectSha256\":\"" + Sha + "\"}");
        Assert.Single(unformatted.Operations);
        Assert.Contains("the change set has no 'format' member; it is read as etstomac-change-set/1", unformatted.Notes);

        Assert.Equal("the change set format must be etstomac-change-set/1",
            Assert.Throws<ChangeSetException>(() => Read("{\"format\":\"etstomac-change-set/2\",\"operations\":[]}")).Message);
        Assert.Equal("the change set has no 'operations' array",
            Assert.Throws<ChangeSetException>(() => Read("{\"format\":\"etstomac-change-set/1\"}")).Message);
        Assert.Equal("the change set's project SHA-256 is not 64 lower-case hex digits",
            Assert.Throws<ChangeSetException>(() => Read("{\"operations\":[],\"original-sha256\":\"" + Sha.ToUpperInvariant() + "\"}")).Message);
        Assert.StartsWith("the change set names two different project SHA-256 values",
            Assert.Throws<ChangeSetException>(() => Read("{\"operations\":[],\"source\":{\"sha256\":\"" + Sha + "\"},\"project_sha256\":\"" + new string('0', 64) + "\"}")).Message);
        Assert.Equal("the change set must be a JSON object", Assert.Throws<ChangeSetException>(() => Read("[]")).Message);
    }

    [Theory]
    [InlineData("{\"operations\":[1,]}", "the change set is not valid JSON: unexpected character ']' at line 1, column 18")]
    [InlineData("{\"operations\":[]}\n x", "the change set is not valid JSON: unexpected text after the JSON value at line 2, column 2")]
    [InlineData("{\"a\":\"\\q\"}", "the change set is not valid JSON: unknown escape '\\q' at line 1, column 7")]
    [InlineData("{\"a\":01}", "the change set is not valid JSON: ',' or '}' is expected in an object at line 1, column 7")]
    [InlineData("{\"a\":\"open", "the change set is not valid JSON: a string is not closed at line 1, column 6")]
    [InlineData("{\"a\" 1}", "the change set is not valid JSON: ':' is expected after a member name at line 1, column 6")]
    public void InvalidJsonSaysWhatAndWhere(string json, string message)
    {
        Assert.Equal(message, Assert.Throws<ChangeSetException>(() => Read(json)).Message);
    }

    [Fact]
    public void StringEscapesAndNumbersAreReadAsWritten()
    {
        // Starts with a byte order mark, which the reader skips; the value uses every JSON escape
        // plus a surrogate pair that must join into one code point.
        var changes = Read("\uFEFF{\"operations\":[{\"id\":\"q\",\"op\":\"set-parameter\",\"device\":\"1.1.4\",\"parameter-ref\":\"P\\u002d1\","
                           + "\"value\":\"\\\"\\\\\\/\\b\\f\\n\\r\\t\\ud83d\\ude00\\u00e4\"},{\"id\":\"r\",\"op\":\"set\",\"device\":\"1.1.4\",\"parameter-ref\":\"P\",\"value\":-1.5e+3}]}");

        Assert.Equal("P-1", changes.Operations[0].ParameterRef);
        Assert.Equal("\"\\/\b\f\n\r\t\U0001F600ä", changes.Operations[0].Value);
        // Numbers are kept exactly as written, so the exponent form is not normalised to -1500.
        Assert.Equal("-1.5e+3", changes.Operations[1].Value);
    }
}
