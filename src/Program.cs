/*
 * Entry point that selects between a silent install or update, a silent uninstall, an update
 * window and the normal setup window. It first reads any payload attached to its own executable
 * and copies its release info into Setup. Without a payload, a Huan.exe beside it, or an existing
 * install, it exits with code 2. A payload marked as update, with a known install directory and no
 * /D= argument, leads to the update path. Otherwise silent runs go to RunSilent and interactive
 * runs to SetupWindow. Exit codes are 0 on success, 1 on a logged failure and 2 when nothing was
 * found.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace EmberSetup
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Switches are matched case-insensitively, so "/s" and "/SILENT" also count.
            bool silent = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase)
                                        || a.Equals("/silent", StringComparison.OrdinalIgnoreCase));
            // Only the first /D= argument is used.
            string? dirArg = args.FirstOrDefault(a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));

            Payload? payload = null;
            // A read failure is logged and treated like a missing payload, so the run may still
            // continue as uninstall.
            try { payload = Payload.TryRead(self); }
            catch (Exception ex) { Setup.Log("Nutzlast lesen: " + ex); }

            // Version und Änderungen aus der Nutzlast übernehmen.
            if (payload != null && payload.TryReadReleaseInfo(out var relVer, out var relChanges))
            {
                Setup.Version = relVer;
                // An empty change list keeps the existing Setup.Changes.
                if (relChanges.Count > 0) Setup.Changes = relChanges;
            }

            string ownDir = Path.GetDirectoryName(self) ?? "";
            if (payload == null && !File.Exists(Path.Combine(ownDir, "Huan.exe")) && Setup.ExistingInstallDir() == null)
            {
                if (!silent)
                    MessageBox.Show("Hier wurde keine Huan-Installation gefunden.\n\n(Huan hat sich selbst gesucht. Überall.)",
                        "Huan", MessageBoxButton.OK, MessageBoxImage.Information);
                // Code 2 is returned even in silent mode, where no message is shown.
                return 2;
            }

            // Update-Modus
            string? installedDir = payload?.IsUpdate == true ? Setup.InstalledDirForUpdate() : null;

            // An explicit /D= bypasses update mode and goes through the normal install paths.
            if (payload != null && installedDir != null && dirArg == null)
            {
                if (silent)
                {
                    // Update options come from the installed directory; progress is ignored in
                    // silent mode.
                    try { Setup.Install(payload, Setup.UpdateOptions(installedDir), (p, s) => { }); return 0; }
                    catch (Exception ex) { Setup.Log("FEHLER (Update still): " + ex); return 1; }
                }
                // The run ends when the window passed to Run closes, and Run returns the
                // application's exit code.
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                app.DispatcherUnhandledException += (s, e) =>
                {
                    Setup.Log("UI-Fehler (Update): " + e.Exception);
                    MessageBox.Show("Da ist etwas schiefgelaufen:\n" + e.Exception.Message +
                        "\n\nProtokoll: " + Setup.LogPath, "Huan – Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Marking the exception handled keeps the window open after the error dialog
                    // instead of terminating.
                    e.Handled = true;
                };
                return app.Run(new UpdateWindow(payload, installedDir));
            }

            if (silent)
                return RunSilent(payload, self, ownDir, dirArg);

            var ui = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            ui.DispatcherUnhandledException += (s, e) =>
            {
                Setup.Log("UI-Fehler: " + e.Exception);
                MessageBox.Show("Da ist etwas schiefgelaufen:\n" + e.Exception.Message +
                    "\n\nProtokoll: " + Setup.LogPath, "Huan – Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            // Payload may be null here, so the window also serves the uninstall case.
            return ui.Run(new SetupWindow(payload, self, ownDir));
        }

        /// <summary>
        /// Without a payload the executable counts as an already installed copy and uninstalls its
        /// own directory.
        /// </summary>
        private static int RunSilent(Payload? payload, string self, string ownDir, string? dirArg)
        {
            try
            {
                if (payload != null)
                {
                    // Never launches the app after a silent install.
                    var opts = new InstallOptions { LaunchAfter = false };
                    if (dirArg != null)
                        opts.InstallDir = dirArg.Substring(3).Trim('"');
                    else
                        opts.InstallDir = Setup.ExistingInstallDir() ?? Setup.DefaultInstallDir;
                    Setup.Install(payload, opts, (p, s) => { });
                }
                else
                {
                    // The false argument is passed unchanged to Setup.Uninstall.
                    Setup.Uninstall(ownDir, false, (p, s) => { });
                    // Deletion is scheduled after the uninstall because the running executable
                    // still lives in ownDir.
                    Setup.ScheduleSelfDelete(self, ownDir);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Setup.Log("FEHLER (still): " + ex);
                // Any failure becomes exit code 1 after logging; no dialog appears.
                return 1;
            }
        }
    }
}
