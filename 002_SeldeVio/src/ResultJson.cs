/*
 * Builds the run's result as a JSON text by hand, with a fixed key order and two-space
 * indentation. Each Field overload and each Array call writes one key followed by a comma and
 * newline. Only the call marked last omits the comma, so "notes" must remain the final entry. When
 * the run or the ETS status is missing, string values become null and counts fall back to fixed
 * defaults.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SeldeVio
{
    /// <summary>
    /// The machine-readable result of a run: the contract the RalneLio browser asks for, and what
    /// an operator hands back to find out what happened. It states facts (what ETS did and did not
    /// find) and never judges the project.
    /// </summary>
    internal static class ResultJson
    {
        public static string Write(ExportOutcome outcome)
        {
            var run = outcome.Run;
            var builder = new StringBuilder();
            builder.Append("{\n");
            // A fixed format tag lets a reader recognise the layout.
            Field(builder, "format", "seldevio-result/1");
            Field(builder, "success", outcome.Success);
            Field(builder, "exitCode", outcome.ExitCode);
            Field(builder, "failure", outcome.Failure.ToString());
            // With no run, for example after a validation failure, this and the other run-derived
            // strings are written as null.
            Field(builder, "failedStep", run?.FailedStep);
            Field(builder, "message", outcome.Message);
            Field(builder, "etsDirectory", outcome.Ets?.Directory);
            Field(builder, "etsVersion", outcome.Ets?.Version);
            Field(builder, "etsSupport", outcome.Ets?.Support.ToString());
            Field(builder, "output", outcome.OutputPath);
            Field(builder, "projectId", run?.ProjectId);
            Field(builder, "projectName", run?.ProjectName);
            Field(builder, "inputProtected", run?.InputProtected ?? false);
            Field(builder, "outputProtected", run?.OutputProtected ?? false);
            Field(builder, "devices", run?.Devices ?? 0);
            // The input counts default to -1 without a run, which keeps them distinct from a real
            // count of 0.
            Field(builder, "inputDevices", run?.InputDevices ?? -1);
            Field(builder, "groupAddresses", run?.GroupAddresses ?? 0);
            Field(builder, "inputGroupAddresses", run?.InputGroupAddresses ?? -1);
            Field(builder, "licence", run?.LicenceText);
            Field(builder, "licensedDevicesPerProject", run?.LicensedDevicesPerProject ?? 0);
            Field(builder, "licencePassedToExport", run?.LicencePassedToExport ?? false);
            Field(builder, "certificateWritten", run?.CertificateWritten ?? false);
            Field(builder, "globalEtsStoresUnchanged", outcome.GlobalStoresUnchanged);
            Field(builder, "inputUnchanged", outcome.InputUnchanged);
            Field(builder, "cleanupFailed", outcome.CleanupFailed);
            // Each signature is written as one "Name=State" string.
            Array(builder, "outputSignatures", (run?.OutputSignatures ?? new List<DirectoryState>()).Select(signature => signature.Name + "=" + signature.State));
            Array(builder, "inputSignatures", (run?.InputSignatures ?? new List<DirectoryState>()).Select(signature => signature.Name + "=" + signature.State));
            Array(builder, "etsMessages", (run?.Messages ?? new List<EtsMessage>()).Select(message => message.Level + ": " + message.Text));
            // last: true ends the object without a trailing comma.
            Array(builder, "notes", run?.Notes ?? new List<string>(), last: true);
            builder.Append("}\n");
            return builder.ToString();
        }

        /// <summary>
        /// A null becomes the literal null. Any other string goes through Quote.
        /// </summary>
        private static void Field(StringBuilder builder, string name, string? value)
            => builder.Append("  \"").Append(name).Append("\": ").Append(value == null ? "null" : Quote(value)).Append(",\n");

        private static void Field(StringBuilder builder, string name, bool value)
            => builder.Append("  \"").Append(name).Append("\": ").Append(value ? "true" : "false").Append(",\n");

        /// <summary>
        /// Invariant culture keeps digits free of locale-specific signs.
        /// </summary>
        private static void Field(StringBuilder builder, string name, int value)
            => builder.Append("  \"").Append(name).Append("\": ").Append(value.ToString(CultureInfo.InvariantCulture)).Append(",\n");

        /// <summary>
        /// Each value is quoted and escaped. An empty sequence writes [].
        /// </summary>
        private static void Array(StringBuilder builder, string name, IEnumerable<string> values, bool last = false)
            => builder.Append("  \"").Append(name).Append("\": [")
                .Append(string.Join(", ", values.Select(Quote)))
                .Append(']').Append(last ? "\n" : ",\n");

        private static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            foreach (var character in value)
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < ' ') builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(character);
                        break;
                }
            return builder.Append('"').ToString();
        }
    }
}
