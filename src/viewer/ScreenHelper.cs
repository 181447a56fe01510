/*
 * Maps a monitor index to that screen's bounds as a left/top/width/height record.
 */
namespace EnvisionViewer
{
    public static class ScreenHelper
    {
        public record MonitorInfo(int Left, int Top, int Width, int Height);

        public static MonitorInfo GetMonitor(int screenNo)
        {
            var screens = System.Windows.Forms.Screen.AllScreens;
            // Out-of-range indexes, such as -1, or 2 with two screens, fall back to the primary
            // screen.
            var screen = screenNo >= 0 && screenNo < screens.Length ? screens[screenNo] : System.Windows.Forms.Screen.PrimaryScreen!;
            var bounds = screen.Bounds;
            return new MonitorInfo(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }
    }
}
