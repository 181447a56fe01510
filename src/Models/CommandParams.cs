/*
 * Turns a comma-separated parameter string into a CommandParams, first by position and then by
 * tag. Brightness, an optional monitor number and up to three "WxH" forms (image size, image
 * position, final image size) are matched in that fixed order. Every later part is read as a "T:",
 * "R:", "L:" or "F:" tagged value. Parts that fit no slot are skipped, and any field that is not
 * found keeps its default.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EnvisionViewer.Models
{
    /// <summary>
    /// Parsed command parameters
    /// </summary>
    public class CommandParams
    {
        public int Brightness { get; set; } = 0;
        public int? Monitor { get; set; } = null;
        public (int width, int height)? ImageSize { get; set; } = null;
        public (int x, int y)? ImagePosition { get; set; } = null;
        public (int width, int height)? FinalImageSize { get; set; } = null;
        public string? Timestamp { get; set; } = null;
        public int? Rotation { get; set; } = null;
        public int? Layer { get; set; } = null;
        public bool FlipRotate180 { get; set; } = false;
        public bool FlipMirror { get; set; } = false;

        public static CommandParams Parse(string paramsStr)
        {
            // Null, empty or whitespace input gives all defaults: brightness 0 and everything else
            // null or false.
            if (string.IsNullOrWhiteSpace(paramsStr))
                return new CommandParams();

            // Trace: "80,2,1920x1080,-10x0,1280x720,T:42,R:rotate_90,F:M" gives Brightness 80,
            // Monitor 2, ImageSize (1920,1080), ImagePosition (-10,0), FinalImageSize (1280,720),
            // Timestamp "42", Rotation 90 and FlipMirror true.
            var result = new CommandParams();
            var parts = paramsStr.Split(',');
            int idx = 0;

            // 1) Brightness (optional, first parameter)
            if (idx < parts.Length)
            {
                // The first part is always consumed as brightness, even when it is empty or
                // unparseable; in that case brightness stays 0. A decimal is truncated, so "75.9"
                // gives 75.
                if (double.TryParse(parts[idx].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double b))
                    result.Brightness = (int)b;
                idx++;
            }

            // 2) Monitor (optional, integer but NOT a size format like 1920x1080 nor a tagged parameter like T:...)
            if (idx < parts.Length)
            {
                string partTrimmed = parts[idx].Trim();
                bool isSize = Regex.IsMatch(partTrimmed, @"^\d+x\d+$");
                // A second part that is neither "WxH" nor contains ':' takes the monitor slot even
                // if it is not an integer, and Monitor then stays null. So "80,,1920x1080" still
                // reads the size from the third part.
                if (!isSize && !partTrimmed.Contains(':'))
                {
                    if (int.TryParse(partTrimmed, out int mon))
                        result.Monitor = mon;
                    idx++;
                }
            }

            // 3) Image size (optional, e.g. "1920x1080")
            if (idx < parts.Length && TryParseSize(parts[idx].Trim(), out var imgSz))
            {
                result.ImageSize = imgSz;
                idx++;
            }

            // 4) Image position (optional, e.g. "0x0")
            if (idx < parts.Length && TryParsePosition(parts[idx].Trim(), out var imgPos))
            {
                // The position pattern also accepts non-negative pairs. With only two WxH parts,
                // the second one becomes the position, not the final size.
                result.ImagePosition = imgPos;
                idx++;
            }

            // 5) Final image size (optional, e.g. "1920x1080")
            if (idx < parts.Length && TryParseSize(parts[idx].Trim(), out var finalSz))
            {
                result.FinalImageSize = finalSz;
                idx++;
            }

            // --- Remaining optional parameters ---
            while (idx < parts.Length)
            {
                string part = parts[idx].Trim();

                if (part.StartsWith("T:"))
                {
                    // Tag prefixes are case-sensitive, and a repeated tag overwrites the earlier
                    // value. Parts with no recognised tag are ignored.
                    result.Timestamp = part.Substring(2);
                }
                else if (part.StartsWith("R:"))
                {
                    // The value is upper-cased, so "R:rotate_90" works. Any other value leaves
                    // Rotation as it was.
                    string r = part.Substring(2).ToUpper();
                    if (r == "ROTATE_0") result.Rotation = 0;
                    else if (r == "ROTATE_90") result.Rotation = 90;
                    else if (r == "ROTATE_180") result.Rotation = 180;
                    else if (r == "ROTATE_270") result.Rotation = 270;
                }
                else if (part.StartsWith("L:"))
                {
                    if (int.TryParse(part.Substring(2), out int layer))
                        result.Layer = layer;
                }
                else if (part.StartsWith("F:"))
                {
                    // Letters may come in any order, so "F:MR" sets both flags. Each F: part
                    // resets both flags, so only the last one counts.
                    string f = part.Substring(2).ToUpper();
                    result.FlipRotate180 = f.Contains("R");
                    result.FlipMirror = f.Contains("M");
                }

                idx++;
            }

            return result;
        }

        /// <summary>Parse a "WxH" size string</summary>
        private static bool TryParseSize(string s, out (int width, int height) size)
        {
            size = default;
            // Only digits separated by a lowercase 'x' pass. A digit run too large for int makes
            // int.Parse throw OverflowException, which leaves Parse.
            if (!Regex.IsMatch(s, @"^\d+x\d+$")) return false;
            var split = s.Split('x');
            size = (int.Parse(split[0]), int.Parse(split[1]));
            return true;
        }

        /// <summary>Parse a "XxY" position string (may be negative)</summary>
        private static bool TryParsePosition(string s, out (int x, int y) pos)
        {
            pos = default;
            // Same as TryParseSize, except each number may carry a leading minus. For example,
            // "-10x-5" gives (-10, -5).
            if (!Regex.IsMatch(s, @"^-?\d+x-?\d+$")) return false;
            var split = s.Split('x');
            pos = (int.Parse(split[0]), int.Parse(split[1]));
            return true;
        }
    }
}
