/*
 * Installs, updates and uninstalls a per-user Windows program for a setup wizard that calls the
 * public static methods of Setup. Install first closes copies of the program running from the
 * target folder and cleans up an older "Ember" installation. It then unpacks each payload file
 * next to its target and swaps it in, writes the uninstaller stub, the shortcuts and the uninstall
 * registry entry, and can also register the program as a browser choice and fetch the WebView2
 * runtime. Uninstall reverses the shortcut, registry and file steps, and ScheduleSelfDelete lets a
 * background cmd remove the running uninstaller afterwards. All registry writes go under
 * HKEY_CURRENT_USER, most failures are logged to a temp file instead of thrown, and progress goes
 * to a caller callback as a 0..1 fraction with a status text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

namespace EmberSetup
{
    public static class Setup
    {
        /// <summary>
        /// Written as DisplayVersion into the uninstall entry, which InstalledVersion reads back on
        /// a later run.
        /// </summary>
        public static string Version = "1.15.0";

        public static List<string> Changes = new List<string>();

        public const string AppName = "Huan";
        public const string DisplayName = "Huan";
        public const string ExeName = "Huan.exe";
        public const string UninstallerName = "Huan deinstallieren.exe";
        /// <summary>
        /// Per-user uninstall key; its InstallLocation and DisplayVersion values are what
        /// ExistingInstallDir and InstalledVersion read back.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Huan";
        /// <summary>
        /// Class key under Software\Classes that every file and URL association written by
        /// RegisterBrowser points to; Uninstall deletes it.
        /// </summary>
        private const string ProgId = "HuanHTML";
        /// <summary>
        /// Serves as the StartMenuInternet client name, the RegisteredApplications value name, the
        /// Run value removed on uninstall and the registeredAppUser parameter of the settings link.
        /// </summary>
        private const string AppKey = "Huan";
        /// <summary>
        /// Same file name in the start menu and on the desktop; UpdateOptions checks the desktop
        /// copy to preset the desktop shortcut option.
        /// </summary>
        private const string ShortcutName = "Huan.lnk";
        // Die Evergreen-WebView2-Runtime.
        private const string WebView2ClientId =
            "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// Per-user target folder; InstalledDirForUpdate falls back to it when the registry
        /// location has no executable.
        /// </summary>
        public static string DefaultInstallDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Huan");

        /// <summary>
        /// Lives in the temp folder and is only appended to, so entries from several runs
        /// accumulate.
        /// </summary>
        public static string LogPath => Path.Combine(Path.GetTempPath(), "HuanSetup.log");

        public static void Log(string message)
        {
            // Every logging error is swallowed, so a locked or unwritable log never aborts setup
            // or uninstall.
            try
            {
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { /* Protokoll ist nur Hilfsmittel */ }
        }

        // --- Prüfung, ob Ember schon da ist (für den Assistenten) -----------

        public static string ExistingInstallDir()
        {
            // Yields null when the key is absent, the value is not a string or the registry read
            // throws.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    return k?.GetValue("InstallLocation") as string;
            }
            catch { return null; }
        }

        /// <summary>Ist die Evergreen-WebView2-Runtime schon vorhanden?</summary>
        public static bool HasWebView2()
        {
            // Both the WOW6432Node and the native path are checked under HKLM and HKCU, four
            // lookups in all; the first usable hit wins.
            var keys = new[]
            {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + WebView2ClientId,
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2ClientId,
            };
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (var key in keys)
                {
                    try
                    {
                        using (var k = root.OpenSubKey(key))
                        {
                            var version = k?.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(version) && version != "0.0.0.0")
                                return true;
                        }
                    }
                    catch { }
                }
            return false;
        }

        /// <summary>Lädt die Evergreen-Runtime still von Microsoft nach.</summary>
        public static void InstallWebView2()
        {
            // The OR adds TLS 1.2 to the enabled protocols without dropping any, before the
            // download starts.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Fixed file name in the temp folder, overwritten on each call.
            string tmp = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            // Download and start errors propagate to the caller; Install catches and logs them.
            using (var web = new WebClient())
                web.DownloadFile(
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703", tmp);
            var p = Process.Start(new ProcessStartInfo(tmp, "/silent /install")
            {
                UseShellExecute = false, CreateNoWindow = true,
            });
            // Waits at most 600000 ms (10 minutes); on timeout it only logs and returns while the
            // installer keeps running.
            if (p != null && !p.WaitForExit(600000))
                Log("WebView2-Installation dauert ungewöhnlich lange.");
        }

        /// <summary>Läuft gerade noch ein Ember aus dem Zielordner?</summary>
        public static List<Process> RunningEmber(string installDir)
        {
            // Both sides go through GetFullPath so relative install dirs or differing separators
            // still compare equal.
            string full = Path.GetFullPath(Path.Combine(installDir, ExeName));
            var found = new List<Process>();
            // GetProcessesByName takes the executable name without ".exe", so this finds every
            // Huan process wherever it lives.
            foreach (var p in Process.GetProcessesByName("Huan"))
            {
                try
                {
                    // MainModule can throw, for example when access is denied; such processes land
                    // in the catch and are disposed and skipped.
                    string path = p.MainModule?.FileName;
                    // Only processes whose executable is exactly this folder's Huan.exe are kept;
                    // same-named processes from elsewhere are disposed here.
                    if (path != null && string.Equals(Path.GetFullPath(path), full,
                        StringComparison.OrdinalIgnoreCase))
                        found.Add(p);
                    else p.Dispose();
                }
                catch { p.Dispose(); }
            }
            // The caller owns the returned Process objects and must dispose them, as CloseEmber
            // does.
            return found;
        }

        /// <summary>
        /// Beendet laufende Ember-Instanzen, damit die Dateien überschrieben werden können.
        /// Zuerst höflich (damit Chromium Profil und Einstellungen sauber schreibt).
        /// </summary>
        public static void CloseEmber(string installDir)
        {
            foreach (var p in RunningEmber(installDir))
            {
                try
                {
                    // Asks for a clean close first, then waits 4 s, kills, and waits up to 4 s
                    // more, so one instance can take about 8 s.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(4000))
                    {
                        p.Kill();
                        p.WaitForExit(4000);
                    }
                }
                catch (Exception ex) { Log("Ember beenden: " + ex.Message); }
                finally { p.Dispose(); }
            }
            // Short pause after all instances so file handles are released before ReplaceFile
            // tries to overwrite the executable.
            Thread.Sleep(500);
        }

        // --- Installation ----------------------------------------------------

        public static void Install(Payload payload, InstallOptions o,
            Action<double, string> progress)
        {
            Log("Installation nach " + o.InstallDir);
            // The normalized full path is used for every later step, including the InstallLocation
            // stored in the registry.
            string dir = Path.GetFullPath(o.InstallDir);
            Directory.CreateDirectory(dir);

            progress(0.01, "Laufender Browser wird beendet …");
            // Must run before extraction, otherwise ReplaceFile cannot delete a running Huan.exe
            // and retries until it throws.
            CloseEmber(dir);
            RemoveLegacyEmber();

            // Jede Datei wird erst neben das Ziel entpackt und dann ersetzt.
            long total = Math.Max(1, payload.TotalSize);
            long done = 0;
            foreach (var entry in payload.Files)
            {
                string target = Path.Combine(dir, entry.Name);
                string tmp = target + ".neu";
                // Extraction maps onto 0.02..0.85: with total 200 MB and done 100 MB, 0.02 + 0.83
                // * 0.5 = 0.435; 0.83 * done is already a double, so no integer division occurs.
                progress(0.02 + 0.83 * done / total, "Entpacke " + entry.Name + " …");
                // The callback reports bytes written, which are added to the captured done counter
                // that runs across all files.
                payload.Extract(entry, tmp, n =>
                {
                    done += n;
                    progress(0.02 + 0.83 * done / total, "Entpacke " + entry.Name + " …");
                });
                // Until this swap the old file stays untouched, so a failed extraction leaves the
                // previous version in place.
                ReplaceFile(tmp, target);
            }

            progress(0.87, "Deinstallationsprogramm wird angelegt …");
            string uninstaller = Path.Combine(dir, UninstallerName);
            string uninstallerTmp = uninstaller + ".neu";
            // The uninstaller stub goes through the same write-beside-then-swap path as the
            // payload files.
            payload.WriteStub(uninstallerTmp);
            ReplaceFile(uninstallerTmp, uninstaller);

            progress(0.90, "Verknüpfungen werden angelegt …");
            string exe = Path.Combine(dir, ExeName);
            // The start menu shortcut is always created; the desktop one only when the option is
            // set.
            CreateShortcut(Path.Combine(StartMenuDir, ShortcutName), exe, dir);
            if (o.DesktopShortcut)
                CreateShortcut(Path.Combine(DesktopDir, ShortcutName), exe, dir);

            progress(0.93, "Huan wird bei Windows angemeldet …");
            // Written after the files are in place so the EstimatedSize computed from the folder
            // includes them.
            WriteUninstallEntry(dir, exe, uninstaller);
            if (o.RegisterBrowser)
                RegisterBrowser(exe);

            // Downloads only when requested and not detected; errors are logged and the
            // installation still reports success.
            if (o.InstallWebView2 && !HasWebView2())
            {
                progress(0.95, "WebView2-Laufzeit wird installiert (einmalig) …");
                try { InstallWebView2(); }
                catch (Exception ex) { Log("WebView2: " + ex); }
            }

            progress(1.0, "Fertig!");
            Log("Installation abgeschlossen.");
        }

        /// <summary>Alte Ember-Installation aufräumen.</summary>
        public static void RemoveLegacyEmber()
        {
            try
            {
                string oldDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Ember");
                foreach (var p in Process.GetProcessesByName("Ember"))
                {
                    try
                    {
                        // Falls back to "" when there is no main module, so StartsWith is false
                        // and the process is left alone.
                        string path = p.MainModule?.FileName ?? "";
                        // Prefix match on the old folder path, ignoring case, decides which Ember
                        // processes belong to the old installation.
                        if (path.StartsWith(oldDir, StringComparison.OrdinalIgnoreCase))
                        {
                            Log("Alte Ember-Instanz wird beendet (PID " + p.Id + ")");
                            // Killed without a close request, then given up to 5 s to exit.
                            p.Kill(); p.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex) { Log("Alte Instanz: " + ex.Message); }
                    finally { p.Dispose(); }
                }

                // Each helper logs its own failure, so one missing shortcut or key does not stop
                // the remaining cleanup.
                TryDelete(Path.Combine(StartMenuDir, "Ember.lnk"));
                TryDelete(Path.Combine(DesktopDir, "Ember.lnk"));
                TryDeleteKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Ember");
                TryDeleteKey(@"Software\Clients\StartMenuInternet\Ember");
                TryDeleteKey(@"Software\Classes\EmberHTML");
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(
                        @"Software\RegisteredApplications", true))
                        k?.DeleteValue("Ember", false);
                }
                catch { }

                if (Directory.Exists(oldDir))
                {
                    // Pause so the just-killed processes release their files before deletion.
                    Thread.Sleep(800);
                    // Only these three known files are deleted, each with up to 5 attempts 400 ms
                    // apart.
                    foreach (string name in new[]
                    {
                        "Ember.exe", "LIESMICH.txt", "Ember deinstallieren.exe",
                    })
                        TryDelete(Path.Combine(oldDir, name), 5);
                    try
                    {
                        // The folder goes only when nothing else is left in it; any other content
                        // keeps it alive.
                        if (Directory.GetFileSystemEntries(oldDir).Length == 0)
                            Directory.Delete(oldDir);
                    }
                    catch { /* war nicht leer – lassen */ }
                }
            }
            catch (Exception ex) { Log("Altversion aufräumen: " + ex.Message); }
        }

        private static void ReplaceFile(string tmp, string target)
        {
            // Attempts 0 to 9 catch IO and access errors and sleep 400 ms; on attempt 10 the
            // filters are false and the exception propagates, so about 4 s of retries; other
            // exception types propagate at once.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // File.Move refuses an existing target, so the old file is deleted first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(tmp, target);
                    return;
                }
                catch (IOException) when (attempt < 10) { Thread.Sleep(400); }
                catch (UnauthorizedAccessException) when (attempt < 10) { Thread.Sleep(400); }
            }
        }

        /// <summary>
        /// Per-user start menu programs folder.
        /// </summary>
        private static string StartMenuDir => Environment.GetFolderPath(
            Environment.SpecialFolder.Programs);
        private static string DesktopDir => Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory);

        private static void CreateShortcut(string lnkPath, string target, string workDir)
        {
            // Verknüpfungen über WScript.Shell laufen in einem STA-Thread.
            var t = new Thread(() => CreateShortcutSta(lnkPath, target, workDir));
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // Waits up to 15 s; on timeout setup moves on, and IsBackground keeps a hung COM
            // thread from keeping the process alive.
            t.Join(15000);
        }

        private static void CreateShortcutSta(string lnkPath, string target, string workDir)
        {
            dynamic shell = null, link = null;
            try
            {
                // The ProgID lookup gives null when WScript.Shell is not registered; then no
                // shortcut is made and nothing is logged.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                shell = Activator.CreateInstance(shellType);
                link = shell.CreateShortcut(lnkPath);
                link.TargetPath = target;
                link.WorkingDirectory = workDir;
                // ",0" selects the first icon embedded in the executable.
                link.IconLocation = target + ",0";
                link.Description = "Huan – der Browser";
                link.Save();
            }
            catch (Exception ex) { Log("Verknüpfung " + lnkPath + ": " + ex.Message); }
            finally
            {
                // COM references are released on the same STA thread that created them.
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        // --- Deinstallationseintrag & Browser--Registrierung ---

        private static void WriteUninstallEntry(string dir, string exe, string uninstaller)
        {
            // Stays 0 when the folder listing fails.
            long sizeKb = 0;
            try
            {
                // Sums only top-level files, not subfolders; 52,428,800 bytes gives 51,200 KB.
                sizeKb = new DirectoryInfo(dir).GetFiles()
                    .Sum(f => f.Length) / 1024;
            }
            catch { }

            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", DisplayName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "Beispiel Softwarehaus");
                k.SetValue("Comments", "Ein Huan ist nie alleine.");
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("InstallLocation", dir);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // Quoted because the uninstaller path contains a space.
                k.SetValue("UninstallString", "\"" + uninstaller + "\"");
                k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /S");
                // Clamped so a size above int.MaxValue still fits the DWord value.
                k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb),
                    RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Macht Huan zu einer wählbaren Standard-App in den „Standard-Apps“.
        /// Genau wie Browser normal registriert werden. Den endgültigen Standardbrowser
        /// muss nach wie vor jeder selbst in Windows wählen, weil Windows das so vorschreibt.
        /// </summary>
        public static void RegisterBrowser(string exe)
        {
            // One try covers all steps, so a failure partway leaves the keys written so far in
            // place and is only logged.
            try
            {
                // "%1" passes the opened file or URL through to the executable.
                string cmd = "\"" + exe + "\" \"%1\"";
                string icon = "\"" + exe + "\",0";

                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
                {
                    k.SetValue("", "Huan HTML-Dokument");
                    using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", icon);
                    using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", cmd);
                    using (var app = k.CreateSubKey("Application"))
                    {
                        app.SetValue("ApplicationName", "Huan");
                        app.SetValue("ApplicationIcon", icon);
                        app.SetValue("ApplicationDescription", "Schneller, schlanker Gaming-Browser");
                    }
                }

                string clientKey = @"Software\Clients\StartMenuInternet\" + AppKey;
                using (var k = Registry.CurrentUser.CreateSubKey(clientKey))
                {
                    k.SetValue("", "Huan");
                    using (var i = k.CreateSubKey("DefaultIcon")) i.SetValue("", icon);
                    using (var c = k.CreateSubKey(@"shell\open\command"))
                        c.SetValue("", "\"" + exe + "\"");
                    using (var caps = k.CreateSubKey("Capabilities"))
                    {
                        caps.SetValue("ApplicationName", "Huan");
                        caps.SetValue("ApplicationIcon", icon);
                        caps.SetValue("ApplicationDescription", "Schneller, schlanker Gaming-Browser");
                        // Each listed extension is mapped to the ProgId class written above.
                        using (var fa = caps.CreateSubKey("FileAssociations"))
                            foreach (string ext in new[]
                            {
                                ".htm", ".html", ".shtml", ".xhtml", ".svg", ".webp", ".pdf",
                            })
                                fa.SetValue(ext, ProgId);
                        using (var ua = caps.CreateSubKey("URLAssociations"))
                        {
                            ua.SetValue("http", ProgId);
                            ua.SetValue("https", ProgId);
                        }
                        using (var sm = caps.CreateSubKey("Startmenu"))
                            sm.SetValue("StartMenuInternet", "Huan");
                    }
                }

                // Points Windows to the Capabilities key written above, which is where the
                // default-apps choices are read from.
                using (var k = Registry.CurrentUser.CreateSubKey(
                    @"Software\RegisteredApplications"))
                    k.SetValue("Huan", clientKey + @"\Capabilities");

                // Shell change notification after all association keys are written, so Explorer
                // picks them up.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex) { Log("Browser-Registrierung: " + ex.Message); }
        }

        /// <summary>Öffnet die Windows-Einstellungen für Standard-Apps.</summary>
        public static void OpenDefaultAppsSettings()
        {
            try
            {
                // Opens the settings page for this app; if that start fails it falls back to the
                // general page, and a second failure is ignored.
                Process.Start(new ProcessStartInfo(
                    "ms-settings:defaultapps?registeredAppUser=" + AppKey)
                { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo("ms-settings:defaultapps")
                    { UseShellExecute = true });
                }
                catch { }
            }
        }

        public static void Launch(string installDir, string args = "")
        {
            try
            {
                // Started through the shell with the install folder as working directory; errors
                // are only logged.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(installDir, ExeName), args)
                {
                    UseShellExecute = true,
                    WorkingDirectory = installDir,
                });
            }
            catch (Exception ex) { Log("Start: " + ex.Message); }
        }

        // --- Aktualisierung erkennen ----------------------------------------

        /// <summary>Welche Ember-Version ist gerade installiert?</summary>
        public static string InstalledVersion()
        {
            try
            {
                // Null when no installation is registered or the read fails.
                using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    return k?.GetValue("DisplayVersion") as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Wohin ein Update installieren muss: dorthin, wo es heute schon
        /// liegt. So liegt Huan 1 auch nach dem Update noch in Huan.
        /// </summary>
        public static string InstalledDirForUpdate()
        {
            // The registered location is used only if Huan.exe still exists there; otherwise the
            // default folder, otherwise null for no install found.
            string reg = ExistingInstallDir();
            if (!string.IsNullOrEmpty(reg) && File.Exists(Path.Combine(reg, ExeName)))
                return reg;
            if (File.Exists(Path.Combine(DefaultInstallDir, ExeName)))
                return DefaultInstallDir;
            return null;
        }

        /// <summary>Wofür zuletzt entschieden wurde, damit der Assistent es anbietet.</summary>
        public static InstallOptions UpdateOptions(string dir) => new InstallOptions
        {
            InstallDir = dir,
            DesktopShortcut = File.Exists(Path.Combine(DesktopDir, ShortcutName)),
            RegisterBrowser = IsRegisteredBrowser(),
            LaunchAfter = true,
            InstallWebView2 = true,
        };

        /// <summary>
        /// Existence of the client key alone counts as registered.
        /// </summary>
        private static bool IsRegisteredBrowser()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Clients\StartMenuInternet\" + AppKey))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>1 wenn a neuer ist als b, sonst 0 oder -1.</summary>
        public static int CompareVersions(string a, string b)
        {
            // Null or unparseable strings become 0.0; CompareVersions("1.15.0", "1.9") is positive
            // because 15 > 9 numerically, where a string comparison would put 1.15 first.
            if (!System.Version.TryParse(a ?? "", out var va)) va = new System.Version(0, 0);
            if (!System.Version.TryParse(b ?? "", out var vb)) vb = new System.Version(0, 0);
            return va.CompareTo(vb);
        }

        // --- Deinstallation --------------------------------------------------

        public static void Uninstall(string dir, bool deleteUserData,
            Action<double, string> progress)
        {
            Log("Deinstallation aus " + dir);

            progress(0.05, "Browser wird beendet …");
            // Running instances are closed first so the program files are not locked during
            // deletion.
            CloseEmber(dir);

            progress(0.25, "Verknüpfungen werden entfernt …");
            TryDelete(Path.Combine(StartMenuDir, ShortcutName));
            TryDelete(Path.Combine(DesktopDir, ShortcutName));

            progress(0.45, "Registrierung wird entfernt …");
            // Removes the uninstall entry, then the Run value, browser client, class and
            // RegisteredApplications value; missing ones are ignored.
            TryDeleteKey(UninstallKey);
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    k?.DeleteValue(AppKey, false);
            }
            catch (Exception ex) { Log("Autostart: " + ex.Message); }
            TryDeleteKey(@"Software\Clients\StartMenuInternet\" + AppKey);
            TryDeleteKey(@"Software\Classes\" + ProgId);
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\RegisteredApplications", true))
                    k?.DeleteValue(AppKey, false);
            }
            catch { }
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

            progress(0.65, "Programmdateien werden gelöscht …");
            // Only Huan.exe and LIESMICH.txt get up to 10 attempts; leftover *.neu files from an
            // interrupted install get one attempt each.
            foreach (string name in new[] { ExeName, "LIESMICH.txt" })
                TryDelete(Path.Combine(dir, name), retries: 10);
            // Das Werkzeug wird von dieser Kopie aus gesteuert und erst am Ende gelöscht.
            foreach (string pattern in new[] { "*.neu" })
                foreach (string f in SafeFiles(dir, pattern))
                    TryDelete(f, retries: 1);

            if (deleteUserData)
            {
                progress(0.8, "Deine Daten werden gelöscht …");
                // Up to 8 attempts 600 ms apart; the loop also ends when the folder is already
                // gone, and if every attempt fails the data simply stays.
                for (int n = 0; n < 8; n++)
                {
                    try
                    {
                        if (Directory.Exists(UserDataDir))
                            Directory.Delete(UserDataDir, true);
                        break;
                    }
                    catch { Thread.Sleep(600); }
                }
            }

            progress(1.0, "Fertig.");
            Log("Deinstallation abgeschlossen.");
        }

        /// <summary>
        /// Separate from the program folder, so only the deleteUserData branch of Uninstall removes
        /// it.
        /// </summary>
        public static string UserDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Huan");

        /// <summary>
        /// Eine laufende .exe kann sich nicht selbst löschen.
        /// Ein kleiner Hintergrundbefehl räumt hinterher auf.
        /// </summary>
        public static void ScheduleSelfDelete(string selfPath, string dir)
        {
            try
            {
                // ping with -n 3 waits roughly 2 s so the caller can exit first; rmdir without /s
                // removes the folder only if it is empty.
                string cmd = $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{selfPath}\" & rmdir /q \"{dir}\"";
                Process.Start(new ProcessStartInfo("cmd.exe", cmd)
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (Exception ex) { Log("Selbstlöschung: " + ex.Message); }
        }

        /// <summary>
        /// Any listing error, such as a missing folder, yields an empty list so the caller's loop
        /// does nothing.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string dir, string pattern)
        {
            try { return Directory.GetFiles(dir, pattern); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// A missing file counts as success; the path is logged only after all attempts fail, and
        /// with retries 0 it is logged without trying.
        /// </summary>
        private static void TryDelete(string path, int retries = 1)
        {
            for (int i = 0; i < retries; i++)
            {
                try { if (File.Exists(path)) File.Delete(path); return; }
                catch { Thread.Sleep(400); }
            }
            Log("Konnte nicht löschen: " + path);
        }

        private static void TryDeleteKey(string key)
        {
            // The false argument makes a missing key a no-op instead of an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
            catch (Exception ex) { Log("Registry " + key + ": " + ex.Message); }
        }

        /// <summary>
        /// P/Invoke into shell32 used after association changes in RegisterBrowser and Uninstall.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags,
            IntPtr dwItem1, IntPtr dwItem2);
    }

}
