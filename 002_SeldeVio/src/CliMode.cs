/*
 * Runs the command-line mode. It attaches to the parent console, parses the arguments and then
 * acts on the first request that applies, in this order: help, PNG rendering, a check that the
 * platform is Windows, the UI self-test, ETS detection, and finally the export. For an export, the
 * password comes from a named environment variable. ExportRunner does the work, reporting through
 * ConsoleProgress, and the outcome is printed and mapped to a process exit code. An optional
 * result file receives the outcome as JSON, but a failure to write it only prints a warning and
 * leaves the exit code unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EtsReference.Format;
using SeldeVio.Ets;
using SeldeVio.Ui;

namespace SeldeVio
{
    // The command-line mode: the same export as the window, for scripts. No secrets are
    // accepted on the command line.
    internal static class CliMode
    {
        // Write into a parent console when there is one, independent of the subsystem flags.
        private const int AttachParentProcess = -1;
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        public static int Run(string[] args)
        {
            // The return value is ignored, so without a parent console the run goes on anyway.
            // This call has to come before the two SetOut and SetError lines, so that the streams
            // opened there belong to the attached console.
            AttachConsole(AttachParentProcess);
            // UTF8Encoding(false) writes no byte-order mark, so piped output starts with text.
            // AutoFlush makes each line appear at once, in order with the progress lines.
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            System.Console.SetError(new StreamWriter(System.Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });

            string problem;
            // Parse returns null on any bad argument and puts the message in problem; that always
            // ends with the usage text and UsageError.
            var command = CommandLine.Parse(args, out problem);
            if (command == null)
            {
                System.Console.Error.WriteLine("error: " + problem);
                System.Console.Error.WriteLine();
                System.Console.Error.WriteLine(CommandLine.Usage);
                return ExitCodes.UsageError;
            }
            if (command.Help)
            {
                System.Console.WriteLine(CommandLine.Usage);
                return ExitCodes.Success;
            }
            // Rendering is checked before the platform check, so it runs on any platform and
            // ignores every export option.
            if (command.RenderPng != null)
                return UiRenderer.Render(command.RenderPng, command.RenderState);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                System.Console.Error.WriteLine("error: this tool runs only on Windows with a locally installed, licensed ETS 6");
                return ExitCodes.EtsUnavailable;
            }
            if (command.UiSelfTest)
                return UiSelfTest.Run(command);

            if (command.DetectEts)
            {
                var etsOnly = EtsDetector.Detect(command.EtsDirectory);
                // Missing directory and version print as "-". TrimEnd drops the trailing space
                // when Detail is empty. The exit code is Success only for a tested or untested
                // build.
                System.Console.WriteLine(("ETS: " + etsOnly.Support + " " + (etsOnly.Directory ?? "-") + " " + (etsOnly.Version ?? "-") + " " + etsOnly.Detail).TrimEnd());
                return etsOnly.CanRun ? ExitCodes.Success : ExitCodes.EtsUnavailable;
            }

            ProjectPassword password = null;
            if (command.PasswordEnvironmentVariable != null)
            {
                // The variable is removed at once, whether or not reading succeeded, so processes
                // started later from this one do not inherit the password.
                password = SecretInput.FromEnvironment(command.PasswordEnvironmentVariable, System.Environment.GetEnvironmentVariable, out problem);
                System.Environment.SetEnvironmentVariable(command.PasswordEnvironmentVariable, null);
                if (password == null)
                {
                    System.Console.Error.WriteLine("error: " + problem);
                    return ExitCodes.PasswordProblem;
                }
            }

            // The handler only sweeps the work directories and does not set Cancel, so Ctrl+C
            // still ends the process after the sweep.
            System.Console.CancelKeyPress += delegate { ExportRunner.SweepWorkDirectories(); };
            var outcome = ExportRunner.Run(
                new ExportOptions
                {
                    InputPath = command.Input,
                    OutputPath = command.Output,
                    EtsDirectory = command.EtsDirectory,
                    AcceptUntestedEts = command.AcceptUntestedEts,
                    AllowOverwrite = command.AllowOverwrite,
                    Password = password,
                    Trace = command.Trace,
                },
                new ConsoleProgress());

            Print(outcome);
            var exit = outcome.ExitCode;
            // A failed cleanup outranks the certificate check, and both apply only to a successful
            // run; a failed run keeps its own ExitCode. Example: a success with a failed cleanup
            // and no certificate under --require-certificate exits with CleanupFailed.
            if (outcome.Success && outcome.CleanupFailed)
                exit = ExitCodes.CleanupFailed;
            else if (outcome.Success && command.RequireCertificate)
            {
                // The file itself was still written.
                if (outcome.Run?.CertificateWritten != true)
                    exit = ExitCodes.NoCertificate;
            }

            if (command.ResultFile != null)
            {
                try
                {
                    // This is written after Print and for failed runs too, so scripts always get a
                    // JSON result when they ask for one.
                    File.WriteAllText(command.ResultFile, ResultJson.Write(outcome), new System.Text.UTF8Encoding(false));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    System.Console.Error.WriteLine("warning: the result file '" + command.ResultFile + "' could not be written: " + ex.Message);
                }
            }
            return exit;
        }

        private static void Print(ExportOutcome outcome)
        {
            var run = outcome.Run;
            if (outcome.Ets != null)
                System.Console.WriteLine("ETS: " + outcome.Ets.Directory + " (" + outcome.Ets.Version + ", " + outcome.Ets.Support.ToString().ToLowerInvariant() + ")");
            if (outcome.Success)
            {
                System.Console.WriteLine("result: success");
                System.Console.WriteLine("project: " + run.ProjectName + " (" + run.ProjectId + ")");
                // InputDevices stays at its default of -1 when the input was not counted, and that
                // shows here as "?".
                System.Console.WriteLine(string.Format("devices: {0} (input: {1}), group addresses: {2}", run.Devices, run.InputDevices < 0 ? "?" : run.InputDevices.ToString(), run.GroupAddresses));
                System.Console.WriteLine("protected: input " + (run.InputProtected ? "yes" : "no") + ", output " + (run.OutputProtected ? "yes" : "no"));
                System.Console.WriteLine("certificate: " + (run.CertificateWritten ? "written by ETS" : "not written") + " (licence: " + run.LicenceText + "; " + run.LicensedDevicesPerProject + " devices per project)");
                if (!run.CertificateWritten)
                    System.Console.WriteLine("  without a certificate, an ETS without a support licence (feature KnxSupport) imports at most 5 devices of this file");
                System.Console.WriteLine("input signatures (ETS check): " + Join(run.InputSignatures));
                System.Console.WriteLine("output signatures (ETS check): " + Join(run.OutputSignatures));
                System.Console.WriteLine("output: " + outcome.OutputPath);
            }
            else
            {
                System.Console.WriteLine("result: FAILED (" + outcome.Failure + (run?.FailedStep == null ? string.Empty : " in " + run.FailedStep) + ")");
                System.Console.WriteLine("message: " + outcome.Message);
                // The null checks and empty lists let a failure that happened before any ETS run,
                // when Run is null, still print its message, notes and store flags.
                foreach (var detail in run?.FailureDetails ?? new List<string>())
                    System.Console.WriteLine("  detail: " + detail);
            }
            foreach (var message in run?.Messages ?? new List<EtsMessage>())
                System.Console.WriteLine("ETS " + message.Level + ": " + message.Text);
            foreach (var note in run?.Notes ?? new List<string>())
                System.Console.WriteLine("note: " + note);
            System.Console.WriteLine("global ETS stores unchanged: " + (outcome.GlobalStoresUnchanged ? "true" : "false"));
            System.Console.WriteLine("input unchanged: " + (outcome.InputUnchanged ? "true" : "false"));
            if (outcome.CleanupFailed)
                System.Console.Error.WriteLine("error: " + outcome.CleanupMessage);
        }

        private static string Join(List<DirectoryState> states)
        {
            // An empty list prints "-". Otherwise each entry prints as "name state", joined by
            // commas.
            return states.Count == 0 ? "-" : string.Join(", ", states.Select(s => s.Name + " " + s.State));
        }

        /// <summary>
        /// Each step is numbered by its position in StepIds.All plus one. For example, "export" is
        /// at index 4 and prints as "[5/7]". An id that is not in the array gets index -1 and
        /// prints as "[0/7]".
        /// </summary>
        private sealed class ConsoleProgress : ExportProgress
        {
            public override void StepStarted(string stepId, string detail)
            {
                var number = System.Array.IndexOf(StepIds.All, stepId) + 1;
                System.Console.WriteLine("[" + number + "/" + StepIds.All.Length + "] " + stepId + ": " + detail);
            }

            public override void StepFinished(string stepId, bool ok, string detail)
            {
                System.Console.WriteLine("[" + (System.Array.IndexOf(StepIds.All, stepId) + 1) + "/" + StepIds.All.Length + "] " + stepId + ": " + (ok ? "ok" : "FAILED " + detail));
            }

            public override void Trace(string line)
            {
                // Trace lines go to standard error, so standard output keeps only the step lines
                // and the summary.
                System.Console.Error.WriteLine("  trace: " + line);
            }
        }
    }
}
