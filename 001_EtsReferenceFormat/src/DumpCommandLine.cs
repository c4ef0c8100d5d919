/*
 * Parses the argument list of the reference dumper into one object whose properties have private
 * setters and are filled only by Parse. The first argument selects one of seven commands. The
 * remaining arguments are matched against three fixed sets: flags, options with exactly one value,
 * and options that are refused with an explanation. Parse walks the arguments once, rejecting
 * unknown, repeated and value-less options as it goes. It then applies rules that span several
 * options, and finally a per-command chain of required and forbidden options, some of which ask
 * DerivedInput where git working trees lie, so the outcome can depend on the file system at call
 * time. No password value passes through here: only an environment variable name or a stdin flag
 * is recorded, and unknown arguments, bad values and that variable name are never echoed in error
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EtsReference.Format
{
    /// <summary>
    /// Command line of EtsReferenceDumper.exe. Unknown options are rejected; the project password has no
    /// option of its own on the command line but arrives through an environment variable or through stdin.
    /// </summary>
    public sealed class DumpCommandLine
    {
        /// <summary>
        /// Help text covering all seven commands and every option. Parse never reads it, so a
        /// change to the accepted options has to be made here and in the option sets and checks
        /// below separately.
        /// </summary>
        public const string Usage =
            "EtsReferenceDumper.exe dump --project <file.knxproj> --device <1.1.20|DeviceInstanceId> --association-format <2|4> --out <dir>\n" +
            "                            [--project-password-env <NAME> | --project-password-stdin] [--derived-project-out <file.knxproj>]\n" +
            "                            [--ets-dir <ETS6 installation>] [--access remote|local2] [--work-dir <dir>] [--keep-work-dir] [--trace]\n" +
            "                            [--load-options full|parameters|group|parameters,group|prefer-partial] [--accept-secure-program]\n" +
            "EtsReferenceDumper.exe dump-many --project <file.knxproj> --device <1.1.20|DeviceInstanceId> [--device ...]... --association-format <2|4> --out <dir>\n" +
            "                            [--project-password-env <NAME> | --project-password-stdin]\n" +
            "                            [--ets-dir <ETS6 installation>] [--access remote|local2] [--work-dir <dir>] [--keep-work-dir] [--trace]\n" +
            "                            [--load-options full|parameters|group|parameters,group|prefer-partial] [--accept-secure-program]\n" +
            "EtsReferenceDumper.exe list-devices --project <file.knxproj> [--project-password-env <NAME> | --project-password-stdin]\n" +
            "                            [--ets-dir <ETS6 installation>] [--trace]\n" +
            "EtsReferenceDumper.exe import-check --project <file.knxproj> --out <dir>\n" +
            "                            [--project-password-env <NAME> | --project-password-stdin] [--derived-project-out <file.knxproj>]\n" +
            "                            [--ets-dir <ETS6 installation>] [--work-dir <dir>] [--keep-work-dir] [--trace]\n" +
            "EtsReferenceDumper.exe apply --project <file.knxproj> --changes <change-set.json> --association-format <2|4> --out <dir>\n" +
            "                            [--device <1.1.20|DeviceInstanceId>]... [--export <file.knxproj>]\n" +
            "                            [--project-password-env <NAME> | --project-password-stdin]\n" +
            "                            [--ets-dir <ETS6 installation>] [--access remote|local2] [--work-dir <dir>] [--keep-work-dir] [--trace]\n" +
            "EtsReferenceDumper.exe resign --project <knxproj written by ETStoMac> --out <new.knxproj>\n" +
            "                            [--project-password-env <NAME> | --project-password-stdin] [--ets-dir <ETS6 installation>] [--work-dir <dir>] [--trace]\n" +
            "EtsReferenceDumper.exe probe [--ets-dir <ETS6 installation>] [--out <dir>] [--trace]\n" +
            "\n" +
            "dump          runs the real ETS6 image and load procedure pipeline (Knx.Ets.Hawk.Impl.DeviceImage.CreateImage) for one\n" +
            "              device of the project and writes an ets-reference/1 package.\n" +
            "dump-many     the same for several devices of one project with ONE ETS import and open: --device may be repeated; every device\n" +
            "              gets an ets-reference/1 package <out>\\<device>\\ that equals the package of a single dump of that device\n" +
            "              (same manifest, same inputs: the project only), plus the run log <out>\\diagnostics.json. Exit 0 when every\n" +
            "              package was written, 1 when one failed (the others are still written). No --derived-project-out.\n" +
            "list-devices  imports and opens the project with ETS and lists its devices (individual address, name, application\n" +
            "              program, mask) and the candidates of the reference profiles: the frozen profile\n" +
            "              knx-systemb-07b0-tp1-full (MV-07B0, MergedProcedure, non-secure, optional PEI program),\n" +
            "              knx-system7-0705-tp1-full and knx-system7-0701-tp1-full (MV-0705/MV-0701, BimM112, ProductProcedure,\n" +
            "              non-secure, one application program, any PeiType) and knx-system1-0012-tp1-full (MV-0012, Bcu1,\n" +
            "              DefaultProcedure, non-secure).\n" +
            "import-check  imports and opens the project with ETS like dump (S01-S08) without dumping a device and writes\n" +
            "              <out>\\import-check.json (import-check/1): ok, the ETS import callbacks, external-software findings,\n" +
            "              everything ETS itself logged during import and open (log4net WARN/ERROR/FATAL), the project as ETS\n" +
            "              reports it (P-XXXX, guid, name, devices, group addresses) and the element counts of the archive's\n" +
            "              installation file for the cross-check that ETS kept every device and group address.\n" +
            "apply         the edit oracle: imports and opens the project like dump, lets ETS apply the operations of the change set\n" +
            "              (etstomac-change-set/1: set-parameter through ParameterInstance.Value, group addresses, links, sending\n" +
            "              address and flags through ETS's operations) in its isolated project store, then runs the image pipeline\n" +
            "              of dump for every affected device (or the --device ones) and writes <out>\\apply-result.json\n" +
            "              (apply-result/1), <out>\\devices\\<device>\\ (ets-reference/1) and <out>\\activity\\<device>.json\n" +
            "              (ets-activity/1). --export lets ETS export the changed project (IExporter.ExportZipped), protected\n" +
            "              with the project's password exactly when the source was protected; outside every git working tree.\n" +
            "resign        signs a project file written outside ETS (by ETStoMac) with ETS's own signer so that ETS's import wizard accepts the\n" +
            "              signature: ETS's EtsZipExtractor decrypts the file into a work directory, ETS's XmlSigning.SignDirectory signs the\n" +
            "              project directory P-XXXX, ETS's EtsExportZipper writes a new archive (encrypted with the access key of the same\n" +
            "              password when the input was protected), and ETS's XmlSigning.CheckDirectorySignature must accept every top-level\n" +
            "              directory of that archive. The XML bytes stay as ETStoMac wrote them. --out is a new file (never overwritten; outside\n" +
            "              every git working tree or at a path git ignores), next to it <out>.resign.json (resign-result/1). No certificate is\n" +
            "              made, no licence is touched, product directories are not signed again. The work directory is always deleted.\n" +
            "probe         loads the ETS6 assemblies, builds the ETS container and object model root and reports what it found.\n" +
            "\n" +
            "--ets-dir                ETS6 installation directory; default: %ProgramFiles(x86)%\\ETS6, then %ProgramFiles%\\ETS6\n" +
            "--project                ETS6 project export (.knxproj); ETS takes the product data from the archive\n" +
            "--project-password-env   name of the environment variable that holds the project password of a password-protected\n" +
            "                         project; the password is handed only to the ETS password API and never written anywhere\n" +
            "--project-password-stdin read the project password from the first line of stdin instead\n" +
            "--derived-project-out    password-protected projects: write the project archive as ETS decrypted it, unprotected, to\n" +
            "                         this new file (never overwritten) for the local ETStoMac comparison (outside every git working tree;\n" +
            "                         delete it after the comparison)\n" +
            "--device                 individual address or DeviceInstance id\n" +
            "--association-format     association table record width reported by the device (2 or 4 bytes); ETS reads it\n" +
            "                         from the device online, so it has to be supplied offline (every profile except\n" +
            "                         knx-systemb-07b0-tp1-full: always 2, ETS fixes the width for MV-0705, MV-0701 and\n" +
            "                         MV-0012 without reading the device)\n" +
            "--access                 DeviceAccessType passed to ETS: remote (default) or local2\n" +
            "--out                    dump: the package directory; outside every git working tree or at a path git ignores (e.g.\n" +
            "                         <working tree>\\.local-validation\\...), checked with git before ETS runs\n" +
            "--work-dir               directory for the isolated ETS project store of this run (default: a new temp directory)\n" +
            "--keep-work-dir          keep the isolated project store after the run (not with a project password)\n" +
            "--trace                  print every ETS invocation step\n" +
            "--load-options           dump and dump-many (research, research/ets6/PARTIAL_AND_SECURE_IMAGES.md): the LoadDeviceOptions\n" +
            "                         passed to DeviceImage.CreateImage. full (default, LoadApplicationProgram 0xFF, the package is\n" +
            "                         byte-identical to a run without the option), parameters (PartialLoadParameters 0x01), group\n" +
            "                         (PartialLoadGroupCommunication 0x02), parameters,group (0x03) or prefer-partial (0x7F: 0xFF\n" +
            "                         without QueryLoadFullApplicationProgram, what ETS's partial path for PreferPartialDownload-\n" +
            "                         IfApplicationLoaded leaves). A partial package records options.download partial and research\n" +
            "                         in its manifest; it is ETS's partial image (masks!) and not a full-download reference\n" +
            "--accept-secure-program  dump and dump-many (research): accept an application program with IsSecureEnabled true (KNX Data\n" +
            "                         Secure) inside its mask's profile; every other profile requirement stays. The manifest records\n" +
            "                         research.acceptSecureProgram; the image may hold the project's group keys (synthetic projects only)\n" +
            "\n" +
            "Exit codes: 0 package written / devices listed / import-check ok, 1 the ETS pipeline or the package validation failed (diagnostics.json\n" +
            "            written; import-check: import-check.json with ok=false), 2 usage error (also: --out refused by the git check), 3 environment error (not Windows, ETS6 or a\n" +
            "            required ETS assembly not found).\n" +
            "Exit codes (dump): 0 package written / devices listed, 1 the ETS pipeline or the package validation failed (diagnostics.json\n" +
            "            written), 2 usage error (also: --out refused by the git check), 3 environment error (not Windows, ETS6 or a\n" +
            "            required ETS assembly not found).\n" +
            "--product and --master-data are not accepted: ETS uses the product data contained in the project archive and\n" +
            "the master data of its own installation; both are reported in the manifest. --project-password is not accepted:\n" +
            "a password on the command line is visible in the process list and the shell history. Error messages name options,\n" +
            "never an unknown argument or the variable name of --project-password-env (it could be a misplaced password).";

        /// <summary>
        /// Options that take no value. Each one sets a bool in the flag switch of Parse. Matching
        /// is ordinal, so letter case counts: "--TRACE" falls through as an unknown option.
        /// </summary>
        private static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.Ordinal)
        {
            "--keep-work-dir", "--trace", "--project-password-stdin", "--accept-secure-program"
        };

        /// <summary>
        /// Options that are followed by exactly one value argument, matched ordinally. Every entry
        /// needs a matching case in the value switch of Parse. An entry without one would end
        /// parsing with an unknown-option error even though it passed the first membership test.
        /// </summary>
        private static readonly HashSet<string> ValueOptions = new HashSet<string>(StringComparer.Ordinal)
        {
            "--ets-dir", "--project", "--device", "--out", "--work-dir", "--project-password-env",
            "--derived-project-out", "--association-format", "--access", "--changes", "--export", "--load-options"
        };

        /// <summary>
        /// Recognised only so that Parse can return a specific reason instead of the generic
        /// unknown-option message. They never set a property, and their first occurrence ends
        /// parsing.
        /// </summary>
        private static readonly HashSet<string> RefusedOptions = new HashSet<string>(StringComparer.Ordinal)
        {
            "--product", "--product-dir", "--master-data"
        };

        /// <summary>
        /// Matched both as the whole argument and as the prefix of "--project-password=…". The
        /// password is therefore refused before any other check, and the refusal message never
        /// contains it.
        /// </summary>
        public const string PlainPasswordOption = "--project-password";

        /// <summary>
        /// Holds the first argument, compared ordinally against the seven command names. An object
        /// with any other value is never returned by Parse.
        /// </summary>
        public string Command { get; private set; } = string.Empty;

        /// <summary>
        /// Null when --ets-dir is absent; this class applies no default directory itself. No
        /// command refuses this option.
        /// </summary>
        public string? EtsDirectory { get; private set; }

        /// <summary>
        /// Required by dump, dump-many, apply, import-check, list-devices and resign, each of which
        /// also checks that the extension is .knxproj ignoring case. probe refuses it.
        /// </summary>
        public string? ProjectPath { get; private set; }

        /// <summary>
        /// Individual address or DeviceInstance id of the device to dump; the first --device value
        /// where --device may be repeated (dump-many and apply).
        /// </summary>
        public string? Device { get; private set; }

        /// <summary>The --device values in the order given.</summary>
        public List<string> Devices { get; } = new List<string>();

        /// <summary>
        /// Set by --changes. It is accepted only by apply, which also requires it.
        /// </summary>
        public string? ChangesPath { get; private set; }

        /// <summary>
        /// Set by --export and accepted only by apply. It must end in .knxproj and must not lie
        /// inside a git working tree.
        /// </summary>
        public string? ExportPath { get; private set; }

        /// <summary>Association table record width reported by the device: 2 or 4 bytes; 0 when not given.</summary>
        public int AssociationFormatBytes { get; private set; }

        /// <summary>
        /// Value of --out: the output directory, or the new .knxproj file for resign.
        /// </summary>
        public string? OutputDirectory { get; private set; }

        /// <summary>
        /// Null when not given. With a password channel, and for resign in every case, a given
        /// directory must lie outside every git working tree; list-devices and probe refuse it.
        /// </summary>
        public string? WorkDirectory { get; private set; }

        /// <summary>
        /// Refused with a password channel by dump, dump-many, import-check and apply. resign and
        /// list-devices refuse it always, and probe refuses it too.
        /// </summary>
        public bool KeepWorkDirectory { get; private set; }

        /// <summary>
        /// Set by --trace. No command refuses it.
        /// </summary>
        public bool Trace { get; private set; }

        /// <summary>
        /// DeviceAccessType property name passed to ETS: "Remote" or "LocalEmi2", default Remote.
        /// </summary>
        public string AccessType { get; private set; } = "Remote";

        /// <summary>
        /// LoadDeviceOptions given with --load-options (research/ets6/PARTIAL_AND_SECURE_IMAGES.md):
        /// full (default), parameters, group, parameters,group or prefer-partial. Only accepted by
        /// dump and dump-many.
        /// </summary>
        public string LoadOptions { get; private set; } = "full";

        /// <summary>True when --load-options was given.</summary>
        public bool LoadOptionsGiven { get; private set; }

        /// <summary>The LoadDeviceOptions byte of the --load-options value (LoadOptionsChoice.ValueOf).</summary>
        public int LoadDeviceOptionsValue => LoadOptionsChoice.ValueOf(LoadOptions);

        /// <summary>
        /// True when --accept-secure-program was given (dump and dump-many, research): an application
        /// program with IsSecureEnabled true (KNX Data Secure) is accepted inside its mask's profile;
        /// every other profile requirement stays.
        /// </summary>
        public bool AcceptSecureProgram { get; private set; }

        /// <summary>Name of the environment variable that holds the project password; null without it.</summary>
        public string? PasswordEnvironmentVariable { get; private set; }

        /// <summary>
        /// Set by --project-password-stdin. Parse only records the choice and reads nothing from
        /// stdin. It is mutually exclusive with --project-password-env.
        /// </summary>
        public bool PasswordFromStdin { get; private set; }

        /// <summary>
        /// Where the project archive as ETS decrypted it (unprotected zip) is written for the local
        /// ETStoMac comparison of password-protected projects. Null when not given.
        /// </summary>
        public string? DerivedProjectPath { get; private set; }

        /// <summary>True when the project is password-protected (a password channel was given).</summary>
        public bool HasPasswordChannel => PasswordEnvironmentVariable != null || PasswordFromStdin;

        /// <summary>The channel through which the password is requested; never a value.</summary>
        public string? PasswordChannel
            =>
                PasswordEnvironmentVariable != null ? "environment variable (--project-password-env)" :
                PasswordFromStdin ? "stdin" :
                null;

        /// <summary>
        /// Returns a filled instance with error null, or null with error holding exactly one
        /// message. It stops at the first problem, so a command line with several mistakes reports
        /// only one of them. Checks run in three stages in this order: per-argument checks inside
        /// the loop, rules spanning several options, then the required and forbidden options of the
        /// chosen command. Because of this order, earlier-stage messages take precedence over later
        /// ones.
        /// </summary>
        public static DumpCommandLine? Parse(IReadOnlyList<string> args, out string? error)
        {
            // Being an out parameter, error must be assigned on every path. Null here is the
            // success marker that the final return line tests.
            error = null;
            if (args.Count == 0)
            {
                // An empty argument list has no command to inspect, so nothing else is checked.
                error = "missing command";
                return null;
            }

            // The command word is stored before it is validated so the later rules can read
            // parsed.Command. An invalid word returns null at once, so the partly filled object
            // never reaches the caller.
            DumpCommandLine parsed = new DumpCommandLine { Command = args[0] };
            if (parsed.Command != "dump" && parsed.Command != "dump-many" && parsed.Command != "probe" &&
                parsed.Command != "list-devices" && parsed.Command != "import-check" && parsed.Command != "apply" &&
                parsed.Command != "resign")
            {
                // The message lists the valid commands but does not repeat the argument, which
                // might be a password typed in the wrong place.
                error = "unknown command (expected dump, dump-many, list-devices, import-check, apply, resign or probe; the argument is not repeated)";
                return null;
            }

            // Records every option already met, ordinally. This is what lets repeated options be
            // detected in a single pass.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Starts at 1 because args[0] is the command. The value branch advances i a second
            // time, so a consumed value is never examined as an option.
            for (int i = 1; i < args.Count; i++)
            {
                string option = args[i];
                // Runs before the unknown-option test so this refusal carries its own reason.
                // "--project-password-env" and "--project-password-stdin" do not match, because
                // neither equals the option nor starts with "--project-password=".
                if (option == PlainPasswordOption || option.StartsWith(PlainPasswordOption + "=", StringComparison.Ordinal))
                {
                    error = "--project-password is not accepted: a password on the command line is visible in the process " +
                            "list and the shell history; use --project-password-env <NAME> or --project-password-stdin";
                    return null;
                }

                // Anything outside the three sets ends parsing here. That includes a stray value,
                // such as a path written without its option.
                if (!Flags.Contains(option) && !ValueOptions.Contains(option) && !RefusedOptions.Contains(option))
                {
                    // Reports the position instead of the text, counting the command as argument
                    // 1. For ["dump", "--bogus"] the loop index 1 becomes "argument 2".
                    error = $"unknown option at argument {i + 1} (the argument is not repeated)";
                    return null;
                }

                // apply and dump-many repeat --device for several devices; every other option appears once.
                if (!seen.Add(option) && (option != "--device" || (parsed.Command != "apply" && parsed.Command != "dump-many")))
                {
                    // seen.Add returns false on a repeat. A repeat is an error unless it is
                    // --device under apply or dump-many, so dump with two --device values fails
                    // here. A refused option never reaches a second occurrence, because its first
                    // one already returned.
                    error = "option " + option + " given twice";
                    return null;
                }

                // Flags consume no value, so the loop continues with the next argument as a new
                // option.
                if (Flags.Contains(option))
                {
                    switch (option)
                    {
                        case "--keep-work-dir": parsed.KeepWorkDirectory = true; break;
                        case "--trace": parsed.Trace = true; break;
                        case "--project-password-stdin": parsed.PasswordFromStdin = true; break;
                        case "--accept-secure-program": parsed.AcceptSecureProgram = true; break;
                    }

                    continue;
                }

                // Reached only for the first occurrence of a refused option, after the unknown and
                // duplicate checks have passed it.
                if (RefusedOptions.Contains(option))
                {
                    error = option + " is not accepted: ETS takes the product data from the project archive and " +
                            "the master data from its installation";
                    return null;
                }

                // A value is missing when the option is the last argument or the next one starts
                // with "--". For example, "--out --trace" fails for --out. As a consequence, no
                // accepted value can itself begin with "--".
                if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    error = "option " + option + " needs a value";
                    return null;
                }

                // The value of --project-password-env is the name of an environment variable, never a value.
                string value = args[++i];
                // Each value option sets its property once, since repeats were refused above. The
                // only exception is --device, which appends under apply and dump-many.
                switch (option)
                {
                    case "--ets-dir": parsed.EtsDirectory = value; break;
                    case "--project": parsed.ProjectPath = value; break;
                    case "--device":
                        parsed.Device ??= value; // the first --device value
                        // Keeps every --device value in the order given, duplicates included.
                        // dump-many and apply reject duplicates later, after the loop.
                        parsed.Devices.Add(value);
                        break;
                    case "--changes": parsed.ChangesPath = value; break;
                    case "--export": parsed.ExportPath = value; break;
                    case "--out": parsed.OutputDirectory = value; break;
                    case "--work-dir": parsed.WorkDirectory = value; break;
                    case "--project-password-env":
                        // Only the shape of the variable name is validated and stored; the
                        // variable's content is not read here. The message omits the name because
                        // it might be a password given by mistake.
                        if (!SecretInput.IsValidEnvironmentVariableName(value))
                        {
                            error = "--project-password-env needs the name of an environment variable (letters, digits, underscore), not a value";
                            return null;
                        }

                        parsed.PasswordEnvironmentVariable = value;
                        break;
                    case "--derived-project-out": parsed.DerivedProjectPath = value; break;
                    case "--load-options":
                        // LoadOptionsChoice decides which spellings are accepted and supplies the
                        // list shown in the message. The rejected value itself is not echoed.
                        if (!LoadOptionsChoice.IsKnown(value))
                        {
                            error = "--load-options must be " + string.Join(", ", LoadOptionsChoice.Names) +
                                    " (the value is not repeated)";
                            return null;
                        }

                        parsed.LoadOptions = value;
                        // Kept separately from LoadOptions, which defaults to "full". An explicit
                        // "--load-options full" therefore still counts as given, and every command
                        // other than dump and dump-many refuses it.
                        parsed.LoadOptionsGiven = true;
                        break;
                    case "--association-format":
                        // Exact string comparison: "02", "4 " or "8" are all refused.
                        if (value != "2" && value != "4")
                        {
                            error = "--association-format must be 2 or 4";
                            return null;
                        }

                        // Stores 2 or 4. The default 0 is the marker for "not given" that the
                        // per-command required checks test.
                        parsed.AssociationFormatBytes = value == "4" ? 4 : 2;
                        break;
                    case "--access":
                        // Maps the command-line spelling to the DeviceAccessType name. Comparison
                        // is ordinal, so "Remote" or "LOCAL2" are refused.
                        if (value == "remote")
                        {
                            parsed.AccessType = "Remote";
                        }
                        else if (value == "local2")
                        {
                            parsed.AccessType = "LocalEmi2";
                        }
                        else
                        {
                            error = "--access must be remote or local2";
                            return null;
                        }

                        break;
                    default:
                        error = $"unknown option at argument {i} (the argument is not repeated)";
                        return null;
                }
            }

            // The two password channels are exclusive. This is checked after the loop because they
            // may appear in either order.
            if (parsed.PasswordEnvironmentVariable != null && parsed.PasswordFromStdin)
            {
                error = "use either --project-password-env or --project-password-stdin, not both";
                return null;
            }

            // Runs before the per-command chains, so for dump this message wins over, for example,
            // a missing --device.
            if (parsed.Command != "apply" && (parsed.ChangesPath != null || parsed.ExportPath != null))
            {
                error = "--changes and --export are only accepted by apply";
                return null;
            }

            // Tests LoadOptionsGiven rather than the LoadOptions value, so even the default
            // spelling "full" is refused outside dump and dump-many.
            if (parsed.Command != "dump" && parsed.Command != "dump-many" && (parsed.LoadOptionsGiven || parsed.AcceptSecureProgram))
            {
                error = "--load-options and --accept-secure-program are only accepted by dump and dump-many";
                return null;
            }

            // Each else-if sets error only for the first failing rule. A dump missing both
            // --device and --out reports only "--device is required".
            if (parsed.Command == "dump")
            {
                if (parsed.ProjectPath == null)
                {
                    error = "--project is required";
                }
                else if (parsed.Device == null)
                {
                    error = "--device is required";
                }
                else if (parsed.AssociationFormatBytes == 0)
                {
                    // AssociationFormatBytes is still 0 only when --association-format never
                    // appeared.
                    error = "--association-format is required (device-derived input, 2 or 4)";
                }
                else if (parsed.OutputDirectory == null)
                {
                    error = "--out is required";
                }
                else if (!string.Equals(Path.GetExtension(parsed.ProjectPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    // Path.GetExtension inspects only the name, ignoring case, so "P.KNXPROJ"
                    // passes. Whether the file exists is not checked here.
                    error = "--project must be a .knxproj file";
                }
                else if (parsed.DerivedProjectPath != null && !parsed.HasPasswordChannel)
                {
                    // A derived, unprotected archive only exists when ETS decrypts a protected
                    // project, so a password channel is required.
                    error = "--derived-project-out is only used for password-protected projects and needs " +
                            "--project-password-env or --project-password-stdin";
                }
                else if (parsed.KeepWorkDirectory && parsed.HasPasswordChannel)
                {
                    error = "--keep-work-dir is not accepted with a project password: the isolated work directory " +
                            "holds the project as ETS decrypted it";
                }
                else
                {
                    // In this branch the git check of --work-dir runs only when a password channel
                    // was given.
                    if (parsed.WorkDirectory != null && parsed.HasPasswordChannel)
                    {
                        // FindGitWorkTree yields the enclosing working tree or null. A non-null
                        // result returns at once, naming both paths in the message.
                        string? workTree = DerivedInput.FindGitWorkTree(parsed.WorkDirectory);
                        if (workTree != null)
                        {
                            error = "--work-dir '" + parsed.WorkDirectory + "' is inside the git working tree '" + workTree +
                                    "'; with a project password it holds decrypted project data and must stay outside every repository";
                            return null;
                        }
                    }

                    // The result of DerivedInput.ValidateTarget becomes the final error: null
                    // means the target is acceptable, anything else is its message. Without
                    // --derived-project-out, error stays null.
                    error = parsed.DerivedProjectPath == null ? null : DerivedInput.ValidateTarget(parsed.DerivedProjectPath);
                }
            }
            else if (parsed.Command == "dump-many")
            {
                // Same required set as dump, except that at least one --device is needed and its
                // values are checked further below.
                if (parsed.ProjectPath == null)
                {
                    error = "--project is required";
                }
                else if (parsed.Devices.Count == 0)
                {
                    error = "--device is required (repeat it for every device)";
                }
                else if (parsed.AssociationFormatBytes == 0)
                {
                    error = "--association-format is required (device-derived input, 2 or 4)";
                }
                else if (parsed.OutputDirectory == null)
                {
                    error = "--out is required";
                }
                else if (!string.Equals(Path.GetExtension(parsed.ProjectPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    error = "--project must be a .knxproj file";
                }
                else if (parsed.DerivedProjectPath != null)
                {
                    error = "dump-many does not accept --derived-project-out (use dump for one device)";
                }
                else if (parsed.Devices.Count != parsed.Devices.Distinct(StringComparer.Ordinal).Count())
                {
                    // Ordinal comparison: "1.1.20" given twice fails here, while values that
                    // differ only in letter case pass on to the next check.
                    error = "option --device given twice for the same device";
                }
                else if (parsed.Devices.Select(ApplyResultWriter.DeviceFileStem).Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Devices.Count)
                {
                    // Each device gets an output directory named by
                    // ApplyResultWriter.DeviceFileStem. Two stems that compare equal ignoring case
                    // count as one directory, and that is refused.
                    error = "two --device values give the same output directory name (letters, digits, '.' and '-' are kept, " +
                            "every other character becomes '_')";
                }
                else if (parsed.KeepWorkDirectory && parsed.HasPasswordChannel)
                {
                    error = "--keep-work-dir is not accepted with a project password: the isolated work directory " +
                            "holds the project as ETS decrypted it";
                }
                else if (parsed.WorkDirectory != null && parsed.HasPasswordChannel)
                {
                    // Last rule of the chain, so setting error without returning has the same
                    // effect as returning. No ValidateTarget call follows because
                    // --derived-project-out was already refused.
                    string? workTree = DerivedInput.FindGitWorkTree(parsed.WorkDirectory);
                    if (workTree != null)
                    {
                        error = "--work-dir '" + parsed.WorkDirectory + "' is inside the git working tree '" + workTree +
                                "'; with a project password it holds decrypted project data and must stay outside every repository";
                    }
                }
            }
            else if (parsed.Command == "resign")
            {
                // For resign, --out names a new .knxproj file rather than a directory, even though
                // it is stored in OutputDirectory.
                if (parsed.ProjectPath == null)
                {
                    error = "--project is required";
                }
                else if (parsed.OutputDirectory == null)
                {
                    error = "--out is required (the new .knxproj)";
                }
                else if (!string.Equals(Path.GetExtension(parsed.ProjectPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    error = "--project must be a .knxproj file";
                }
                else if (!string.Equals(Path.GetExtension(parsed.OutputDirectory), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    // The extension check on --out ensures the signed result is written as a
                    // project archive file.
                    error = "--out must name a .knxproj file";
                }
                else if (parsed.Device != null || parsed.AssociationFormatBytes != 0 || parsed.AccessType != "Remote" ||
                         parsed.DerivedProjectPath != null)
                {
                    // AccessType differs from "Remote" only after "--access local2". "--access
                    // remote" leaves the default and passes.
                    error = "resign accepts only --project, --out, --project-password-env/--project-password-stdin, --ets-dir, " +
                            "--work-dir and --trace";
                }
                else if (parsed.KeepWorkDirectory)
                {
                    // resign refuses --keep-work-dir whether or not a password channel was given.
                    error = "--keep-work-dir is not accepted: the work directory holds the project as ETS decrypted it " +
                            "and is always deleted";
                }
                else
                {
                    // Unlike dump, resign checks a given work directory against git even without a
                    // password.
                    if (parsed.WorkDirectory != null)
                    {
                        string? workTree = DerivedInput.FindGitWorkTree(parsed.WorkDirectory);
                        if (workTree != null)
                        {
                            error = "--work-dir '" + parsed.WorkDirectory + "' is inside the git working tree '" + workTree +
                                    "'; it holds decrypted project data and must stay outside every repository";
                            return null;
                        }
                    }

                    // Both paths are made absolute and compared ignoring case. ".\p.knxproj" and
                    // "P.KNXPROJ" in the current directory therefore count as the same file.
                    if (string.Equals(Path.GetFullPath(parsed.ProjectPath), Path.GetFullPath(parsed.OutputDirectory),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        error = "--out must not be the --project file (an existing file is never overwritten)";
                    }
                }
            }
            else if (parsed.Command == "import-check")
            {
                // Same shape as dump, but --device and --association-format are forbidden, and
                // AccessType different from "Remote" catches "--access local2".
                if (parsed.ProjectPath == null)
                {
                    error = "--project is required";
                }
                else if (parsed.OutputDirectory == null)
                {
                    error = "--out is required";
                }
                else if (!string.Equals(Path.GetExtension(parsed.ProjectPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    error = "--project must be a .knxproj file";
                }
                else if (parsed.Device != null || parsed.AssociationFormatBytes != 0 || parsed.AccessType != "Remote")
                {
                    // --changes, --export, --load-options and --accept-secure-program are absent
                    // from this check because the rules after the loop already refused them.
                    error = "import-check accepts only --project, --out, --project-password-env/--project-password-stdin, " +
                            "--derived-project-out, --ets-dir, --work-dir, --keep-work-dir and --trace";
                }
                else if (parsed.DerivedProjectPath != null && !parsed.HasPasswordChannel)
                {
                    error = "--derived-project-out is only used for password-protected projects and needs " +
                            "--project-password-env or --project-password-stdin";
                }
                else if (parsed.KeepWorkDirectory && parsed.HasPasswordChannel)
                {
                    error = "--keep-work-dir is not accepted with a project password: the isolated work directory " +
                            "holds the project as ETS decrypted it";
                }
                else
                {
                    if (parsed.WorkDirectory != null && parsed.HasPasswordChannel)
                    {
                        string? workTree = DerivedInput.FindGitWorkTree(parsed.WorkDirectory);
                        if (workTree != null)
                        {
                            error = "--work-dir '" + parsed.WorkDirectory + "' is inside the git working tree '" + workTree +
                                    "'; with a project password it holds decrypted project data and must stay outside every repository";
                            return null;
                        }
                    }

                    // Same final step as dump: the derived-target validation supplies the error,
                    // or null when no derived path was given.
                    error = parsed.DerivedProjectPath == null ? null : DerivedInput.ValidateTarget(parsed.DerivedProjectPath);
                }
            }
            else if (parsed.Command == "apply")
            {
                // --device is optional for apply. Without it, Devices stays empty and Device stays
                // null.
                if (parsed.ProjectPath == null)
                {
                    error = "--project is required";
                }
                else if (parsed.ChangesPath == null)
                {
                    error = "--changes is required (the etstomac-change-set/1 file)";
                }
                else if (parsed.AssociationFormatBytes == 0)
                {
                    error = "--association-format is required (device-derived input of the dumped devices, 2 or 4)";
                }
                else if (parsed.OutputDirectory == null)
                {
                    error = "--out is required";
                }
                else if (!string.Equals(Path.GetExtension(parsed.ProjectPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    error = "--project must be a .knxproj file";
                }
                else if (parsed.DerivedProjectPath != null)
                {
                    error = "apply does not accept --derived-project-out";
                }
                else if (parsed.ExportPath != null && !string.Equals(Path.GetExtension(parsed.ExportPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    // The export target is checked only by its extension here. Its location is
                    // checked against git further down.
                    error = "--export must name a .knxproj file";
                }
                else if (parsed.KeepWorkDirectory && parsed.HasPasswordChannel)
                {
                    error = "--keep-work-dir is not accepted with a project password: the isolated work directory " +
                            "holds the project as ETS decrypted it";
                }
                else
                {
                    // Order of the remaining apply checks: the work directory (returns at once),
                    // then duplicate devices, then the export location.
                    if (parsed.WorkDirectory != null && parsed.HasPasswordChannel)
                    {
                        string? workTree = DerivedInput.FindGitWorkTree(parsed.WorkDirectory);
                        if (workTree != null)
                        {
                            error = "--work-dir '" + parsed.WorkDirectory + "' is inside the git working tree '" + workTree +
                                    "'; with a project password it holds decrypted project data and must stay outside every repository";
                            return null;
                        }
                    }

                    // The loop let apply repeat --device, so values given twice with identical
                    // spelling are refused here.
                    if (parsed.Devices.Count != parsed.Devices.Distinct(StringComparer.Ordinal).Count())
                    {
                        error = "option --device given twice for the same device";
                    }
                    else if (parsed.ExportPath != null)
                    {
                        // The exported project stays outside every repository.
                        string? exportTree = DerivedInput.FindGitWorkTree(parsed.ExportPath);
                        // A non-null working tree for the export path refuses the run, naming both
                        // paths in the message.
                        if (exportTree != null)
                        {
                            error = "--export '" + parsed.ExportPath + "' is inside the git working tree '" + exportTree +
                                    "'; an exported project must stay outside every repository";
                        }
                    }
                }
            }
            else if (parsed.Command == "list-devices")
            {
                // list-devices needs only the project and may use a password channel.
                if (parsed.ProjectPath == null)
                {
                    error = "--project is required";
                }
                else if (!string.Equals(Path.GetExtension(parsed.ProjectPath), ".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    error = "--project must be a .knxproj file";
                }
                else if (parsed.Device != null || parsed.AssociationFormatBytes != 0 || parsed.OutputDirectory != null ||
                         parsed.DerivedProjectPath != null || parsed.WorkDirectory != null || parsed.KeepWorkDirectory ||
                         parsed.AccessType != "Remote")
                {
                    // The condition covers every option the loop allows for any command except the
                    // password channel, --ets-dir and --trace. "--access remote" passes because it
                    // leaves the default.
                    error = "list-devices accepts only --project, --project-password-env/--project-password-stdin, --ets-dir and --trace";
                }
            }
            else if (parsed.ProjectPath != null || parsed.Device != null || parsed.AssociationFormatBytes != 0 ||
                     parsed.WorkDirectory != null || parsed.KeepWorkDirectory || parsed.HasPasswordChannel ||
                     parsed.DerivedProjectPath != null)
            {
                // This branch runs only for probe, since every other valid command matched an
                // earlier branch. --ets-dir, --out and --trace stay allowed, and a given --access
                // is not checked here.
                error = "probe accepts only --ets-dir, --out and --trace";
            }

            // Single exit for every rule that only set error. The object is returned only when no
            // rule fired.
            return error == null ? parsed : null;
        }
    }
}
