/*
 * Tests for MeshUtils, which builds warp meshes. CreateBaseGrid spreads a (cols + 1) by (rows + 1)
 * grid across four corners in row-major order and adds offsets keyed by point index.
 * InterpolateBaseGrid densifies a coarse grid by a factor, and the test checks that the result
 * still passes through every coarse point. PerspectiveWarpPoints moves points in place from screen
 * coordinates onto an arbitrary quad. Point comparisons allow for rounding.
 */
using System.Collections.Generic;
using EnvisionViewer.Models;
using EnvisionViewer.Rendering;
using Xunit;
using Vec2 = EnvisionViewer.Rendering.MeshUtils.Vec2;

namespace EnvisionViewer.Tests
{
    public class MeshUtilsTests
    {
        private static void AssertAt(double x, double y, Vec2 p)
        {
            // Points are compared to 6 decimal places.
            Assert.Equal(x, p.X, 6);
            Assert.Equal(y, p.Y, 6);
        }

        [Fact]
        public void CreateBaseGrid_SpansTheFourCorners()
        {
            var tl = new Vec2(10, 20);
            var tr = new Vec2(110, 30);
            var bl = new Vec2(0, 220);
            var br = new Vec2(130, 200);

            var grid = MeshUtils.CreateBaseGrid(null, tl, tr, bl, br, 4, 2);

            // With 4 columns and 2 rows there are 5 points per row, so the index is row * 5 +
            // column and the corners sit at 0, 4, 10 and 14. Index 7 is row 1, column 2.
            Assert.Equal(5 * 3, grid.Count);
            AssertAt(10, 20, grid[0]);
            AssertAt(110, 30, grid[4]);
            AssertAt(0, 220, grid[10]);
            AssertAt(130, 200, grid[14]);
            // Centre of the middle row: halfway between the midpoints of the left and right edges
            AssertAt((5 + 120) / 2.0, (120 + 115) / 2.0, grid[7]);
        }

        [Fact]
        public void CreateBaseGrid_OffsetOnACorner_MovesOnlyThatPoint()
        {
            var tl = new Vec2(0, 0);
            var config = new ConfigDto { WrapGrid = new WrapGridDto() };
            // Key "0" is the top-left point, so it moves from (0, 0) to (7, -3).
            config.WrapGrid.OffsetPoints["0"] = new ConfigPointDto { X = 7, Y = -3 };

            var grid = MeshUtils.CreateBaseGrid(config, tl, new Vec2(100, 0), new Vec2(0, 100), new Vec2(100, 100), 2, 2);

            AssertAt(7, -3, grid[0]);
            // With 3 points per row, index 1 is the top edge midpoint and index 3 is the left edge
            // midpoint, and neither one moves.
            AssertAt(50, 0, grid[1]);
            AssertAt(0, 50, grid[3]);
            // The offset changes only the grid entry, not the corner passed in.
            AssertAt(0, 0, tl);
        }

        /// <summary>
        /// Each case has 12 points stored row-major with 4 per row. The second case reverses the
        /// middle row, to check that interpolation still hits every source point when x does not
        /// increase along a row.
        /// </summary>
        public static IEnumerable<object[]> SourceGrids()
        {
            // 4 x 3 points (3 columns, 2 rows of cells); coordinates increase along rows and columns
            yield return new object[] { new double[,]
            {
                { 0, 0 }, { 100, 8 }, { 210, -5 }, { 300, 3 },
                { 5, 100 }, { 95, 110 }, { 205, 96 }, { 310, 104 },
                { -4, 200 }, { 102, 207 }, { 198, 195 }, { 296, 210 },
            } };
            // The middle row's x runs backwards
            yield return new object[] { new double[,]
            {
                { 0, 0 }, { 100, 8 }, { 210, -5 }, { 300, 3 },
                { 310, 104 }, { 205, 96 }, { 95, 110 }, { 5, 100 },
                { -4, 200 }, { 102, 207 }, { 198, 195 }, { 296, 210 },
            } };
        }

        [Theory]
        [MemberData(nameof(SourceGrids))]
        public void InterpolateBaseGrid_PassesThroughEverySourcePoint(double[,] source)
        {
            const int cols = 3, rows = 2, density = 4;
            var grid = new List<Vec2>();
            for (int i = 0; i < source.GetLength(0); i++) grid.Add(new Vec2(source[i, 0], source[i, 1]));

            var dense = MeshUtils.InterpolateBaseGrid(grid, cols, rows, density);

            // Here the stride is 3 * 4 + 1 = 13 points per row and there are 2 * 4 + 1 = 9 rows,
            // for 117 points.
            int stride = cols * density + 1;
            Assert.Equal(stride * (rows * density + 1), dense.Count);
            for (int r = 0; r <= rows; r++)
            {
                for (int c = 0; c <= cols; c++)
                {
                    var expected = grid[r * (cols + 1) + c];
                    // Coarse point (r, c) sits at dense row r * density and column c * density, so
                    // (1, 2) is index 4 * 13 + 8 = 60.
                    AssertAt(expected.X, expected.Y, dense[r * density * stride + c * density]);
                }
            }
        }

        [Fact]
        public void PerspectiveWarpPoints_SendsScreenCornersOntoTheQuad()
        {
            var tl = new Vec2(100, 50);
            var tr = new Vec2(1800, 120);
            var bl = new Vec2(60, 1000);
            var br = new Vec2(1900, 1060);
            // The four screen corners plus the screen centre.
            var points = new List<Vec2> { new(0, 0), new(1920, 0), new(0, 1080), new(1920, 1080), new(960, 540) };

            // The list is changed in place, so the same entries are checked afterwards.
            MeshUtils.PerspectiveWarpPoints(points, tl, tr, bl, br, 1920, 1080);

            AssertAt(100, 50, points[0]);
            AssertAt(1800, 120, points[1]);
            AssertAt(60, 1000, points[2]);
            AssertAt(1900, 1060, points[3]);
            // A perspective map sends the screen centre to where the quad's diagonals cross
            double t = ((tr.X - tl.X) * (tr.Y - bl.Y) - (tr.Y - tl.Y) * (tr.X - bl.X))
                     / ((br.X - tl.X) * (tr.Y - bl.Y) - (br.Y - tl.Y) * (tr.X - bl.X));
            AssertAt(tl.X + t * (br.X - tl.X), tl.Y + t * (br.Y - tl.Y), points[4]);
        }
    }
}
