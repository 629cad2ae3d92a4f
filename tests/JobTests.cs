/*
 * Integration tests that run Setup.Install, update detection and Setup.Uninstall against the real
 * current-user registry and temporary folders. SetupState is shared through the "Setup"
 * collection. It points XDG_DATA_HOME at a temporary folder and writes a WebView2 version value
 * before the tests, then deletes both afterwards. Each JobTests instance gets its own work folder
 * and saves the static Setup.Version and Setup.Changes. Dispose restores those statics and removes
 * the install keys and the folder, so no test sees another's state. Setups with payloads come from
 * TestPayload.Pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace EmberSetup.Tests
{
    /// <summary>
    /// The registry and the log are shared: these tests run one after another, with user data under a temporary
    /// XDG_DATA_HOME and WebView2 planted, so no Install reaches the network.
    /// </summary>
    public sealed class SetupState : IDisposable
    {
        /// <summary>
        /// SetupState writes a pv value under this key before any test and deletes the whole key
        /// tree in Dispose.
        /// </summary>
        public const string WebView2Key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private readonly string _dataHome = TestPayload.TempDir();

        public SetupState()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            // CreateSubKey opens the key if it already exists, so the setup also works when the
            // key is present.
            using (var k = Registry.CurrentUser.CreateSubKey(WebView2Key)) k.SetValue("pv", "120.0.0.0");
        }

        public void Dispose()
        {
            // The false argument keeps a missing key from throwing, so teardown also works when
            // the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(WebView2Key, false);
            Directory.Delete(_dataHome, true);
        }
    }

    /// <summary>
    /// Test classes in one collection share a single SetupState instance and are not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("Setup")]
    public sealed class SetupCollection : ICollectionFixture<SetupState> { }

    [Collection("Setup")]
    public sealed class JobTests : IDisposable
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Huan";
        private const string ClientKey = @"Software\Clients\StartMenuInternet\Huan";
        private const string ProgIdKey = @"Software\Classes\HuanHTML";
        /// <summary>
        /// A progress callback that ignores every report, for calls that need no progress.
        /// </summary>
        private static readonly Action<double, string> NoProgress = (p, s) => { };

        private readonly string _work = TestPayload.TempDir();
        private readonly string _dir;
        /// <summary>
        /// These statics are saved because the tests assign Setup.Version, and restoring them in
        /// Dispose keeps one test's values out of the next.
        /// </summary>
        private readonly string _version = Setup.Version;
        private readonly List<string> _changes = Setup.Changes;

        public JobTests() { _dir = Path.Combine(_work, "Huan"); }

        public void Dispose()
        {
            Setup.Version = _version;
            Setup.Changes = _changes;
            // These are the three keys the uninstall test checks. They are removed here so that a
            // failed test leaves none of them behind.
            foreach (string key in new[] { UninstallKey, ClientKey, ProgIdKey })
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            // OpenSubKey gives null for a missing key, which the ?. skips, and DeleteValue with
            // false ignores a missing value.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                k?.DeleteValue("Huan", false);
            Directory.Delete(_work, true);
        }

        private static bool HasKey(string key)
        {
            // OpenSubKey returns null when the key does not exist, which is what this check relies
            // on.
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k != null;
        }

        /// <summary>Install as Program.RunSilent does for /S /D=, after taking the release version as Main does.</summary>
        private Payload InstallSilently(string release, bool registerBrowser = false)
        {
            // The packed setup carries two program files and a release info entry whose first line
            // is the version.
            var payload = Payload.TryRead(TestPayload.Pack(_work, new[]
            {
                ("Huan.exe", TestPayload.Text("MZ alt")), ("LIESMICH.txt", TestPayload.Text("Lies mich.")),
                (Payload.ReleaseInfo, TestPayload.Text(release))
            }));
            // The parsed version is set before Install because that is the version
            // InstalledVersion reports afterwards. If parsing fails, Setup.Version keeps its old
            // value.
            if (payload.TryReadReleaseInfo(out var version, out _)) Setup.Version = version;
            Setup.Install(payload, new InstallOptions { LaunchAfter = false, InstallDir = _dir, RegisterBrowser = registerBrowser },
                NoProgress);
            return payload;
        }

        [Fact]
        public void InstallUnpacksFilesWritesUninstallerAndRegisters()
        {
            // "1.15.2\nErste Ausgabe" gives version 1.15.2, which the last assertion expects back
            // from the registry.
            InstallSilently("1.15.2\nErste Ausgabe");

            Assert.Equal("MZ alt", File.ReadAllText(Path.Combine(_dir, "Huan.exe")));
            Assert.Equal("Lies mich.", File.ReadAllText(Path.Combine(_dir, "LIESMICH.txt")));
            // The release info entry is read by the setup but not unpacked into the folder.
            Assert.False(File.Exists(Path.Combine(_dir, Payload.ReleaseInfo)));
            string uninstaller = Path.Combine(_dir, Setup.UninstallerName);
            // The uninstaller is a byte-for-byte copy of the bare setup, which is why TryRead
            // finds no payload in it.
            Assert.Equal(File.ReadAllBytes(TestPayload.SetupExe), File.ReadAllBytes(uninstaller));
            Assert.Null(Payload.TryRead(uninstaller));
            Assert.Equal(_dir, Setup.ExistingInstallDir());
            Assert.Equal("1.15.2", Setup.InstalledVersion());
        }

        [Fact]
        public void UpdateFindsInstallKeepsChoicesAndReplacesFiles()
        {
            InstallSilently("1.15.0", registerBrowser: true);
            var payload = Payload.TryRead(TestPayload.Pack(_work, new[]
            {
                (Payload.UpdateMarker, TestPayload.Text("")), ("Huan.exe", TestPayload.Text("MZ neu")),
                (Payload.ReleaseInfo, TestPayload.Text("1.16.0\r\nSchneller\n\n Leiser \n"))
            }));

            Assert.True(payload.IsUpdate);
            Assert.True(payload.TryReadReleaseInfo(out var version, out var changes));
            Assert.Equal("1.16.0", version);
            // Both line-ending styles are split, the blank line is dropped and " Leiser " is
            // trimmed, so "1.16.0\r\nSchneller\n\n Leiser \n" yields the version 1.16.0 and two
            // changes.
            Assert.Equal(new[] { "Schneller", "Leiser" }, changes);
            string dir = Setup.InstalledDirForUpdate();
            Assert.Equal(_dir, dir);
            var options = Setup.UpdateOptions(dir);
            // RegisterBrowser, chosen in the first install, comes back from the installed state.
            Assert.True(options.RegisterBrowser);

            Setup.Version = version;
            Setup.Install(payload, options, NoProgress);
            Assert.Equal("MZ neu", File.ReadAllText(Path.Combine(_dir, "Huan.exe")));
            // Like the release info, the marker is not written to the install folder.
            Assert.False(File.Exists(Path.Combine(_dir, Payload.UpdateMarker)));
            Assert.Equal("1.16.0", Setup.InstalledVersion());
        }

        [Fact]
        public void UninstallRemovesKnownFilesAndKeysAndUserDataOnlyWhenAsked()
        {
            InstallSilently("1.15.0", registerBrowser: true);
            // The leftover next to a program file is expected to go, while the unrelated file is
            // expected to stay.
            File.WriteAllText(Path.Combine(_dir, "Huan.exe.neu"), "Rest");
            File.WriteAllText(Path.Combine(_dir, "Eigenes.txt"), "bleibt");
            Directory.CreateDirectory(Setup.UserDataDir);

            Setup.Uninstall(_dir, false, NoProgress);
            Assert.False(File.Exists(Path.Combine(_dir, "Huan.exe")));
            Assert.False(File.Exists(Path.Combine(_dir, "LIESMICH.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "Huan.exe.neu")));
            Assert.True(File.Exists(Path.Combine(_dir, "Eigenes.txt")));
            Assert.False(HasKey(UninstallKey));
            Assert.False(HasKey(ClientKey));
            Assert.False(HasKey(ProgIdKey));
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications"))
                Assert.Null(k?.GetValue("Huan"));
            // User data survives an uninstall without the flag and is removed by a second
            // uninstall with it.
            Assert.True(Directory.Exists(Setup.UserDataDir));

            Setup.Uninstall(_dir, true, NoProgress);
            Assert.False(Directory.Exists(Setup.UserDataDir));
        }

        [Fact]
        public void NothingRegisteredMeansNothingToDo()
        {
            // With no install keys registered, both lookups give null.
            Assert.Null(Setup.ExistingInstallDir());
            Assert.Null(Setup.InstalledDirForUpdate());
        }

        [Fact]
        public void ShortEntryDataFailsInstallAndKeepsTheExistingFile()
        {
            Directory.CreateDirectory(_dir);
            string target = Path.Combine(_dir, "Huan.exe");
            File.WriteAllText(target, "MZ alt");
            // sizeExtra 100 records each entry 100 bytes larger than its compressed data produces,
            // so Install must fail with InvalidDataException while the old Huan.exe stays
            // unchanged.
            string path = TestPayload.Pack(_work, new[] { ("Huan.exe", TestPayload.Text("MZ neu")) }, sizeExtra: 100);

            Assert.Throws<InvalidDataException>(() =>
                Setup.Install(Payload.TryRead(path), new InstallOptions { InstallDir = _dir }, NoProgress));
            Assert.Equal("MZ alt", File.ReadAllText(target));
        }
    }
}
