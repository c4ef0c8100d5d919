using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EtsReference.Format;

/// <summary>
/// The values a diagnostic must never contain, with the means to remove them
/// from text and to find them in written artefacts.
/// </summary>
public sealed class SecretRedactor
{
    public const string Replacement = "<redacted>";

    private readonly List<string> _secrets;

    public SecretRedactor(IEnumerable<string?> secrets)
    {
        if (secrets is null) throw new ArgumentNullException(nameof(secrets));

        // The list is kept longest first, so a longer value is replaced before any shorter value
        // it contains; the ordinal tie-break makes the order deterministic.
        _secrets = secrets.Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!).Distinct(StringComparer.Ordinal)
            .OrderByDescending(s => s.Length).ThenBy(s => s, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns a new instance on every access, so values added to one never reach another.
    /// </summary>
    public static SecretRedactor None => new SecretRedactor(Array.Empty<string>());

    /// <summary>Whether there is anything to scan for.</summary>
    public bool IsEmpty => _secrets.Count == 0;

    /// <summary>Registers further values, for instance a password that arrived at run time.</summary>
    public void Add(IEnumerable<string?> secrets)
    {
        foreach (var candidate in secrets.Where(s => !string.IsNullOrEmpty(s)).Select(s => s!))
        {
            // The sort below keeps the same longest-first, then ordinal order as the constructor,
            // so the order does not depend on when a value was added.
            if (!_secrets.Contains(candidate, StringComparer.Ordinal)) _secrets.Add(candidate);
        }
        _secrets.Sort((a, b) => a.Length == b.Length
            ? string.CompareOrdinal(a, b)
            : b.Length.CompareTo(a.Length));
    }

    /// <summary>Forgets the registered values.</summary>
    public void Clear()
    {
        _secrets.Clear();
    }

    /// <summary>What is currently registered, in the registered order.</summary>
    public string[] Snapshot() => _secrets.ToArray();

    /// <summary>The text with every registered value replaced by <see cref="Replacement"/>.</summary>
    public string Redact(string? text)
    {
        // A null text passes through as null even though the declared return type is not nullable.
        if (text is null || _secrets.Count == 0) return text!;
        var result = text;
        foreach (var secret in _secrets)
        {
            // The replacement text can itself contain a later, shorter value, which is then
            // replaced too, because each pass works on the result of the one before.
            if (result.IndexOf(secret, StringComparison.Ordinal) >= 0)
                result = result.Replace(secret, Replacement);
        }
        return result;
    }

    /// <summary>Whether a registered value appears verbatim in the text.</summary>
    public bool Contains(string? text) =>
        text is not null && _secrets.Any(s => text.IndexOf(s, StringComparison.Ordinal) >= 0);

    /// <summary>
    /// Redacts the diagnostic text of a captured observation — the warnings, the
    /// trace lines, the ETS stack entries and the per-step detail — and of the
    /// device observations it holds.
    /// </summary>
    public void ScrubDiagnostics(EtsObservation observation)
    {
        // Values are redacted in place, so the observation is changed for every holder of it.
        if (_secrets.Count == 0 || observation is null) return;
        RedactAll(observation.Warnings);
        RedactAll(observation.TraceLines);
        RedactAll(observation.MethodPath);
        foreach (var step in observation.Steps)
        {
            step.Description = Redact(step.Description);
            step.Detail = Redact(step.Detail);
        }
        if (observation.Failure is not null)
        {
            observation.Failure.Message = Redact(observation.Failure.Message);
            observation.Failure.StepDescription = Redact(observation.Failure.StepDescription);
            foreach (var exception in observation.Failure.Exceptions)
            {
                exception.Message = Redact(exception.Message);
                exception.StackTrace = Redact(exception.StackTrace);
            }
        }
        foreach (var device in observation.Devices) device.Error = Redact(device.Error);
        foreach (var line in observation.EtsLog)
        {
            line.Message = Redact(line.Message);
            line.Exception = Redact(line.Exception);
        }
        observation.EtsLogCaptureError = Redact(observation.EtsLogCaptureError);
        if (observation.ProjectSummary is not null)
        {
            observation.ProjectSummary.Name = Redact(observation.ProjectSummary.Name);
            observation.ProjectSummary.ProjectNumber = Redact(observation.ProjectSummary.ProjectNumber);
        }
        foreach (var operation in observation.ApplyOperations)
        {
            operation.Before = Redact(operation.Before);
            operation.After = Redact(operation.After);
            operation.Validation = Redact(operation.Validation);
            operation.ExceptionMessage = Redact(operation.ExceptionMessage);
            operation.Detail = Redact(operation.Detail);
            operation.Resolved = Redact(operation.Resolved);
            RedactAll(operation.InnerExceptions);
            RedactAll(operation.StackTop);
            RedactAll(operation.SecurityImpacts);
        }
        if (observation.Activity is not null)
        {
            RedactAll(observation.Activity.Errors);
            foreach (var parameter in observation.Activity.Parameters) parameter.Value = Redact(parameter.Value);
        }
        // Device observations are scrubbed recursively with the same values.
        foreach (var device in observation.DeviceObservations) ScrubDiagnostics(device);
    }

    private void RedactAll(List<string> lines)
    {
        for (int i = 0; i < lines.Count; i++) lines[i] = Redact(lines[i]);
    }

    /// <summary>
    /// The diagnostic artefacts — the JSON and the text ones — among
    /// <paramref name="artifacts"/> that still contain a registered value.
    /// Other artefacts are not scanned.
    /// </summary>
    public List<string> FindLeaks(IEnumerable<KeyValuePair<string, byte[]>> artifacts)
    {
        var leaks = new List<string>();
        // With nothing registered the result is always empty and no artefact is read.
        if (_secrets.Count == 0) return leaks;

        foreach (var pair in artifacts)
        {
            var name = pair.Key;
            // The extension test ignores case, so ".JSON" and ".Txt" are scanned as well.
            if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsSecret(pair.Value)) leaks.Add(name);
            }
        }
        return leaks;
    }

    /// <summary>Whether a registered value appears as UTF-8, JSON-escaped or as UTF-16 among the bytes.</summary>
    public bool ContainsSecret(byte[] content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));

        foreach (var secret in _secrets)
        {
            // Distinct removes the JSON-escaped form when it equals the raw value, so no value is
            // searched for twice.
            foreach (var form in new[] { secret, JsonEscaped(secret) }.Distinct(StringComparer.Ordinal))
            {
                // Each form is searched as UTF-8 and as UTF-16 little-endian, which is what
                // Encoding.Unicode produces.
                if (IndexOf(content, Encoding.UTF8.GetBytes(form)) >= 0
                    || IndexOf(content, Encoding.Unicode.GetBytes(form)) >= 0) return true;
            }
        }
        return false;
    }

    public static string JsonEscaped(string value)
    {
        // The value is written as the only element of an array and the text between the first and
        // last quote is cut out, so the escaping is exactly what CanonicalJson produces.
        var written = CanonicalJson.Write(w =>
        {
            w.StartArray();
            w.StringValue(value);
            w.EndArray();
        });
        var text = new UTF8Encoding(false).GetString(written);
        var first = text.IndexOf('"') + 1;
        var last = text.LastIndexOf('"');
        return text.Substring(first, last - first);
    }

    /// <summary>The first offset at which <paramref name="needle"/> appears in <paramref name="haystack"/>, or <c>-1</c>.</summary>
    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        // An empty needle returns -1, so an empty encoded form never counts as found.
        if (needle.Length == 0 || needle.Length > haystack.Length) return -1;

        for (int start = 0; start <= haystack.Length - needle.Length; start++)
        {
            int at = 0;
            while (at < needle.Length && haystack[start + at] == needle[at]) at++;
            if (at == needle.Length) return start;
        }
        return -1;
    }
}
