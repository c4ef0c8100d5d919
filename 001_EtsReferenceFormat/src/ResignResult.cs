/*
 * Judges a re-signing run and serializes that verdict as JSON. Evaluate turns an EtsObservation
 * plus the host's own errors into a ResignResult whose Ok is true only when no finding was
 * collected. Write then emits the observation, the package context and that result through
 * CanonicalJson. On the way out it passes the summary, findings, project name, file paths,
 * warnings, step details and failure messages through the context's secrets. Write takes the
 * result as given and does not recompute it, so Evaluate has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtsReference.Format;

/// <summary>The verdict of the re-signing check.</summary>
public sealed class ResignResult
{
    /// <summary>
    /// Evaluate sets this to whether Findings is empty; since it is settable, nothing keeps it in
    /// step with Findings afterwards.
    /// </summary>
    public bool Ok { get; set; }
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Evaluate appends in a fixed order: host errors, invocation failure, directory states,
    /// unsigned project, file differences, missing output.
    /// </summary>
    public List<string> Findings { get; } = new List<string>();
}

/// <summary>
/// Writes the <c>*.resign.json</c> artefact (<c>resign-result/1</c>).
///
/// The check is explicit about what it proves: that ETS's own signature check
/// of the re-signed project accepts every top-level directory, and that the
/// decrypted result holds the same files as the decrypted input.  The
/// <c>.signature</c> and <c>.info</c> entries of the project legitimately
/// differ, so those two entries are reported but not counted as a mismatch;
/// every other entry must agree.
/// </summary>
public static class ResignResultWriter
{
    public const string FormatVersion = "resign-result/1";
    public const string FileSuffix = ".resign.json";

    /// <summary>The states <c>VerifySignature</c> accepts for the form in use.</summary>
    public static bool IsAccepted(string? state) =>
        state == "SignatureFoundAndValid" || state == "ProjectSignatureFoundAndValid";

    /// <summary>
    /// The entries the re-signing is expected to change:
    /// <c>&lt;project id&gt;.signature</c> and <c>&lt;project id&gt;.info</c>.
    /// Everything else in the result must come from the input unchanged.
    /// </summary>
    public static bool IsExpectedToDiffer(string path, string? projectId) =>
        projectId is not null &&
        (string.Equals(path, projectId + ".signature", StringComparison.Ordinal)
         || string.Equals(path, projectId + ".info", StringComparison.Ordinal));

    /// <summary>
    /// Judges a re-signing observation.  <paramref name="hostErrors"/> carries
    /// what the host could check on its own.
    /// </summary>
    public static ResignResult Evaluate(EtsObservation observation, IReadOnlyCollection<string> hostErrors)
    {
        // hostErrors is not checked here; a null collection makes List.AddRange throw
        // ArgumentNullException.
        if (observation is null) throw new ArgumentNullException(nameof(observation));

        var result = new ResignResult();
        // Host errors count toward Ok like any ETS finding, so a host-side problem alone fails the
        // check.
        result.Findings.AddRange(hostErrors);

        // The record below is still examined after a failed invocation, so a failure can add
        // further findings.
        if (!observation.Success)
        {
            var failure = observation.Failure;
            result.Findings.Add(failure is null
                ? "the ETS invocation failed"
                : "ETS step " + failure.StepId + " failed: " + failure.Message);
        }

        var record = observation.Resign;
        if (record is null)
        {
            // Only a successful run needs this finding, because a failed one already has its own.
            // As a result, a missing record always leaves at least one finding and Ok false.
            if (observation.Success) result.Findings.Add("ETS reported nothing about the re-signing");
        }
        else
        {
            foreach (var directory in record.Directories)
            {
                // The After state must be one of the two accepted strings. A null After is
                // reported as "(not checked)", and a null Before as "(not in the input)".
                if (!IsAccepted(directory.After))
                    result.Findings.Add("directory " + directory.Name + ": ETS's signature check says " +
                        (directory.After ?? "(not checked)") + " for the result (before: " +
                        (directory.Before ?? "(not in the input)") + ")");
            }
            // An empty Directories list also fails this, since Any is false on an empty sequence.
            if (!record.Directories.Any(d => d.Signed))
                result.Findings.Add("the project directory was not signed");

            // With ProjectId "P-01", unequal entries "P-01.signature" and "P-01.info" are skipped.
            // The message then depends on which hash is null. A null After is tested first, so an
            // entry with both hashes null reads as missing from the result.
            foreach (var file in record.Files.Where(f => !f.Equal && !IsExpectedToDiffer(f.Path, record.ProjectId)))
            {
                result.Findings.Add(file.AfterSha256 is null
                    ? "file " + file.Path + " of the decrypted input is missing in the decrypted result"
                    : file.BeforeSha256 is null
                        ? "file " + file.Path + " is only in the decrypted result"
                        : "file " + file.Path + " differs between the decrypted input and the decrypted result");
            }
            // A missing output hash is only a finding when ETS reported success; a failed run is
            // already reported above.
            if (observation.Success && record.OutputSha256 is null)
                result.Findings.Add("no project file was written");
        }

        // Ok rests on the count alone, so every kind of finding weighs the same.
        result.Ok = result.Findings.Count == 0;
        // A missing record takes precedence, so the summary says "not re-signed" even when other
        // findings exist.
        if (record is null) result.Summary = "the project was not re-signed";
        else if (result.Ok)
        {
            // Because Ok holds, every counted entry is Equal. Example: 12 file records including
            // the project's .signature and .info give 10.
            var matching = record.Files.Count(f => !IsExpectedToDiffer(f.Path, record.ProjectId));
            result.Summary = "ETS signed " + record.ProjectId + " again: " + record.Directories.Count +
                             " top-level director(y/ies) accepted by ETS's signature check, " + matching +
                             " file(s) of the decrypted result byte-equal to the input";
        }
        else result.Summary = "the re-signing of " + (record.ProjectId ?? "the project") + " failed: " + result.Findings.Count + " finding(s)";

        return result;
    }

    /// <param name="outputFileName">The file name recorded for the output.</param>
    public static byte[] Write(EtsObservation observation, ReferencePackageContext context, ResignResult result, string outputFileName)
    {
        if (observation is null) throw new ArgumentNullException(nameof(observation));
        if (context is null) throw new ArgumentNullException(nameof(context));
        if (result is null) throw new ArgumentNullException(nameof(result));

        // Free text that can embed project names, paths or ETS messages goes through these
        // secrets. Hashes, ids and ETS product data are written as they are.
        var secrets = context.Secrets;
        // A null record turns the record-based sections into explicit nulls or empty arrays
        // instead of leaving them out.
        var record = observation.Resign;
        return CanonicalJson.Write(w =>
        {
            w.StartObject();
            w.String("format", FormatVersion);
            w.StartObject("tool");
            w.String("name", context.ToolName);
            w.String("version", context.ToolVersion);
            w.EndObject();
            // Ok, the summary and the findings come from the passed result unchanged. Only the
            // redaction is applied.
            w.Boolean("ok", result.Ok);
            w.String("summary", secrets.Redact(result.Summary));
            w.StartArray("findings");
            foreach (var finding in result.Findings) w.StringValue(secrets.Redact(finding));
            w.EndArray();
            w.StartObject("ets");
            w.String("productName", observation.EtsProductName);
            w.String("productVersion", observation.EtsProductVersion);
            w.String("fileVersion", observation.EtsFileVersion);
            w.String("directory", context.EtsDirectory);
            w.EndObject();
            w.StartArray("inputs");
            // Each input contributes its role, file name and hash.
            foreach (var input in context.Inputs)
            {
                w.StartObject();
                w.String("role", input.Role);
                w.String("fileName", input.Name);
                w.String("sha256", input.Sha256);
                w.EndObject();
            }
            w.EndArray();

            // The three keys are written as null, so a consumer finds them present in both cases.
            if (record is null)
            {
                w.Null("output");
                w.Null("project");
                w.Null("protection");
            }
            else
            {
                w.StartObject("output");
                w.String("fileName", outputFileName);
                w.String("sha256", record.OutputSha256);
                w.Number("length", record.OutputLength);
                w.EndObject();
                w.StartObject("project");
                w.String("id", record.ProjectId);
                w.String("guid", record.ProjectGuid);
                // Of the project fields, only the name is redacted; the id and GUID go out
                // verbatim.
                w.String("name", secrets.Redact(record.ProjectName));
                w.EndObject();
                w.StartObject("protection");
                // Protection mixes the record's archive flag and key providers with the
                // observation's password handling.
                w.Boolean("archivePasswordProtected", record.Protected);
                w.Boolean("passwordSupplied", observation.Protection.PasswordSupplied);
                w.String("passwordChannel", observation.Protection.PasswordChannel);
                w.Boolean("passwordReleased", observation.Protection.PasswordReleased);
                w.String("extractionKeyProvider", record.ExtractionKeyProvider);
                w.String("outputKeyProvider", record.OutputKeyProvider);
                w.EndObject();
            }

            // The etsCalls object is always written; without a record its three values are null.
            w.StartObject("etsCalls");
            w.String("sign", record?.SignCall);
            w.String("check", record?.CheckCall);
            w.String("zip", record?.ZipCall);
            w.EndObject();
            w.StartArray("directories");
            // The empty-list fallback keeps "directories" and "files" as empty arrays when no
            // record exists.
            foreach (var directory in record?.Directories ?? new List<ResignDirectoryRecord>())
            {
                w.StartObject();
                w.String("name", directory.Name);
                w.Boolean("signedAgain", directory.Signed);
                w.String("stateBefore", directory.Before);
                w.String("stateAfter", directory.After);
                w.EndObject();
            }
            w.EndArray();
            w.StartArray("files");
            foreach (var file in record?.Files ?? new List<ResignFileRecord>())
            {
                w.StartObject();
                // The path is redacted while the two hashes and the equality flag are written
                // unchanged.
                w.String("path", secrets.Redact(file.Path));
                w.String("beforeSha256", file.BeforeSha256);
                w.String("afterSha256", file.AfterSha256);
                w.Boolean("equal", file.Equal);
                w.EndObject();
            }
            w.EndArray();
            w.StartArray("warnings");
            foreach (var warning in observation.Warnings) w.StringValue(secrets.Redact(warning));
            w.EndArray();

            w.StartArray("steps");
            // Each step contributes its id and status verbatim and its detail redacted.
            foreach (var step in observation.Steps)
            {
                w.StartObject();
                w.String("id", step.Id);
                w.String("status", step.Status);
                w.String("detail", secrets.Redact(step.Detail));
                w.EndObject();
            }
            w.EndArray();

            if (observation.Failure is null)
            {
                w.Null("failure");
            }
            else
            {
                w.StartObject("failure");
                w.String("stepId", observation.Failure.StepId);
                w.String("message", secrets.Redact(observation.Failure.Message));
                w.StartArray("exceptions");
                // Only each exception's type and redacted message are written; stack traces stay
                // out of the artefact.
                foreach (var exception in observation.Failure.Exceptions)
                {
                    w.StartObject();
                    w.String("type", exception.Type);
                    w.String("message", secrets.Redact(exception.Message));
                    w.EndObject();
                }
                w.EndArray();
                w.EndObject();
            }
            w.EndObject();
        });
    }
}
