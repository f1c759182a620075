/*
 * Starts the desktop shop window as one instance per logon session. A named mutex decides whether
 * this process is the first. A later launch instead signals a named auto-reset event, so the
 * running instance brings its window back, and then it exits. Unhandled UI-thread and background
 * exceptions are appended to a crash log before the main form runs. The --tray or -tray argument
 * makes the form start hidden in the tray.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GalsaRo
{
    internal static class Program
    {
        /// <summary>
        /// Both names use the Local\ prefix, so the instance check and the wake signal only reach
        /// processes in the same logon session. The form creates the event under the same name it
        /// is passed below.
        /// </summary>
        private const string MutexName = "Local\\PrireDorSingleton_v1";
        private const string WakeEventName = "Local\\PrireDorWakeEvent_v1";

        [STAThread]
        private static void Main(string[] args)
        {
            // UI 스레드 예외가 발생해도 프로세스가 즉시 죽지 않고 WinForms가 예외 창을 표시하도록 한다.
            // 그래도 창이 닫혀 버린 케이스를 디버깅하려면 crash.log 가 필요하다.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Both handlers only log. Because CatchException is set above, a UI-thread exception
            // goes to ThreadException, and exceptions on other threads still reach
            // UnhandledException.
            Application.ThreadException += (sender, ev) => WriteCrashLog("ThreadException", ev != null ? ev.Exception : null);
            AppDomain.CurrentDomain.UnhandledException += (sender, ev) => WriteCrashLog("UnhandledException", ev != null ? ev.ExceptionObject as Exception : null);

            // 디스플레이 배율(125%, 150% ...)이 걸려 있어도 흐릿하게 늘어나지 않도록
            // 시작할 때 한 번 DPI 인식을 켠다.
            try { NativeMethods.SetProcessDPIAware(); } catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // initiallyOwned is true, so the first instance owns the mutex until this using block
            // ends after Application.Run returns. createdNew comes back false when another process
            // already made it.
            using (Mutex singleton = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    try
                    {
                        // OpenExisting throws if the event does not exist yet, for example while
                        // the first instance is still building its form. That case falls back to
                        // the message box.
                        using (EventWaitHandle wake = EventWaitHandle.OpenExisting(WakeEventName))
                            wake.Set();
                    }
                    catch
                    {
                        MessageBox.Show(
                            "마음픽 빠른발주 PC 앱이 이미 실행 중입니다.\n오른쪽 아래 시스템 트레이 아이콘을 확인해 주세요.",
                            "마음픽 빠른발주",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    return;
                }

                bool startHidden = false;
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        // Any argument matching either spelling, ignoring case, sets the flag. All
                        // other arguments are ignored.
                        if (string.Equals(args[i], "--tray", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(args[i], "-tray", StringComparison.OrdinalIgnoreCase))
                            startHidden = true;
                    }
                }

                // The form opens or creates the wake event under this name, which pairs it with
                // the Set done by later launches above.
                using (ShopMainForm form = new ShopMainForm(startHidden, WakeEventName))
                {
                    Application.Run(form);
                }
            }
        }

        // UI 스레드/일반 예외 발생 시 %LOCALAPPDATA%\PrireDor\crash.log 에 스택을 남긴다.
        // (창이 사라진 뒤에도 크래시 원인을 추적할 수 있게 하기 위함)
        private static void WriteCrashLog(string kind, Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireDor");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "crash.log");
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Each record is one line: local timestamp, handler kind, then the full exception
                // text. A placeholder is written when ExceptionObject is not an Exception and the
                // cast gives null.
                string body = string.Format("[{0}] [{1}] {2}\r\n", stamp, kind, ex != null ? ex.ToString() : "(null exception)");
                // UTF-8 without a byte-order mark, so repeated appends never put a BOM inside the
                // file. Any failure is swallowed so logging cannot raise a second exception.
                File.AppendAllText(path, body, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
