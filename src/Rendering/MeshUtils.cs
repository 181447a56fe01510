/*
 * Builds the warped WPF mesh that carries the image onto a calibrated quad. CreateMesh lays a
 * coarse grid over the screen, enlarged by one cell on each side, and adds the configured
 * per-point offsets. InterpolateBaseGrid then densifies the grid with a horizontal pass and a
 * vertical pass of natural cubic splines, or Catmull-Rom where a row or column is not strictly
 * increasing. CreateMesh crops the central screen-sized part and maps it onto the four calibrated
 * corners with PerspectiveTransform. The result becomes vertex positions, texture coordinates from
 * 0 to 1, and two triangles per cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using EnvisionViewer.Models;

namespace EnvisionViewer.Rendering
{
    public static class MeshUtils
    {
        /// <summary>
        /// Computes the grid point at curPoint by straight interpolation between p1 and p2.
        /// </summary>
        public static Vec2 ComputeGridPoint(Vec2 p1, Vec2 p2, int maxStepsPoints, int curPoint)
        {
            // The endpoints are returned as the same Vec2 instances that were passed in. Changing
            // a returned endpoint's X or Y therefore changes the input too.
            if (curPoint == 0) 
                return p1;

            if (curPoint == maxStepsPoints - 1)
                return p2;

            // Moves the fraction curPoint / (maxStepsPoints - 1) along the segment. For p1 (0,0),
            // p2 (100,0), 5 points and curPoint 2, this gives 0.5 * 100 = (50, 0). When p1 equals
            // p2, Normalize yields a zero vector and the result is p1.
            double segmentLength = p1.Distance(p2);

            return p2.Subtract(p1)
                .Normalize()
                .Multiply(((double)curPoint / (maxStepsPoints - 1)) * segmentLength)
                .Add(p1);
        }

        /// <summary>
        /// p1 and p2 are the top corners and p3 and p4 the bottom ones; the left edge runs p1 to p3
        /// and the right edge p2 to p4. Returns (hGrid + 1) * (vGrid + 1) row-major points, for
        /// example 25 for a 4x4 grid. Each row is spaced evenly between the matching left-edge and
        /// right-edge points.
        /// </summary>
        public static List<Vec2> CreateBaseGrid(ConfigDto? config, Vec2 p1, Vec2 p2, Vec2 p3, Vec2 p4, int hGrid, int vGrid)
        {
            int hPoints = hGrid + 1; // Total points per row (including corners)
            int vPoints = vGrid + 1; // Total rows (including corners)
            var points = new List<Vec2>();

            Vec2[] leftCorners = new Vec2[vPoints];  // Interpolated points on left edge
            Vec2[] rightCorners = new Vec2[vPoints]; // Interpolated points on right edge

            for (int i = 0; i < vPoints; i++)
            {
                leftCorners[i] = ComputeGridPoint(p1, p3, vPoints, i);
                rightCorners[i] = ComputeGridPoint(p2, p4, vPoints, i);
            }

            // Construct the grid points
            int pointIndex = 0;
            for (int i = 0; i < vPoints; i++)
            {
                for (int j = 0; j < hPoints; j++)
                {
                    var p = ComputeGridPoint(leftCorners[i], rightCorners[i], hPoints, j);
                    // Apply Offset Point
                    if (config?.WrapGrid?.OffsetPoints != null && 
                        config.WrapGrid.OffsetPoints.TryGetValue(pointIndex.ToString(), out var offset))
                    {
                        // Offsets are looked up by the point's row-major index as a string, the
                        // same key layout as WrapGridDto.OffsetPoints.
                        p = new Vec2(p.X + offset.X, p.Y + offset.Y);
                    }
                    points.Add(p);
                    pointIndex++;
                }
            }

            return points;
        }

        /// <summary>
        /// High resolution interpolation of global grid points using Natural Cubic Spline per axis,
        /// falling back to Catmull-Rom where the coordinates are not strictly increasing.
        /// </summary>
        public static List<Vec2> InterpolateBaseGrid(List<Vec2> sourceGrid, int sourceHGrid, int sourceVGrid, int destGridDensity)
        {
            // sourceGrid must hold (sourceHGrid + 1) * (sourceVGrid + 1) row-major points. Each
            // cell is split into destGridDensity steps, so a 6-cell side at density 15 becomes 91
            // points.
            int hPoints = sourceHGrid + 1;
            int vPoints = sourceVGrid + 1;

            // Advances through sourceGrid row by row over the whole of pass 1.
            int curSourcePoint = 0;
            // Reused for every row. NaturalCubicSpline.Create copies what it keeps, so overwriting
            // these arrays for the next row does not disturb an earlier spline.
            double[] xArr = new double[hPoints];
            double[] yArr = new double[hPoints];

            // Intermediate grid after first pass
            Vec2[][] intermediate = new Vec2[vPoints][];
            for (int i = 0; i < vPoints; i++)
            {
                // Intermediate rows keep the source row count but densify the columns.
                intermediate[i] = new Vec2[sourceHGrid * destGridDensity + 1];
            }

            // Final grid after second pass
            Vec2[][] finalGrid = new Vec2[sourceHGrid * destGridDensity + 1][];
            for (int i = 0; i < finalGrid.Length; i++)
            {
                // finalGrid is indexed [column][row], transposed relative to the output. The
                // flatten loop at the end restores row-major order.
                finalGrid[i] = new Vec2[sourceVGrid * destGridDensity + 1];
            }

            // Pass 1: Horizontal Interpolation (Cubic Spline)
            for (int row = 0; row < vPoints; row++)
            {
                for (int col = 0; col < hPoints; col++)
                {
                    var point = sourceGrid[curSourcePoint];
                    xArr[col] = point.X;
                    yArr[col] = point.Y;
                    curSourcePoint++;
                }

                // Natural Cubic Spline requires strictly increasing X,
                // otherwise fall back to Catmull-Rom.
                bool xIsMonotonic = true;
                // Any equal or decreasing X in the row sends the whole row to the Catmull-Rom
                // path.
                for (int k = 0; k < xArr.Length - 1; k++) {
                    if (xArr[k+1] <= xArr[k]) {
                        xIsMonotonic = false;
                        break;
                    }
                }

                // After all segments, this counter equals (hPoints - 1) * destGridDensity, the
                // index of the row's last slot, which is then filled with the last source point.
                int curInterpolatedPoint = 0;
                if (xIsMonotonic)
                {
                    // Cubic Spline
                    var spline = NaturalCubicSpline.Create(xArr, yArr);
                    
                    // We interpolate X->Y using the spline of Y=f(X)
                    for (int k = 0; k < xArr.Length - 1; k++)
                    {
                        // Samples are spaced evenly in X within each source segment and start
                        // exactly at the segment's left source point. The right point is written
                        // by the next segment or by the last-point line.
                        double stepSize = (xArr[k + 1] - xArr[k]) / destGridDensity;
                        double curX = xArr[k];

                        for (int s = 0; s < destGridDensity; s++)
                        {
                            // The spline passes through its knots, so samples taken at source X
                            // values reproduce the source Y.
                            intermediate[row][curInterpolatedPoint++] = new Vec2(curX, spline.Evaluate(curX));
                            curX += stepSize;
                        }
                    }
                }
                else 
                {   
                    // Fallback for non-monotonic X: Catmull-Rom for Y, linear steps for X
                    for (int k = 0; k < hPoints - 1; k++)
                    {
                       // Neighbours before the first point and after the last are clamped to the
                       // end points, so the end segments reuse an end value as their outer control
                       // point.
                       double y0 = yArr[Math.Max(k - 1, 0)];
                       double y1 = yArr[k];
                       double y2 = yArr[k + 1];
                       double y3 = yArr[Math.Min(k + 2, hPoints - 1)];

                       // x position
                       double stepX = (xArr[k + 1] - xArr[k]) / destGridDensity;
                       double x = xArr[k];

                       // y position (catmull rom)
                       for (int i = 0; i < destGridDensity; i++)
                       {
                           // t runs from 0 up to but not including 1. t = 0 returns y1 exactly,
                           // and the t = 1 value y2 comes from the next segment.
                           double t = (double)i / destGridDensity;
                           double val = CatmullRom1D(y0, y1, y2, y3, t);
                           
                           intermediate[row][curInterpolatedPoint++] = new Vec2(x, val);
                           x += stepX;
                       }
                    }
                }
                
                // Last point of the row
                intermediate[row][curInterpolatedPoint] = new Vec2(xArr[hPoints - 1], yArr[hPoints - 1]);
            }

            // Pass 2: Vertical Interpolation (Natural Cubic Interpolation)
            for (int col = 0; col < intermediate[0].Length; col++)
            {
                // Each column of the densified rows still has only vPoints entries. Pass 2 fits X
                // as a function of Y along it.
                double[] xArrLocal = new double[intermediate.Length];
                double[] yArrLocal = new double[intermediate.Length];

                for (int row = 0; row < intermediate.Length; row++)
                {
                    xArrLocal[row] = intermediate[row][col].X;
                    yArrLocal[row] = intermediate[row][col].Y;
                }

                // Check monotonicity in Y for Cubic Spline
                bool yIsMonotonic = true;
                for (int k = 0; k < yArrLocal.Length - 1; k++) {
                    if (yArrLocal[k+1] <= yArrLocal[k]) {
                        yIsMonotonic = false;
                        break;
                    }
                }

                int curInterpolatedPoint = 0;
                if (yIsMonotonic)
                {
                    // Natural Cubic Interpolation (Y axis)
                    // We want X = f(Y)
                    var spline = NaturalCubicSpline.Create(yArrLocal, xArrLocal);
                    
                    for (int k = 0; k < yArrLocal.Length - 1; k++)
                    {
                        // Steps evenly in Y within each segment. The spline gives X at each step.
                        double stepSize = (yArrLocal[k + 1] - yArrLocal[k]) / destGridDensity;
                        double curY = yArrLocal[k];

                        for (int s = 0; s < destGridDensity; s++)
                        {
                            finalGrid[col][curInterpolatedPoint++] = new Vec2(spline.Evaluate(curY), curY);
                            curY += stepSize;
                        }
                    }
                }
                else
                {
                     // Fallback for non-monotonic Y: Catmull-Rom for X, linear steps for Y
                     for (int k = 0; k < yArrLocal.Length - 1; k++)
                     {
                         // Here the "y" names hold X values: Catmull-Rom interpolates X while Y
                         // advances linearly.
                         double y0 = xArrLocal[Math.Max(k - 1, 0)]; // Using X as value
                         double y1 = xArrLocal[k];
                         double y2 = xArrLocal[k + 1];
                         double y3 = xArrLocal[Math.Min(k + 2, yArrLocal.Length-1)];

                         // y stepping
                         double stepY = (yArrLocal[k+1] - yArrLocal[k]) / destGridDensity;
                         double y = yArrLocal[k];
                         
                         for (int i = 0; i < destGridDensity; i++)
                         {
                             double t = (double)i / destGridDensity;
                             double val = CatmullRom1D(y0, y1, y2, y3, t);
                             
                             finalGrid[col][curInterpolatedPoint++] = new Vec2(val, y);
                             y += stepY;
                         }
                     }
                }
                
                // close gap
                finalGrid[col][curInterpolatedPoint] = new Vec2(xArrLocal[xArrLocal.Length - 1], yArrLocal[yArrLocal.Length - 1]);
            }

            // Flatten to list
            var resultPoints = new List<Vec2>();
            // The outer loop walks rows (finalGrid's second index) and the inner loop columns.
            // This gives row-major output with stride sourceHGrid * destGridDensity + 1.
            for (int col = 0; col < finalGrid[0].Length; col++)
            {
                for (int i = 0; i < finalGrid.Length; i++)
                {
                    resultPoints.Add(finalGrid[i][col]);
                }
            }

            return resultPoints;
        }

        /// <summary>
        /// Uniform Catmull-Rom segment from v1 to v2, with v0 and v3 as neighbours: t = 0 gives v1
        /// and t = 1 gives v2. Four equal inputs return that same value for every t.
        /// </summary>
        private static double CatmullRom1D(double v0, double v1, double v2, double v3, double t)
        {
            double t2 = t * t;
            double t3 = t2 * t;
            return 0.5 * (
                (2 * v1) +
                (v2 - v0) * t +
                (2 * v0 - 5 * v1 + 4 * v2 - v3) * t2 +
                (3 * v1 - v0 - 3 * v2 + v3) * t3
            );
        }

        /// <summary>
        /// Warps each point in place. The point is divided by srcWidth and srcHeight to a
        /// unit-square coordinate, then mapped onto the quad tl, tr, br, bl, so (srcWidth, 0) lands
        /// on tr.
        /// </summary>
        public static void PerspectiveWarpPoints(List<Vec2> points, Vec2 tl, Vec2 tr, Vec2 bl, Vec2 br, double srcWidth, double srcHeight)
        {
            var transform = new PerspectiveTransform(tl, tr, br, bl);
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = transform.TransformPoint(points[i].X, points[i].Y, srcWidth, srcHeight);
            }
        }

        public static MeshGeometry3D CreateMesh(ConfigDto? config)
        {
            // Delegates with rotationAngle 0, which in turn uses the primary screen size.
            return CreateMesh(config, 0);
        }

        public static MeshGeometry3D CreateMesh(ConfigDto? config, int rotationAngle)
        {
             return CreateMesh(config, rotationAngle, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }

        public static MeshGeometry3D CreateMesh(ConfigDto? config, int rotationAngle, double screenWidth, double screenHeight)
        {
            var mesh = new MeshGeometry3D();
            
            // Without a config or wrap grid, a 4x4 grid is used.
            int wrapCols = config?.WrapGrid?.Cols ?? 4;
            int wrapRows = config?.WrapGrid?.Rows ?? 4;
            
            // Base Grid Density
            int baseGridDensity = 15; 
            
            // Linear Extrapolation: Add 1 extra cell of padding around the screen
            int padding = 1;
            // With one extra cell on each side, the screen's border segments are interior segments
            // of every spline rather than its end segments.
            int paddedCols = wrapCols + padding * 2;
            int paddedRows = wrapRows + padding * 2;

            // Get calibrated corner points from config (without one, the screen's own corners)
            Vec2 tlCorner = new Vec2(config?.Point_0_X ?? 0, config?.Point_0_Y ?? 0);
            // These corners feed only the final perspective step, not the base grid.
            Vec2 trCorner = new Vec2(config?.Point_1_X ?? screenWidth, config?.Point_1_Y ?? 0);
            Vec2 blCorner = new Vec2(config?.Point_2_X ?? 0, config?.Point_2_Y ?? screenHeight);
            Vec2 brCorner = new Vec2(config?.Point_3_X ?? screenWidth, config?.Point_3_Y ?? screenHeight);
            
            // The base grid spans the screen extended by one cell on each side.
            double cellWidth = screenWidth / wrapCols;
            // Example: a 1920x1080 screen with a 4x4 grid gives 480x270 cells. The padded corners
            // then run from (-480, -270) to (2400, 1350), and the base grid has 7x7 points.
            double cellHeight = screenHeight / wrapRows;
            
            Vec2 paddedTlCorner = new Vec2(-padding * cellWidth, -padding * cellHeight);
            Vec2 paddedTrCorner = new Vec2(screenWidth + padding * cellWidth, -padding * cellHeight);
            Vec2 paddedBlCorner = new Vec2(-padding * cellWidth, screenHeight + padding * cellHeight);
            Vec2 paddedBrCorner = new Vec2(screenWidth + padding * cellWidth, screenHeight + padding * cellHeight);
            
            // Create Base Grid from Padded Corners
            var baseGrid = CreateBaseGrid(
                null, // We apply config offsets later on the padded grid
                paddedTlCorner, 
                paddedTrCorner, 
                paddedBlCorner, 
                paddedBrCorner, 
                paddedCols, 
                paddedRows
            );

            // Adjust config offsets to account for padding
            int configGridPointCols = wrapCols + 1;
            int paddedPointCols = paddedCols + 1;
            
            if (config?.WrapGrid?.OffsetPoints != null)
            {
                foreach (var kvp in config.WrapGrid.OffsetPoints)
                {
                    if (int.TryParse(kvp.Key, out int configIndex))
                    {
                        // For a 4x4 grid, config key "6" is column 1, row 1 of a 5-wide grid.
                        // Shifted by the padding, it is column 2, row 2 of the 7-wide padded grid,
                        // index 2*7+2 = 16. Keys that are not integers are skipped, and results
                        // outside the padded list are dropped.
                        int col = configIndex % configGridPointCols;
                        int row = configIndex / configGridPointCols;
                        
                        int paddedCol = col + padding;
                        int paddedRow = row + padding;
                        int paddedIndex = (paddedRow * paddedPointCols) + paddedCol;
                        
                        if (paddedIndex >= 0 && paddedIndex < baseGrid.Count)
                        {
                            baseGrid[paddedIndex] = new Vec2(
                                baseGrid[paddedIndex].X + kvp.Value.X, 
                                baseGrid[paddedIndex].Y + kvp.Value.Y
                            );
                        }
                    }
                }
            }

            // Interpolate
            int bakedStridePoints = (paddedCols * baseGridDensity) + 1;
            
            // The interpolated padded grid is row-major with stride paddedCols * 15 + 1, for
            // example 91 for six padded columns; this matches bakedStridePoints. The base grid was
            // built with a null config, so the offsets are applied only once, above.
            var interpolatedBaseGrid = InterpolateBaseGrid(baseGrid, paddedCols, paddedRows, baseGridDensity);

            // Extract Output Grid (Crop centered)
            // We need a grid of size (wrapCols * density + 1) x (wrapRows * density + 1)
            int outStrideX = (wrapCols * baseGridDensity) + 1;
            // For a 4x4 grid this is 61x61 points.
            int outStrideY = (wrapRows * baseGridDensity) + 1;
            
            var finalGrid = new List<Vec2>(outStrideX * outStrideY);
            for (int y = 0; y < outStrideY; y++)
            {
                for (int x = 0; x < outStrideX; x++)
                {
                    // Map back to padded coords
                    // Padded X offset = padding * density
                    int paddedX = x + (padding * baseGridDensity);
                    // Each cell contributes density samples, so skipping padding * density samples
                    // lands exactly on the first unpadded grid point. For a 4x4 grid, the crop
                    // takes indices 15 to 75 in both directions.
                    int paddedY = y + (padding * baseGridDensity);
                    
                    finalGrid.Add(interpolatedBaseGrid[paddedY * bakedStridePoints + paddedX]);
                }
            }
            
            // Apply Perspective Warp GLOBALLY to the final output grid
            var globalTransform = new PerspectiveTransform(tlCorner, trCorner, brCorner, blCorner);
                
            for (int i = 0; i < finalGrid.Count; i++)
            {
                // Points are normalized by the screen size and mapped onto the calibrated quad.
                // With the screen's own corners this is the affine case and every point stays
                // where it was.
                finalGrid[i] = globalTransform.TransformPoint(finalGrid[i].X, finalGrid[i].Y, screenWidth, screenHeight);
            }

            // Generate Vertices and Indices
            int pointIndex = 0;
            for (int y = 0; y < outStrideY; y++)
            {
                for (int x = 0; x < outStrideX; x++)
                {
                    var p = finalGrid[pointIndex++];
                    
                    // Position
                    mesh.Positions.Add(new Point3D(p.X, p.Y, 0));

                    // UV
                    // Normalize to [0, 1] based on WrapGrid extent.
                    // Since we cropped, UVs go from 0.0 to 1.0.
                    
                    double u = (double)x / (outStrideX - 1);
                    // UVs follow the grid index, not the warped position, so the texture is spread
                    // evenly over the grid; for 61 columns, x = 30 gives u = 0.5. Flipping only
                    // mirrors the UVs and leaves positions unchanged.
                    double v = (double)y / (outStrideY - 1);
                     
                    if (config?.FlipH == true) u = 1.0 - u;
                    if (config?.FlipV == true) v = 1.0 - v;
                    
                    mesh.TextureCoordinates.Add(new Point(u, v));
                }
            }

            // Generate indices (triangles)
            for (int y = 0; y < outStrideY - 1; y++)
            {
                for (int x = 0; x < outStrideX - 1; x++)
                {
                    // Each cell gives two triangles with the same winding order. A 61x61 grid
                    // yields 60 * 60 * 2 = 7200 triangles.
                    int topLeft = y * outStrideX + x;
                    int topRight = topLeft + 1;
                    int bottomLeft = (y + 1) * outStrideX + x;
                    int bottomRight = bottomLeft + 1;

                    mesh.TriangleIndices.Add(topLeft);
                    mesh.TriangleIndices.Add(bottomLeft);
                    mesh.TriangleIndices.Add(topRight);

                    mesh.TriangleIndices.Add(topRight);
                    mesh.TriangleIndices.Add(bottomLeft);
                    mesh.TriangleIndices.Add(bottomRight);
                }
            }

            return mesh;
        }

        /// <summary>
        /// Mutable reference type. Every arithmetic method returns a new Vec2 and leaves both
        /// operands unchanged.
        /// </summary>
        public class Vec2
        {
            public double X { get; set; }
            public double Y { get; set; }

            public Vec2(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double Distance(Vec2 other)
            {
                return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
            }

            public Vec2 Subtract(Vec2 other)
            {
                return new Vec2(X - other.X, Y - other.Y);
            }
            
            public Vec2 Add(Vec2 other)
            {
                return new Vec2(X + other.X, Y + other.Y);
            }

            public Vec2 Multiply(double m)
            {
                return new Vec2(X * m, Y * m);
            }
            
             public Vec2 Normalize()
             {
                 // A zero-length vector normalizes to (0, 0) instead of dividing by zero.
                 double mag = Math.Sqrt(X * X + Y * Y);
                 if (mag != 0)
                    return new Vec2(X / mag, Y / mag);
                 return new Vec2(0, 0);
             }
        }

        /// <summary>
        /// On segment j, the value is a[j] + b[j]*d + c[j]*d^2 + d[j]*d^3, where d = value - x[j].
        /// </summary>
        private class NaturalCubicSpline
        {
            private readonly double[] _x;
            private readonly double[] _a;
            private readonly double[] _b;
            private readonly double[] _c;
            private readonly double[] _d;

            private NaturalCubicSpline(double[] x, double[] a, double[] b, double[] c, double[] d)
            {
                _x = x;
                _a = a;
                _b = b;
                _c = c;
                _d = d;
            }

            /// <summary>
            /// x must be strictly increasing, have at least two entries and match y in length;
            /// callers check the ordering. The second derivative is zero at both ends, because c[0]
            /// and c[n] end up 0. With exactly two points the sweep loops do nothing, every c is 0,
            /// and the spline is the straight line between the points.
            /// </summary>
            public static NaturalCubicSpline Create(double[] x, double[] y)
            {
                int n = x.Length - 1;
                double[] a = new double[n + 1];
                double[] b = new double[n];
                double[] c = new double[n + 1];
                double[] d = new double[n];
                double[] h = new double[n];

                Array.Copy(y, a, n + 1);
                for (int i = 0; i < n; i++)
                {
                    h[i] = x[i + 1] - x[i];
                }

                double[] alpha = new double[n];
                for (int i = 1; i < n; i++)
                {
                    // alpha[0] is never set or read.
                    alpha[i] = (3.0 / h[i]) * (a[i + 1] - a[i]) - (3.0 / h[i - 1]) * (a[i] - a[i - 1]);
                }

                double[] l = new double[n + 1];
                double[] mu = new double[n + 1];
                double[] z = new double[n + 1];
                
                l[0] = 1.0;
                mu[0] = 0.0;
                z[0] = 0.0;

                for (int i = 1; i < n; i++)
                {
                    // Forward sweep of the tridiagonal system. x[i+1] - x[i-1] equals h[i-1] +
                    // h[i].
                    l[i] = 2.0 * (x[i + 1] - x[i - 1]) - h[i - 1] * mu[i - 1];
                    mu[i] = h[i] / l[i];
                    z[i] = (alpha[i] - h[i - 1] * z[i - 1]) / l[i];
                }

                l[n] = 1.0;
                z[n] = 0.0;
                c[n] = 0.0;

                for (int j = n - 1; j >= 0; j--)
                {
                    // Back substitution gives c, and b and d then follow from the interval
                    // lengths.
                    c[j] = z[j] - mu[j] * c[j + 1];
                    b[j] = (a[j + 1] - a[j]) / h[j] - h[j] * (c[j + 1] + 2.0 * c[j]) / 3.0;
                    d[j] = (c[j + 1] - c[j]) / (3.0 * h[j]);
                }

                // x is cloned and a is copied from y, so callers may reuse their arrays.
                return new NaturalCubicSpline((double[])x.Clone(), a, b, c, d);
            }

            public double Evaluate(double val)
            {
                int idx = 0;
                int n = _x.Length - 1;

                // Values below the first knot use the first segment, and values at or above the
                // last knot use the last one, so both are extrapolated by that cubic.
                if (val <= _x[0]) idx = 0;
                else if (val >= _x[n]) idx = n - 1;
                else
                {
                    // Binary search
                    int lo = 0;
                    int hi = n;
                    // Ends with _x[lo] <= val < _x[hi]. For knots 0, 10, 20, 30 and val 15, it
                    // ends with lo = 1.
                    while (lo < hi - 1)
                    {
                        int mid = (lo + hi) / 2;
                        if (_x[mid] <= val) lo = mid;
                        else hi = mid;
                    }
                    idx = lo;
                }

                double diff = val - _x[idx];
                return _a[idx] + _b[idx] * diff + _c[idx] * diff * diff + _d[idx] * diff * diff * diff;
            }
        }

        // Maps unit square (0,0), (1,0), (1,1), (0,1) to arbitrary quadrilateral
        // tl, tr, br, bl
        private class PerspectiveTransform
        {
            /// <summary>
            /// Homography coefficients. Transform divides by nx*a13 + ny*a23 + a33, which is 1 in
            /// the affine case.
            /// </summary>
            private double a11, a12, a13, a21, a22, a23, a31, a32, a33;

            public PerspectiveTransform(Vec2 tl, Vec2 tr, Vec2 br, Vec2 bl)
            {
                // Mapping source unit square: (0,0), (1,0), (1,1), (0,1) to dest quad: tl, tr, br, bl

                double x0 = tl.X; double y0 = tl.Y;
                double x1 = tr.X; double y1 = tr.Y;
                double x2 = br.X; double y2 = br.Y;
                double x3 = bl.X; double y3 = bl.Y;

                double dx1 = x1 - x2;
                double dx2 = x3 - x2;
                double dx3 = x0 - x1 + x2 - x3;
                
                double dy1 = y1 - y2;
                double dy2 = y3 - y2;
                double dy3 = y0 - y1 + y2 - y3;

                // dx3 and dy3 are both zero exactly when the quad is a parallelogram, and the map
                // is then affine. Corners (0,0), (W,0), (W,H), (0,H) give a11 = W, a22 = H and
                // zero cross terms, so (nx, ny) maps to (nx*W, ny*H).
                if (dx3 == 0 && dy3 == 0)
                {
                    // Affine case
                    a11 = x1 - x0; a21 = x2 - x1; a31 = x0;
                    a12 = y1 - y0; a22 = y2 - y1; a32 = y0;
                    a13 = 0; a23 = 0; a33 = 1;
                }
                else
                {
                    double den = dx1 * dy2 - dx2 * dy1;
                    a13 = (dx3 * dy2 - dx2 * dy3) / den;
                    a23 = (dx1 * dy3 - dx3 * dy1) / den;

                    // In both branches (0,0) maps to tl, because a31 and a32 are tl's coordinates
                    // and the divisor there is a33 = 1.
                    a11 = x1 - x0 + a13 * x1;
                    a21 = x3 - x0 + a23 * x3;
                    a31 = x0;

                    a12 = y1 - y0 + a13 * y1;
                    a22 = y3 - y0 + a23 * y3;
                    a32 = y0;

                    a33 = 1.0;
                }
            }

            public Vec2 Transform(double nx, double ny)
            {
                // Transform from [0, 1] to Dest
                
                double W = 1.0 / (nx * a13 + ny * a23 + a33);
                return new Vec2(
                    (nx * a11 + ny * a21 + a31) * W,
                    (nx * a12 + ny * a22 + a32) * W
                );
            }
            
            public Vec2 TransformPoint(double px, double py, double srcWidth, double srcHeight)
            {
                 // Dividing by the source size sends pixel (srcWidth, srcHeight) to br. A srcWidth
                 // or srcHeight of 0 gives infinite or NaN coordinates.
                 double nx = px / srcWidth;
                 double ny = py / srcHeight;
                 return Transform(nx, ny);
            }
        }
    }
}
