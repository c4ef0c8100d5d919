/*
 * Runs an ETS export on a dedicated STA thread and reports the outcome as an EtsRunResult that can
 * be handed across an AppDomain boundary. Run sets up secret redaction around the request's
 * password, and RunSession creates the thread, a WPF Application and its dispatcher. The session's
 * dispatcher phase runs on that thread and its worker phase runs on the thread pool, and Finish
 * always closes the session back on the dispatcher. A shared completed flag separates teardown
 * noise from real host failures, and a 30-minute Join bounds the whole run. Secrets are kept after
 * a run so the host can collect them once through TakeSecrets.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using EtsReference.Format;
using SeldeVio.Ets;
using SeldeVio.Ui;

namespace SeldeVio.Ets
{
    /// <summary>
    /// Runs the export against ETS. Resolves the tool's own assembly and the format library from the
    /// tool directory.
    /// </summary>
    public sealed class EtsExportWorker : MarshalByRefObject
    {
        /// <summary>
        /// Upper bound for the whole STA session in RunSession; the timeout message prints its
        /// TotalMinutes, so it reads "within 30 minutes".
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// The secrets of the last run, kept so the host can redact its own output with them.
        /// </summary>
        private string[] _secrets = new string[0];

        /// <summary>
        /// Registers an AssemblyResolve handler in the current AppDomain so the format library and
        /// the tool's own executable resolve from the directory this assembly was loaded from.
        /// </summary>
        public EtsExportWorker()
        {
            var toolDirectory = Path.GetDirectoryName(typeof(EtsExportWorker).Assembly.Location);
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                // Only the simple name counts, so any version or culture in the requested name is
                // ignored; every other name returns null and is left to the runtime's normal
                // resolution.
                var name = new AssemblyName(args.Name).Name ?? string.Empty;
                if (name != "EtsReference.Format" && name != "SeldeVio") return null;
                var candidate = Path.Combine(toolDirectory, name + (name == "SeldeVio" ? ".exe" : ".dll"));
                return File.Exists(candidate) ? Assembly.UnsafeLoadFrom(candidate) : null;
            };
        }

        /// <summary>
        /// A null lifetime service gives this remoted object an unlimited lease, so the host's
        /// proxy stays valid however long an export runs.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>The secrets of the run, once. The host redacts its own stderr with exactly these strings.</summary>
        public string[] TakeSecrets()
        {
            // Swaps in an empty array, so a second call without a new run returns nothing.
            var result = _secrets;
            _secrets = new string[0];
            return result;
        }

        /// <summary>
        /// Returns RunSession's result; whether or not it throws, the redactor and the request's
        /// password are cleared afterwards.
        /// </summary>
        public EtsRunResult Run(ExportRequest request, ExportProgress progress)
        {
            // A password that is missing or already cleared leaves a single null entry, so the
            // redactor is built in both cases.
            var redactor = new SecretRedactor(new[] { request.Password != null && !request.Password.IsCleared ? request.Password.Reveal() : null });
            try
            {
                var result = RunSession(request, progress, redactor);
                // Snapshot is taken before the finally clears the redactor; if RunSession throws,
                // the previous secrets are kept.
                _secrets = redactor.Snapshot();
                return result;
            }
            finally
            {
                redactor.Clear();
                request.Password?.Clear();
            }
        }

        /// <summary>
        /// ETS is an STA COM server, so its object must live on, and drive its calls through, the single
        /// thread that created it. The thread runs a WPF Application whose dispatcher owns ETS.
        /// </summary>
        private static EtsRunResult RunSession(ExportRequest request, ExportProgress progress, SecretRedactor secrets)
        {
            // Shared with the STA thread and the worker continuation, which both write into it; it
            // is only returned after Join has confirmed the thread has ended.
            var result = new EtsRunResult();
            Exception hostFailure = null;
            // Set to 1 by Finish, and read by the thread's catch to decide whether a dispatcher
            // exception still counts as a failure.
            int completed = 0;
            var thread = new Thread(() =>
            {
                System.Windows.Application application;
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                try
                {
                    // OnExplicitShutdown keeps the application running when windows close, so only
                    // BeginInvokeShutdown ends Dispatcher.Run.
                    application = new System.Windows.Application
                    {
                        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
                    };
                    // Queued rather than called, so the session starts only once Dispatcher.Run
                    // below is pumping messages on this STA thread.
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        ExportSession session = null;
                        try
                        {
                            session = new ExportSession(request, result, dispatcher, application, progress, secrets);
                            if (!session.RunDispatcherPhase())
                            {
                                // A false dispatcher phase skips the worker phase, but the session
                                // is still closed and the dispatcher shut down.
                                Finish(session, dispatcher, ref completed, result);
                                return;
                            }
                            var active = session;
                            // The worker phase runs off the STA thread; the continuation records
                            // any fault and then marshals Finish back onto the dispatcher, so the
                            // session is always closed on the thread that owns ETS.
                            Task.Run(active.RunWorkerPhase).ContinueWith(task =>
                            {
                                if (task.Exception != null) RecordHostFailure(result, "worker phase", task.Exception.GetBaseException(), secrets);
                                dispatcher.BeginInvoke(new Action(() => Finish(active, dispatcher, ref completed, result)));
                            }, TaskScheduler.Default);
                        }
                        catch (Exception exception)
                        {
                            RecordHostFailure(result, "dispatcher phase", exception, secrets);
                            // If the session was never constructed there is nothing to finish, so
                            // only the dispatcher is stopped; completed stays 0 in that path.
                            if (session != null) Finish(session, dispatcher, ref completed, result);
                            else dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }));
                    // Blocks until a BeginInvokeShutdown call has been processed.
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception exception)
                {
                    if (Volatile.Read(ref completed) == 1)
                    {
                        // The run already got its verdict; a noisy teardown of the STA helper thread
                        // must not turn a finished export into a host failure. Recorded as a note instead.
                        lock (result.Notes) result.Notes.Add("after the run the ETS dispatcher raised " + exception.GetType().Name + ": " + secrets.Redact(exception.Message));
                    }
                    else hostFailure = exception;
                }
            })
            {
                // A background thread does not keep the process alive, which matters when Join
                // times out and the thread is abandoned.
                IsBackground = true,
                Name = "ETS export (STA dispatcher)"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // On timeout a fresh result is returned and the shared one is discarded, because the
            // STA thread may still be writing into it.
            if (!thread.Join(Timeout))
            {
                return new EtsRunResult
                {
                    Success = false,
                    Failure = FailureKind.Failed,
                    FailedStep = "timeout",
                    FailureMessage = string.Format("ETS did not finish within {0} minutes (possible deadlock inside ETS); no export was produced", Timeout.TotalMinutes)
                };
            }
            // Join has returned, so the thread's write to hostFailure is visible here.
            if (hostFailure != null) RecordHostFailure(result, "STA dispatcher thread", hostFailure, secrets);
            return result;
        }

        /// <summary>
        /// Runs on the dispatcher thread; a failing session Finish becomes a note, not a failure,
        /// because the run's verdict is already in the result.
        /// </summary>
        private static void Finish(ExportSession session, System.Windows.Threading.Dispatcher dispatcher, ref int completed, EtsRunResult result)
        {
            try
            {
                session?.Finish();
            }
            catch (Exception exception)
            {
                lock (result.Notes) result.Notes.Add("closing the ETS session failed: " + exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                // Set before the shutdown is queued, so an exception raised while the dispatcher
                // tears down is treated as a note.
                Volatile.Write(ref completed, 1);
                // Background priority lets higher-priority work already queued on the dispatcher
                // run before it stops.
                dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// The first failure wins: Success is cleared every time, but kind, step and message are
        /// only set while Failure is still None. For example, a worker fault followed by a thread
        /// fault keeps "ETS host failure in the worker phase: ..." and ignores the second.
        /// </summary>
        private static void RecordHostFailure(EtsRunResult result, string where, Exception exception, SecretRedactor secrets)
        {
            result.Success = false;
            if (result.Failure == FailureKind.None)
            {
                result.Failure = FailureKind.Failed;
                // A step already set by the session is kept; "host" only fills an empty one.
                result.FailedStep = result.FailedStep ?? "host";
                result.FailureMessage = "ETS host failure in the " + where + ": " + secrets.Redact(exception.Message);
                result.FailureDetails.Add(exception.GetType().FullName + ": " + secrets.Redact(exception.Message));
            }
        }

    }
}
