/*
 * Drives the shop app's installer and uninstaller end to end. The setup wizard and the uninstall
 * window run inside this process, while PrireDorSetup.exe and the installed Uninstall.exe run
 * under mono as separate processes, and xdotool finds and clicks their windows. Each test gets its
 * own temporary root folder, and Dispose removes that folder and the per-user uninstall registry
 * key, so every test starts with nothing installed. The assembly attribute turns off parallel runs
 * for the whole test assembly, because these tests share that registry key, the LocalAppData
 * folder and the desktop that xdotool searches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ObdaFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// The per-user uninstall entry that an install writes. Tests read it, and Dispose deletes
        /// it.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrireDor";
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// The files that an install must extract. There are six, the same count as the "Entries:
        /// 6" that --verify prints.
        /// </summary>
        private static readonly string[] Payload = { "PrireDor.exe", "PrireDor.exe.config", "galtaria-bridge.ico", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" };
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder. The "N"
        /// format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"))).FullName;
        private ShopSetupForm setup;

        private string InstallDir => Path.Combine(root, "PrireDor");

        /// <summary>
        /// The form is disposed before the folders are deleted. Passing false to DeleteSubKeyTree
        /// lets a test that never installed end without an exception for the missing key.
        /// </summary>
        public void Dispose()
        {
            if (setup != null) setup.Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Directory.Delete(root, true);
        }

        private static Process Mono(string exe, string args, string workingDir)
        {
            // Only the exe path is quoted, so a path with spaces stays one argument; args are
            // appended unchanged. Standard output is redirected so callers can read what the setup
            // prints.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { WorkingDirectory = workingDir, UseShellExecute = false, RedirectStandardOutput = true };
            // The uninstaller's last step runs cmd.exe, which stubs/ stands in for.
            string repo = BinDir;
            while (!File.Exists(Path.Combine(repo, "stubs", "cmd.exe"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            // The colon is the Unix PATH separator. Putting stubs first means its cmd.exe is found
            // before any other.
            psi.EnvironmentVariables["PATH"] = Path.Combine(repo, "stubs") + ":" + psi.EnvironmentVariables["PATH"];
            return Process.Start(psi);
        }

        private static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit, so a child that fills the pipe
                // cannot block both processes. Trim makes an empty xdotool search compare equal to
                // "".
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>The wizard as Program opens it.</summary>
        private void OpenWizard()
        {
            setup = new ShopSetupForm(Ui.Get<string>(typeof(ObdaFen.Program), "ResourceName"));
            setup.Show();
        }

        /// <summary>The wizard with its folder set and 설치 시작 clicked.</summary>
        private void Install(string folder, bool launchAfter = false)
        {
            // The checks that follow Install expect the click to have finished installing by the
            // time PerformClick returns.
            OpenWizard();
            Ui.Get<TextBox>(setup, "txtInstallDir").Text = folder;
            Ui.Get<CheckBox>(setup, "chkLaunchAfter").Checked = launchAfter;
            Ui.Get<Button>(setup, "btnInstall").PerformClick();
        }

        /// <summary>An install whose Uninstall.exe is this build's setup, as a separate process can run it.</summary>
        private void InstallWithUninstaller()
        {
            Install(InstallDir);
            // The wizard copies the running setup to Uninstall.exe; here the test host runs it.
            File.Copy(Path.Combine(BinDir, "PrireDorSetup.exe"), Path.Combine(InstallDir, "Uninstall.exe"), true);
            Directory.CreateDirectory(LocalAppData);
        }

        [Fact]
        public void VerifyChecksTheEmbeddedPayload()
        {
            // The working directory is BinDir so that the bare file name resolves to this build's
            // setup.
            using (Process p = Mono("PrireDorSetup.exe", "--verify", BinDir))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                // The anchors and the \s*$ allow nothing but trailing whitespace after the one
                // report line.
                Assert.Matches(@"^\[OK\] Embedded PrireDor payload verified\. Entries: 6\s*$", output);
            }
        }

        [Fact]
        public void WizardOffersTheDefaultFolderAndReportsTheMissingRuntime()
        {
            OpenWizard();
            Assert.Equal(Path.Combine(LocalAppData, "PrireDor"), Ui.Get<TextBox>(setup, "txtInstallDir").Text);
            // No WebView2 runtime is registered here.
            Assert.StartsWith("⚠ Windows 기본 화면 구성요소 1회 설치가 필요합니다", Ui.Get<Label>(setup, "lblEnvStatus").Text);
            // The desktop, Start menu and launch-after options all start checked.
            Assert.True(new[] { "chkDesktop", "chkStartMenu", "chkLaunchAfter" }.All(name => Ui.Get<CheckBox>(setup, name).Checked));
        }

        [Fact]
        public void InstallExtractsThePayloadAndRegistersTheUninstaller()
        {
            // A folder of spaces only must not start an install: the button keeps its start text
            // and the progress bar stays at 0.
            Install("   ");
            Assert.Equal("설치 시작 >", Ui.Get<Button>(setup, "btnInstall").Text);
            Assert.Equal(0, Ui.Get<ProgressBar>(setup, "progressBar").Value);
            // Install replaces the setup field, so the first wizard is disposed here or it would
            // stay open.
            setup.Dispose();

            Install(InstallDir);
            // Uninstall.exe is checked along with the six payload files.
            foreach (string file in Payload.Concat(new[] { "Uninstall.exe" }))
                Assert.True(File.Exists(Path.Combine(InstallDir, file)), file);
            Assert.Equal(100, Ui.Get<ProgressBar>(setup, "progressBar").Value);
            Assert.Equal("설치 완료", Ui.Get<Button>(setup, "btnInstall").Text);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.Equal("dalriren 빠른발주 PC (GaltaRia Shop)", key.GetValue("DisplayName"));
                Assert.Equal(InstallDir, key.GetValue("InstallLocation"));
                string uninstaller = "\"" + Path.Combine(InstallDir, "Uninstall.exe") + "\" --uninstall";
                // The quiet string is the normal uninstall command with " --quiet" appended.
                Assert.Equal(uninstaller, key.GetValue("UninstallString"));
                Assert.Equal(uninstaller + " --quiet", key.GetValue("QuietUninstallString"));
                // The int cast requires the value to be stored as a DWORD; any other type throws
                // here.
                Assert.True((int)key.GetValue("EstimatedSize") >= 800);
            }
        }

        [Fact]
        public void FinishWithLaunchOptionStartsTheInstalledApp()
        {
            Install(InstallDir, launchAfter: true);
            // The second click, after the install is done, finishes the wizard, and with
            // launchAfter set it starts the app.
            Ui.Get<Button>(setup, "btnInstall").PerformClick();
            // Mono names the process after mono itself, so it is found by its command line.
            string exe = Path.Combine(InstallDir, "PrireDor.exe");
            // /proc/<pid>/cmdline holds the arguments separated by NULs, so Contains finds the exe
            // path. Processes that exit or cannot be read count as not matching.
            Func<Process, bool> runsExe = p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(exe); } catch { return false; } };
            Process app = null;
            // The assignment inside the lambda keeps the process that was found, for the checks
            // and the kill below.
            Ui.PumpUntil(() => (app = Process.GetProcesses().FirstOrDefault(runsExe)) != null);
            try
            {
                Assert.True(setup.IsDisposed || !setup.Visible);
            }
            finally
            {
                // Killing the app in finally means it does not outlive the test even when the
                // assertion fails.
                app.Kill();
                app.WaitForExit(5000);
            }
        }

        [Fact]
        public void UninstallWindowRemovesTheInstallAndKeepsTheProfileWhenAsked()
        {
            Install(InstallDir);
            Directory.CreateDirectory(Path.Combine(InstallDir, "WebView2Profile"));
            using (var form = new ShopUninstallForm())
            {
                form.Show();
                // Unchecking this option keeps the profile folder made above.
                Ui.Get<CheckBox>(form, "chkRemoveUserData").Checked = false;
                Ui.Get<Button>(form, "btnUninstall").PerformClick();
                Assert.Equal("완료", Ui.Get<Button>(form, "btnUninstall").Text);
            }
            // Only WebView2Profile may remain, which proves every payload file and Uninstall.exe
            // were removed.
            Assert.Equal(new[] { "WebView2Profile" }, Directory.GetFileSystemEntries(InstallDir).Select(Path.GetFileName));
            // Uninstalling also deletes the registry entry.
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void UninstallWindowFromTheInstallFolderRemovesItOnceClosed()
        {
            InstallWithUninstaller();
            // xdotool finds the uninstaller's window by the Latin part of its title, so the wizard's must be gone.
            const string search = "search --maxdepth 1 --onlyvisible --name dalriren";
            setup.Dispose();
            Ui.PumpUntil(() => Run("xdotool", search) == "");
            // The working directory is root, outside InstallDir, so the process does not run from
            // the folder it must remove.
            using (Process p = Mono(Path.Combine(InstallDir, "Uninstall.exe"), "--uninstall", root))
            {
                // It clicks 제거 시작, then 완료, in the window's bottom right corner.
                string window = "";
                Ui.PumpUntil(() => (window = Run("xdotool", search)) != "");
                string click = "mousemove --window " + window + " 431 286 click 1";
                Run("xdotool", click);
                // The payload is gone once the first click has taken effect.
                Ui.PumpUntil(() => !File.Exists(Path.Combine(InstallDir, "PrireDor.exe")));
                // The deferred step waits 2 seconds; it must not start while the window is open.
                Ui.Pump(3000);
                // Three seconds is longer than the 2-second wait, so Uninstall.exe still being
                // present shows the deferred step has not started.
                Assert.True(File.Exists(Path.Combine(InstallDir, "Uninstall.exe")));
                Run("xdotool", click);
                // The second click closes the window; the process must then exit within 10
                // seconds.
                Assert.True(p.WaitForExit(10000));
            }
            // The folder itself is removed only after the process has exited, so this polls.
            Ui.PumpUntil(() => !Directory.Exists(InstallDir));
        }

        [Fact]
        public void SilentUninstallFromTheInstallFolderRemovesIt()
        {
            InstallWithUninstaller();
            using (Process p = Mono(Path.Combine(InstallDir, "Uninstall.exe"), "--uninstall --quiet", root))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            // Removal finishes after the quiet process exits, so this polls instead of checking
            // once.
            Ui.PumpUntil(() => !Directory.Exists(InstallDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void SafeTargetDirRefusesSystemAndUnrelatedFolders()
        {
            string withApp = Directory.CreateDirectory(Path.Combine(root, "some-app")).FullName;
            File.WriteAllText(Path.Combine(withApp, "PrireDor.exe"), "");
            // Refused: an empty path, a folder unrelated to the app, the file-system root,
            // LocalAppData itself and an empty folder. Accepted: a folder that holds PrireDor.exe,
            // and a path ending in PrireDor even though it does not exist.
            Assert.False(ShopUninstallMeta.IsSafeTargetDir(""));
            Assert.False(ShopUninstallMeta.IsSafeTargetDir("/opt/ab"));
            Assert.False(ShopUninstallMeta.IsSafeTargetDir("/"));
            Assert.False(ShopUninstallMeta.IsSafeTargetDir(LocalAppData));
            Assert.False(ShopUninstallMeta.IsSafeTargetDir(Directory.CreateDirectory(Path.Combine(root, "other-app")).FullName));
            Assert.True(ShopUninstallMeta.IsSafeTargetDir(withApp));
            Assert.True(ShopUninstallMeta.IsSafeTargetDir("/opt/somewhere/PrireDor"));
        }

        [Fact]
        public void InstalledDirectoryComesFromTheRegistryThenTheExeFolderThenLocalAppData()
        {
            Install(InstallDir);
            // With the install present, the registry's InstallLocation comes first.
            Assert.Equal(InstallDir, ShopUninstallMeta.ResolveInstalledDirectory());
            Directory.Delete(InstallDir, true);
            // This folder holds PrireDor.exe, copied in by the test project's reference.
            Assert.Equal(BinDir, ShopUninstallMeta.ResolveInstalledDirectory());

            // A setup in a folder without the app falls back to <LocalAppData>/PrireDor.
            string bare = Directory.CreateDirectory(Path.Combine(root, "bare")).FullName;
            File.Copy(Path.Combine(BinDir, "PrireDorSetup.exe"), Path.Combine(bare, "PrireDorSetup.exe"));
            // A leftover subfolder under LocalAppData/PrireDor. Its removal by the quiet uninstall
            // shows that this fallback folder was the one chosen.
            string fallback = Directory.CreateDirectory(Path.Combine(LocalAppData, "PrireDor", "leftover")).FullName;
            using (Process p = Mono(Path.Combine(bare, "PrireDorSetup.exe"), "--uninstall --quiet", root))
                p.WaitForExit();
            Assert.False(Directory.Exists(fallback));
        }
    }
}
