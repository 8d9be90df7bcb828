using System;
using Squirrel;
using System.Windows;
using System.Windows.Markup;
using System.Globalization;
using System.IO;
using System.Windows.Controls;

namespace pelmeDex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs the bundled driver chooser elevated and waits for it. Failures, including a
        /// declined elevation prompt, are ignored so first run still goes on.
        /// </summary>
        private void OnFirstRun()
        {
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = System.IO.Path.Combine("NoiseChek-Signed-Win-Drv", "dp-chooser.exe");
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = true;
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
            catch(Exception)
            {
                
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Makes WPF bindings format numbers and dates in the user's culture rather than the
            // en-US default.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),new FrameworkPropertyMetadata(
                        XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // Dialog fields update their source as the user types; this keeps the typed text on
            // screen (a decimal point in a zone offset) rather than the number read back.
            FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;

            
            using (var mgr = new UpdateManager(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Squirrel install and update hooks both create the shortcut, and uninstall
                // removes it.
                SquirrelAwareApp.HandleEvents(
                (v) => mgr.CreateShortcutForThisExe(),
                    (v) => mgr.CreateShortcutForThisExe(),
                onAppUninstall: v => mgr.RemoveShortcutForThisExe(), onFirstRun: OnFirstRun);
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            try
            {
                // Clears the app's temp folder on exit; a failure leaves it for a later run.
                Directory.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VELVEVIO", "DataTrac dB"), true);
            }
            catch (Exception)
            {
                //eat the exception as it will just delete on next boot.
            }
        }
    }
}
