/*
 * Turns one ETS run into a verdict and two kinds of JSON document. Evaluate gathers host errors,
 * ETS failures, operations that were not accepted and devices without a written reference into
 * Findings, and sets Ok only when none were found. It sorts ETS log entries at WARN level or above
 * into entries to review or known notices, and neither list affects Ok. Write serializes that
 * result together with the observation, context and change set into the apply-result document, and
 * WriteActivity does the same for one device's activity manifest. Evaluate has to run first,
 * because Write reads Ok, Summary, Findings and both log lists from the result rather than
 * recomputing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EtsReference.Format;

/// <summary>What one device got in the package; <c>Status</c> is <c>written</c>, <c>failed</c> or <c>undumpable</c>.</summary>
public sealed class AppliedDeviceOutput
{
    /// <summary>The device this output is for.</summary>
    public string Device { get; set; } = string.Empty;
    /// <summary>The reference device identifier.</summary>
    public string? DeviceId { get; set; }
    /// <summary>
    /// Starts as "failed", and Evaluate treats every status other than "written" as a missing
    /// reference, so a device whose status is never changed becomes a finding.
    /// </summary>
    public string Status { get; set; } = "failed";
    /// <summary>The directory name of the written reference, when written.</summary>
    public string? Directory { get; set; }
    /// <summary>
    /// Copied unchanged into the "packageSha256" field of the device's entry under "references";
    /// nothing in Evaluate reads it.
    /// </summary>
    public string? PackageSha256 { get; set; }
    /// <summary>The path of this device's activity manifest, when it was recorded.</summary>
    public string? ActivityFile { get; set; }
    /// <summary>
    /// Evaluate joins these with "; " into the single finding it adds for a device that was not
    /// written.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// The judgement on the whole reference package: did ETS accept the changes, did every asked-for device
/// come out as a reference, and what did ETS itself say.
/// </summary>
public sealed class ApplyResult
{
    /// <summary>
    /// Set by Evaluate after all findings are in; ETS log entries and known notices are collected
    /// later and do not change it.
    /// </summary>
    public bool Ok { get; set; }
    /// <summary>
    /// Built by Evaluate with invariant-culture numbers and passed through the secret redactor when
    /// written.
    /// </summary>
    public string Summary { get; set; } = string.Empty;
    /// <summary>Conditions a user must look at; empty exactly when <see cref="Ok"/> is true.</summary>
    public List<string> Findings { get; set; } = new();
    /// <summary>ETS-reported warnings or errors that are not known notices.</summary>
    public List<string> EtsLogEntries { get; set; } = new();
    /// <summary>
    /// ETS-reported notices this tool keeps but does not elevate to warnings (see
    /// <see cref="ImportCheckWriter.KnownNoticeReason"/>). Pairs of (line, reason).
    /// </summary>
    public List<KeyValuePair<string, string>> KnownNotices { get; set; } = new();
}

/// <summary>
/// Writes <c>apply-result.json</c> and the per-device activity manifests, and decides whether the
/// package is usable.
/// </summary>
public static class ApplyResultWriter
{
    /// <summary>The apply-result version this writer emits.</summary>
    public const string FormatVersion = "apply-result/1";
    /// <summary>The activity manifest version a device's reference carries.</summary>
    public const string ActivityFormatVersion = "ets-activity/1";
    /// <summary>The canonical file name inside the apply artifact root.</summary>
    public const string FileName = "apply-result.json";
    /// <summary>The per-device subdirectory of the apply artifact root.</summary>
    public const string DeviceDirectory = "devices";
    /// <summary>The per-device activity subdirectory name.</summary>
    public const string ActivityDirectory = "activity";

    /// <summary>
    /// A device identifier reduced to letters, digits, '-' and '.'; every other character becomes '_'.
    /// </summary>
    public static string DeviceFileStem(string device) => new(
        device.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());

    /// <summary>
    /// Decides the verdict from what ETS said and how much of the reference set was produced.
    /// </summary>
    public static ApplyResult Evaluate(
        EtsObservation observation, IReadOnlyCollection<AppliedDeviceOutput> devices,
        IReadOnlyCollection<string> hostErrors)
    {
        if (observation is null)
        {
            throw new ArgumentNullException(nameof(observation));
        }
        var result = new ApplyResult();
        // Host errors go in first, so they lead the findings list, and any one of them makes the
        // result not Ok.
        result.Findings.AddRange(hostErrors);
        if (!observation.Success)
        {
            var failure = observation.Failure;
            // A failed run with no recorded failure still gets a generic finding, so Ok cannot
            // stay true when Success is false.
            result.Findings.Add(failure is null
                ? "the ETS invocation failed"
                : "ETS step " + failure.StepId + " failed: " + failure.Message);
        }
        // Each operation that was not accepted gives exactly one finding. "rejected" and
        // "not-applied" get their own text, and any other status, including null, falls into the
        // skipped branch.
        foreach (var operation in observation.ApplyOperations.Where(o => o.Status != "accepted"))
        {
            // For example, a rejection with no ExceptionType and Validation "bad range" reads "ETS
            // rejected it (validation: bad range)".
            var verdict = operation.Status switch
            {
                "rejected" => "ETS rejected it (" + (operation.ExceptionType ?? "validation") + ": "
                    + (operation.ExceptionMessage ?? operation.Validation) + ")",
                "not-applied" => "not applied: " + operation.Detail,
                _ => "skipped after an operation that was not accepted",
            };
            // The id is shown quoted only when present. Index 3, id "a1", op "link" and target
            // "1/2/3" give "operation 3 'a1' (link 1/2/3): ...".
            var id = operation.Id is null ? string.Empty : " '" + operation.Id + "'";
            result.Findings.Add($"operation {operation.Index}{id} ({operation.Op} {operation.Target}): {verdict}");
        }
        // Failed and undumpable devices both count here, and an empty Errors list leaves nothing
        // after the colon.
        foreach (var device in devices.Where(d => d.Status != "written"))
        {
            result.Findings.Add("no reference for " + device.Device + ": " + string.Join("; ", device.Errors));
        }
        // Covers a run that would otherwise pass with no output at all. All is true on an empty
        // operation list, so a successful run with no operations and no devices also lands here.
        if (observation.Success && observation.ApplyOperations.All(o => o.Status == "accepted") && devices.Count == 0)
        {
            result.Findings.Add("no device was dumped after the changes");
        }
        // Only WARN, ERROR and FATAL entries are kept. Only the message's first line is shown, and
        // each kept entry goes to exactly one of the two lists depending on whether a known-notice
        // reason exists.
        foreach (var entry in AllLogEntries(observation))
        {
            if (entry.Level is "WARN" or "ERROR" or "FATAL")
            {
                var firstLine = ImportCheckWriter.FirstLine(entry.Message);
                var reason = ImportCheckWriter.KnownNoticeReason(entry);
                var display = entry.Level + " " + entry.Logger + ": " + firstLine;
                if (reason is not null)
                {
                    result.KnownNotices.Add(new KeyValuePair<string, string>(display, reason));
                }
                else
                {
                    result.EtsLogEntries.Add(display);
                }
            }
        }
        var accepted = observation.ApplyOperations.Count(o => o.Status == "accepted");
        // Computed after every finding source above has run; moving it earlier would let a later
        // finding be missed.
        result.Ok = result.Findings.Count == 0;
        // With 2 of 3 operations accepted, 1 of 1 device written, no export and no log entries,
        // this yields "ETS accepted 2 of 3 operation(s); 1 of 1 device reference(s) written".
        result.Summary = string.Format(
            CultureInfo.InvariantCulture,
            "ETS accepted {0} of {1} operation(s); {2} of {3} device reference(s) written{4}{5}",
            accepted, observation.ApplyOperations.Count, devices.Count(d => d.Status == "written"), devices.Count,
            observation.Export is null ? string.Empty : "; ETS exported the changed project",
            result.EtsLogEntries.Count == 0 ? string.Empty : $"; {result.EtsLogEntries.Count} ETS log entr(y/ies) to review");
        return result;
    }

    private static IEnumerable<EtsLogRecord> AllLogEntries(EtsObservation observation)
    {
        // Returns the observation's log as it is; Evaluate's level filter is the only selection
        // applied.
        return observation.EtsLog;
    }

    /// <summary>
    /// The top-level description of the whole apply call, redacted through the context's secret
    /// redactor: what was asked for, what ETS accepted, what is left to a person, and where each
    /// device's reference was written.
    /// </summary>
    public static byte[] Write(
        EtsObservation observation, ReferencePackageContext context, ChangeSet changes,
        IReadOnlyCollection<AppliedDeviceOutput> devices, ApplyResult result)
    {
        if (observation is null)
        {
            throw new ArgumentNullException(nameof(observation));
        }
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        if (changes is null)
        {
            throw new ArgumentNullException(nameof(changes));
        }
        // Free-text fields below pass through the redactor, while identifiers, statuses, hashes
        // and file names are written as given.
        var secrets = context.Secrets;
        // Fields appear in the order of these calls because CanonicalJson keeps insertion order,
        // so the same inputs give the same bytes.
        return CanonicalJson.Write(w =>
        {
            w.StartObject();
            w.String("format", FormatVersion);
            w.StartObject("tool");
            w.String("name", context.ToolName);
            w.String("version", context.ToolVersion);
            w.EndObject();
            w.Boolean("ok", result.Ok);
            w.String("summary", secrets.Redact(result.Summary));
            // Findings are written from the result, not recomputed from the observation.
            WriteStrings(w, "findings", result.Findings, secrets);

            w.StartObject("ets");
            w.String("productName", observation.EtsProductName);
            w.String("productVersion", observation.EtsProductVersion);
            w.String("fileVersion", observation.EtsFileVersion);
            w.String("directory", context.EtsDirectory);
            w.String("masterDataVersion", ValueRendering.Find(observation.MasterData, "KnxMasterData.Version"));
            w.String("masterDataSha256", ValueRendering.Find(observation.MasterData, "IMasterDataStore.File.Sha256"));
            w.EndObject();

            w.StartArray("inputs");
            foreach (var input in context.Inputs)
            {
                w.StartObject();
                w.String("role", input.Role);
                w.String("fileName", input.Name);
                w.String("sha256", input.Sha256);
                w.EndObject();
            }
            w.EndArray();

            var protection = observation.Protection;
            w.StartObject("protection");
            w.Boolean("archivePasswordProtected", protection.ArchivePasswordProtected);
            w.Boolean("passwordSupplied", protection.PasswordSupplied);
            w.String("passwordChannel", protection.PasswordChannel);
            w.String("openKeyProvider", protection.OpenKeyProviderType);
            w.EndObject();

            w.StartObject("changeSet");
            w.String("format", changes.Format);
            w.String("projectSha256", changes.ProjectSha256);
            w.Number("operations", changes.Operations.Count);
            WriteStrings(w, "ignoredMembers", changes.IgnoredMembers, secrets);
            WriteStrings(w, "notes", changes.Notes, secrets);
            w.EndObject();

            // One object per requested operation, accepted or refused, with what the host prepared and,
            // for refusals, the exception ETS threw.
            w.StartArray("operations");
            // One object per recorded operation, in the order the observation holds them, whatever
            // their status.
            foreach (var record in observation.ApplyOperations)
            {
                w.StartObject();
                w.Number("index", record.Index);
                w.String("id", secrets.Redact(record.Id));
                w.String("op", record.Op);
                w.String("sourceOp", record.SourceOp);
                w.String("target", secrets.Redact(record.Target));
                w.String("status", record.Status);
                w.String("etsCall", record.EtsCall);
                w.String("resolved", secrets.Redact(record.Resolved));
                w.String("before", secrets.Redact(record.Before));
                w.String("after", secrets.Redact(record.After));
                w.String("validation", secrets.Redact(record.Validation));
                WriteStrings(w, "securityImpacts", record.SecurityImpacts, secrets);
                // The "exception" key is written either way, as null or as an object, so every
                // operation object has the same fields.
                if (record.ExceptionType is null)
                {
                    w.Null("exception");
                }
                else
                {
                    w.StartObject("exception");
                    w.String("type", record.ExceptionType);
                    w.String("message", secrets.Redact(record.ExceptionMessage));
                    WriteStrings(w, "inner", record.InnerExceptions, secrets);
                    WriteStrings(w, "stackTop", record.StackTop, secrets);
                    w.EndObject();
                }
                w.String("detail", secrets.Redact(record.Detail));
                // The property name comes from the DeviceDirectory constant, so it reads
                // "devices".
                WriteStrings(w, DeviceDirectory, record.Devices, secrets);
                WriteStrings(w, "ignoredMembers", record.IgnoredMembers, secrets);
                w.EndObject();
            }
            w.EndArray();

            w.StartArray("affectedDevices");
            foreach (var device in observation.AffectedDevices)
            {
                w.StartObject();
                w.String("device", device.Device);
                w.String("id", device.Id);
                WriteStrings(w, "reasons", device.Reasons, secrets);
                w.EndObject();
            }
            w.EndArray();

            w.StartArray("references");
            foreach (var device in devices)
            {
                w.StartObject();
                w.String("device", device.Device);
                w.String("deviceId", device.DeviceId);
                w.String("status", device.Status);
                w.String("directory", device.Directory);
                w.String("packageSha256", device.PackageSha256);
                w.String("activityFile", device.ActivityFile);
                WriteStrings(w, "errors", device.Errors, secrets);
                w.EndObject();
            }
            w.EndArray();

            // As with "exception", the key is kept and set to null when ETS exported nothing.
            if (observation.Export is null)
            {
                w.Null("export");
            }
            else
            {
                var export = observation.Export;
                w.StartObject("export");
                w.String("fileName", export.FileName);
                w.String("sha256", export.Sha256);
                w.Number("length", export.Length);
                w.Boolean("passwordProtected", export.PasswordProtected);
                w.String("keyProvider", export.KeyProvider);
                w.String("etsCall", export.EtsCall);
                w.EndObject();
            }

            w.StartArray("projectState");
            foreach (var value in observation.ProjectState)
            {
                w.StartObject();
                w.String("name", value.Name);
                w.String("value", secrets.Redact(value.Value));
                w.EndObject();
            }
            w.EndArray();

            // These are the entries Evaluate did not match to a known notice.
            WriteStrings(w, "etsLogToReview", result.EtsLogEntries, secrets);
            w.StartArray("knownNotices");
            foreach (var notice in result.KnownNotices)
            {
                w.StartObject();
                w.String("entry", secrets.Redact(notice.Key));
                // Only the entry text is redacted; the reason is written as the notice check
                // returned it.
                w.String("reason", notice.Value);
                w.EndObject();
            }
            w.EndArray();
            WriteStrings(w, "warnings", observation.Warnings, secrets);

            w.StartArray("steps");
            foreach (var step in observation.Steps)
            {
                w.StartObject();
                w.String("id", step.Id);
                w.String("status", step.Status);
                w.String("detail", secrets.Redact(step.Detail));
                w.EndObject();
            }
            w.EndArray();
            // Written as null for a run without a recorded failure, otherwise with each of its
            // exceptions' type and redacted message.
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

    /// <summary>
    /// One device's activity manifest: which parameters and communication objects were active, with the
    /// parameters' values and every communication object's group address links.
    /// </summary>
    public static byte[] WriteActivity(EtsObservation device, ReferencePackageContext context)
    {
        if (device is null)
        {
            throw new ArgumentNullException(nameof(device));
        }
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var secrets = context.Secrets;
        // A device without recorded activity still gets a manifest: empty parameter and object
        // arrays plus an error saying nothing was recorded.
        var activity = device.Activity;
        if (activity is null)
        {
            activity = new ActivityRecord();
            activity.Errors.Add("no activity was recorded");
        }
        return CanonicalJson.Write(w =>
        {
            w.StartObject();
            w.String("format", ActivityFormatVersion);
            w.StartObject("tool");
            w.String("name", context.ToolName);
            w.String("version", context.ToolVersion);
            w.EndObject();
            w.StartObject("ets");
            w.String("productVersion", device.EtsProductVersion);
            w.String("fileVersion", device.EtsFileVersion);
            w.EndObject();
            w.StartArray("inputs");
            foreach (var input in context.Inputs)
            {
                w.StartObject();
                w.String("role", input.Role);
                w.String("fileName", input.Name);
                w.String("sha256", input.Sha256);
                w.EndObject();
            }
            w.EndArray();
            w.StartObject("device");
            w.String("individualAddress", device.DeviceIndividualAddress);
            w.String("id", device.DeviceId);
            w.String("applicationProgramId", device.ApplicationProgramId);
            w.String("isActivityCalculated", activity.IsActivityCalculated);
            w.EndObject();
            WriteStrings(w, "errors", activity.Errors, secrets);

            w.StartArray("parameters");
            // Sorted by Id with ordinal comparison, so the manifest's order does not depend on the
            // order in which ETS listed them.
            foreach (var parameter in activity.Parameters.OrderBy(p => p.Id, StringComparer.Ordinal))
            {
                w.StartObject();
                w.String("id", parameter.Id);
                w.String("parameterRef", parameter.ParameterRef);
                w.String("active", parameter.Active);
                // Only the value is redacted; the ids and flags beside it are written as given.
                w.String("value", secrets.Redact(parameter.Value));
                w.String("hasDefaultValue", parameter.HasDefaultValue);
                w.EndObject();
            }
            w.EndArray();

            w.StartArray("comObjects");
            // Ordered the same way as parameters, by ordinal Id.
            foreach (var comObject in activity.ComObjects.OrderBy(c => c.Id, StringComparer.Ordinal))
            {
                w.StartObject();
                w.String("id", comObject.Id);
                w.String("comObjectRef", comObject.ComObjectRef);
                w.String("number", comObject.Number);
                w.String("active", comObject.Active);
                w.String("flags", comObject.Flags);
                w.String("priority", comObject.Priority);
                WriteStrings(w, "links", comObject.Links, secrets);
                w.String("sendingAddress", comObject.SendingAddress);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();
        });
    }

    /// <summary>
    /// Writes a named array with every element redacted; an empty collection still gives the
    /// property as an empty array.
    /// </summary>
    private static void WriteStrings(CanonicalJson w, string name, IEnumerable<string> values, SecretRedactor secrets)
    {
        w.StartArray(name);
        foreach (var value in values)
        {
            w.StringValue(secrets.Redact(value));
        }
        w.EndArray();
    }
}
