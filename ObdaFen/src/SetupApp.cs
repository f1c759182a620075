/*
 * Unpacks a zip archive embedded as a manifest resource into a folder the user picks, then can add
 * desktop and Programs-menu shortcuts and write a per-user uninstall entry in the registry.
 * InitializeUi builds the whole window in code. CheckRuntime then reports whether a WebView2
 * runtime seems present, before the user does anything. OnInstallClicked does all the work on the
 * UI thread, pumping messages with DoEvents between entries. After a successful run the same
 * button becomes a finish button, with installCompleted and installedExePath carrying that state
 * from the first click to the second.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObdaFen
{
    /// <summary>
    /// Declares the user32 SetProcessDPIAware import, which marks the process as DPI-aware so
    /// Windows does not bitmap-scale its windows.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool SetProcessDPIAware();
    }

    /// <summary>
    /// Holds both the installer UI and the install logic, so every step below runs on the form's UI
    /// thread and updates its controls directly.
    /// </summary>
    internal sealed class ShopSetupForm : Form
    {
        /// <summary>
        /// Name of the embedded zip resource, supplied by the caller and read only when extraction
        /// starts.
        /// </summary>
        private readonly string resourceName;
        private TextBox txtInstallDir;
        private CheckBox chkDesktop;
        private CheckBox chkStartMenu;
        private CheckBox chkLaunchAfter;
        private ProgressBar progressBar;
        private Label lblProgress;
        private Label lblEnvStatus;
        private Button btnInstall;
        private Button btnBrowse;
        private Button btnCancel;

        /// <summary>
        /// Switches OnInstallClicked from installing to finishing once every step has run without
        /// an uncaught exception.
        /// </summary>
        private bool installCompleted = false;
        /// <summary>
        /// Stays empty until extraction succeeds, so the finish path's File.Exists check is the
        /// only guard before launching it.
        /// </summary>
        private string installedExePath = "";

        /// <summary>
        /// InitializeUi must run first because CheckRuntime writes to lblEnvStatus, which is
        /// created there.
        /// </summary>
        public ShopSetupForm(string resName)
        {
            this.resourceName = resName;
            InitializeUi();
            CheckRuntime();
        }

        private void InitializeUi()
        {
            Text = "dalriren 빠른발주 PC 설치";
            Width = 590;
            Height = 460;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);
            // Reuses the setup executable's own icon; any failure is swallowed and the form keeps
            // the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 88;
            headerPanel.BackColor = Color.FromArgb(15, 23, 42);

            Label lblTitle = new Label();
            lblTitle.Text = "dalriren 빠른발주 PC (GaltaRia Shop)";
            lblTitle.ForeColor = Color.White;
            lblTitle.Font = new Font("Malgun Gothic", 14f, FontStyle.Bold);
            lblTitle.Location = new Point(24, 15);
            lblTitle.AutoSize = true;

            Label lblDesc = new Label();
            lblDesc.Text = "식당·카페·마트 사장님을 위한 초경량 식자재 직영 발주 프로그램";
            lblDesc.ForeColor = Color.FromArgb(243, 115, 33);
            lblDesc.Font = new Font("Malgun Gothic", 9.0f, FontStyle.Bold);
            lblDesc.Location = new Point(24, 46);
            lblDesc.AutoSize = true;

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(lblDesc);
            Controls.Add(headerPanel);

            // Docked Fill so it takes the space between the header and footer; see the
            // BringToFront call at the end of this method.
            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            
            Panel environmentPanel = new Panel();
            environmentPanel.Location = new Point(24, 16);
            environmentPanel.Size = new Size(524, 46);
            environmentPanel.BackColor = Color.White;
            environmentPanel.BorderStyle = BorderStyle.FixedSingle;
            
            lblEnvStatus = new Label();
            lblEnvStatus.Location = new Point(12, 13);
            lblEnvStatus.Size = new Size(500, 22);
            lblEnvStatus.Font = new Font("Malgun Gothic", 9.0f, FontStyle.Bold);
            lblEnvStatus.ForeColor = Color.FromArgb(30, 41, 59);
            lblEnvStatus.Text = "PC 설치 준비 상태 확인 중...";
            
            environmentPanel.Controls.Add(lblEnvStatus);
            contentPanel.Controls.Add(environmentPanel);

            Label lblDirs = new Label();
            lblDirs.Text = "설치 폴더";
            lblDirs.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            lblDirs.ForeColor = Color.FromArgb(15, 23, 42);
            lblDirs.Location = new Point(24, 78);
            lblDirs.AutoSize = true;
            contentPanel.Controls.Add(lblDirs);

            this.txtInstallDir = new TextBox();
            txtInstallDir.Location = new Point(24, 102);
            txtInstallDir.Size = new Size(424, 26);
            txtInstallDir.Font = new Font("Consolas", 9.5f, FontStyle.Regular);
            // Defaults to a per-user folder under LocalApplicationData, which matches the per-user
            // shortcuts and the HKCU uninstall entry written later.
            txtInstallDir.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireDor");
            contentPanel.Controls.Add(txtInstallDir);

            this.btnBrowse = new Button();
            btnBrowse.Text = "찾아보기";
            btnBrowse.Location = new Point(454, 100);
            btnBrowse.Size = new Size(94, 28);
            btnBrowse.FlatStyle = FlatStyle.Flat;
            btnBrowse.BackColor = Color.White;
            btnBrowse.Cursor = Cursors.Hand;
            // The dialog opens at whatever is typed in the box, and cancelling it leaves the text
            // unchanged.
            btnBrowse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.SelectedPath = txtInstallDir.Text;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        txtInstallDir.Text = dlg.SelectedPath;
                    }
                }
            };
            contentPanel.Controls.Add(btnBrowse);

            this.chkDesktop = new CheckBox();
            chkDesktop.Text = "바탕화면에 바로가기 아이콘 생성 (dalriren 빠른발주)";
            chkDesktop.Checked = true;
            chkDesktop.AutoSize = true;
            chkDesktop.Location = new Point(24, 144);
            contentPanel.Controls.Add(chkDesktop);

            this.chkStartMenu = new CheckBox();
            chkStartMenu.Text = "Windows 시작 메뉴 및 설치된 앱 제거 지원 등록";
            chkStartMenu.Checked = true;
            chkStartMenu.AutoSize = true;
            chkStartMenu.Location = new Point(24, 172);
            contentPanel.Controls.Add(chkStartMenu);

            this.chkLaunchAfter = new CheckBox();
            chkLaunchAfter.Text = "설치 완료 후 dalriren 빠른발주 바로 실행";
            chkLaunchAfter.Checked = true;
            chkLaunchAfter.AutoSize = true;
            chkLaunchAfter.Location = new Point(24, 200);
            chkLaunchAfter.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            chkLaunchAfter.ForeColor = Color.FromArgb(243, 115, 33);
            contentPanel.Controls.Add(chkLaunchAfter);

            this.progressBar = new ProgressBar();
            progressBar.Location = new Point(24, 238);
            progressBar.Size = new Size(524, 22);
            contentPanel.Controls.Add(progressBar);

            this.lblProgress = new Label();
            lblProgress.Location = new Point(24, 266);
            lblProgress.Size = new Size(524, 22);
            lblProgress.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Regular);
            lblProgress.ForeColor = Color.FromArgb(71, 85, 105);
            lblProgress.Text = "[설치 시작]을 누르면 약 3초 만에 바탕화면 아이콘까지 바로 설치됩니다.";
            contentPanel.Controls.Add(lblProgress);

            Controls.Add(contentPanel);

            Panel footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 58;
            footerPanel.BackColor = Color.White;

            this.btnCancel = new Button();
            btnCancel.Text = "닫기";
            btnCancel.Location = new Point(334, 11);
            btnCancel.Size = new Size(92, 36);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.BackColor = Color.FromArgb(241, 245, 249);
            btnCancel.Cursor = Cursors.Hand;
            // Disabled during extraction and again after success, so it can only close the form
            // before an install starts or after one fails.
            btnCancel.Click += delegate { Close(); };
            footerPanel.Controls.Add(btnCancel);

            this.btnInstall = new Button();
            btnInstall.Text = "설치 시작 >";
            btnInstall.Location = new Point(436, 11);
            btnInstall.Size = new Size(112, 36);
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.BackColor = Color.FromArgb(243, 115, 33);
            btnInstall.ForeColor = Color.White;
            btnInstall.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            btnInstall.Cursor = Cursors.Hand;
            btnInstall.Click += OnInstallClicked;
            footerPanel.Controls.Add(btnInstall);

            Controls.Add(footerPanel);
            // Docking lays out controls from the back of the z-order to the front, so the Fill
            // panel is brought to the front to be placed last and take only the space the header
            // and footer leave.
            contentPanel.BringToFront();
        }

        /// <summary>
        /// Only changes the status label's text and colour; neither result blocks or alters the
        /// install.
        /// </summary>
        private void CheckRuntime()
        {
            if (DetectWebView2())
            {
                lblEnvStatus.Text = "✅ 이 PC에서 바로 설치하고 사용하실 수 있습니다";
                lblEnvStatus.ForeColor = Color.FromArgb(5, 150, 105);
            }
            else
            {
                lblEnvStatus.Text = "⚠ Windows 기본 화면 구성요소 1회 설치가 필요합니다 (실행 시 안내)";
                lblEnvStatus.ForeColor = Color.FromArgb(217, 119, 6);
            }
        }

        /// <summary>
        /// Returns true if either registry key path, under HKLM or HKCU, exists with a "pv" value,
        /// or if the fixed folder holds at least one subdirectory; any exception ends the check
        /// with false.
        /// </summary>
        private static bool DetectWebView2()
        {
            try
            {
                // The WOW6432Node path is where 32-bit registrations land on 64-bit Windows, so
                // both views are tried.
                string[] hklmPaths = new string[] {
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
                };
                foreach (string p in hklmPaths)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(p, false))
                    {
                        if (key != null && key.GetValue("pv") != null) return true;
                    }
                    using (RegistryKey keyCu = Registry.CurrentUser.OpenSubKey(p, false))
                    {
                        if (keyCu != null && keyCu.GetValue("pv") != null) return true;
                    }
                }
                // Fallback used only when no registry key matched; the path is fixed to the C:
                // drive.
                string msWebView2Path = @"C:\Program Files (x86)\Microsoft\EdgeWebView\Application";
                if (Directory.Exists(msWebView2Path) && Directory.GetDirectories(msWebView2Path).Length > 0)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Serves two roles: the first click installs, and after success the same button closes the
        /// form, optionally launching the installed program.
        /// </summary>
        private void OnInstallClicked(object sender, EventArgs e)
        {
            // Finish mode: launch failures are swallowed so the form still closes.
            if (installCompleted)
            {
                if (chkLaunchAfter.Checked && File.Exists(installedExePath))
                {
                    try { Process.Start(installedExePath); } catch { }
                }
                Close();
                return;
            }

            // A blank folder returns at once, before any control is disabled or anything is
            // written.
            string dest = (txtInstallDir.Text ?? "").Trim();
            if (string.IsNullOrEmpty(dest)) return;

            try
            {
                // Process names here carry no ".exe". Running copies are killed so their files can
                // be overwritten, each given up to 1500 ms to exit; answering No aborts before
                // anything changes, and errors while listing are swallowed so the install goes on.
                Process[] existing = Process.GetProcessesByName("PrireDor");
                if (existing.Length > 0)
                {
                    DialogResult res = MessageBox.Show("실행 중인 dalriren 빠른발주 앱을 종료하고 업데이트할까요?", "종료 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (res != DialogResult.Yes) return;
                    foreach (Process p in existing)
                    {
                        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(1500); } } catch { }
                    }
                }
            }
            catch { }

            // These are disabled before extraction so DoEvents cannot start a second install,
            // change the target folder or close the form mid-run.
            btnInstall.Enabled = false;
            btnBrowse.Enabled = false;
            txtInstallDir.Enabled = false;
            btnCancel.Enabled = false;

            try
            {
                if (!Directory.Exists(dest)) Directory.CreateDirectory(dest);

                // Sums uncompressed entry sizes, later reported as EstimatedSize in kilobytes.
                long totalBytes = 0;
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(resourceName))
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    // Math.Max keeps the progress division below from dividing by zero on an empty
                    // archive.
                    int total = Math.Max(1, zip.Entries.Count);
                    int index = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Zip names use '/', so they are converted and stripped of a leading
                        // separator before being joined to dest; a name still ending in a
                        // separator is a directory entry and is skipped, though it still counts
                        // towards progress.
                        string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                        if (string.IsNullOrEmpty(rel) || rel.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            index++;
                            continue;
                        }
                        string abs = Path.Combine(dest, rel);
                        string parent = Path.GetDirectoryName(abs);
                        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                        lblProgress.Text = "설치 중: " + rel;
                        // Overwrite is true so a reinstall into the same folder replaces existing
                        // files.
                        entry.ExtractToFile(abs, true);
                        totalBytes += entry.Length;
                        index++;
                        // Extraction fills only 0–85 percent, leaving the rest for the later
                        // steps; with 20 entries, after the 10th the bar shows 10*85/20 = 42
                        // through integer division.
                        progressBar.Value = Math.Min(85, (index * 85) / total);
                        // Lets the label and bar repaint between entries; the controls disabled
                        // above keep this from re-entering the handler.
                        Application.DoEvents();
                    }
                }

                // Built from dest rather than looked up in the archive; shortcuts and the
                // finish-mode launch all use this path.
                installedExePath = Path.Combine(dest, "PrireDor.exe");
                string iconPath = Path.Combine(dest, "galtaria-bridge.ico");

                // The running setup copies itself here, and the shortcut and registry entries call
                // it with --uninstall. The copy is skipped when setup already runs from that path,
                // since copying a file onto itself fails; the comparison is case-insensitive on
                // full paths, and other failures are swallowed.
                string uninstallExe = Path.Combine(dest, "Uninstall.exe");
                try
                {
                    string currentSetupPath = Path.GetFullPath(Application.ExecutablePath);
                    if (!string.Equals(currentSetupPath, Path.GetFullPath(uninstallExe), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(currentSetupPath, uninstallExe, true);
                    }
                }
                catch { }

                if (chkDesktop.Checked)
                {
                    string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "dalriren 빠른발주.lnk");
                    ShopUninstallMeta.CreateShortcut(desktopPath, installedExePath, dest, iconPath, "dalriren 빠른발주 PC (식자재 직영 발주)", "");
                }

                if (chkStartMenu.Checked)
                {
                    // Programs is the current user's Start Menu Programs folder. Two shortcuts go
                    // there, and only the second passes --uninstall.
                    string menuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "dalriren 빠른발주");
                    if (!Directory.Exists(menuDir)) Directory.CreateDirectory(menuDir);
                    ShopUninstallMeta.CreateShortcut(Path.Combine(menuDir, "dalriren 빠른발주.lnk"), installedExePath, dest, iconPath, "dalriren 빠른발주 PC", "");
                    ShopUninstallMeta.CreateShortcut(Path.Combine(menuDir, "dalriren 빠른발주 제거.lnk"), uninstallExe, dest, iconPath, "dalriren 빠른발주 PC 제거", "--uninstall");
                }

                try
                {
                    // CreateSubKey opens the key if it exists, so a reinstall overwrites the same
                    // values; any registry failure is swallowed and the install still counts as
                    // complete.
                    using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(ShopUninstallMeta.RegUninstallPath))
                    {
                        if (regKey != null)
                        {
                            // Floors the size at 800 KB: 500,000 bytes gives 488, reported as 800,
                            // while 5,242,880 bytes gives 5120.
                            int sizeKb = Math.Max(800, (int)(totalBytes / 1024));
                            regKey.SetValue("DisplayName", ShopUninstallMeta.DisplayName);
                            regKey.SetValue("DisplayVersion", ShopUninstallMeta.Version);
                            regKey.SetValue("Publisher", "soldero 주식회사 (GaltaRia)");
                            regKey.SetValue("DisplayIcon", iconPath);
                            regKey.SetValue("InstallLocation", dest);
                            // The path is quoted so an install folder containing spaces still
                            // parses as one argument.
                            regKey.SetValue("UninstallString", "\"" + uninstallExe + "\" --uninstall");
                            regKey.SetValue("QuietUninstallString", "\"" + uninstallExe + "\" --uninstall --quiet");
                            regKey.SetValue("URLInfoAbout", "https://www.galtaria.example/seller/studio#shop-app");
                            regKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                            // NoModify and NoRepair set to 1 hide the Modify and Repair actions
                            // for this entry in Windows' installed-apps list.
                            regKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                            regKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                            regKey.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
                        }
                    }
                }
                catch { }

                // Re-enables only the main button, now in finish mode; Close, Browse and the
                // folder box stay disabled so the finished install cannot be redirected.
                progressBar.Value = 100;
                lblProgress.ForeColor = Color.FromArgb(5, 150, 105);
                lblProgress.Text = "✅ 설치 완료! (Windows 설치된 앱에서 언제든 깔끔하게 제거 가능)";
                installCompleted = true;
                btnInstall.Text = "설치 완료";
                btnInstall.Enabled = true;
                btnCancel.Enabled = false;
            }
            catch (Exception ex)
            {
                // Every control disabled for the run is re-enabled so the user can retry; files
                // already extracted stay on disk and are overwritten on the next attempt.
                lblProgress.ForeColor = Color.FromArgb(220, 38, 38);
                lblProgress.Text = "❌ 설치 오류: " + ex.Message;
                btnInstall.Enabled = true;
                btnBrowse.Enabled = true;
                txtInstallDir.Enabled = true;
                btnCancel.Enabled = true;
            }
        }
    }
}
