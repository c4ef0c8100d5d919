/*
 * Renders the main window for a named demo state into a PNG without showing it, returning a
 * process exit code. The state string selects the language and a wizard page scenario, and a fixed
 * set of sample ETS statuses, project inspections and paths is passed to MainWindow.ApplyDemo. The
 * content is laid out at a width of 760 and a height that depends on the scenario, then drawn over
 * a painted background into a bitmap and encoded as PNG. Outcome builds the sample export results
 * shown on the result page.
 */
using System;
using System.Collections.Generic;
using EtsReference.Format;
using SeldeVio.Ets;

namespace SeldeVio.Ui
{
    /// <summary>
    /// Renders the main window to PNG without showing it. The background is painted explicitly,
    /// because the page covers the window opaquely.
    /// </summary>
    internal static class UiRenderer
    {
        /// <summary>
        /// Returns ExitCodes.Success after writing the PNG, or ExitCodes.Failed after printing the
        /// exception to stderr.
        /// </summary>
        public static int Render(string pngPath, string state)
        {
            try
            {
                // A trailing "-en" selects English; null or any other state selects German. For
                // example, "running-en" gives English and page "running".
                Loc.German = state == null || !state.EndsWith("-en", StringComparison.Ordinal);
                // Null falls back to "file", which hits the default case below.
                var page = (state ?? "file").Replace("-en", "");
                // Aliases for some states; names not listed here are used as they are, so
                // "running" and "progress" render the same page.
                var mapping = new Dictionary<string, string>
                {
                    { "idle", "file-empty" },
                    { "ready", "file" },
                    { "protected", "password" },
                    { "running", "progress" },
                };
                var key = mapping.TryGetValue(page, out var m) ? m : page;
                var window = new MainWindow();
                var ets = new EtsStatus { Support = EtsSupport.Tested, Directory = @"C:\Program Files (x86)\ETS6", Version = "6.4.8718.0" };
                var etsUntested = new EtsStatus { Support = EtsSupport.Untested, Directory = @"C:\Program Files (x86)\ETS6", Version = "6.5.9000.0" };
                var inspection = new ProjectInspection { IsValid = true, IsProtected = false, ProjectId = "P-0FE3", Length = 186368 };
                var protectedInspection = new ProjectInspection { IsValid = true, IsProtected = true, ProjectId = "P-0FE3", Length = 3145728 };
                const string input = @"C:\Users\demo\Documents\Haus.knxproj";
                const string output = @"C:\Users\demo\Documents\Haus (ETS).knxproj";
                // Default layout height in device-independent pixels; only the result-page cases
                // change it.
                double height = 700;
                switch (key)
                {
                    case "file-empty":
                        window.ApplyDemo(WizardPage.File, ets, null, null, null, null, false, false, null);
                        break;
                    case "file-bad":
                        window.ApplyDemo(WizardPage.File, ets, new ProjectInspection(), @"C:\Users\demo\Documents\Notizen.zip", null, null, false, false, "Notizen.zip: " + Loc.T("file.noproject"));
                        break;
                    case "no-ets":
                        window.ApplyDemo(WizardPage.File, new EtsStatus { Support = EtsSupport.NotFound, Detail = "ETS 6 was not found" }, inspection, input, output, null, false, false, null);
                        break;
                    case "untested":
                        window.ApplyDemo(WizardPage.File, etsUntested, protectedInspection, input, output, null, false, false, null);
                        break;
                    case "password":
                        window.ApplyDemo(WizardPage.Password, ets, protectedInspection, input, output, null, false, false, null);
                        break;
                    case "password-wrong":
                        window.ApplyDemo(WizardPage.Password, ets, protectedInspection, input, output, null, true, false, null);
                        break;
                    case "destination":
                        window.ApplyDemo(WizardPage.Destination, ets, inspection, input, output, null, false, false, null);
                        break;
                    case "destination-exists":
                        window.ApplyDemo(WizardPage.Destination, ets, inspection, input, output, null, false, true, null);
                        break;
                    case "progress":
                        window.ApplyDemo(WizardPage.Progress, ets, inspection, input, output, null, false, false, null);
                        break;
                    case "failed":
                    case "no-certificate":
                    case "ok":
                        // The failed result uses a height of 760 and the successful ones use 1060.
                        height = key == "failed" ? 760 : 1060;
                        window.ApplyDemo(WizardPage.Result, ets, inspection, input, output, Outcome(key, output), false, false, null);
                        break;
                    default:
                        window.ApplyDemo(WizardPage.File, ets, inspection, input, output, null, false, false, null);
                        break;
                }
                // Layout is driven by hand because the window is never shown: Measure, Arrange and
                // UpdateLayout give the content real sizes before rendering.
                var content = (System.Windows.FrameworkElement)window.Content;
                content.Measure(new System.Windows.Size(760, height));
                content.Arrange(new System.Windows.Rect(0, 0, 760, height));
                content.UpdateLayout();
                // At 96 DPI one device-independent pixel is one bitmap pixel, so the bitmap is
                // exactly 760 by height pixels.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(760, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var backdrop = new System.Windows.Media.DrawingVisual();
                using (var context = backdrop.RenderOpen())
                {
                    context.DrawRectangle(Widgets.Background, null, new System.Windows.Rect(0, 0, 760, height));
                }
                // The backdrop is rendered first and the content is rendered over it; the order
                // matters, because the later render draws on top.
                bitmap.Render(backdrop);
                bitmap.Render(content);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var file = System.IO.File.Create(pngPath))
                {
                    encoder.Save(file);
                }
                Console.WriteLine("rendered " + pngPath);
                return ExitCodes.Success;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("error: " + exception);
                return ExitCodes.Failed;
            }
        }

        /// <summary>
        /// "ok" writes the certificate and passes the licence on; "no-certificate" is also a
        /// success but with both flags false; "failed" becomes a DevicesDropped failure.
        /// </summary>
        private static ExportOutcome Outcome(string key, string output)
        {
            var run = new EtsRunResult
            {
                Success = key != "failed",
                ProjectName = "Haus",
                ProjectId = "P-0FE3",
                Devices = 12,
                InputDevices = 12,
                GroupAddresses = 87,
                LicenceText = "ETS Professional, valid until 2027-03-31",
                LicensedDevicesPerProject = 64,
                CertificateWritten = key == "ok",
                LicencePassedToExport = key == "ok",
                OutputProtected = false,
                InputSignatures = { new DirectoryState { Name = "P-0FE3", State = "SignatureFoundAndInvalid" } },
                OutputSignatures =
                {
                    new DirectoryState { Name = "P-0FE3", State = "SignatureFoundAndValid" },
                    new DirectoryState { Name = "M-00FA", State = "SignatureFoundAndValid" },
                },
                Messages = { new EtsMessage { Level = "WARN", Text = "Application program M-00FA_A-0105-10-0000 uses an older schema; ETS converted it." } },
            };
            if (key == "failed")
            {
                // A failed run produced no output, so it has no output signatures; the added ERROR
                // message accounts for the device that was dropped.
                run.OutputSignatures.Clear();
                run.Messages.Add(new EtsMessage { Level = "ERROR", Text = "Device 1.1.5 could not be read and was dropped." });
                return new ExportOutcome { Success = false, Failure = FailureKind.DevicesDropped, Message = "ETS imported 11 of the 12 devices of the file; ETS drops what it cannot read, so the export would be incomplete. Nothing was written", Run = run };
            }
            return new ExportOutcome { Success = true, OutputPath = output, Run = run };
        }
    }
}
