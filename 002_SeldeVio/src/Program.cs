using System;
using System.IO;
using System.Linq;

namespace SeldeVio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Command-line mode never shows a window; its exit code is the whole result.
            if (CommandLine.IsCommandLine(args))
            {
                var exitCode = CliMode.Run(args);
                // A loaded ETS assembly keeps the process's stdout pipe inherited by its children
                // until the process dies, so environment data traced by ETS itself holds the pipe open
                // after Main returns - the launcher's read of our redirected stdout never sees
                // end-of-stream and hangs. Everything required has already been flushed inside Run - the
                // completion/trace documents are closed and registered - so terminate here: the exit code
                // is the result. Leftover temporary folders are a violation (exit 4), not graceful noise.
                var leftovers = ExportRunner.SweepWorkDirectories();
                foreach (var remaining in leftovers)
                    Console.Error.WriteLine("error: the temporary folder '" + remaining + "' could not be deleted; it may contain the project as ETS decrypted it: delete it manually");
                // Leftovers only override success; an existing failure code is kept.
                if (leftovers.Length > 0 && exitCode == ExitCodes.Success) exitCode = ExitCodes.CleanupFailed;
                Console.Out.Flush();
                Console.Error.Flush();
                // Exiting explicitly ends the process even if ETS left threads or inherited pipes
                // behind; the return after it is never reached.
                Environment.Exit(exitCode);
                return exitCode;
            }

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return ExitCodes.EtsUnavailable;   // there is no WPF or ETS outside Windows
            var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            var window = new Ui.MainWindow();
            // A project file dropped on the executable (or given as a plain path) opens directly.
            var dropped = args.FirstOrDefault(File.Exists);
            if (dropped != null) window.Loaded += (_, _) => window.SelectInput(dropped);
            var exit = application.Run(window);
            ExportRunner.SweepWorkDirectories();
            Environment.Exit(exit);   // see CliMode: a loaded ETS assembly must not keep the process alive
            return exit;
        }
    }
}
