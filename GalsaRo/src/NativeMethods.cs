/*
 * Binds user32's SetProcessDPIAware, which marks the process as system DPI-aware.
 */
using System.Runtime.InteropServices;

namespace GalsaRo
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern bool SetProcessDPIAware();
    }
}
