/*
 * Runs one export from start to finish and reports the result as an ExportOutcome. RunCore first
 * validates the paths, the archive shape, the password and the ETS installation, and only then
 * creates a per-run work directory. It then runs the host with TMP and TEMP pointed into that
 * directory, publishes a checked copy of the result, deletes the work directory, and compares
 * before-and-after fingerprints of the global stores and of the input. Every work directory is
 * recorded in a shared list, so SweepWorkDirectories can later delete any that remain. The
 * password is cleared in RunCore's finally block and again in Run's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldeVio
{
    /// <summary>
    /// Drives whole exports; the two user interfaces only collect input and present the outcome.
    /// </summary>
    internal static partial class ExportRunner
    {
        /// <summary>
        /// Every directory made by CreateWorkDirectory is added here. Access is locked because
        /// SweepWorkDirectories reads a snapshot of the same list.
        /// </summary>
        private static readonly List<string> WorkDirectories = new List<string>();

        /// <summary>The output name ETS itself proposes for an import: next to the input.</summary>
        public static string DefaultOutputPath(string inputPath)
            => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(inputPath)) ?? ".",
                Path.GetFileNameWithoutExtension(inputPath) + " (ETS).knxproj");

        /// <summary>
        /// Examines a candidate input without starting ETS. Reads only the archive structure; it never
        /// opens the project, so a protected project can be recognised without its password.
        /// </summary>
        public static ProjectInspection Inspect(string path)
        {
            // The result starts out invalid. Each early return sets only Problem, which RunCore
            // turns into a message.
            var result = new ProjectInspection();
            try
            {
                if (!File.Exists(path)) { result.Problem = "file-missing"; return result; }
                result.Length = new FileInfo(path).Length;

                // Reads only the archive structure. The result drives the three checks below, so a
                // count of 2 gives "several-projects" and a count of 0 gives "no-project".
                var shape = EtsReference.Format.ProjectArchiveShape.Inspect(path);
                if (shape.ProjectCount == 0) { result.Problem = "no-project"; return result; }
                if (shape.ProjectCount > 1) { result.Problem = "several-projects"; return result; }

                result.IsValid = true;
                result.IsProtected = shape.IsProtected;
                result.ProjectId = shape.SingleProjectId;
            }
            catch (Exception problem) when (problem is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Unreadable ZIP data and I/O or permission errors all become "not-an-archive".
                // Any other exception type propagates to the caller.
                result.Problem = "not-an-archive";
            }
            return result;
        }

        /// <summary>
        /// This finally block clears the password even when RunCore throws before reaching its own
        /// finally.
        /// </summary>
        public static ExportOutcome Run(ExportOptions options, ExportProgress progress)
        {
            try { return RunCore(options, progress); }
            finally { options.Password?.Clear(); }
        }

        /// <summary>
        /// The exit code is derived from the kind, so a failure's kind and exit code cannot
        /// disagree.
        /// </summary>
        private static ExportOutcome Fail(FailureKind kind, string message, EtsStatus? ets = null)
            => new() { Success = false, Failure = kind, Message = message, ExitCode = ExitCodeOf(kind), Ets = ets };

        /// <summary>
        /// Both password kinds share one exit code. Every kind not listed, such as Failed, maps to
        /// ExitCodes.Failed.
        /// </summary>
        public static int ExitCodeOf(FailureKind kind) => kind switch
        {
            FailureKind.None => ExitCodes.Success,
            FailureKind.InvalidInput => ExitCodes.UsageError,
            FailureKind.EtsUnavailable => ExitCodes.EtsUnavailable,
            FailureKind.PasswordRequired or FailureKind.PasswordWrong => ExitCodes.PasswordProblem,
            _ => ExitCodes.Failed,
        };

        private static ExportOutcome RunCore(ExportOptions options, ExportProgress progress)
        {
            // ----- 1. validate everything a user could have mistyped ---------------------------------

            string input, output;
            try
            {
                // Both paths are made absolute so the equality check below compares like with
                // like. With no output given, "a.knxproj" becomes "a (ETS).knxproj" in the same
                // folder.
                input = Path.GetFullPath(options.InputPath);
                output = Path.GetFullPath(options.OutputPath ?? DefaultOutputPath(options.InputPath));
            }
            catch (Exception problem) when (problem is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Illegal characters or overlong paths end the run before anything is read.
                return Fail(FailureKind.InvalidInput, "a path is not valid: " + problem.Message);
            }

            var inspection = Inspect(input);
            if (!inspection.IsValid)
            {
                // "not-an-archive" and any other unlisted problem fall through to the default
                // message.
                var message = inspection.Problem switch
                {
                    "file-missing" => $"the project file '{input}' does not exist",
                    "no-project" => $"'{input}' is not an ETS project file (no project folder inside)",
                    "several-projects" => $"'{input}' contains several projects; ETS imports one project from a file",
                    _ => $"'{input}' cannot be read as a project archive (.knxproj is a ZIP file)",
                };
                return Fail(FailureKind.InvalidInput, message);
            }
            // The comparison ignores case, so "A.knxproj" and "a.knxproj" count as the same file.
            if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase))
                return Fail(FailureKind.InvalidInput, "the output file must differ from the input file; the input is never modified");
            // The output folder must already exist. It is never created here.
            if (!Directory.Exists(Path.GetDirectoryName(output)))
                return Fail(FailureKind.InvalidInput, $"the output folder '{Path.GetDirectoryName(output)}' does not exist");
            if (Directory.Exists(output))
                return Fail(FailureKind.InvalidInput, $"'{output}' is a folder");
            if (File.Exists(output) && !options.AllowOverwrite)
                return Fail(FailureKind.InvalidInput, $"the output file '{output}' exists already; it is never overwritten without an explicit choice");
            // This check runs before ETS is started. A password that has already been cleared
            // counts as missing.
            if (inspection.IsProtected && (options.Password == null || options.Password.IsCleared))
                return Fail(FailureKind.PasswordRequired, "the project is password protected; the project password is needed");

            // ----- 2. ETS itself ---------------------------------------------------------------------

            var ets = EtsDetector.Detect(options.EtsDirectory);
            // When ETS cannot run, the Detail text is used if it is non-empty, and a generic
            // not-found message otherwise.
            if (!ets.CanRun)
            {
                var message = ets.Support switch
                {
                    EtsSupport.Unsupported => $"ETS {ets.Version} is not supported; this tool works with ETS 6 only",
                    EtsSupport.Incomplete => ets.Detail,
                    _ => ets.Detail.Length > 0 ? ets.Detail : "ETS 6 was not found",
                };
                return Fail(FailureKind.EtsUnavailable, message, ets);
            }
            // An untested version runs only after the caller has explicitly accepted it. Otherwise
            // the run stops here with the tested list in the message.
            if (ets.Support == EtsSupport.Untested && !options.AcceptUntestedEts)
                return Fail(FailureKind.EtsUnavailable, $"ETS {ets.Version} was not tested with this tool (tested: {string.Join(", ", EtsDetector.TestedVersions)}); confirm to continue", ets);

            var problems = new List<string>();
            // Locate adds its reasons to problems and returns null on failure. Those reasons are
            // joined into one message.
            var installation = EtsReferenceDumper.EtsInstallation.Locate(ets.Directory, problems);
            if (installation == null)
                return Fail(FailureKind.EtsUnavailable, string.Join("; ", problems), ets);

            // ----- 3. run ----------------------------------------------------------------------------

            var inputHash = EtsReference.Format.Hashing.Sha256File(input);
            // Fingerprints taken before and after the run show whether the global stores were
            // touched.
            var storesBefore = GlobalStoreFingerprint.Take();
            // The work directory is created only after all validation, so every earlier return
            // leaves nothing on disk.
            var workDirectory = CreateWorkDirectory();
            const string outputName = "export.knxproj";

            // The redactor is seeded with the password text, or with null when no password is set.
            // Host secrets are added to it later.
            var secrets = new EtsReference.Format.SecretRedactor(new[] { options.Password != null && !options.Password.IsCleared ? options.Password.Reveal() : null });
            EtsRunResult run;
            string? publishedOutput = null;
            string? publishProblem = null;
            try
            {
                var request = new ExportRequest
                {
                    EtsDirectory = installation.Directory,
                    InputPath = input,
                    WorkDirectory = workDirectory,
                    WorkOutputFile = outputName,
                    Password = options.Password,
                    Trace = options.Trace,
                };
                run = RunEts(installation, request, progress, secrets);
                if (run.Success)
                {
                    try
                    {
                        // ETS writes its result under "out" in the work directory. Publish copies
                        // it from there to the chosen path.
                        publishedOutput = Publish(Path.Combine(workDirectory, "out", outputName), output, options.AllowOverwrite, run, secrets);
                    }
                    catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        publishProblem = problem.Message;
                    }
                }
            }
            finally
            {
                // The password and the collected secrets are cleared whether the run succeeded or
                // threw, and before clean-up starts.
                options.Password?.Clear();
                secrets.Clear();
            }

            progress.StepStarted("clean-up", "delete the isolated work directory");
            // DeleteWorkDirectory returns null on success or a message. That message feeds both
            // the progress step and the outcome.
            var cleanupProblem = DeleteWorkDirectory(workDirectory);
            progress.StepFinished("clean-up", cleanupProblem == null, cleanupProblem ?? string.Empty);

            var storesAfter = GlobalStoreFingerprint.Take();
            // A deleted input counts as changed, just like one whose hash differs.
            var inputUnchanged = File.Exists(input) && string.Equals(EtsReference.Format.Hashing.Sha256File(input), inputHash, StringComparison.Ordinal);
            var outcome = new ExportOutcome
            {
                Ets = ets,
                Run = run,
                CleanupFailed = cleanupProblem != null,
                CleanupMessage = cleanupProblem,
                GlobalStoresUnchanged = GlobalStoreFingerprint.Same(storesBefore, storesAfter),
                InputUnchanged = inputUnchanged,
            };
            // Success needs a successful run, no publish error and a published path.
            if (run.Success && publishProblem == null && publishedOutput != null)
            {
                outcome.Success = true;
                outcome.OutputPath = publishedOutput;
                outcome.ExitCode = ExitCodes.Success;
            }
            else
            {
                outcome.Success = false;
                // If the run succeeded but publishing failed, or the run reported None, the kind
                // becomes Failed. Otherwise the run's own kind is kept.
                outcome.Failure = run.Success ? FailureKind.Failed : run.Failure == FailureKind.None ? FailureKind.Failed : run.Failure;
                // A publish error takes priority over the run's message.
                outcome.Message = publishProblem == null
                    ? run.FailureMessage ?? "the export failed"
                    : "the export could not be written: " + publishProblem;
                outcome.ExitCode = ExitCodeOf(outcome.Failure);
            }
            // This note is appended to the message without changing Success or ExitCode.
            if (!inputUnchanged)
                outcome.Message = (outcome.Message == null ? string.Empty : outcome.Message + "; ") + "the input file changed during the run";
            return outcome;
        }

        /// <summary>Runs the (module-isolating) host and returns its result.</summary>
        private static EtsRunResult RunEts(EtsReferenceDumper.EtsInstallation installation, ExportRequest request, ExportProgress progress, EtsReference.Format.SecretRedactor secrets)
        {
            // Temp lives inside the work directory, so the work directory's clean-up also removes
            // anything ETS left here.
            var temporaryDirectory = Path.Combine(request.WorkDirectory, "Temp");
            Directory.CreateDirectory(temporaryDirectory);
            // ETS resolves its entire working directory from the user's temporary folder (a known ETS
            // characteristic). Pointing it at the work directory keeps every byte of ETS state where
            // the user can see and remove it.
            var originalTmp = Environment.GetEnvironmentVariable("TMP");
            var originalTemp = Environment.GetEnvironmentVariable("TEMP");
            // These environment variables are process-wide. The finally block restores their
            // earlier values, including null.
            Environment.SetEnvironmentVariable("TMP", temporaryDirectory);
            Environment.SetEnvironmentVariable("TEMP", temporaryDirectory);
            try
            {
                // The host's secrets are added to the redactor first, and then the array is
                // zeroed.
                var result = ExportHost.Run(installation, request, progress, out var hostSecrets);
                secrets.Add(hostSecrets);
                Array.Clear(hostSecrets, 0, hostSecrets.Length);
                return result;
            }
            catch (Exception problem)
            {
                // Any exception from the host becomes a failed result in step "host". Its message
                // is redacted before it is stored.
                return new EtsRunResult
                {
                    Success = false,
                    Failure = FailureKind.Failed,
                    FailedStep = "host",
                    FailureMessage = "the ETS host could not be started: " + secrets.Redact(problem.Message),
                    FailureDetails = { problem.GetType().FullName + ": " + secrets.Redact(problem.Message) },
                };
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMP", originalTmp);
                Environment.SetEnvironmentVariable("TEMP", originalTemp);
            }
        }

        /// <summary>Copies ETS's export to the chosen place (so the ETS process no longer holds it) and verifies it.</summary>
        private static string Publish(string source, string target, bool allowOverwrite, EtsRunResult run, EtsReference.Format.SecretRedactor secrets)
        {
            // Every failure here throws InvalidOperationException or an I/O exception, which
            // RunCore catches as publishProblem.
            if (!File.Exists(source)) throw new InvalidOperationException("ETS's export file is missing");
            // The copy first goes to a sibling file with an 8-hex-digit suffix, so the target is
            // replaced only after the checks pass.
            var temporaryTarget = target + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                File.Copy(source, temporaryTarget, overwrite: false);
                var bytes = File.ReadAllBytes(temporaryTarget);
                // The hash check runs only when the run reported an output hash.
                if (run.OutputSha256 != null && !string.Equals(EtsReference.Format.Hashing.Sha256(bytes), run.OutputSha256, StringComparison.Ordinal))
                    throw new InvalidOperationException("the copy of ETS's export differs from what ETS wrote");
                // The whole copy is scanned for known secrets. A match stops publishing, and the
                // finally block removes the copy.
                if (secrets.ContainsSecret(bytes))
                    throw new InvalidOperationException("the export would contain the project password (or a key ETS derived from it); it was not written");
                // The target is checked again because it may have appeared since validation.
                if (File.Exists(target))
                {
                    if (!allowOverwrite) throw new InvalidOperationException("the output file '" + target + "' exists already");
                    File.Delete(target);
                }
                // The old target is deleted before the move, because the move is called without an
                // overwrite option.
                File.Move(temporaryTarget, target);
                return target;
            }
            finally
            {
                // This removes the temporary copy after any failure. After a successful move the
                // file no longer exists, so nothing is deleted.
                try { if (File.Exists(temporaryTarget)) File.Delete(temporaryTarget); }
                catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }
            }
        }

        private static string CreateWorkDirectory()
        {
            // A new GUID under the user's temp path gives each run its own directory.
            var root = Path.Combine(Path.GetTempPath(), "SeldeVio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            lock (WorkDirectories) WorkDirectories.Add(root);
            return root;
        }

        /// <summary>The work directories still on disk, deleted where possible (best effort).</summary>
        public static string[] SweepWorkDirectories()
        {
            string[] directories;
            lock (WorkDirectories) directories = WorkDirectories.ToArray();
            foreach (var directory in directories)
                DeleteWorkDirectory(directory);
            // Only directories that still exist after the deletion attempt are returned. Program
            // reports these as leftovers.
            return directories.Where(Directory.Exists).ToArray();
        }
    }
}
