using System;
using System.Text;
using System.Text.RegularExpressions;

namespace EtsReference.Format;

/// <summary>
/// Receives the project password.  The password never travels on the command
/// line: it is read from a named environment variable, from the console
/// without echo, or from one line of stdin.
///
/// The environment and the console are taken as a delegate and as readers and
/// writers, so they never appear as dependencies of this library.
/// </summary>
public static class SecretInput
{
    private static readonly Regex EnvironmentName =
        new Regex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

    /// <summary>Whether a name could be an environment variable name at all.  Says nothing about whether one is set.</summary>
    public static bool IsValidEnvironmentVariableName(string? name) =>
        name is not null && EnvironmentName.IsMatch(name);

    /// <summary>
    /// Resolves a <c>--project-password-env</c> name through the caller's
    /// resolver.  Every failure is reported without the value being known, so
    /// nothing it says can contain a password.
    /// </summary>
    public static ProjectPassword? FromEnvironment(string name, Func<string, string?> getVariable, out string? error)
    {
        if (getVariable is null) throw new ArgumentNullException(nameof(getVariable));

        error = null;
        // The name is checked for shape first, so a password pasted in place of a name is rejected
        // without being looked up and is never echoed back.
        if (!IsValidEnvironmentVariableName(name))
        {
            error = "--project-password-env needs the name of an environment variable (letters, digits, underscore), not a value";
            return null;
        }
        var raw = getVariable(name);
        if (raw is null)
        {
            // The message does not repeat the name, because the name could itself be a password
            // given by mistake.
            error = "the environment variable named by --project-password-env is not set (the name is not repeated)";
            return null;
        }
        // Only trailing CR and LF are removed; for example "pw\r\n" becomes "pw", while "pw "
        // keeps its space.
        raw = TrimLineEnd(raw);
        if (raw.Length == 0)
        {
            error = "the environment variable named by --project-password-env is empty (the name is not repeated)";
            return null;
        }
        return new ProjectPassword(raw);
    }

    /// <summary>
    /// Reads a password key by key without echo.  The prompt goes to
    /// <paramref name="prompt"/>.
    /// </summary>
    public static ProjectPassword? FromConsoleWithoutEcho(Func<ConsoleKeyInfo> readKey, System.IO.TextWriter prompt, out string? error)
    {
        if (readKey is null) throw new ArgumentNullException(nameof(readKey));
        if (prompt is null) throw new ArgumentNullException(nameof(prompt));

        error = null;
        prompt.Write("project password (not shown): ");

        var chars = new StringBuilder();
        while (true)
        {
            var key = readKey();
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace on an empty buffer does nothing; it never underflows.
            if (key.Key == ConsoleKey.Backspace)
            {
                if (chars.Length > 0) chars.Length--;
            }
            else if (key.KeyChar != '\0') chars.Append(key.KeyChar);
        }
        // A newline is written because Enter is never echoed, so the next output starts on its own
        // line.
        prompt.WriteLine();

        if (chars.Length == 0)
        {
            error = "--project-password-stdin: no password was entered";
            return null;
        }
        var value = chars.ToString();
        // The builder is emptied once its value is copied, so it no longer holds the password.
        chars.Clear();
        return new ProjectPassword(value);
    }

    /// <summary>
    /// Reads one line from stdin, the end of line removed and nothing else — a
    /// password may legitimately begin or end with blanks.
    /// </summary>
    public static ProjectPassword? FromStdin(System.IO.TextReader input, out string? error)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));

        error = null;
        var line = input.ReadLine();
        // A line made only of line-end characters counts as no password, the same as end of input.
        if (line is null || TrimLineEnd(line).Length == 0)
        {
            error = "--project-password-stdin: no password line was read from stdin";
            return null;
        }
        return new ProjectPassword(TrimLineEnd(line));
    }

    /// <summary>Removes the end of line (and only that) a stdin or environment value carries.</summary>
    public static string TrimLineEnd(string value)
    {
        if (value is null) throw new ArgumentNullException(nameof(value));
        var end = value.Length;
        while (end > 0 && (value[end - 1] == '\r' || value[end - 1] == '\n')) end--;
        return value.Substring(0, end);
    }
}
