/*
 * Holds one process-wide configuration in static state. LoadConfig reads a JSON file into
 * CurrentConfig and falls back to a default 4x4 grid when the file is absent or unreadable.
 * RescaleForResolution scales the stored pixel coordinates to a new screen size, and SaveConfig
 * writes the config back as indented JSON. SetMonitorDimensions only records a size that
 * SaveConfig later stamps into CalibratedResolution, so it has to be called before saving for that
 * stamp to happen. Load and save failures are shown in a MessageBox and are not thrown to the
 * caller.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Windows;
using EnvisionViewer.Models;

namespace EnvisionViewer.Managers
{
    public static class ConfigManager
    {
        /// <summary>
        /// Null until LoadConfig runs. RescaleForResolution and SaveConfig return without doing
        /// anything while it is null.
        /// </summary>
        public static ConfigDto? CurrentConfig { get; private set; }
        public static string? CurrentConfigPath { get; private set; }
        /// <summary>
        /// Zero means "not set". SaveConfig overwrites CalibratedResolution only when both
        /// dimensions are positive.
        /// </summary>
        private static int _monitorWidth = 0;
        private static int _monitorHeight = 0;

        public static void SetMonitorDimensions(int width, int height)
        {
            _monitorWidth = width;
            _monitorHeight = height;
        }

        public static void LoadConfig(string configPath)
        {
            // The path is recorded before any check, so it holds the last requested file even when
            // the default config is used instead.
            CurrentConfigPath = configPath;
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    CurrentConfig = JsonConvert.DeserializeObject<ConfigDto>(json);
                }
                catch (Exception ex)
                {
                    // Read and parse errors are reported to the user and replaced by the default
                    // config, so LoadConfig does not throw for them.
                    MessageBox.Show($"Failed to load config from {configPath}:\n{ex.Message}");
                    CurrentConfig = CreateDefaultConfig();
                }
            }
            else
            {
                CurrentConfig = CreateDefaultConfig();
            }
        }

        /// <summary>
        /// Rescales config coordinates if running at a different resolution than calibrated.
        /// </summary>
        public static void RescaleForResolution(int currentWidth, int currentHeight)
        {
            // Each guard below leaves the config untouched: no config, a missing or malformed
            // resolution string, non-positive values, or a resolution that already matches. The
            // split is on lowercase 'x' only, so "1920X1080" yields one part and returns.
            if (CurrentConfig == null) return;
            
            string? calibratedRes = CurrentConfig.CalibratedResolution;
            if (string.IsNullOrEmpty(calibratedRes)) return;
            
            // Parse calibrated resolution (e.g. "1920x1080")
            var parts = calibratedRes.Split('x');
            if (parts.Length != 2) return;
            
            if (!int.TryParse(parts[0], out int calibW) || !int.TryParse(parts[1], out int calibH))
                return;
            
            if (calibW <= 0 || calibH <= 0) return;
            
            // Check if rescaling is needed
            if (calibW == currentWidth && calibH == currentHeight)
                return;
            
            // Calculate scale factors
            double scaleX = (double)currentWidth / calibW;
            // Example: calibrated 1920x1080 and current 2560x1440 give scaleX = scaleY ≈ 1.333. A
            // corner at (960, 540) then becomes (1280, 720), rounded to whole pixels.
            double scaleY = (double)currentHeight / calibH;
            
            // Rescale monitor points
            CurrentConfig.Point_0_X = (int)Math.Round(CurrentConfig.Point_0_X * scaleX);
            CurrentConfig.Point_0_Y = (int)Math.Round(CurrentConfig.Point_0_Y * scaleY);
            CurrentConfig.Point_1_X = (int)Math.Round(CurrentConfig.Point_1_X * scaleX);
            CurrentConfig.Point_1_Y = (int)Math.Round(CurrentConfig.Point_1_Y * scaleY);
            CurrentConfig.Point_2_X = (int)Math.Round(CurrentConfig.Point_2_X * scaleX);
            CurrentConfig.Point_2_Y = (int)Math.Round(CurrentConfig.Point_2_Y * scaleY);
            CurrentConfig.Point_3_X = (int)Math.Round(CurrentConfig.Point_3_X * scaleX);
            CurrentConfig.Point_3_Y = (int)Math.Round(CurrentConfig.Point_3_Y * scaleY);
            
            // Rescale wrap grid offset points
            if (CurrentConfig.WrapGrid?.OffsetPoints != null)
            {
                foreach (var key in CurrentConfig.WrapGrid.OffsetPoints.Keys)
                {
                    // ConfigPointDto is a class, so setting pt's X and Y changes the stored entry
                    // in place. The dictionary itself is not modified, which keeps the Keys
                    // enumeration valid. Offsets stay fractional, unlike the rounded corner
                    // points.
                    var pt = CurrentConfig.WrapGrid.OffsetPoints[key];
                    pt.X = (float)(pt.X * scaleX);
                    pt.Y = (float)(pt.Y * scaleY);
                }
            }
            
            // Update calibrated resolution to current
            CurrentConfig.CalibratedResolution = $"{currentWidth}x{currentHeight}";
        }

        /// <summary>
        /// The default is version 2 with a 4x4 wrap grid and no offsets. Every corner point is left
        /// at int's default of 0.
        /// </summary>
        private static ConfigDto CreateDefaultConfig()
        {
            return new ConfigDto
            {
                Version = 2,
                WrapGrid = new WrapGridDto
                {
                    Cols = 4,
                    Rows = 4,
                    OffsetPoints = new System.Collections.Generic.Dictionary<string, ConfigPointDto>()
                }
            };
        }

        public static void SaveConfig(string configPath)
        {
            if (CurrentConfig == null) return;
            try
            {
                // Update timestamp
                CurrentConfig.Generated = DateTime.Now;
                
                // Ensure resolution is up to date
                if (_monitorWidth > 0 && _monitorHeight > 0)
                {
                    // The resolution stamp comes from SetMonitorDimensions and overrides any value
                    // written by RescaleForResolution. Generated is set to local time just before
                    // this.
                    CurrentConfig.CalibratedResolution = $"{_monitorWidth}x{_monitorHeight}";
                }

                string json = JsonConvert.SerializeObject(CurrentConfig, Newtonsoft.Json.Formatting.Indented);
                // Writes to the path argument, not to CurrentConfigPath, and overwrites any
                // existing file.
                File.WriteAllText(configPath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save config to {configPath}:\n{ex.Message}");
            }
        }
    }
}
