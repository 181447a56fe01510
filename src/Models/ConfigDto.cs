/*
 * Declares the JSON shape of the saved calibration. ConfigDto holds the four corner pixels of the
 * output quad, display options and an optional wrap grid. WrapGridDto holds the grid size plus
 * per-point offsets. LocalDateTimeConverter reads and writes the Generated timestamp as plain
 * text. JsonProperty attributes fix the property names, so renaming a C# property keeps the file
 * format.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EnvisionViewer.Models
{
    /// <summary>
    /// Basic point structure (x, y) for JSON serialization.
    /// </summary>
    public class ConfigPointDto
    {
        /// <summary>
        /// These offsets are added to grid point coordinates by MeshUtils and scaled by
        /// ConfigManager.RescaleForResolution.
        /// </summary>
        [JsonProperty("x")]
        public float X { get; set; }
        
        [JsonProperty("y")]
        public float Y { get; set; }
    }

    /// <summary>
    /// Wrap grid configuration: grid size and offset points.
    /// </summary>
    public class WrapGridDto
    {
        [JsonProperty("offsetX")]
        public double OffsetX { get; set; }
        
        [JsonProperty("offsetY")]
        public double OffsetY { get; set; }
        
        [JsonProperty("width")]
        public int Width { get; set; }
        
        [JsonProperty("height")]
        public int Height { get; set; }
        
        [JsonProperty("rows")]
        public int Rows { get; set; }
        
        [JsonProperty("cols")]
        public int Cols { get; set; }
        
        /// <summary>
        /// Keys are the decimal index of a grid point in row-major order, with Cols + 1 points per
        /// row. With 4 columns, key "6" is row 1, column 1. MeshUtils skips keys that are not
        /// integers.
        /// </summary>
        [JsonProperty("offsetPoints")]
        public Dictionary<string, ConfigPointDto> OffsetPoints { get; set; } = new();
    }

    /// <summary>
    /// Monitor configuration using direct 4-corner perspective warping.
    /// </summary>
    public class ConfigDto
    {
        /// <summary>
        /// MeshUtils reads point 0 as the top-left, 1 as the top-right, 2 as the bottom-left and 3
        /// as the bottom-right corner of the target quad.
        /// </summary>
        [JsonProperty("point_0_X")]
        public int Point_0_X { get; set; }
        
        [JsonProperty("point_1_X")]
        public int Point_1_X { get; set; }
        
        [JsonProperty("point_2_X")]
        public int Point_2_X { get; set; }
        
        [JsonProperty("point_3_X")]
        public int Point_3_X { get; set; }
        
        [JsonProperty("point_0_Y")]
        public int Point_0_Y { get; set; }
        
        [JsonProperty("point_1_Y")]
        public int Point_1_Y { get; set; }
        
        [JsonProperty("point_2_Y")]
        public int Point_2_Y { get; set; }
        
        [JsonProperty("point_3_Y")]
        public int Point_3_Y { get; set; }

        [JsonProperty("screenNo")]
        public int ScreenNo { get; set; }

        [JsonProperty("offsetMM")]
        public double OffsetMM { get; set; }

        [JsonProperty("rotation")]
        public int Rotation { get; set; }

        [JsonProperty("offsetX")]
        public int OffsetX { get; set; }

        [JsonProperty("offsetY")]
        public int OffsetY { get; set; }

        [JsonProperty("flipH")]
        public bool FlipH { get; set; }

        [JsonProperty("flipV")]
        public bool FlipV { get; set; }

        [JsonProperty("wrapGrid")]
        public WrapGridDto? WrapGrid { get; set; }

        /// <summary>
        /// Text such as "1920x1080". ConfigManager parses it to decide whether coordinates need
        /// rescaling, and replaces it after rescaling or saving.
        /// </summary>
        [JsonProperty("calibratedResolution")]
        public string? CalibratedResolution { get; set; }

        [JsonProperty("generated")]
        [JsonConverter(typeof(LocalDateTimeConverter))]
        public DateTime? Generated { get; set; }

        /// <summary>
        /// The initializer keeps 2 when the JSON has no "version" property.
        /// </summary>
        [JsonProperty("version")]
        public int Version { get; set; } = 2;
    }

    /// <summary>
    /// Custom JSON converter to serialize DateTime as "yyyy-MM-dd HH:mm:ss" instead of ISO 8601 with T and Z.
    /// </summary>
    public class LocalDateTimeConverter : JsonConverter<DateTime?>
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss";

        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (value.HasValue)
            {
                // The text carries no time-zone information, so reading it back gives a DateTime
                // whose kind is unspecified.
                writer.WriteValue(value.Value.ToString(Format));
            }
            else
            {
                writer.WriteNull();
            }
        }

        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null maps to null.
            if (reader.Value == null) return null;
            
            // Text that does not parse becomes null instead of throwing, so a bad timestamp does
            // not stop the rest of the config from loading.
            if (DateTime.TryParse(reader.Value.ToString(), out DateTime result))
            {
                return result;
            }
            return null;
        }
    }
}
