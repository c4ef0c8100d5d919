/*
 * StepIds names the export steps in the order the console numbers them. ExportHost.Run builds a
 * new AppDomain for each call and creates the worker inside it from this tool's own assembly. It
 * runs the worker with the request and progress, collects the worker's secrets and unloads the
 * domain again. Progress is a MarshalByRefObject, so the worker's notifications call back into
 * this domain.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using EtsReferenceDumper;

namespace SeldeVio
{
    internal static class StepIds
    {
        public const string StartEts = "start-ets";
        public const string ReadProject = "read-project";
        public const string Import = "import";
        public const string Licence = "licence";
        public const string Export = "export";
        public const string Verify = "verify";
        public const string CleanUp = "clean-up";

        /// <summary>
        /// The position in this array gives the console numbering "[n/7]"; reordering it renumbers
        /// the steps.
        /// </summary>
        public static readonly string[] All =
        {
            StartEts, ReadProject, Import, Licence, Export, Verify, CleanUp,
        };
    }

    // The ETS 6 side runs in its own AppDomain, with the ETS folder as application base and the
    // ETS configuration file, so ETS stays out of the main domain of this tool.
    internal static class ExportHost
    {
        public static EtsRunResult Run(EtsInstallation installation, ExportRequest request, ExportProgress progress, out string[] secrets)
        {
            // The empty array gives secrets a value on every path; it is replaced only when
            // worker.Run returns normally.
            secrets = new string[0];
            var setup = new System.AppDomainSetup
            {
                ApplicationBase = installation.Directory,
                ConfigurationFile = installation.ConfigurationFile,
                ApplicationName = "SeldeVio.Ets",
                DisallowCodeDownload = true,
                ShadowCopyFiles = "false",
            };
            var permissions = new PermissionSet(PermissionState.Unrestricted);
            var domain = AppDomain.CreateDomain("EtsExport", null, setup, permissions, new StrongName[0]);
            try
            {
                var worker = (Ets.EtsExportWorker)domain.CreateInstanceFromAndUnwrap(
                    typeof(Ets.EtsExportWorker).Assembly.Location,
                    typeof(Ets.EtsExportWorker).FullName);
                var result = worker.Run(request, progress);
                // The secrets are fetched before the unload in finally, while the worker still
                // exists.
                secrets = worker.TakeSecrets();
                return result;
            }
            finally
            {
                // Releases the ETS assemblies; a failed unload is ignored.
                try
                {
                    AppDomain.Unload(domain);
                }
                catch (CannotUnloadAppDomainException)
                {
                }
            }
        }
    }
}
