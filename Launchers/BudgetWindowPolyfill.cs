// The two .NET Core Windows Forms members ApplicationConfiguration calls that net48 and the Polyfill package lack.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        DpiUnaware = 0,
        SystemAware = 1,
    }

    internal static class BudgetWindowPolyfill
    {
        extension(Application)
        {
            // Must run before any window is created. On Windows a system-aware process is what SetProcessDPIAware
            // gives; Mono's X11 windows have no DPI awareness setting, so there it reports false, as .NET does when
            // the mode cannot be set.
            public static bool SetHighDpiMode(HighDpiMode mode) =>
                mode == HighDpiMode.SystemAware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
    }
}
