/*
 * Runs a project export through the ETS assemblies loaded into this process, in two phases
 * followed by a teardown. RunDispatcherPhase loads the assemblies, builds ETS's container with a
 * root registration that points the project store at the work directory, and confirms that
 * redirection. RunWorkerPhase then inspects and, if needed, unlocks the input, counts its
 * elements, checks its signatures, imports it, reads the licence, exports and verifies the export.
 * Finish then closes and disposes what was created, deletes decrypted data, collects ETS's log and
 * restores the working directory. Each step goes through Phase, which records the first failure in
 * the shared EtsRunResult and stops the phase with StepFailedException; later steps read the
 * fields earlier steps set, so they only work in this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using EtsReference.Format;
using EtsReferenceDumper.Oracle;

namespace SeldeVio.Ets
{
   /// <summary>
   /// The ETS half of the export: the container over the isolated project store, the isolated object-model root, the import of the input
   /// into that store (unlocking a password-protected project first), the licence of ETS, the Project.Open/Save/IExporter.ExportZipped calls,
   /// the signature check of the export and the cleanup.
   /// </summary>
   internal sealed class ExportSession
   {
      /// <summary>
      /// The name of the device count, as a licence feature and as a project property.
      /// </summary>
      private const string CapacityFeature = "DeviceCount";

      /// <summary>
      /// The longest time one call into ETS may take.
      /// </summary>
      private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(10);

      /// <summary>
      /// Carries the input path, the password, the ETS and work directories, the output file name
      /// and the trace switch that the steps read.
      /// </summary>
      private readonly ExportRequest _request;
      /// <summary>
      /// Filled step by step: input and output counts, licence, output hash and length, notes, ETS
      /// messages and the failure record written by Phase.
      /// </summary>
      private readonly EtsRunResult _result;
      /// <summary>
      /// ETS's dispatcher; wrapped into ETS's dispatcher service at container build and used by
      /// OnDispatcher to run Save and ExportZipped.
      /// </summary>
      private readonly Dispatcher _dispatcher;
      /// <summary>
      /// Wrapped into ETS's current-application service when the container is built.
      /// </summary>
      private readonly Application _application;
      /// <summary>
      /// Receives the start and finish of each step and, when tracing is on, the trace lines.
      /// </summary>
      private readonly ExportProgress _progress;
      /// <summary>
      /// Redacts the password and the provider keys added in UnlockProtectedProject from messages,
      /// notes and trace lines before they leave the session.
      /// </summary>
      private readonly SecretRedactor _secrets;

      /// <summary>
      /// Full paths without a trailing separator, so that prefix checks can append exactly one
      /// separator (see IsInEtsDirectory and IsInside).
      /// </summary>
      private readonly string _etsDirectory;
      /// <summary>
      /// Root of the session's files: the project store, the usage store, the check folders, the
      /// output under out, and the required location of ETS's temporary folder.
      /// </summary>
      private readonly string _workDirectory;
      /// <summary>
      /// The isolated project store; CreateIsolatedRoot hands it to ETS's data store and CreateRoot
      /// checks that the resolved root really uses it.
      /// </summary>
      private readonly string _storeDirectory;

      /// <summary>
      /// The loaded ETS assemblies keyed by their short name from EtsAssemblies, such as
      /// Knx.Ets.ViewModel; the comparison is ordinal, so lookups must match the name exactly.
      /// </summary>
      private readonly Dictionary<string, Assembly> _assemblies =
         new Dictionary<string, Assembly>(StringComparer.Ordinal);
      /// <summary>
      /// Everything created that needs disposing; Cleanup disposes it from last to first, so the
      /// container added in BuildContainer goes after the data stores added later.
      /// </summary>
      private readonly List<IDisposable> _disposables = new List<IDisposable>();
      /// <summary>
      /// Names and answers of the import callbacks ETS invoked, written by the recording delegates
      /// and traced once per distinct entry after the import.
      /// </summary>
      private readonly List<string> _importCallbacks = new List<string>();
      /// <summary>
      /// log4net repositories the memory appender has already been added to, so a second attach
      /// pass does not add it twice.
      /// </summary>
      private readonly HashSet<object> _logRepositories = new HashSet<object>();

      /// <summary>
      /// Created in BuildContainer; every later resolve of an ETS service goes through it.
      /// </summary>
      private AutofacBridge _autofac;
      private object _container;
      private object _root;
      /// <summary>
      /// Set only inside CreateIsolatedRoot; CreateRoot fails when it is still false after
      /// resolving the root, which means the root was built without the redirected registration.
      /// </summary>
      private bool _isolatedRootCreated;
      /// <summary>
      /// The single project returned by the import; read by the licence, export and cleanup steps.
      /// </summary>
      private object _project;

      /// <summary>
      /// Set just before the current directory moves to the ETS directory; Finish restores it only
      /// when it was set.
      /// </summary>
      private string _previousCurrentDirectory;
      /// <summary>
      /// Knx.Ets.XmlSigning, loaded on the first signature check and reused by later ones.
      /// </summary>
      private Assembly _signing;
      /// <summary>
      /// The input's shape read in InspectArchive; its protected project ids name the folders the
      /// protected extraction must produce.
      /// </summary>
      private ProjectArchiveShape _shape;
      private object _importSource;              // the ETS data store the project is imported from
      private object _accessKey;                 // ETS's IAccessKeyProvider of the password
      private object _keyProviders;              // the key providers built from the password
      private IDisposable _extractionFolder;     // ETS's temporary folder of the decrypted project data
      /// <summary>
      /// Full path of the TempFolder's root, kept apart from _extractionFolder so the directory can
      /// still be deleted when disposing the folder fails.
      /// </summary>
      private string _extractionRoot;
      private object _licence;                   // the ETS licence passed to IExporter.ExportZipped
      /// <summary>
      /// Message built by RecordExternalSoftware during the import and added to the result's
      /// messages after Import returns.
      /// </summary>
      private string _externalSoftware;
      private object _logAppender;               // log4net.Appender.MemoryAppender fed from all ETS repositories

      /// <summary>
      /// Create the session for the export in the ETS process.
      /// </summary>
      public ExportSession(ExportRequest request, EtsRunResult result, Dispatcher dispatcher, Application application, ExportProgress progress, SecretRedactor secrets)
      {
         _request = request;
         _result = result;
         _dispatcher = dispatcher;
         _application = application;
         _progress = progress;
         _secrets = secrets;
         // Example: a work directory given as C:\work\ becomes C:\work, and the store becomes
         // C:\work\ProjectStore.
         _etsDirectory = Path.GetFullPath(request.EtsDirectory).TrimEnd(Path.DirectorySeparatorChar);
         _workDirectory = Path.GetFullPath(request.WorkDirectory).TrimEnd(Path.DirectorySeparatorChar);
         _storeDirectory = Path.Combine(_workDirectory, "ProjectStore");
      }

      /// <summary>
      /// The first dispatcher phase: loading the assemblies, building the container, starting the services and resolving the isolated
      /// object-model root.  Returns whether the export runs on.
      /// </summary>
      public bool RunDispatcherPhase()
      {
         // All four startup steps run inside one Phase, so a failure in any of them is reported
         // under the single step id start-ets.
         try
         {
            Phase("start-ets", "load the ETS assemblies, build the ETS container over an isolated project store", () =>
            {
               // The order matters: BuildContainer reads the assemblies loaded here,
               // StartupServices resolves from the built container, and CreateRoot relies on the
               // root registration installed by BuildContainer.
               Trace("S01 load the ETS assemblies from the ETS directory (Load context, ETS6N.exe.config binding)"); LoadAssemblies();
               Trace("S02 ETS.Startup.Build: the container of ETS6N.exe, object-model root redirected to the isolated project store"); BuildContainer();
               Trace("S03 ETS startup services (ContainerService, dispatcher, datapoint types, telemetry off)"); StartupServices();
               Trace("S04 resolve Knx.Ets.ObjectModel.Root (isolated project and usage store)"); CreateRoot();
            });
            return true;
         }
         catch (StepFailedException)
         {
            // Phase has already recorded the failure in the result; false tells the caller not to
            // start the worker phase.
            return false;
         }
      }

      /// <summary>
      /// The worker continues here: reading the input, the unlock of a protected project, the import, the licence check, the export and
      /// its verification.  The password is cleared in all paths.
      /// </summary>
      public void RunWorkerPhase()
      {
         // The inner try releases the password even when a step fails; the outer catch then turns
         // the stop into Success = false.
         try
         {
            try
            {
               // Unlocking comes before counting because a protected input is only countable from
               // the decrypted 0.xml in the extraction folder, and the signature check of a
               // protected archive needs the key providers built during the unlock.
               Phase("read-project", "inspect the archive, unlock a protected project like ETS's import wizard", () =>
               {
                  InspectArchive();
                  if (_result.InputProtected) UnlockProtectedProject();
                  CountArchiveElements();
                  CheckInputSignatures();
               });
               // Each later phase reads fields set by the earlier ones: the import source and
               // access key, then the project, then the licence.
               Phase("import", "ProjectCollection.Import into the isolated project store", ImportProject);
               Phase("licence", "ETS licence state (ILicenseAndAppManager)", ReadLicence);
               Phase("export", "Project.Open, Project.Save, IExporter.ExportZipped", ExportProject);
               Phase("verify", "ETS's own signature check of the export, device count of the export", VerifyOutput);
            }
            finally
            {
               ReleasePassword();
            }
            // Reached only after all five phases and the password release completed without a
            // stop.
            _result.Success = true;
         }
         catch (StepFailedException)
         {
            _result.Success = false;
         }
      }

      /// <summary>
      /// Stop ETS: close and shut down the project and the root, dispose everything that was created, delete ETS's temporary extraction
      /// folder, collect ETS's log messages and restore the working directory.
      /// </summary>
      public void Finish()
      {
         // The finally block runs even when Cleanup throws, so the password, the decrypted files,
         // the log and the working directory are dealt with in either case.
         try
         {
            Cleanup();
         }
         finally
         {
            ReleasePassword();
            // Also covers a run that stopped before ImportProject deleted the folder itself.
            DeleteExtractionFolder();
            // Collected after Cleanup, so messages ETS logs while closing the project and shutting
            // down the root are included.
            CollectEtsLog();
            if (_previousCurrentDirectory != null)
               Directory.SetCurrentDirectory(_previousCurrentDirectory);
         }
      }

      /// <summary>
      /// Run one step, report it on the progress stream and convert any failure into the result.  Throws <see cref="StepFailedException"/> for
      /// a failed step so that the phase stops.
      /// </summary>
      private void Phase(string stepId, string detail, Action action)
      {
         // Progress gets the start, then a finish with true and an empty message, or with false
         // and the redacted failure message.
         _progress.StepStarted(stepId, detail);
         try
         {
            action();
            _progress.StepFinished(stepId, true, string.Empty);
         }
         catch (Exception exception)
         {
            // A StepFailedException comes from a failure already recorded; passing it on unchanged
            // keeps that first record instead of overwriting it with a generic one.
            if (exception is StepFailedException)
               throw;
            // Redact's result falls back to an empty string so the result never holds a null
            // message.
            string message = _secrets.Redact(exception.Message) ?? string.Empty;
            _result.Success = false;
            _result.FailedStep = stepId;
            // A classified ExportFailure keeps its kind and message only; any other exception is
            // recorded as Failed, with the type name and redacted message of it and of every inner
            // exception, outermost first.
            if (exception is ExportFailure failure)
            {
               _result.Failure = failure.Kind;
               _result.FailureMessage = message;
            }
            else
            {
               _result.Failure = FailureKind.Failed;
               _result.FailureMessage = message;
               for (Exception problem = exception; problem != null; problem = problem.InnerException)
                  _result.FailureDetails.Add(problem.GetType().FullName + ": " + _secrets.Redact(problem.Message));
            }
            Trace("FAILED in " + stepId + ": " + exception.GetType().FullName + ": " + message);
            _progress.StepFinished(stepId, false, message);
            // Callers catch this to stop the rest of the phase without a second record.
            throw new StepFailedException();
         }
      }

      private void Trace(string line)
      {
         // Trace lines are produced only when the request asks for them, and are redacted first.
         if (_request.Trace)
            _progress.Trace(_secrets.Redact(line) ?? string.Empty);
      }

      #region Startup

      /// <summary>
      /// The ETS assemblies the session loads, in this order.
      /// </summary>
      private static readonly string[] EtsAssemblies = EtsReferenceDumper.EtsInstallation.Assemblies;

      /// <summary>
      /// The entry named ETS6N maps to ETS6N.exe, every other name to &lt;name&gt;.dll in the ETS
      /// directory. Assembly.Load by the file's assembly name binds through the load context, so
      /// the loaded assembly's Location is checked afterwards and a copy found outside the ETS
      /// directory stops the step.
      /// </summary>
      private void LoadAssemblies()
      {
         foreach (string name in EtsAssemblies)
         {
            string path = Path.Combine(_etsDirectory, name == "ETS6N" ? "ETS6N.exe" : name + ".dll");
            if (!File.Exists(path))
               throw new OracleStepException("required ETS file " + path + " does not exist");
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(path);
            Assembly assembly = Assembly.Load(assemblyName);
            if (!IsInEtsDirectory(assembly.Location))
               throw new OracleStepException(assemblyName.FullName + " was loaded from '" + assembly.Location + "', not from the ETS directory '" + _etsDirectory + "'");
            _assemblies[name] = assembly;
         }
         // The current directory switches to the ETS directory only after every assembly loaded;
         // an earlier failure leaves _previousCurrentDirectory null, and Finish then leaves the
         // current directory alone.
         _previousCurrentDirectory = Directory.GetCurrentDirectory();
         Directory.SetCurrentDirectory(_etsDirectory);
         // The reported product version is the file version of ETS6N.exe.
         _result.EtsProductVersion = FileVersionInfo.GetVersionInfo(Path.Combine(_etsDirectory, "ETS6N.exe")).FileVersion;
      }

      private void BuildContainer()
      {
         Assembly ets = _assemblies["ETS6N"];
         Assembly viewModel = _assemblies["Knx.Ets.ViewModel"];
         Assembly objectModel = _assemblies["Knx.Ets.ObjectModel"];
         _autofac = new AutofacBridge();

         // Three host objects built from ETS's own types: the single-instance watcher, a
         // dispatcher service over the session's dispatcher and a current-application service over
         // the session's Application.
         object applicationWatcher = Reflect.Create(Reflect.Constructor(Reflect.Type(ets, "ETS.SingleInstanceApplication.SingleInstanceApplicationWatcher")));
         object dispatcherService = Reflect.Create(Reflect.Constructor(Reflect.Type(viewModel, "Knx.Ets.ViewModel.WpfDispatcherService"), "System.Windows.Threading.Dispatcher"), _dispatcher);
         object currentApplication = Reflect.Create(Reflect.Constructor(Reflect.Type(viewModel, "Knx.Ets.ViewModel.WindowsCurrentApplication"), "System.Windows.Application"), _application);

         Type rootType = Reflect.Type(objectModel, "Knx.Ets.ObjectModel.Root");
         Type irootType = Reflect.Type(objectModel, "Knx.Ets.ObjectModel.IRoot");
         // The registration action registers Root as itself and as IRoot through
         // CreateIsolatedRoot, so the container builds the redirected root whenever either is
         // resolved.
         Delegate registerRoot = _autofac.RegistrationAction(rootType, new[] { rootType, irootType }, CreateIsolatedRoot);

         // Build is looked up as a static method whose fourth parameter is an
         // Action<Autofac.ContainerBuilder>, which receives the root registration.
         MethodInfo build = Reflect.Method(Reflect.Type(ets, "ETS.Startup"), "Build", isStatic: true, "*", "*", "*", "System.Action<Autofac.ContainerBuilder>");
         // A null container stops the step; a disposable container is the first entry of
         // _disposables and so is disposed last by Cleanup.
         _container = Reflect.Call(build, null, applicationWatcher, dispatcherService, currentApplication, registerRoot)
            ?? throw new OracleStepException("ETS.Startup.Build returned null");
         if (_container is IDisposable disposableContainer)
            _disposables.Add(disposableContainer);
      }

      /// <summary>
      /// Build the object-model root over the project store of the export work directory instead of ETS's project directory.
      /// </summary>
      private object CreateIsolatedRoot(object context)
      {
         // Called by the container whenever it resolves Root or IRoot; the context passed in is
         // what the data store, factory and dispatcher are resolved from.
         AutofacBridge bridge = _autofac;
         Directory.CreateDirectory(_storeDirectory);

         Type dataStoreType = Reflect.Type("Knx.Ets.ObjectModel.IDataStore");
         Type factoryType = Reflect.Type("Knx.Ets.ObjectModel.IFactory");
         Type wpfDispatcherType = Reflect.Type("Knx.Ets.Common.Wpf.Contracts.IDispatcher");

         // The data store is resolved with the store directory as its string parameter, which
         // points ETS at the work directory instead of its own project directory.
         object projectStore = bridge.Resolve(context, dataStoreType, (typeof(string), _storeDirectory));
         object factory = bridge.Resolve(context, factoryType);
         object wpfDispatcher = bridge.Resolve(context, wpfDispatcherType);

         // The usage store gets its own Usage folder in the work directory and is built directly,
         // with the installation guid writer resolved from the context.
         string usageDirectory = Path.Combine(_workDirectory, "Usage");
         Directory.CreateDirectory(usageDirectory);
         object usageStore = Reflect.Create(
            Reflect.Constructor(Reflect.Type("Knx.Ets.ObjectModel.Usages.UsageDataStore"), "System.String", "Knx.Ets.ObjectModel.FileSystemStore.IInstallationGuidWriter"),
            usageDirectory,
            bridge.Resolve(context, Reflect.Type("Knx.Ets.ObjectModel.FileSystemStore.IInstallationGuidWriter")));

         object root = Reflect.Create(
            Reflect.Constructor(Reflect.Type("Knx.Ets.ObjectModel.Root"), "Knx.Ets.ObjectModel.IDataStore", "Knx.Ets.ObjectModel.IFactory", "Knx.Ets.Common.Wpf.Contracts.IDispatcher", "Knx.Ets.ObjectModel.Usages.IUsageDataStore"),
            projectStore, factory, wpfDispatcher, usageStore);

         // This flag is the only evidence CreateRoot gets that this registration produced the
         // root.
         _isolatedRootCreated = true;
         return root;
      }

      /// <summary>
      /// Runs after the container exists and before the root is resolved.
      /// </summary>
      private void StartupServices()
      {
         AutofacBridge bridge = _autofac;
         object container = _container;

         // Create ETS's ContainerService over the container.
         Reflect.Create(Reflect.Constructor(Reflect.Type(_assemblies["Knx.Ets.ViewModel"], "Knx.Ets.ViewModel.ContainerService"), "Autofac.IComponentContext"), container);

         // Set the static WeakEventListenerProxy.CurrentDispatcher from the container's IDispatcher.
         object wpfDispatcher = bridge.Resolve(container, Reflect.Type("Knx.Ets.Common.Wpf.Contracts.IDispatcher"));
         // CurrentDispatcher is static, so the value set here applies to every reader of
         // WeakEventListenerProxy in the process.
         Reflect.SetStatic(Reflect.Type(_assemblies["Knx.Ets.ObjectModelWindowsBase"], "Knx.Ets.ObjectModelWindowsBase.WeakEventListenerProxy"), "CurrentDispatcher", wpfDispatcher);

         // Resolve the datapoint type service once.
         bridge.Resolve(container, Reflect.Type("Knx.Ets.ViewModel.Application.Monitor.GroupValueControl.IDatapointTypeService"));

         // The export does not need ETS's telemetry, so switch it off.
         try
         {
            // Failing to disable telemetry is only traced and does not stop startup.
            Type telemetry = Reflect.Type(_assemblies["Knx.Ets.ViewModel"], "Knx.Ets.ViewModel.Metrics.TelemetryConfiguration");
            object configuration = bridge.Resolve(container, telemetry);
            Reflect.Call(Reflect.Method(telemetry, "DisableTelemetry"), configuration);
         }
         catch (Exception exception)
         {
            Trace("ETS telemetry could not be disabled explicitly: " + exception.Message);
         }

         // Log capture starts here; repositories created later are picked up again by the attach
         // pass in CollectEtsLog.
         AttachEtsLogCapture();
      }

      /// <summary>
      /// Resolving the root runs CreateIsolatedRoot through the registration; two checks follow:
      /// the flag proves the registration ran, and the root's DataStore.DataStorePath must equal
      /// the store directory.
      /// </summary>
      private void CreateRoot()
      {
         Type rootType = Reflect.Type(_assemblies["Knx.Ets.ObjectModel"], "Knx.Ets.ObjectModel.Root");
         _root = _autofac.Resolve(_container, rootType);
         if (!_isolatedRootCreated)
            throw new OracleStepException("the ETS container did not use the isolated object-model root registration; stopping to protect the user's ETS project store");
         object dataStore = Reflect.Get(_root, "DataStore") ?? throw new OracleStepException("Root.DataStore is null");
         string actualStore = Reflect.TryGet(dataStore, "DataStorePath", out object rawStore) && rawStore is string storeSource
            ? storeSource
            : throw new OracleStepException("the project store of the ETS object-model root (" + dataStore.GetType().FullName + ") reports no DataStorePath; its isolation cannot be verified, stopping");
         // Compared as full paths without a trailing separator and case-insensitively, so
         // C:\work\ProjectStore\ matches c:\work\ProjectStore. A store that reports no string
         // DataStorePath stops the step, as its location cannot be compared.
         if (!string.Equals(Path.GetFullPath(actualStore).TrimEnd(Path.DirectorySeparatorChar), _storeDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new OracleStepException("the ETS object-model root uses the project store '" + actualStore + "' instead of the isolated store; stopping");
      }

      #endregion

      #region ETS log capture

      /// <summary>
      /// Capture ETS's log4net messages of level WARN and above with a MemoryAppender added to the root logger of every log4net repository.
      /// </summary>
      private void AttachEtsLogCapture()
      {
         // A failure before the appender is stored leaves _logAppender null, which turns the later
         // attach and CollectEtsLog into no-ops; any failure here becomes a note and does not stop
         // startup.
         try
         {
            Assembly log4net = _assemblies["log4net"];
            Type memoryAppenderType = Reflect.Type(log4net, "log4net.Appender.MemoryAppender");
            object appender = Reflect.Create(Reflect.Constructor(memoryAppenderType));
            // Warn is read as a static field, public or not, and set as the appender's Threshold,
            // so events below WARN are not kept.
            FieldInfo warnLevel = Reflect.Type(log4net, "log4net.Core.Level").GetField("Warn", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                  ?? throw new OracleStepException("log4net.Core.Level has no Warn field");
            memoryAppenderType.GetProperty("Threshold").SetValue(appender, warnLevel.GetValue(null), null);
            // ActivateOptions is called after the options are set and before the appender is added
            // to any logger, as log4net expects of its appenders.
            Reflect.Call(Reflect.Method(memoryAppenderType, "ActivateOptions"), appender);
            _logAppender = appender;
            AttachEtsLogAppenderToRepositories();
         }
         catch (Exception exception)
         {
            _result.Notes.Add("ETS's log messages could not be captured: " + exception.Message);
         }
      }

      /// <summary>
      /// Adds the appender to the root logger of every repository log4net knows at this moment;
      /// repositories already handled are skipped, so a later call only reaches new ones.
      /// </summary>
      private void AttachEtsLogAppenderToRepositories()
      {
         if (_logAppender == null)
            return;
         object repositories = Reflect.Call(Reflect.Method(Reflect.Type(_assemblies["log4net"], "log4net.LogManager"), "GetAllRepositories", true), null) ?? new object[0];
         foreach (object repository in (IEnumerable)repositories)
         {
            if (!_logRepositories.Add(repository))
               continue;
            // A repository without a root logger throws, which ends this pass for the remaining
            // repositories; the callers turn it into a note.
            object rootLogger = Reflect.Get(repository, "Root") ?? throw new OracleStepException("log4net repository has no root logger");
            Reflect.Call(Reflect.Method(rootLogger.GetType(), "AddAppender", "log4net.Appender.IAppender"), rootLogger, _logAppender);
            // Mark the repository as configured so that its loggers use the added appender.
            PropertyInfo configured = repository.GetType().GetProperty("Configured");
            if (configured != null && configured.CanWrite)
               configured.SetValue(repository, true, null);
         }
      }

      /// <summary>
      /// Read back the messages ETS logged: each distinct message (with the first line of its exception) becomes a message of the result, at
      /// most 100; messages that only come from the hosting of ETS are traced instead.
      /// </summary>
      private void CollectEtsLog()
      {
         // Attaching once more first lets repositories created since startup contribute events
         // from now on; what they logged before this point was not captured.
         if (_logAppender == null)
            return;
         try
         {
            AttachEtsLogAppenderToRepositories();
            MethodInfo getEvents = Reflect.Method(_logAppender.GetType(), "GetEvents");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int captured = 0;
            foreach (object loggingEvent in (IEnumerable)(Reflect.Call(getEvents, _logAppender) ?? new object[0]))
            {
               string level = Convert.ToString(Reflect.Get(Reflect.Get(loggingEvent, "Level"), "Name"), CultureInfo.InvariantCulture) ?? "WARN";
               // The rendered message is redacted before anything else uses it; a non-string
               // message counts as empty.
               string text = _secrets.Redact(Reflect.Get(loggingEvent, "RenderedMessage") as string ?? string.Empty) ?? string.Empty;
               // The first line of a logged exception joins the text.
               string fullException = null;
               // Reading the exception string may throw; the event then goes on without an
               // exception part.
               try { fullException = Reflect.Call(Reflect.Method(loggingEvent.GetType(), "GetExceptionString"), loggingEvent) as string; }
               catch (Exception) { /* no exception rendered */ }
               if (!string.IsNullOrWhiteSpace(fullException))
                  text += " (" + ImportCheckWriter.FirstLine(_secrets.Redact(fullException) ?? string.Empty) + ")";
               text = text.Trim();
               // Example: the same WARN text logged three times yields one message, while the same
               // text once as WARN and once as ERROR yields two, because the key is level|text.
               // Empty texts are dropped.
               if (text.Length == 0 || !seen.Add(level + "|" + text))
                  continue;
               // Host artifacts are added to the seen set, so repeats are skipped silently, and
               // they do not count towards the limit of 100.
               if (IsHostArtifact(text))
               {
                  Trace("ETS notice (host artifact, not shown): " + text);
                  continue;
               }
               // The 101st distinct message adds the note and ends the loop, so at most 100 are
               // listed.
               if (++captured > 100)
               {
                  _result.Notes.Add("ETS raised more than 100 distinct messages; only the first 100 are listed");
                  break;
               }
               // Texts longer than 600 characters keep their first 600 and get ... appended.
               lock (_result.Messages)
                  _result.Messages.Add(new EtsMessage { Level = level, Text = text.Length > 600 ? text.Substring(0, 600) + "..." : text });
            }
         }
         catch (Exception exception)
         {
            _result.Notes.Add("ETS's log messages could not be read: " + exception.Message);
         }
      }

      /// <summary>
      /// Messages that only come from the way ETS is hosted here: the dispatcher notice, and on a successful export the extraction notice of a
      /// zip from a container.
      /// </summary>
      private bool IsHostArtifact(string text)
      {
         // Ordinal substring matches. The second pattern needs both the prefix and .zip from
         // container after the start, and only counts as an artifact when the result is already
         // successful; in a failed run such a message is listed like any other.
         if (text.IndexOf("dispatcher not to main thread but to managed thread id", StringComparison.Ordinal) >= 0)
            return true;
         return _result.Success && text.StartsWith("Failed to extract ", StringComparison.Ordinal) && text.IndexOf(".zip from container ", StringComparison.Ordinal) > 0;
      }

      #endregion

      #region Project import

      /// <summary>
      /// Two readers look at the input: ProjectArchiveShape counts the projects and must find
      /// exactly one, and ETS's ZipContainerDataStore names the password-protected ones. An
      /// unprotected input becomes the import source directly; a protected one needs a password and
      /// is unlocked next.
      /// </summary>
      private void InspectArchive()
      {
         string fullInput = Path.GetFullPath(_request.InputPath);
         _shape = ProjectArchiveShape.Inspect(fullInput);
         // Example: an archive with two projects fails as InvalidInput with the count 2 in the
         // message.
         if (_shape.ProjectCount != 1)
            throw new ExportFailure(FailureKind.InvalidInput, $"the file contains {_shape.ProjectCount} project(s); ETS imports exactly one project from a file");

         // ETS's own reader of the archive names the protected projects.
         object zipStore = Reflect.Create(
            Reflect.Constructor(Reflect.Type(_assemblies["Knx.Ets.ObjectModel"], "Knx.Ets.ObjectModel.ZipContainerStore.ZipContainerDataStore"), "System.IO.FileInfo", "System.Func<System.String>"),
            new FileInfo(fullInput), (Func<string>)null);
         // The store is disposed by Cleanup whether or not it becomes the import source.
         if (zipStore is IDisposable disposableStore)
            _disposables.Add(disposableStore);

         List<string> names = new List<string>();
         foreach (object protectedProject in (IEnumerable)(Reflect.Get(zipStore, "PasswordProtectedProjects") ?? throw new OracleStepException("ZipContainerDataStore.PasswordProtectedProjects is null")))
            names.Add(ValueRendering.Render(protectedProject) ?? "?");
         // OutputProtected starts equal to InputProtected; ExportProject sets it again from
         // whether an access key was passed to the export.
         _result.InputProtected = names.Count > 0;
         _result.OutputProtected = _result.InputProtected;
         Trace("ETS reports the project archive as " + (names.Count == 0 ? "not password protected" : "password protected: " + string.Join(", ", names)));

         if (names.Count == 0)
         {
            _importSource = zipStore;
            // A password for an unprotected project is only noted; it is not used and the export
            // stays unprotected.
            if (_request.Password != null)
               _result.Notes.Add("a password was given, but the project is not password protected; the password was not used and the export is not protected");
            return;
         }
         // A password that has already been cleared counts as missing.
         if (_request.Password == null || _request.Password.IsCleared)
            throw new ExportFailure(FailureKind.PasswordRequired, "the project is password protected; the project password is needed");
      }

      /// <summary>
      /// Unlock a password-protected project like ETS's import wizard: build the key providers from the password
      /// (KeyProviderHelper.GetKeyProvidersForPassword), let the ProjectConversionService extract the project data into ETS's temporary folder,
      /// and take the data store of that folder (GetDataStoreForTempDirectory) as the import source.  A wrong password shows as a failed
      /// extraction result.
      /// </summary>
      private void UnlockProtectedProject()
      {
         // Order: key providers from the password, the conversion service, ETS's TempFolder
         // checked to lie inside the work directory, the extraction, a folder check per protected
         // project, then the data store over the folder and the access key.
         string fullInput = Path.GetFullPath(_request.InputPath);
         Assembly common = _assemblies["Knx.Ets.Common"];
         Assembly viewModel = _assemblies["Knx.Ets.ViewModel"];

         // The password is revealed only for this call; ReleasePassword clears it later.
         object providers = Reflect.Call(
            Reflect.Method(Reflect.Type(common, "Knx.Ets.Common.Security.KeyProviderHelper"), "GetKeyProvidersForPassword", true, "System.String"),
            null, _request.Password.Reveal())
            ?? throw new OracleStepException("KeyProviderHelper.GetKeyProvidersForPassword returned null");
         List<object> keyProviders = ((IEnumerable)providers).Cast<object>().ToList();
         // An empty provider list stops the step here, before anything is extracted.
         if (keyProviders.Count == 0)
            throw new OracleStepException("ETS built no key provider from the project password");
         _keyProviders = providers;
         // The key string of each provider is added to the redactor so that later errors and logs
         // do not show it.
         _secrets.Add(keyProviders.Select(KeyOf));

         Type converterType = Reflect.Type(viewModel, "Knx.Ets.ViewModel.Application.Wizards.ImportWizard.IProjectConversionService");
         object converter = _autofac.Resolve(_container, converterType);

         // TempFolder is ETS's own temporary folder; the extractor fills it with the decrypted project data.
         ConstructorInfo tempFolderConstructor = Reflect.Constructor(Reflect.Type(common, "Knx.Ets.Common.Utils.TempFolder"),
            "System.String", "System.Boolean", "System.String");
         // Each constructor parameter gets its declared default, or null where it has none; where
         // the folder lands is therefore ETS's choice and is checked just below.
         object tempFolder = Reflect.Create(tempFolderConstructor, tempFolderConstructor.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray());
         // Stored before the location check, so DeleteExtractionFolder also disposes and deletes a
         // folder that failed the check.
         _extractionFolder = tempFolder as IDisposable;
         string extractionRoot = ((DirectoryInfo)(Reflect.Get(tempFolder, "Root") ?? throw new OracleStepException("TempFolder.Root is null"))).FullName;
         _extractionRoot = extractionRoot;
         // A folder outside the work directory stops the step before any decrypted data is written
         // into it.
         if (!IsInside(extractionRoot, _workDirectory))
            throw new OracleStepException("ETS created its temporary folder outside the isolated work directory; stopping so that no decrypted project data is left outside it");

         object extraction = Reflect.Call(
            Reflect.Method(converter.GetType(), "ExtractProtectedProjectExportToTemporaryDirectory",
               "System.String", "System.Collections.Generic.IEnumerable<Knx.Ets.Common.Security.IKeyProvider>", "Knx.Ets.Common.Utils.TempFolder"),
            converter, fullInput, providers, tempFolder)
            ?? throw new OracleStepException("ExtractProtectedProjectExportToTemporaryDirectory returned null");
         // A failed extraction result is classified as PasswordWrong, with ETS's redacted errors
         // in the message.
         if (IsFailed(extraction))
            throw new ExportFailure(FailureKind.PasswordWrong, "ETS rejected the project password (" + ErrorsOf(extraction) + ")");
         // ETS's success result alone is not enough: every protected project id of the archive
         // shape must have its own folder under the extraction root.
         foreach (string guid in _shape.ProtectedProjectIds)
            if (!Directory.Exists(Path.Combine(extractionRoot, guid)))
               throw new OracleStepException("ETS's extractor reported success, but the project folder " + guid + "/ was not extracted");

         MethodInfo createStore = Reflect.Method(converter.GetType(), "GetDataStoreForTempDirectory", "Knx.Ets.Common.Utils.TempFolder");
         // The data store over the extracted folder becomes the import source and is disposed by
         // Cleanup.
         _importSource = Reflect.Call(createStore, converter, tempFolder)
            ?? throw new OracleStepException("GetDataStoreForTempDirectory returned null");
         if (_importSource is IDisposable disposableSource)
            _disposables.Add(disposableSource);

         // The IAccessKeyProvider of the password is the credential for the import and the protected export.
         Type accessKeyInterface = Reflect.Type(common, "Knx.Ets.Common.Security.IAccessKeyProvider");
         // The first provider implementing IAccessKeyProvider is the credential for the import and
         // the protected export.
         _accessKey = keyProviders.FirstOrDefault(provider => accessKeyInterface.IsInstanceOfType(provider))
            ?? throw new OracleStepException("ETS built no IAccessKeyProvider from the project password");
      }

      /// <summary>
      /// Count the project's devices and group addresses directly from the input — the '/0.xml' installation file of an unencrypted project,
      /// the decrypted '/0.xml' of a protected one — before anything is imported, so that devices ETS drops at the import can be detected.
      /// When the count fails the export continues and the result keeps a note.
      /// </summary>
      private void CountArchiveElements()
      {
         // Any exception is caught and becomes a note, so a failed count never stops the
         // read-project step.
         try
         {
            Stream installation = null;
            ZipArchive archive = null;
            try
            {
               // A protected input is counted from the decrypted 0.xml of its first protected
               // project; when that file is absent, installation stays null and only a note
               // follows.
               if (_extractionRoot != null && _shape.IsProtected)
               {
                  string decrypted = Path.Combine(_extractionRoot, _shape.ProtectedProjectIds[0], "0.xml");
                  if (File.Exists(decrypted))
                     installation = File.OpenRead(decrypted);
               }
               else
               {
                  archive = ZipFile.OpenRead(Path.GetFullPath(_request.InputPath));
                  // Entry names must start with P- and, after backslashes become slashes, end in
                  // /0.xml; the ordinal-first match is taken, so P-0A12/0.xml is chosen over
                  // P-0B03/0.xml.
                  ZipArchiveEntry entry = archive.Entries
                     .Where(e => e.FullName.Replace('\\', '/').EndsWith("/0.xml", StringComparison.OrdinalIgnoreCase)
                                 && e.FullName.StartsWith("P-", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(e => e.FullName, StringComparer.Ordinal)
                     .FirstOrDefault();
                  if (entry != null)
                     installation = entry.Open();
               }
               if (installation == null)
               {
                  _result.Notes.Add("the installation file (P-XXXX/0.xml) of the input was not found; the device count of the input is not available");
                  return;
               }

               (int devices, int groups) counts = CountElements(installation);
               // InputDevices is compared in ExportProject with the device count ETS imported; the
               // input is not read again for counting.
               _result.InputDevices = counts.devices;
               _result.InputGroupAddresses = counts.groups;
            }
            finally
            {
               // The entry stream is disposed before the archive it belongs to.
               installation?.Dispose();
               archive?.Dispose();
            }
         }
         catch (Exception exception)
         {
            _result.Notes.Add("the installation file of the input could not be counted: " + exception.GetType().Name + ": " + _secrets.Redact(exception.Message));
         }
      }

      /// <summary>
      /// Counts start tags by local name anywhere in the document, so namespace prefixes do not
      /// matter: &lt;Line&gt;&lt;DeviceInstance/&gt;&lt;DeviceInstance/&gt;&lt;/Line&gt; gives 2
      /// devices. DTDs are refused and no external resource is resolved.
      /// </summary>
      private static (int devices, int groups) CountElements(Stream stream)
      {
         int devices = 0, groups = 0;
         XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
         using (XmlReader reader = XmlReader.Create(stream, settings))
            while (reader.Read())
               if (reader.NodeType == XmlNodeType.Element)
               {
                  if (reader.LocalName == "DeviceInstance") devices++;
                  else if (reader.LocalName == "GroupAddress") groups++;
               }
         return (devices, groups);
      }

      /// <summary>
      /// ETS's signature check of the input, before the import.  A classified failure stops the step; any other failure is recorded as a note.
      /// </summary>
      private void CheckInputSignatures()
      {
         // Runs through the same CheckArchive as the output check, with the check-input folder
         // deleted afterwards. An ExportFailure, such as a protected archive without key
         // providers, passes on and fails the step; any other failure is only noted.
         try
         {
            _result.InputSignatures = CheckArchive(Path.GetFullPath(_request.InputPath), "check-input");
         }
         catch (ExportFailure)
         {
            throw;
         }
         catch (Exception exception)
         {
            _result.Notes.Add("ETS's signature check of the input could not be run: " + exception.GetType().Name + ": " + _secrets.Redact(exception.Message));
         }
      }

      #endregion

      #region Import and license

      /// <summary>
      /// ProjectCollection.Import(IDataStore, ...) with the data store, the input's last write time, host-owned callbacks, the access key of
      /// a protected input and null for every other parameter.  Exactly one imported project is required.
      /// </summary>
      private void ImportProject()
      {
         // The Import overload is chosen by name, by having exactly 12 parameters and by an
         // IDataStore first parameter; each parameter is then bound by its type.
         string fullInput = Path.GetFullPath(_request.InputPath);
         object source = _importSource ?? throw new OracleStepException("no ETS data store to import from");
         object projects = Reflect.Get(_root, "Projects") ?? throw new OracleStepException("Root.Projects is null");

         MethodInfo import = projects.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "Import" && m.GetParameters().Length == 12
                                 && Reflect.Format(m.GetParameters()[0].ParameterType) == "Knx.Ets.ObjectModel.IDataStore")
            ?? throw new OracleStepException("ProjectCollection.Import(IDataStore, ...) with 12 parameters was not found");

         object[] arguments = new object[12];
         ParameterInfo[] parameters = import.GetParameters();
         bool accessKeyBound = false;
         for (int index = 0; index < parameters.Length; index++)
         {
            Type type = parameters[index].ParameterType;
            // For a protected input, the IAccessKeyProvider parameter receives _accessKey and sets
            // accessKeyBound; a DateTime gets the input's UTC last write time, each delegate gets
            // a callback from ImportCallback, and everything else stays null.
            if (index == 0)
               arguments[index] = source;
            else if (type == typeof(DateTime))                                  // lastModification: the input file's last write
               arguments[index] = File.GetLastWriteTimeUtc(fullInput);
            else if (typeof(Delegate).IsAssignableFrom(type))                   // the import callbacks
               arguments[index] = ImportCallback(parameters[index]);
            else if (Reflect.Format(type) == "Knx.Ets.Common.Security.IAccessKeyProvider")   // decryption credential of a protected input
            {
               arguments[index] = _accessKey;
               accessKeyBound = _accessKey != null;
            }
            else
               arguments[index] = null;
         }
         // A protected input must have had its key bound to some parameter, otherwise the import
         // would run with no credential for it.
         if (_result.InputProtected && !accessKeyBound)
            throw new OracleStepException("ProjectCollection.Import has no IAccessKeyProvider parameter for the protected project");

         List<object> projectList = new List<object>();
         // Import returns an enumerable; every item is collected before the count is checked.
         foreach (object imported in (IEnumerable)(Reflect.Call(import, projects, arguments) ?? throw new OracleStepException("ProjectCollection.Import returned null")))
            projectList.Add(imported);

         // Callback entries are traced only after Import returns, once per distinct entry.
         foreach (string callback in _importCallbacks.Distinct())
            Trace("ETS import callback: " + callback);
         if (_externalSoftware != null)
            _result.Messages.Add(new EtsMessage { Level = "INFO", Text = _externalSoftware });

         // Zero or several projects stop the step, after the callbacks and the external-software
         // message have already been recorded.
         if (projectList.Count != 1)
            throw new OracleStepException($"ETS imported {projectList.Count} projects from the file; exactly one is required");
         _project = projectList[0];
         // Id is rendered to a string; VerifyOutput uses it as the project folder name inside the
         // extracted export.
         _result.ProjectId = ValueRendering.Render(Reflect.Get(_project, "Id"));
         // A non-string Name yields null. The extraction folder is deleted right after, since the
         // import has taken the data into the isolated store.
         _result.ProjectName = Reflect.Get(_project, "Name") as string;

         // The decrypted data is no longer needed.
         DeleteExtractionFolder();
      }

      /// <summary>
      /// Build an import callback with ETS's declared signature from the parameter type: the progress callback returns null, a callback that
      /// decides on an existing project store returns true, every other callback is recorded and answers false (or nothing).  The
      /// 'installExternalSoftware' callback also records ETS's report on the project's external software; nothing is installed.
      /// </summary>
      private Delegate ImportCallback(ParameterInfo parameter)
      {
         // The shape of each delegate comes from its Invoke method.
         Type type = parameter.ParameterType;
         MethodInfo invoke = type.GetMethod("Invoke");
         string name = parameter.Name ?? "callback";
         // Recognised by parameter name; it gets a delegate that returns null.
         if (name == "progressCallback")
            return Reflect.ConstantDelegate(type, null);
         // A bool callback whose single parameter is an IProjectStore answers true.
         if (invoke.ReturnType == typeof(bool) && invoke.GetParameters().Length == 1
             && Reflect.Format(invoke.GetParameters()[0].ParameterType) == "Knx.Ets.ObjectModel.IProjectStore")
            return Reflect.ConstantDelegate(type, true);
         // Every other callback answers false when it returns bool and nothing otherwise; a bool
         // callback named x is recorded as x answered False, a void one as x answered -.
         object result = invoke.ReturnType == typeof(bool) ? (object)false : null;
         return Reflect.RecordingDelegate(type, result, arguments =>
         {
            lock (_importCallbacks)
               _importCallbacks.Add($"{name} answered {result ?? "-"}");
            // For installExternalSoftware the single argument is ETS's collector, read by
            // RecordExternalSoftware; nothing is installed.
            if (name == "installExternalSoftware" && arguments.Length == 1 && arguments[0] != null)
               RecordExternalSoftware(arguments[0]);
         });
      }

      /// <summary>
      /// Remember ETS's report on the external software the project uses, for the result's messages.
      /// </summary>
      private void RecordExternalSoftware(object collector)
      {
         try
         {
            // Properties are read through the IImportInformationCollector interface type rather
            // than the object's own type, and null items in the lists are not counted.
            Type contract = Reflect.Type(_assemblies["Knx.Ets.ObjectModel"], "Knx.Ets.ObjectModel.Import.IImportInformationCollector");
            // Example: two programs requiring external software and one with a plug-in give
            // referenced 3; devices sums three lists the same way. With both at zero no message is
            // kept.
            int referenced = Items(contract, collector, "RequiresExternalSoftware").Count + Items(contract, collector, "HasAnyPlugin").Count;
            int devices = Items(contract, collector, "DevicesWithExternalSoftware").Count + Items(contract, collector, "DevicesWithImportHandlers").Count
                          + Items(contract, collector, "DevicesWithFailedImportHandlers").Count;
            if (referenced > 0 || devices > 0)
               _externalSoftware = $"ETS reports that {referenced} application program(s) and {devices} device(s) of the project use external software "
                                   + "(plug-ins or import handlers). This tool does not install external software, so ETS imported and exported the project without it.";
         }
         catch (Exception exception)
         {
            // A failed read still leaves a message that the report could not be read.
            _externalSoftware = "ETS asked whether to install external software, but its report could not be read (" + exception.Message + "). "
                                + "This tool never installs external software.";
         }
      }

      /// <summary>
      /// A missing property throws; a value that is null or not enumerable counts as an empty list.
      /// </summary>
      private static List<object> Items(Type contract, object target, string member)
      {
         IEnumerable items = (contract.GetProperty(member) ?? throw new OracleStepException("IImportInformationCollector." + member + " was not found"))
                             .GetValue(target, null) as IEnumerable;
         if (items == null)
            return new List<object>();
         return items.Cast<object>().Where(item => item != null).ToList();
      }

      /// <summary>
      /// Check ETS's licence state for the project before the export: the number of devices the licence allows per project
      /// (ILicenseAndAppManager.LicensedDevicesPerProject, 65535 for no limit) and the unexpired licence with the highest device capacity,
      /// which is passed to IExporter.ExportZipped.  A project with more devices than allowed stops here.
      /// </summary>
      private void ReadLicence()
      {
         // The manager is resolved from the container, and WaitForDongleManager is called before
         // any of its values are read.
         Type contract = Reflect.Type(_assemblies["Knx.Ets.ViewModel"], "Knx.Ets.ViewModel.Interfaces.ILicenseAndAppManager");
         object manager = _autofac.Resolve(_container, contract);
         Reflect.Call(Reflect.Method(contract, "WaitForDongleManager", "System.Int32"), manager, 30000);

         // Convert.ToInt32 turns a null property into 0; a LicensedDevicesPerProject of 65535
         // disables the final limit check.
         int licensedDevicesPerProject = Convert.ToInt32(Reflect.Get(manager, "LicensedDevicesPerProject"), CultureInfo.InvariantCulture);
         int maxDevicesWithoutLicense = Convert.ToInt32(Reflect.Get(manager, "MaxDevicesWithoutLicense"), CultureInfo.InvariantCulture);
         _result.LicensedDevicesPerProject = licensedDevicesPerProject;

         // The project's own DeviceCount property is the count held against the licence.
         int projectDevices = Convert.ToInt32(Reflect.Get(_project, CapacityFeature), CultureInfo.InvariantCulture);
         TraceLicences(manager);

         // The unexpired licence with the highest device capacity above the unlicensed limit.
         object bestLicence = null;
         // The search starts at the unlicensed limit, so only a licence allowing more devices is
         // chosen and FeatureValue's -1 for a missing feature never wins. Example: limit 5,
         // unexpired licences of 20 and 255 devices choose the 255 one; a licence of exactly 5 is
         // never chosen.
         long bestCapacity = maxDevicesWithoutLicense;
         foreach (object dongle in (IEnumerable)(Reflect.Get(manager, "Dongles") ?? Array.Empty<object>()))
         foreach (object entry in (IEnumerable)(Reflect.Get(dongle, "Licenses") ?? Array.Empty<object>()))
         {
            object licence = Reflect.Get(entry, "License");
            // Expired licences are skipped; a licence whose IsExpired is not a bool is treated as
            // unexpired.
            if (licence == null || Reflect.Get(licence, "IsExpired") is bool expired && expired)
               continue;
            long capacity = FeatureValue(licence, CapacityFeature);
            if (capacity > bestCapacity)
            {
               bestLicence = licence;
               bestCapacity = capacity;
            }
         }
         string licenceSummary = "no licence found by ETS (only the limit of " + maxDevicesWithoutLicense + " devices per project applies)";
         if (bestLicence != null)
         {
            string package = Convert.ToString(Reflect.Get(bestLicence, "PackageName"), CultureInfo.InvariantCulture) ?? string.Empty;
            // The expiry date is appended as yyyy-MM-dd only when ExpirationDate is a DateTime.
            string expiration = Reflect.Get(bestLicence, "ExpirationDate") is DateTime date ? ", valid until " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
            licenceSummary = (package.Length > 0 ? package : "ETS licence") + ", " + bestCapacity + " devices per project"
                             + expiration;
         }
         // Null here means ExportZipped gets null for its licence parameter.
         _licence = bestLicence;
         _result.LicenceText = licenceSummary;
         _result.LicencePassedToExport = bestLicence != null;
         Trace($"licence: {licenceSummary}; devices per project {licensedDevicesPerProject}; project devices {projectDevices}");

         // Example: 20 devices per project and a project of 25 devices stop the export as
         // LicenceLimit, while 65535 skips the check whatever the project size. The advice in the
         // message depends on whether any licence was found.
         if (licensedDevicesPerProject != 65535 && projectDevices > licensedDevicesPerProject)
            throw new ExportFailure(FailureKind.LicenceLimit,
               $"the project has {projectDevices} devices, but ETS reports a licence for {licensedDevicesPerProject} devices per project (ETS refuses to open such a project, too). "
               + (bestLicence == null
                  ? "ETS reports no licence at all: start ETS 6 once, wait until it shows your licence, and try again."
                  : "A licence with more devices per project is needed."));
      }

      /// <summary>
      /// The numeric value of a licence feature, or -1.
      /// </summary>
      private static long FeatureValue(object licence, string name)
      {
         // Features are matched by ordinal Key; the first match wins and its Value.Value is
         // converted to long, with null giving -1.
         object features = Reflect.Get(licence, "Features");
         if (features == null)
            return -1;
         foreach (object feature in (IEnumerable)features)
            if (string.Equals(Reflect.Get(feature, "Key") as string, name, StringComparison.Ordinal))
            {
               object value = Reflect.Get(Reflect.Get(feature, "Value"), "Value");
               return value == null ? -1 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
         return -1;
      }

      private void TraceLicences(object manager)
      {
         // Runs only when tracing is on; any failure while describing the licences is traced and
         // otherwise ignored.
         if (!_request.Trace)
            return;
         try
         {
            Trace("licence manager: PrimaryLicense " + (Reflect.Get(manager, "PrimaryLicense") == null ? "none" : "present")
                  + ", DonglesPresent " + Reflect.Call(Reflect.Method(manager.GetType(), "DonglesPresent"), manager) + ", CurrentLicense " + Reflect.Get(manager, "CurrentLicense")
                  + ", MaxDevicesWithoutLicense " + Reflect.Get(manager, "MaxDevicesWithoutLicense"));
            foreach (object dongle in (IEnumerable)(Reflect.Get(manager, "Dongles") ?? Array.Empty<object>()))
            foreach (object entry in (IEnumerable)(Reflect.Get(dongle, "Licenses") ?? Array.Empty<object>()))
            {
               object licence = Reflect.Get(entry, "License") ?? throw new OracleStepException("ILicenseViewModel.License is null");
               List<string> features = new List<string>();
               foreach (object feature in (IEnumerable)Reflect.Get(licence, "Features"))
                  features.Add(Reflect.Get(feature, "Key") + "=" + Reflect.Get(Reflect.Get(feature, "Value"), "Value"));
               Trace("licence: package '" + Reflect.Get(licence, "PackageName") + "', expired " + Reflect.Get(licence, "IsExpired") + ", features: " + string.Join(", ", features));
            }
         }
         catch (Exception exception)
         {
            Trace("licence trace failed: " + exception.GetType().Name + ": " + exception.Message);
         }
      }

      #endregion

      #region Export

      /// <summary>
      /// Open the imported project (with the access key of a protected project), compare its device count with the input, check its topology,
      /// save it and let IExporter.ExportZipped write work/out/&lt;output file&gt;.
      /// </summary>
      private void ExportProject()
      {
         // Only a project ETS reports as password protected goes through CheckAccess, and the key
         // it accepts is passed to Open; otherwise Open gets null.
         object project = _project;
         bool passwordProtected = Reflect.Get(project, "IsPasswordProtected") is bool protectedProject && protectedProject;
         // Open is looked up as the public instance overload with a single IKeyProvider parameter.
         MethodInfo open = project.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                              .FirstOrDefault(m => m.Name == "Open" && m.GetParameters().Length == 1
                                                   && Reflect.Format(m.GetParameters()[0].ParameterType) == "Knx.Ets.Common.Security.IKeyProvider")
                           ?? throw new OracleStepException("Project.Open(IKeyProvider) was not found");
         object keyProvider = null;
         if (passwordProtected)
         {
            // Key providers exist only when UnlockProtectedProject ran.
            if (_keyProviders == null)
               throw new ExportFailure(FailureKind.PasswordRequired, "ETS reports the imported project as password protected, but no project password was given");
            object access = Reflect.Call(
               Reflect.Method(project.GetType(), "CheckAccess", "System.Collections.Generic.IEnumerable<Knx.Ets.Common.Security.IKeyProvider>", "System.Boolean"),
               project, _keyProviders, true)
               ?? throw new OracleStepException("Project.CheckAccess returned null");
            // A failed access result is classified as a wrong password; otherwise its
            // ValueOrDefault is the key passed to Open.
            if (IsFailed(access))
               throw new ExportFailure(FailureKind.PasswordWrong, "ETS rejected the project password when opening the project (" + ErrorsOf(access) + ")");
            keyProvider = Reflect.Get(access, "ValueOrDefault") ?? throw new OracleStepException("Project.CheckAccess accepted no key");
         }
         Reflect.Call(open, project, keyProvider);
         // Only an IsOpen of false stops here; a non-bool IsOpen is let through.
         if (Reflect.Get(project, "IsOpen") is bool isOpen && !isOpen)
            throw new OracleStepException("Project.Open returned but the project is not open");

         object installation = Reflect.Get(project, "DefaultInstallation") ?? throw new OracleStepException("Project.DefaultInstallation is null");
         // A null AllDevices stops the step, while a null AllGroupAddresses counts as 0.
         _result.Devices = Count(Reflect.Get(installation, "AllDevices") ?? throw new OracleStepException("Installation.AllDevices is null"));
         _result.GroupAddresses = Count(Reflect.Get(installation, "AllGroupAddresses"));
         Trace($"ETS imported {_result.Devices} device(s) and {_result.GroupAddresses} group address(es); the input has {_result.InputDevices} DeviceInstance element(s)");
         // Example: the input has 12 DeviceInstance elements and ETS imported 11, so the step
         // fails as DevicesDropped before anything is saved. A negative InputDevices skips this
         // comparison.
         if (_result.InputDevices >= 0 && _result.InputDevices != _result.Devices)
            throw new ExportFailure(FailureKind.DevicesDropped,
               $"ETS imported {_result.Devices} of the {_result.InputDevices} devices of the file; ETS drops what it cannot read, so the export would be incomplete. Nothing was written");

         // The topology is checked before anything is saved or written.
         CheckTopologyEtsCanOpen(installation);

         string output = Path.Combine(_workDirectory, "out", _request.WorkOutputFile);
         // An existing output file stops the step rather than being overwritten.
         if (File.Exists(output))
            throw new OracleStepException("the work output file exists already");
         Directory.CreateDirectory(Path.GetDirectoryName(output));

         // Save the project on the ETS dispatcher before the export.
         MethodInfo save = Reflect.Method(project.GetType(), "Save", "System.Boolean");
         // Save runs through OnDispatcher, so it can time out or rethrow ETS's exception as
         // EtsThrew, which Phase then records.
         OnDispatcher(() => Reflect.Call(save, project, true));

         // ExportZipped gets the project and the output path; the access key of a protected input and the chosen licence are bound by
         // parameter type, every other parameter is null.
         Type exporterType = Reflect.Type(_assemblies["Knx.Ets.ObjectModel"], "Knx.Ets.ObjectModel.Import.IExporter");
         object exporter = _autofac.Resolve(_container, exporterType);
         // The first method named ExportZipped is used; its first two parameters are the project
         // and the output path.
         MethodInfo export = exporterType.GetMethods().FirstOrDefault(m => m.Name == "ExportZipped")
                             ?? throw new OracleStepException("IExporter.ExportZipped was not found");
         ParameterInfo[] exportParameters = export.GetParameters();
         object[] arguments = new object[exportParameters.Length];
         arguments[0] = project;
         arguments[1] = output;
         // The access key is passed only for a protected input; if it is already gone the step
         // stops instead of writing an unprotected export.
         object accessKey = _result.InputProtected
            ? _accessKey ?? throw new OracleStepException("the input was protected, but ETS's access key of the password is no longer available")
            : null;
         for (int index = 2; index < exportParameters.Length; index++)
         {
            string parameterType = Reflect.Format(exportParameters[index].ParameterType);
            // Parameters from index 2 on are bound by type name: IKeyProvider gets the access key
            // or null, License gets the chosen licence or null, and every other parameter gets
            // null.
            arguments[index] = parameterType == "Knx.Ets.Common.Security.IKeyProvider" ? accessKey
                               : parameterType == "Knx.Ets.Common.Licensing.License" ? _licence
                               : null;
         }
         try
         {
            // Only an exception thrown by ETS itself is caught here; the partly written output is
            // deleted and the inner exception's type and message are reported.
            OnDispatcher(() => Reflect.Call(export, exporter, arguments));
         }
         catch (EtsThrew thrown)
         {
            TryDelete(output);
            throw new OracleStepException("ETS's export failed: " + thrown.InnerException.GetType().FullName + ": " + thrown.InnerException.Message);
         }
         // A return without an output file also stops the step.
         if (!File.Exists(output))
            throw new OracleStepException("ETS's export returned without writing the file");
         // OutputProtected now reflects whether a key was actually passed to the export.
         _result.OutputProtected = accessKey != null;
         _result.OutputLength = new FileInfo(output).Length;
         // Length and SHA-256 are taken from the written file before its entries are read.
         _result.OutputSha256 = Hashing.Sha256File(output);
         Trace($"ETS wrote {_result.OutputLength} bytes (protected: {_result.OutputProtected}, licence passed: {_result.LicencePassedToExport})");
         ReadCertificateEntries(output);
      }

      /// <summary>
      /// Record whether ETS wrote a project certificate entry (P-*.certificate at the archive's top level) and note when the archive's
      /// '.validation' entry does not report the certificate and the validation as successful.
      /// </summary>
      private void ReadCertificateEntries(string file)
      {
         // Only a top-level entry counts: P-1234.certificate at the archive root does,
         // dir/P-1234.certificate does not. Without such an entry CertificateWritten is left
         // unchanged.
         using (ZipArchive archive = ZipFile.OpenRead(file))
         {
            bool projectEntry = archive.Entries.FirstOrDefault(e => e.FullName.IndexOf('/') < 0
                                        && e.FullName.StartsWith("P-", StringComparison.OrdinalIgnoreCase)
                                        && e.FullName.EndsWith(".certificate", StringComparison.OrdinalIgnoreCase)) != null;
            if (!projectEntry)
               return;
            // Valid needs both texts in .validation, matched case-insensitively; a missing
            // .validation entry leaves valid false and produces the note.
            bool valid = false;
            ZipArchiveEntry validation = archive.GetEntry(".validation");
            if (validation != null)
               using (StreamReader reader = new StreamReader(validation.Open()))
               {
                  string text = reader.ReadToEnd();
                  valid = text.IndexOf("certificate.IsValid:True", StringComparison.OrdinalIgnoreCase) >= 0
                          && text.IndexOf("validation succeeded:True", StringComparison.OrdinalIgnoreCase) >= 0;
               }
            _result.CertificateWritten = true;
            if (!valid)
               _result.Notes.Add("ETS wrote a certificate, but its validation entry does not report it as valid");
         }
      }

      /// <summary>
      /// ETS's own signature check of the export plus the device count against what was imported; the extraction directory is deleted
      /// afterwards.
      /// </summary>
      private void VerifyOutput()
      {
         // The export is extracted into check-output and kept, so its installation file can be
         // counted before the folder is deleted at the end.
         string output = Path.Combine(_workDirectory, "out", _request.WorkOutputFile);
         List<DirectoryState> directories = CheckArchive(output, "check-output", out string target, keep: true);
         _result.OutputSignatures = directories;
         // An export without any directory fails, as no signature state could be read.
         if (directories.Count == 0)
            throw new ExportFailure(FailureKind.SignatureCheckFailed, "ETS's export contains no directory to check");
         // Every directory whose state is not valid is listed as name: state in the failure
         // message.
         string[] invalid = directories.Where(s => !s.IsValid).Select(s => s.Name + ": " + s.State).ToArray();
         if (invalid.Length > 0)
            throw new ExportFailure(FailureKind.SignatureCheckFailed, "ETS's signature check does not accept its own export (" + string.Join(", ", invalid) + "); nothing was written");

         // The export's device count, from the extracted installation file.
         string installation = Path.Combine(Path.Combine(target, _result.ProjectId ?? "P-?"), "0.xml");
         // The installation file is looked up as check-output/<ProjectId>/0.xml, with P-? when no
         // id was read; the exported devices must equal those ETS imported, not those counted in
         // the input.
         if (File.Exists(installation))
            using (FileStream stream = File.OpenRead(installation))
            {
               int exportedDevices = CountElements(stream).devices;
               if (exportedDevices != _result.Devices)
                  throw new ExportFailure(FailureKind.DevicesDropped,
                     $"ETS's export contains {exportedDevices} device(s) instead of the {_result.Devices} it imported; nothing was written");
            }
         else
            _result.Notes.Add("the installation file of the export could not be found for the device count check");
         // Reached only after all checks above passed.
         TryDeleteDirectory(target);
      }

      /// <summary>
      /// Loaded on first use with the same directory check as LoadAssemblies and cached in
      /// _signing.
      /// </summary>
      private Assembly LoadSigningAssembly()
      {
         if (_signing != null)
            return _signing;
         string path = Path.Combine(_etsDirectory, "Knx.Ets.XmlSigning.dll");
         if (!File.Exists(path))
            throw new OracleStepException("required ETS file " + path + " does not exist");
         Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
         if (!IsInEtsDirectory(assembly.Location))
            throw new OracleStepException(assembly.GetName().FullName + " was loaded from '" + assembly.Location + "', not from the ETS directory '" + _etsDirectory + "'");
         _signing = assembly;
         return assembly;
      }

      /// <summary>
      /// ETS's own signature check over a project archive: extract it into a folder of the work directory (ETS's EtsZipExtractor, with the
      /// key providers for a protected archive), then XmlSigning.CheckDirectorySignature per directory.  Returns each directory's name and
      /// verification state.
      /// </summary>
      private List<DirectoryState> CheckArchive(string file, string folder)
         => CheckArchive(file, folder, out _, keep: false);

      /// <summary>
      /// The folder is created under the work directory; whether the archive is protected is
      /// decided by ProjectArchiveShape, and a protected archive is extracted with all key
      /// providers from the unlock.
      /// </summary>
      private List<DirectoryState> CheckArchive(string file, string folder, out string directory, bool keep = true)
      {
         directory = Path.Combine(_workDirectory, folder);
         Directory.CreateDirectory(directory);
         Type extractorType = Reflect.Type(_assemblies["Knx.Ets.Common"], "Knx.Ets.Common.Security.EtsZipExtractor");
         object extractor = Reflect.Create(Reflect.Constructor(extractorType, "System.String"), file);
         object extraction;
         if (ProjectArchiveShape.Inspect(file).IsProtected)
         {
            if (_keyProviders == null)
               throw new ExportFailure(FailureKind.PasswordRequired, "the archive to check is protected, but no key providers exist");
            extraction = Reflect.Call(
               Reflect.Method(extractorType, "Extract", "System.IO.DirectoryInfo", "System.Collections.Generic.IEnumerable<Knx.Ets.Common.Security.IKeyProvider>", "System.Boolean"),
               extractor, new DirectoryInfo(directory), _keyProviders, false)
               ?? throw new OracleStepException("EtsZipExtractor.Extract returned null");
         }
         else
         {
            // An unprotected archive uses the single-provider Extract overload with a null
            // provider.
            extraction = Reflect.Call(
               Reflect.Method(extractorType, "Extract", "System.IO.DirectoryInfo", "Knx.Ets.Common.Security.IKeyProvider", "System.Boolean"),
               extractor, new DirectoryInfo(directory), null, false)
               ?? throw new OracleStepException("EtsZipExtractor.Extract returned null");
         }
         // A failed extraction stops with ETS's redacted errors, before any signature is checked.
         if (IsFailed(extraction))
            throw new OracleStepException("ETS's extractor could not read the archive for the signature check (" + ErrorsOf(extraction) + ")");
         MethodInfo check = Reflect.Method(Reflect.Type(LoadSigningAssembly(), "Knx.Ets.XmlSigning.XmlSigning"), "CheckDirectorySignature", true, "System.String", "System.String[]");
         List<DirectoryState> states = new List<DirectoryState>();
         // Each top-level directory of the extraction is checked in ordinal name order, so the
         // states come out in a stable order; CheckDirectorySignature gets null for its string
         // array.
         foreach (string repository in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.Ordinal))
         {
            object state = Reflect.Call(check, null, repository, null);
            // A null state is recorded as the text null.
            states.Add(new DirectoryState { Name = Path.GetFileName(repository), State = state?.ToString() ?? "null" });
         }
         // The short overload passes keep false and deletes the folder here; VerifyOutput keeps it
         // and deletes it itself.
         if (!keep)
            TryDeleteDirectory(directory);
         return states;
      }

      #endregion

      #region Cleanup

      /// <summary>
      /// Close the project if it is open, shut down the object-model root and dispose everything that was created, in reverse order.
      /// Failures become notes.
      /// </summary>
      private void Cleanup()
      {
         // Each stage has its own catch, so a failure closing the project does not skip the root
         // shutdown or the disposals.
         try
         {
            if (_project != null && Reflect.Get(_project, "IsOpen") is bool isOpen && isOpen)
               Reflect.Call(Reflect.Method(_project.GetType(), "Close"), _project);
         }
         catch (Exception exception)
         {
            _result.Notes.Add("closing the ETS project failed: " + exception.Message);
         }
         try
         {
            if (_root != null)
               Reflect.Call(Reflect.Method(_root.GetType(), "Shutdown"), _root);
         }
         catch (Exception exception)
         {
            _result.Notes.Add("Root.Shutdown failed: " + exception.Message);
         }
         // Reverse order: the data stores created during the run are disposed before the
         // container, which was added first.
         for (int index = _disposables.Count - 1; index >= 0; index--)
         {
            try
            {
               _disposables[index].Dispose();
            }
            catch (Exception exception)
            {
               // A failed dispose becomes a note naming the type, and the loop continues with the
               // next entry.
               _result.Notes.Add("disposing " + _disposables[index].GetType().Name + " failed: " + exception.Message);
            }
         }
      }

      /// <summary>
      /// True for a location inside the ETS directory.
      /// </summary>
      private bool IsInEtsDirectory(string location)
      {
         // Example: with the ETS directory C:\ETS6, C:\ETS6\Knx.Ets.Common.dll is inside while
         // C:\ETS6 Old\x.dll is not, because the separator is part of the prefix. An empty
         // location, as an in-memory assembly has, is never inside.
         if (string.IsNullOrEmpty(location))
            return false;
         string full = Path.GetFullPath(location);
         return full.StartsWith(_etsDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Clear the password and drop the key material built from it.
      /// </summary>
      private void ReleasePassword()
      {
         // Both the worker phase and Finish call this; a second call only clears what is already
         // cleared.
         _request.Password?.Clear();
         _keyProviders = null;
         _accessKey = null;
      }

      /// <summary>
      /// Delete ETS's temporary extraction folder (decrypted project data): first dispose ETS's TempFolder, then delete the directory
      /// directly.  Failures are notes.
      /// </summary>
      private void DeleteExtractionFolder()
      {
         // Runs after the import and again from Finish; the fields are set to null, so a second
         // call returns at once.
         if (_extractionFolder == null && _extractionRoot == null)
            return;
         try
         {
            _extractionFolder?.Dispose();
         }
         catch (Exception exception)
         {
            _result.Notes.Add("disposing ETS's temporary extraction folder failed: " + _secrets.Redact(exception.Message));
         }
         _extractionFolder = null;
         // The directory is deleted even when disposing the TempFolder failed.
         if (_extractionRoot != null)
            TryDeleteDirectory(_extractionRoot);
         _extractionRoot = null;
      }

      /// <summary>
      /// Only IO and access errors are swallowed and traced; any other exception propagates to the
      /// caller.
      /// </summary>
      private void TryDeleteDirectory(string directory)
      {
         try
         {
            if (Directory.Exists(directory))
               Directory.Delete(directory, true);
         }
         catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
         {
            Trace("temporary folder could not be deleted yet: " + exception.Message);
         }
      }

      /// <summary>
      /// Same rule as TryDeleteDirectory, without a trace.
      /// </summary>
      private static void TryDelete(string file)
      {
         try
         {
            if (File.Exists(file))
               File.Delete(file);
         }
         catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
         {
         }
      }

      #endregion

      #region Helpers

      /// <summary>
      /// Run the action on the ETS dispatcher thread and wait for it within <see cref="CallTimeout"/>; an exception of the action is rethrown
      /// as <see cref="EtsThrew"/> with the original exception inside.
      /// </summary>
      private void OnDispatcher(Action action)
      {
         // The action runs synchronously at Send priority; its exception is stored rather than
         // thrown inside the dispatcher, and a TargetInvocationException from a reflected call is
         // unwrapped to its inner exception.
         Exception thrown = null;
         bool completed = false;
         try
         {
            _dispatcher.Invoke(new Action(() =>
            {
               try
               {
                  action();
                  // Set only after the action returned normally.
                  completed = true;
               }
               catch (TargetInvocationException error) when (error.InnerException != null)
               {
                  thrown = error.InnerException;
               }
               catch (Exception error)
               {
                  thrown = error;
               }
            }), DispatcherPriority.Send, CancellationToken.None, CallTimeout);
         }
         catch (TimeoutException)
         {
            // A TimeoutException from Invoke is reported as a step failure naming the ten-minute
            // limit.
            throw new OracleStepException($"ETS did not finish within {CallTimeout.TotalMinutes} minutes on its dispatcher thread");
         }
         if (thrown != null)
            throw new EtsThrew(thrown);
         // If Invoke returns while the action neither completed nor threw, the call did not run
         // within the limit and the step stops.
         if (!completed)
            throw new OracleStepException($"ETS's dispatcher did not run the call within {CallTimeout.TotalMinutes} minutes");
      }

      /// <summary>
      /// Check the imported installation's topology: a backbone line with a segment, and a main line with a segment in every area.
      /// </summary>
      private static void CheckTopologyEtsCanOpen(object installation)
      {
         // A line counts as usable when it has at least one segment; the backbone is checked
         // first, then every area's main line, and the first missing one stops the step as
         // TopologyIncomplete.
         object backbone = Reflect.Get(installation, "BackboneLine");
         if (backbone == null || !HasMainSegment(backbone))
            throw new ExportFailure(FailureKind.TopologyIncomplete,
               "the project has no backbone (area 0 with main line 0 and a segment); ETS 6 imports such a file but its GUI fails when opening it "
               + "(NullReferenceException in ConfiguredProjectConnection). Nothing was written");
         // A null Areas collection stops the step; an empty one passes.
         foreach (object area in (IEnumerable)(Reflect.Get(installation, "Areas") ?? throw new OracleStepException("Installation.Areas is null")))
         {
            object mainLine = Reflect.Get(area, "MainLine");
            if (mainLine == null || !HasMainSegment(mainLine))
               throw new ExportFailure(FailureKind.TopologyIncomplete, $"area {Reflect.Get(area, "Address")} has no main line (line 0 with a segment); ETS needs it for its edit operations. Nothing was written");
         }
      }

      private static bool HasMainSegment(object line)
         => Count(Reflect.Get(line, "Segments")) > 0;

      /// <summary>
      /// Counts by enumeration; a null collection counts as 0.
      /// </summary>
      private static int Count(object collection)
      {
         int count = 0;
         if (collection != null)
            foreach (object ignored in (IEnumerable)collection)
               count++;
         return count;
      }

      /// <summary>
      /// True only when IsFailed is a bool with the value true.
      /// </summary>
      private static bool IsFailed(object result)
         => Reflect.Get(result, "IsFailed") is bool failed && failed;

      /// <summary>
      /// The error text of a failed ETS result, with the secrets redacted.
      /// </summary>
      private string ErrorsOf(object result)
      {
         // Each error becomes its type name, followed by its redacted Message when that is
         // readable and not blank; two errors give A: text; B.
         List<string> texts = new List<string>();
         if (Reflect.Get(result, "Errors") is IEnumerable errors)
            foreach (object error in errors)
            {
               string message = _secrets.Redact(Reflect.TryGet(error, "Message", out object value) ? value as string : null);
               texts.Add(string.IsNullOrWhiteSpace(message) ? error.GetType().Name : error.GetType().Name + ": " + message);
            }
         return texts.Count == 0 ? "no error reported" : string.Join("; ", texts);
      }

      /// <summary>
      /// Returns null when the provider has no readable string Key.
      /// </summary>
      private static string KeyOf(object provider)
      {
         try
         {
            return Reflect.Get(provider, "Key") as string;
         }
         catch (Exception)
         {
            return null;
         }
      }

      /// <summary>
      /// Example: C:\work\Temp\x is inside C:\work, but C:\workshop is not, because the separator
      /// is part of the prefix.
      /// </summary>
      private static bool IsInside(string path, string directory)
      {
         string full = Path.GetFullPath(path);
         return full.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Thrown by the failure path so that the phase stops after the failed step's record.
      /// </summary>
      private sealed class StepFailedException : Exception
      {
         /// <summary>
         /// Carries no message; the failure is already in the result when it is thrown.
         /// </summary>
         public StepFailedException()
         {
         }
      }

      /// <summary>
      /// A failure of the export with its classification for the result.
      /// </summary>
      private sealed class ExportFailure : Exception
      {
         public ExportFailure(FailureKind kind, string message) : base(message)
         {
            // Phase copies this kind into the result's Failure.
            Kind = kind;
         }

         public FailureKind Kind { get; }
      }

      /// <summary>
      /// An exception ETS threw inside a call run on its dispatcher.
      /// </summary>
      private sealed class EtsThrew : Exception
      {
         /// <summary>
         /// Message and inner exception are the ETS exception's own, so ExportProject can report
         /// the inner exception's type and message.
         /// </summary>
         public EtsThrew(Exception inner) : base(inner.Message, inner)
         {
         }
      }

      #endregion
   }
}
