/*
 * Starts the WPF viewer from command-line arguments. The first two arguments are the mode and a
 * config path, followed by key/value pairs for the image, rotation and monitor. The config is
 * loaded first, then the monitor is chosen, and the config is rescaled to that monitor's size. The
 * main window is then placed on that monitor, rotated, given any image, shown and maximized, and
 * switched to edit mode if asked.
 */
using System;
using System.Windows;
using EnvisionViewer.Managers;

namespace EnvisionViewer
{
    public class App : System.Windows.Application
    {
        [STAThread]
        public static void Main() => new App().Run();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var window = new MainWindow();

            string imagePath = null;
            string configPath = null;
            string mode = "preview";
            int? rotation = null;
            int screenNo = 0;
            bool screenNoExplicit = false;

            // Mode and config path must both be given; with fewer than two arguments the viewer
            // stays in preview with no config loaded.
            if (e.Args.Length >= 2)
            {
                mode = e.Args[0].ToLower();
                configPath = e.Args[1];
                ConfigManager.LoadConfig(configPath);
            }

            // Parse remaining args: --p, --r, --m
            for (int i = 2; i < e.Args.Length; i += 2)
            {
                // A trailing key with no value is skipped, and unknown keys are ignored. For
                // example, "--m 2" sets monitor 2.
                if (i + 1 < e.Args.Length)
                {
                    string key = e.Args[i].TrimStart('-').ToLower();
                    string value = e.Args[i + 1];

                    if (key == "p") imagePath = value;
                    else if (key == "r") rotation = ParseRotation(value);
                    else if (key == "m")
                    {
                        if (int.TryParse(value, out int monIdx))
                        {
                            screenNo = monIdx;
                            screenNoExplicit = true;
                        }
                    }
                }
            }

            var cfg = ConfigManager.CurrentConfig;
            // The config's ScreenNo is used only when --m is absent. For example, with no --m and
            // cfg.ScreenNo = 1, monitor 1 is used.
            if (!screenNoExplicit && cfg != null)
            {
                screenNo = cfg.ScreenNo;
            }

            // If --m was explicitly provided, store it in the loaded config
            if (screenNoExplicit && cfg != null)
            {
                cfg.ScreenNo = screenNo;
            }

            // Apply screen selection
            var target = ScreenHelper.GetMonitor(screenNo);
            Console.WriteLine($"Target monitor: {target}");

            // Rescaling uses the chosen monitor's pixel size, so it must follow monitor selection.
            ConfigManager.RescaleForResolution(target.Width, target.Height);
            ConfigManager.SetMonitorDimensions(target.Width, target.Height);

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.WindowState = WindowState.Normal;
            window.Left = target.Left;
            window.Top = target.Top;
            window.Width = target.Width;
            window.Height = target.Height;

            // Store target monitor
            window.SetTargetMonitor(target);

            // If no rotation was given and config was loaded, apply default 90
            if (rotation == null && e.Args.Length >= 2)
                rotation = 90;
            // Rotation is 90 when a config was loaded without --r, and 0 when nothing was loaded.
            window.SetRotation(rotation ?? 0);

            if (!string.IsNullOrEmpty(imagePath))
                window.LoadImage(imagePath);

            window.Show();

            // Start maximized to cover the target screen
            window.WindowState = WindowState.Maximized;

            // Create legacy compatibility window
            window.CreateLegacyCompatWindow();

            // Mode was lowercased, so "EDIT" also matches.
            if (mode == "edit")
            {
                if (!string.IsNullOrEmpty(configPath))
                    window.SetConfigPath(configPath);
                window.EnterEditMode();
            }
        }

        /// <summary>
        /// Accepts ROTATE_ names in any case, or a plain integer. For example, " rotate_180 " gives
        /// 180, "45" gives 45, and "abc" gives 0.
        /// </summary>
        private static int ParseRotation(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            value = value.Trim().ToUpper();
            if (value == "ROTATE_0") return 0;
            if (value == "ROTATE_90") return 90;
            if (value == "ROTATE_180") return 180;
            if (value == "ROTATE_270") return 270;
            if (int.TryParse(value, out int deg)) return deg;
            return 0;
        }
    }
}
