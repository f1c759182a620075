/*
 * Removes an installed PrireDor app and serves as the setup program's entry point. Main reads the
 * command-line switches and picks one of four paths: check the embedded zip payload, run a silent
 * uninstall, show ShopUninstallForm, or run ShopSetupForm. Uninstalling resolves the install
 * folder first and then hands it to ExecuteUninstall, which stops the app, removes shortcuts and
 * the registry entry, and deletes files. The folder is checked by IsSafeTargetDir before any
 * recursive delete. If the uninstaller runs from inside the folder it removes, deleting its own
 * exe is left to a cmd process that starts when this process exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObdaFen
{
    /// <summary>
    /// Holds the uninstall registry path and display constants, plus the shortcut, folder-lookup
    /// and uninstall helpers shared by Main and ShopUninstallForm.
    /// </summary>
    internal static class ShopUninstallMeta
    {
        /// <summary>
        /// HKCU key for the uninstall entry; ResolveInstalledDirectory reads InstallLocation from
        /// it and ExecuteUninstall deletes the whole key.
        /// </summary>
        public const string RegUninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PrireDor";
        public const string DisplayName = "dalriren 빠른발주 PC (GaltaRia Shop)";
        public const string Version = "1.4.0";
        public const string Publisher = "예시 주식회사 (GaltaRia)";

        /// <summary>
        /// Builds a .lnk file through late-bound COM on WScript.Shell, so no interop assembly is
        /// referenced; any failure is swallowed and no shortcut is written.
        /// </summary>
        public static void CreateShortcut(string lnkPath, string targetPath, string workingDir, string iconPath, string desc, string arguments)
        {
            try
            {
                var wshType = Type.GetTypeFromProgID("WScript.Shell");
                // On a machine where the WScript.Shell ProgID is not registered, no shortcut is
                // made and no error is raised.
                if (wshType == null) return;
                var wsh = Activator.CreateInstance(wshType);
                var shortcut = wshType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lnkPath });
                var shortcutType = shortcut.GetType();
                shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { targetPath });
                shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workingDir });
                shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { desc });
                // Arguments is set only when non-empty, so the shortcut otherwise starts the
                // target with no arguments.
                if (!String.IsNullOrEmpty(arguments))
                {
                    shortcutType.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { arguments });
                }
                if (File.Exists(iconPath))
                {
                    // The ",0" suffix picks the first icon in the file; a missing icon file leaves
                    // the shell's default icon.
                    shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { iconPath + ",0" });
                }
                shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                // Both COM objects are released only on the success path; an exception before this
                // point skips the releases.
                Marshal.FinalReleaseComObject(shortcut);
                Marshal.FinalReleaseComObject(wsh);
            }
            catch { }
        }

        /// <summary>
        /// Lookup order: InstallLocation from the HKCU uninstall key if that folder exists, then
        /// this exe's own folder if it holds an app executable, then the default
        /// LocalAppData\PrireDor path. The last result may not exist.
        /// </summary>
        public static string ResolveInstalledDirectory()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegUninstallPath, false))
                {
                    if (key != null)
                    {
                        object loc = key.GetValue("InstallLocation");
                        if (loc != null && Directory.Exists(loc.ToString()))
                        {
                            return loc.ToString();
                        }
                    }
                }
            }
            catch { }

            // BaseDirectory ends with a backslash, so it is trimmed to match the form of the other
            // two results.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (File.Exists(Path.Combine(baseDir, "PrireDor.exe")) || File.Exists(Path.Combine(baseDir, "Uninstall.exe")))
            {
                return baseDir;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireDor");
        }

        /// <summary>
        /// Guard for every recursive delete in ExecuteUninstall; it returns false on null, empty,
        /// unresolvable or overly broad paths.
        /// </summary>
        public static bool IsSafeTargetDir(string dir)
        {
            if (String.IsNullOrEmpty(dir)) return false;
            try
            {
                string full = Path.GetFullPath(dir).TrimEnd('\\');
                // Rejects very short paths: "C:\Apps" is 7 characters and fails, while
                // "D:\PrireDor" is 11 and passes to the next checks.
                if (full.Length < 10) return false;
                string root = Path.GetPathRoot(full).TrimEnd('\\');
                // After trimming, a drive root such as "C:\" becomes "C:", which equals its
                // trimmed root and is rejected.
                if (String.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return false;
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\');
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\');
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
                // Only exact matches with these system folders are rejected; their subfolders,
                // such as LocalAppData\PrireDor, still reach the final check.
                if (String.Equals(full, localApp, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(full, programFiles, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(full, winDir, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // The folder must contain one of the app's executables or have "PrireDor" in its
                // path. This keeps recursive deletes away from unrelated folders.
                return File.Exists(Path.Combine(full, "Uninstall.exe")) ||
                       File.Exists(Path.Combine(full, "PrireDor.exe")) ||
                       full.IndexOf("PrireDor", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Steps run in order: kill the app, delete shortcuts, delete the registry key, clear the
        /// folder, optionally remove user data, then handle the uninstaller's own exe. Each step
        /// has its own catch, so a failed step is skipped and true is still returned. False comes
        /// only from an exception outside those catches, with its message in errorMsg.
        /// </summary>
        public static bool ExecuteUninstall(string targetDir, bool removeUserData, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                try
                {
                    // Running instances are killed first so their files are not locked during the
                    // deletes; each one gets up to 2000 ms to exit.
                    var procs = Process.GetProcessesByName("PrireDor");
                    for (int i = 0; i < procs.Length; i++)
                    {
                        if (!procs[i].HasExited)
                        {
                            procs[i].Kill();
                            procs[i].WaitForExit(2000);
                        }
                    }
                }
                catch { }

                try
                {
                    // Shortcut names are fixed here and must match the names used when the
                    // shortcuts were created, or the shortcuts are left behind.
                    string deskLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "dalriren 빠른발주.lnk");
                    if (File.Exists(deskLnk)) File.Delete(deskLnk);
                }
                catch { }
                try
                {
                    string smDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "dalriren 빠른발주");
                    if (Directory.Exists(smDir)) Directory.Delete(smDir, true);
                }
                catch { }
                try
                {
                    // Passing false means a missing key raises no error, so repeated uninstalls go
                    // through this step quietly.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RegUninstallPath, false);
                }
                catch { }

                // The running exe cannot delete itself, so its full path is compared below and
                // that file is skipped.
                string selfExe = Path.GetFullPath(Application.ExecutablePath);
                if (IsSafeTargetDir(targetDir) && Directory.Exists(targetDir))
                {
                    // Top-level files are deleted one by one, so a locked file stays in place
                    // without stopping the others.
                    foreach (string file in Directory.GetFiles(targetDir))
                    {
                        if (!String.Equals(Path.GetFullPath(file), selfExe, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(file); } catch { }
                        }
                    }
                    foreach (string sub in Directory.GetDirectories(targetDir))
                    {
                        string name = Path.GetFileName(sub);
                        // When user data is kept, the WebView2Profile subfolder survives, so the
                        // browser profile data it holds stays.
                        if (!removeUserData && String.Equals(name, "WebView2Profile", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        try { Directory.Delete(sub, true); } catch { }
                    }
                }

                // Also clears the default LocalAppData\PrireDor folder when the install lives
                // elsewhere; the path comparison stops a second delete of the folder that was
                // already cleared.
                if (removeUserData)
                {
                    try
                    {
                        string localAppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireDor");
                        if (Directory.Exists(localAppDir) &&
                            !String.Equals(Path.GetFullPath(localAppDir).TrimEnd('\\'), Path.GetFullPath(targetDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        {
                            Directory.Delete(localAppDir, true);
                        }
                    }
                    catch { }
                }

                string uninstallExePath = Path.Combine(targetDir, "Uninstall.exe");
                // True when this uninstaller runs from the install folder itself, as an
                // Uninstall.exe inside it would.
                bool selfInTarget = String.Equals(Path.GetDirectoryName(selfExe).TrimEnd('\\'), Path.GetFullPath(targetDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                if (selfInTarget && IsSafeTargetDir(targetDir))
                {
                    // "ping -n 3" pauses about two seconds so this process can finish exiting
                    // before the delete. With user data removed, "rd /s /q" drops the whole
                    // folder. Otherwise "rmdir" without /s removes it only if empty, so a kept
                    // WebView2Profile keeps the folder.
                    string cmd = removeUserData
                        ? String.Format("/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{0}\" & rd /s /q \"{1}\"", selfExe, targetDir)
                        : String.Format("/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{0}\" & rmdir \"{1}\"", selfExe, targetDir);
                    var psi = new ProcessStartInfo();
                    psi.FileName = "cmd.exe";
                    psi.Arguments = cmd;
                    // The working directory is set outside targetDir, because a folder that is
                    // cmd's current directory cannot be removed.
                    psi.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    // cmd starts only when this process exits, so its wait and deletes cannot run
                    // while the uninstall window is still open.
                    AppDomain.CurrentDomain.ProcessExit += delegate { Process.Start(psi); };
                }
                else if (File.Exists(uninstallExePath))
                {
                    // When the uninstaller runs from somewhere else, the Uninstall.exe in the
                    // target folder is deleted directly.
                    try { File.Delete(uninstallExePath); } catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Manifest resource name of the zip payload, used both by the verify check and by
        /// ShopSetupForm.
        /// </summary>
        private const string ResourceName = "PrireDor.payload.zip";

        [STAThread]
        private static int Main(string[] args)
        {
            // Switches are matched case-insensitively and in any order; unknown arguments are
            // ignored.
            bool verifyOnly = false;
            bool uninstallMode = false;
            bool silentQuiet = false;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (String.Equals(args[i], "--verify", StringComparison.OrdinalIgnoreCase))
                    {
                        verifyOnly = true;
                    }
                    else if (String.Equals(args[i], "--uninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        uninstallMode = true;
                    }
                    else if (String.Equals(args[i], "--quiet", StringComparison.OrdinalIgnoreCase) ||
                             String.Equals(args[i], "/S", StringComparison.OrdinalIgnoreCase))
                    {
                        silentQuiet = true;
                    }
                }
            }

            // --verify takes precedence over every other switch and returns the check's exit code
            // without any UI.
            if (verifyOnly)
            {
                return VerifyEmbeddedPackage();
            }

            // Silent uninstall needs both --uninstall and --quiet (or /S). It always removes user
            // data, shows no window, and exits with 0 on success or 1 on failure.
            if (uninstallMode && silentQuiet)
            {
                string targetDir = ShopUninstallMeta.ResolveInstalledDirectory();
                string errLog;
                if (!ShopUninstallMeta.ExecuteUninstall(targetDir, true, out errLog))
                {
                    return 1;
                }
                return 0;
            }

            // DPI awareness is set before any window exists; a failure, for example when the
            // native call is unavailable, is ignored.
            try
            {
                NativeMethods.SetProcessDPIAware();
            }
            catch { }
            Application.EnableVisualStyles();
            // SetCompatibleTextRenderingDefault must run before the first window is created, which
            // is why both settings come before either form.
            Application.SetCompatibleTextRenderingDefault(false);

            // --uninstall without a quiet switch opens the interactive dialog instead.
            if (uninstallMode)
            {
                using (var uform = new ShopUninstallForm())
                {
                    Application.Run(uform);
                }
                return 0;
            }

            using (var form = new ShopSetupForm(ResourceName))
            {
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Exit code 0 means every required file is in the zip and no forbidden file is. Exit code
        /// 1 is returned at the first failure, and the reason goes to standard error.
        /// </summary>
        private static int VerifyEmbeddedPackage()
        {
            string[] required = new string[]
            {
                "PrireDor.exe",
                "galtaria-bridge.ico",
                "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll",
                "WebView2Loader.dll"
            };
            string[] forbidden = new string[]
            {
                ".env.bridge.local",
                ".env.local"
            };
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        Console.Error.WriteLine("[FAIL] Embedded resource not found: " + ResourceName);
                        return 1;
                    }
                    using (ZipArchive archive = new ZipArchive(s, ZipArchiveMode.Read))
                    {
                        HashSet<string> entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Entry paths are given forward slashes and no leading slash. Names
                            // are matched case-insensitively against bare file names, so only
                            // root-level entries count: "bin/PrireDor.exe" would not satisfy
                            // "PrireDor.exe".
                            string fn = entry.FullName.Replace('\\', '/').TrimStart('/');
                            entryNames.Add(fn);
                        }
                        for (int i = 0; i < required.Length; i++)
                        {
                            if (!entryNames.Contains(required[i]))
                            {
                                Console.Error.WriteLine("[FAIL] Missing required payload file: " + required[i]);
                                return 1;
                            }
                        }
                        // The forbidden names are matched only at the archive root as well, so a
                        // copy in a subfolder is not detected.
                        for (int i = 0; i < forbidden.Length; i++)
                        {
                            if (entryNames.Contains(forbidden[i]))
                            {
                                Console.Error.WriteLine("[FAIL] Forbidden secret file present: " + forbidden[i]);
                                return 1;
                            }
                        }
                        Console.WriteLine("[OK] Embedded PrireDor payload verified. Entries: " + entryNames.Count);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[FAIL] Verify exception: " + ex.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// Interactive uninstall dialog; the folder is resolved once at construction, shown to the
    /// user, and passed unchanged to ExecuteUninstall.
    /// </summary>
    internal sealed class ShopUninstallForm : Form
    {
        private readonly string targetDir;
        private CheckBox chkRemoveUserData;
        private Label lblStatus;
        private Button btnUninstall;
        private Button btnCancel;
        /// <summary>
        /// Set after a successful uninstall; the same button then acts as a close button.
        /// </summary>
        private bool finished;

        public ShopUninstallForm()
        {
            targetDir = ShopUninstallMeta.ResolveInstalledDirectory();
            this.Text = "dalriren 빠른발주 PC 제거";
            this.Width = 520;
            this.Height = 340;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 80;
            header.BackColor = Color.FromArgb(15, 23, 42);

            Label title = new Label();
            title.Text = "dalriren 빠른발주 PC 제거";
            title.ForeColor = Color.White;
            title.Font = new Font("Malgun Gothic", 14f, FontStyle.Bold);
            title.Location = new Point(22, 14);
            title.AutoSize = true;

            Label subTitle = new Label();
            subTitle.Text = "프로그램과 바탕화면 · 시작메뉴 바로가기를 PC에서 깔끔하게 제거합니다.";
            subTitle.ForeColor = Color.FromArgb(203, 213, 225);
            subTitle.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Regular);
            subTitle.Location = new Point(22, 46);
            subTitle.AutoSize = true;

            header.Controls.Add(title);
            header.Controls.Add(subTitle);
            this.Controls.Add(header);

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;

            Label targetLbl = new Label();
            targetLbl.Text = "제거 위치: " + targetDir;
            targetLbl.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            targetLbl.ForeColor = Color.FromArgb(30, 41, 59);
            targetLbl.Location = new Point(22, 20);
            targetLbl.Size = new Size(460, 36);
            body.Controls.Add(targetLbl);

            chkRemoveUserData = new CheckBox();
            chkRemoveUserData.Text = "로그인 정보 및 임시 데이터도 함께 깨끗이 삭제";
            // Checked by default, so the dialog removes user data unless the user opts out,
            // matching the silent path.
            chkRemoveUserData.Checked = true;
            chkRemoveUserData.Location = new Point(22, 64);
            chkRemoveUserData.Size = new Size(460, 28);
            body.Controls.Add(chkRemoveUserData);

            lblStatus = new Label();
            lblStatus.Text = "[제거 시작] 버튼을 누르면 즉시 제거를 진행합니다.";
            lblStatus.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatus.Location = new Point(22, 108);
            lblStatus.Size = new Size(460, 44);
            body.Controls.Add(lblStatus);

            this.Controls.Add(body);

            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 58;
            footer.BackColor = Color.White;

            btnCancel = new Button();
            btnCancel.Text = "취소";
            btnCancel.Location = new Point(276, 11);
            btnCancel.Size = new Size(92, 36);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.BackColor = Color.FromArgb(241, 245, 249);
            btnCancel.Cursor = Cursors.Hand;
            // Cancel closes the dialog before anything is deleted; it is disabled while the
            // uninstall runs.
            btnCancel.Click += delegate { this.Close(); };
            footer.Controls.Add(btnCancel);

            btnUninstall = new Button();
            btnUninstall.Text = "제거 시작";
            btnUninstall.Location = new Point(378, 11);
            btnUninstall.Size = new Size(106, 36);
            btnUninstall.FlatStyle = FlatStyle.Flat;
            btnUninstall.FlatAppearance.BorderSize = 0;
            btnUninstall.BackColor = Color.FromArgb(220, 38, 38);
            btnUninstall.ForeColor = Color.White;
            btnUninstall.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            btnUninstall.Cursor = Cursors.Hand;
            btnUninstall.Click += OnUninstallClick;
            footer.Controls.Add(btnUninstall);

            this.Controls.Add(footer);
            // Docked controls are laid out in reverse z-order, so bringing the Fill panel to the
            // front makes it take only the space left by the header and footer.
            body.BringToFront();
        }

        /// <summary>
        /// The uninstall runs on the UI thread, so the window does not respond until
        /// ExecuteUninstall returns.
        /// </summary>
        private void OnUninstallClick(object sender, EventArgs e)
        {
            if (finished)
            {
                Close();
                return;
            }
            // Controls are disabled first so a second click or a change to the checkbox cannot
            // happen mid-uninstall.
            btnUninstall.Enabled = false;
            btnCancel.Enabled = false;
            chkRemoveUserData.Enabled = false;
            lblStatus.Text = "실행 중인 프로그램을 종료하고 깔끔하게 제거하는 중입니다...";
            // DoEvents lets the new status text paint before the blocking uninstall call starts.
            Application.DoEvents();

            string err;
            if (ShopUninstallMeta.ExecuteUninstall(targetDir, chkRemoveUserData.Checked, out err))
            {
                finished = true;
                lblStatus.ForeColor = Color.FromArgb(5, 150, 105);
                lblStatus.Text = "✅ dalriren 빠른발주 PC가 깔끔하게 제거되었습니다. [완료] 버튼을 눌러 닫아 주세요.";
                btnUninstall.BackColor = Color.FromArgb(15, 23, 42);
                btnUninstall.Text = "완료";
                btnUninstall.Enabled = true;
            }
            else
            {
                // On failure all controls are re-enabled, so the user can change the option and
                // try again or cancel.
                lblStatus.ForeColor = Color.FromArgb(220, 38, 38);
                lblStatus.Text = "❌ 제거 중 오류: " + err;
                btnUninstall.Enabled = true;
                btnCancel.Enabled = true;
                chkRemoveUserData.Enabled = true;
            }
        }
    }
}
