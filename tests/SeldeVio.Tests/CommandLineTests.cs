/*
 * Tests of CommandLine.Parse, which returns the parsed command or null with an error message, and
 * of IsCommandLine, which tells an option list from a bare file argument.
 */
using SeldeVio;
using Xunit;

public class CommandLineTests
{
    /// <summary>
    /// Asserts that parsing fails and returns its message for comparison.
    /// </summary>
    private static string Error(params string[] args)
    {
        Assert.Null(CommandLine.Parse(args, out var error));
        return error;
    }

    [Fact]
    public void ParsesAnExport()
    {
        var command = CommandLine.Parse(new[] { "--input", "a.knxproj", "--output", "b.knxproj", "--password-env", "SELDEVIO_PW", "--ets-dir", "E",
            "--accept-untested-ets", "--overwrite", "--require-certificate", "--result-file", "r.json", "--trace" }, out var error);

        Assert.Null(error);
        // Joined into one string, so a single assertion checks all five values and their order.
        Assert.Equal("a.knxproj b.knxproj SELDEVIO_PW E r.json", string.Join(" ", command.Input, command.Output, command.PasswordEnvironmentVariable, command.EtsDirectory, command.ResultFile));
        Assert.True(command.AcceptUntestedEts && command.AllowOverwrite && command.RequireCertificate && command.Trace);
        Assert.True(CommandLine.IsCommandLine(new[] { "--input", "a.knxproj" }));
        Assert.False(CommandLine.IsCommandLine(new[] { "a.knxproj" }));
    }

    [Fact]
    public void ModesThatNeedNoInput()
    {
        // "/?", --detect-ets and --render-png parse without the --input that an export otherwise
        // needs.
        Assert.True(CommandLine.Parse(new[] { "/?" }, out _).Help);
        Assert.True(CommandLine.Parse(new[] { "--detect-ets", "--ets-dir", "E" }, out _).DetectEts);
        Assert.Equal("ok-en", CommandLine.Parse(new[] { "--render-png", "a.png", "--render-state", "ok-en" }, out _).RenderState);
        Assert.True(CommandLine.Parse(new[] { "--ui-selftest", "--input", "a.knxproj" }, out _).UiSelfTest);
    }

    [Fact]
    public void RefusesWhatItCannotUse()
    {
        Assert.Equal("--input <file.knxproj> is required", Error("--trace"));
        // --password is refused even with a value after it, and the message points to
        // --password-env.
        Assert.Equal("a password is never accepted on the command line; use --password-env NAME", Error("--input", "a.knxproj", "--password", "secret"));
        Assert.Equal("unknown argument '--quiet'", Error("--input", "a.knxproj", "--quiet"));
        Assert.Equal("--output needs a value", Error("--input", "a.knxproj", "--output"));
        // A value with a space is taken as a password, not a variable name.
        Assert.Equal("--password-env needs the NAME of an environment variable, not a password", Error("--input", "a.knxproj", "--password-env", "my secret"));
    }
}
