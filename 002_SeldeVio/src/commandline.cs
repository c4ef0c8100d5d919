/*
 * Holds the parsed command-line options and the usage text. Parse reads the arguments once, from
 * left to right, and sets one property for each known switch. It stops at the first unknown
 * argument, missing value or password switch, returning null with a message. After the loop it
 * requires --input, unless help, ETS detection or PNG rendering was asked for, and it checks that
 * --password-env was given a variable name. IsCommandLine decides whether the arguments select
 * this mode or the window.
 */
using System;
using System.Linq;
using EtsReference.Format;

namespace SeldeVio
{
    internal sealed class CommandLine
    {
        /// <summary>
        /// Parse also accepts --render-png, --render-state and --ui-selftest, which this text does
        /// not list. The exit codes listed here must match the ones CliMode returns.
        /// </summary>
        public const string Usage =
            "SeldeVio - makes a RalneLio project importable in ETS 6 with your own installed ETS.\n" +
            "\n" +
            "Usage (command-line mode):\n" +
            "  SeldeVio.exe --input <file.knxproj> [--output <file.knxproj>] [--password-env NAME]\n" +
            "                        [--ets-dir <ETS6 folder>] [--accept-untested-ets] [--overwrite]\n" +
            "                        [--require-certificate] [--result-file <file.json>] [--trace]\n" +
            "  SeldeVio.exe --detect-ets [--ets-dir <ETS6 folder>]\n" +
            "  SeldeVio.exe                      (no arguments: the window)\n" +
            "  SeldeVio.exe <file.knxproj>       (the window with the file selected)\n" +
            "\n" +
            "  --input                 the project file written by RalneLio (only read, never modified)\n" +
            "  --output                the file ETS writes; default: '<name> (ETS).knxproj' next to the input; never overwritten\n" +
            "                          unless --overwrite\n" +
            "  --password-env NAME     the project password is read from this environment variable (and removed from the process);\n" +
            "                          never pass a password on the command line\n" +
            "  --ets-dir               the ETS 6 folder (default: the Program Files locations)\n" +
            "  --accept-untested-ets   run an ETS 6 build that is not in the tested list (6.4.8718)\n" +
            "  --require-certificate   exit with 6 when ETS wrote no certificate (the file itself is still written)\n" +
            "  --result-file           also write the result as JSON (no secrets)\n" +
            "  --trace                 print the detailed ETS steps to the error output\n" +
            "  --detect-ets            print the ETS 6 found and exit\n" +
            "\n" +
            "Exit codes: 0 success; 1 export failed (ETS error, signature check, devices lost); 2 usage error or unusable input/output;\n" +
            "3 ETS 6 not found, incomplete, unsupported or not confirmed; 4 success, but the temporary folder could not be deleted;\n" +
            "5 password missing or wrong; 6 success without certificate while --require-certificate was given.";

        public string Input { get; private set; }
        public string Output { get; private set; }
        public string PasswordEnvironmentVariable { get; private set; }
        public string EtsDirectory { get; private set; }
        public string ResultFile { get; private set; }
        public bool AcceptUntestedEts { get; private set; }
        public bool AllowOverwrite { get; private set; }
        public bool RequireCertificate { get; private set; }
        public bool Trace { get; private set; }
        public bool DetectEts { get; private set; }
        public bool Help { get; private set; }
        public string RenderPng { get; private set; }
        public string RenderState { get; private set; }
        public bool UiSelfTest { get; private set; }

        public static bool IsCommandLine(string[] args)
        {
            // An empty array, or a single bare path such as "file.knxproj", returns false and
            // opens the window. Any argument that starts with "--", or is "-h" or "/?", selects
            // the command-line mode.
            return args.Length > 0 && args.Any(a => a.StartsWith("--", StringComparison.Ordinal) || a == "-h" || a == "/?");
        }

        public static CommandLine Parse(string[] args, out string error)
        {
            var command = new CommandLine();
            string problem = null;
            error = null;
            // The value after a switch is taken through ref, and i is advanced so the loop skips
            // it. The next argument is taken even if it starts with "--": "--input --trace" sets
            // Input to "--trace". At the end of the array it records the problem and returns null,
            // which the check after the switch turns into an error.
            string Value(ref int i, string name)
            {
                if (i + 1 >= args.Length)
                {
                    problem = name + " needs a value";
                    return null;
                }
                return args[++i];
            }
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                // Names match exactly and case-sensitively, so "--Input" is an unknown argument. A
                // switch given twice keeps its last value.
                switch (name)
                {
                    case "--input": command.Input = Value(ref i, name); break;
                    case "--output": command.Output = Value(ref i, name); break;
                    case "--password-env": command.PasswordEnvironmentVariable = Value(ref i, name); break;
                    case "--ets-dir": command.EtsDirectory = Value(ref i, name); break;
                    case "--result-file": command.ResultFile = Value(ref i, name); break;
                    case "--render-png": command.RenderPng = Value(ref i, name); break;
                    case "--render-state": command.RenderState = Value(ref i, name); break;
                    case "--accept-untested-ets": command.AcceptUntestedEts = true; break;
                    case "--overwrite": command.AllowOverwrite = true; break;
                    case "--require-certificate": command.RequireCertificate = true; break;
                    case "--trace": command.Trace = true; break;
                    case "--ui-selftest": command.UiSelfTest = true; break;
                    case "--detect-ets": command.DetectEts = true; break;
                    case "--help": case "-h": case "/?": command.Help = true; break;
                    // These two names are rejected on purpose, with their own message, so a
                    // password typed here stops the parse at once instead of being reported as an
                    // unknown argument.
                    case "--password":
                    case "--project-password":
                        error = "a password is never accepted on the command line; use --password-env NAME";
                        return null;
                    default:
                        error = "unknown argument '" + name + "'";
                        return null;
                }
                if (problem != null)
                {
                    error = problem;
                    return null;
                }
            }
            // For example, "--trace" alone fails here, while "--detect-ets" alone passes.
            if (!command.Help && !command.DetectEts && command.RenderPng == null && command.Input == null)
            {
                error = "--input <file.knxproj> is required";
                return null;
            }
            // A value that is not a valid variable name is rejected, so a password given by
            // mistake as the NAME is refused.
            if (command.PasswordEnvironmentVariable != null && !SecretInput.IsValidEnvironmentVariableName(command.PasswordEnvironmentVariable))
            {
                error = "--password-env needs the NAME of an environment variable, not a password";
                return null;
            }
            return command;
        }
    }
}
