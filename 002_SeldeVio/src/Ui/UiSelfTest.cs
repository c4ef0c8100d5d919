/*
 * Drives the real main window without user input and checks the order of the wizard pages it
 * visits. A DispatcherTimer ticks every 500 ms and presses Next through the same window methods
 * the buttons use, filling in the password, output path and confirmations from the command line.
 * The window's OutcomeShown callback takes the exit code, compares the recorded pages with the
 * expected sequence, optionally writes the result as JSON, and closes the window, which ends
 * application.Run. A 10-minute deadline stops a run that hangs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EtsReference.Format;
using SeldeVio.Ets;

namespace SeldeVio.Ui
{
    /// <summary>
    /// Headless test driver: walks the wizard through the same code path as the button clicks.
    /// </summary>
    internal static class UiSelfTest
    {
        public static int Run(CommandLine command)
        {
            string password = null;
            var variable = command.PasswordEnvironmentVariable;
            if (variable != null)
            {
                // The password is read once and the variable is then cleared in this process, so
                // later reads of the environment no longer see it.
                password = Environment.GetEnvironmentVariable(variable);
                Environment.SetEnvironmentVariable(variable, null);
            }
            // OnMainWindowClose makes application.Run return as soon as any of the window.Close
            // calls below runs.
            var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            var window = new MainWindow { ShowInTaskbar = false, WindowState = WindowState.Minimized };
            // Stays Failed unless OutcomeShown runs, so a timeout or a missing password ends with
            // a failure code.
            int exitCode = ExitCodes.Failed;
            // Set once the export has been started, so later ticks stop pressing Next while the
            // progress page is running.
            bool started = false;
            int ticks = 0;
            // Begins with the page the window shows at construction; PageShown appends each later
            // page.
            var pages = new List<WizardPage> { window.CurrentPage };
            var timeout = DateTime.UtcNow.AddMinutes(10);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            window.PageShown = page => { pages.Add(page); Console.WriteLine("ui-selftest page: " + page); };
            window.OutcomeShown = outcome =>
            {
                exitCode = outcome.ExitCode;
                Console.WriteLine("ui-selftest outcome: success=" + outcome.Success + " failure=" + outcome.Failure + " exit=" + outcome.ExitCode);
                var expected = new List<WizardPage> { WizardPage.File };
                if (window.InputIsProtected)
                {
                    expected.Add(WizardPage.Password);
                }
                expected.Add(WizardPage.Destination);
                expected.Add(WizardPage.Progress);
                // Expected sequence, for example File > Password > Destination > Progress > Result
                // for a protected input. A wrong password on a protected input ends back on
                // Password instead of Result.
                expected.Add(!outcome.Success && outcome.Failure == FailureKind.PasswordWrong && window.InputIsProtected ? WizardPage.Password : WizardPage.Result);
                Console.WriteLine("ui-selftest pages: " + String.Join(" > ", pages.ToArray()));
                if (!pages.SequenceEqual(expected))
                {
                    Console.Error.WriteLine("ui-selftest: unexpected page order, expected " + String.Join(" > ", expected.ToArray()));
                    exitCode = ExitCodes.Failed;
                }
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                if (command.ResultFile != null) File.WriteAllText(command.ResultFile, ResultJson.Write(outcome), new UTF8Encoding(false));
                timer.Stop();
                window.Close();
            };
            // The input is selected only after the window has loaded.
            window.Loaded += (_, _) => window.SelectInput(command.Input);
            timer.Tick += (_, _) =>
            {
                if (DateTime.UtcNow > timeout)
                {
                    Console.Error.WriteLine("ui-selftest: timeout on page " + window.CurrentPage + ", started=" + started + ", pages: " + String.Join(" > ", pages.ToArray()));
                    timer.Stop();
                    window.Close();
                    return;
                }
                // Ticks are 500 ms apart, so this status line appears about every 10 seconds.
                if (++ticks % 20 == 0) Console.WriteLine("ui-selftest waiting: " + window.NavigationState);
                // Nothing is driven before the window is visible or after the export has started;
                // the tick just waits.
                if (started || window.Visibility != Visibility.Visible) return;
                switch (window.CurrentPage)
                {
                    case WizardPage.File:
                        if (command.AcceptUntestedEts) window.ConfirmUntestedForTest();
                        window.GoNext();
                        break;
                    case WizardPage.Password:
                        if (password == null)
                        {
                            Console.Error.WriteLine("ui-selftest: the project is protected, give --password-env");
                            timer.Stop();
                            window.Close();
                            return;
                        }
                        window.SetPasswordForTest(password);
                        window.GoNext();
                        break;
                    case WizardPage.Destination:
                        if (command.Output != null)
                            window.SetOutputForTest(command.Output);
                        if (command.AllowOverwrite)
                            window.ConfirmOverwriteForTest();
                        // If Next is not yet allowed, the tick does nothing and the next tick
                        // tries again.
                        if (window.CanGoNext)
                        {
                            started = true;
                            window.GoNext();
                        }
                        break;
                }
            };
            timer.Start();
            application.Run(window);
            return exitCode;
        }
    }
}
