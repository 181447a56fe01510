/*
 * Checks that Newtonsoft.Json maps the calibration JSON keys onto ConfigDto. These cover four
 * corner points, the screen number, a wrap grid whose offsets are keyed by point index as strings,
 * and the resolution text. The test also checks that the generated timestamp is written back in
 * the same space-separated date and time text it was read from.
 */
using EnvisionViewer.Models;
using Newtonsoft.Json;
using Xunit;

namespace EnvisionViewer.Tests
{
    public class ConfigDtoTests
    {
        /// <summary>
        /// Offset keys are strings, and their values may be fractional or negative.
        /// </summary>
        private const string Json = @"{
            ""point_0_X"": 10, ""point_0_Y"": 20,
            ""point_1_X"": 1900, ""point_1_Y"": 15,
            ""point_2_X"": 5, ""point_2_Y"": 1070,
            ""point_3_X"": 1910, ""point_3_Y"": 1075,
            ""screenNo"": 1,
            ""wrapGrid"": { ""rows"": 3, ""cols"": 5, ""offsetPoints"": { ""7"": { ""x"": 2.5, ""y"": -4 } } },
            ""calibratedResolution"": ""1920x1080"",
            ""generated"": ""2024-05-01 10:20:30""
        }";

        [Fact]
        public void Config_ReadsFieldsAndWritesGeneratedBack()
        {
            var config = JsonConvert.DeserializeObject<ConfigDto>(Json)!;

            Assert.Equal((10, 20), (config.Point_0_X, config.Point_0_Y));
            Assert.Equal((1900, 15), (config.Point_1_X, config.Point_1_Y));
            Assert.Equal((5, 1070), (config.Point_2_X, config.Point_2_Y));
            Assert.Equal((1910, 1075), (config.Point_3_X, config.Point_3_Y));
            Assert.Equal(1, config.ScreenNo);
            Assert.Equal(3, config.WrapGrid!.Rows);
            Assert.Equal(5, config.WrapGrid.Cols);
            Assert.Equal(2.5f, config.WrapGrid.OffsetPoints["7"].X);
            Assert.Equal(-4f, config.WrapGrid.OffsetPoints["7"].Y);
            Assert.Equal("1920x1080", config.CalibratedResolution);
            Assert.Equal(new System.DateTime(2024, 5, 1, 10, 20, 30), config.Generated);

            // The exact substring must appear, so the timestamp has to be written in its original
            // text form.
            string written = JsonConvert.SerializeObject(config);
            Assert.Contains(@"""generated"":""2024-05-01 10:20:30""", written);
        }
    }
}
