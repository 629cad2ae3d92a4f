/*
 * Install choices for one run: default directory, every switch on except browser registration.
 */
namespace EmberSetup
{
    public sealed class InstallOptions
    {
        public string InstallDir = Setup.DefaultInstallDir;
        public bool DesktopShortcut = true;
        public bool LaunchAfter = true;
        public bool RegisterBrowser = false;
        public bool InstallWebView2 = true;
    }
}
