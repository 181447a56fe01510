/*
 * Runs a full-screen projection viewer that shows up to ten stacked image layers, all drawn on one
 * warp mesh built from the calibration config, and lets the user edit that warp on an overlay
 * canvas. Text commands arrive as WM_COPYDATA messages and go to HandleIpcMessage, which reloads
 * the config when its path changes, rebuilds the mesh for every layer, then loads, clears or
 * overlays images or enters edit mode; a pipe server feeds images to LoadImage as well. Edit mode
 * runs in three stages held in currentEditType: Initialize turns four clicks into corner
 * positions, Corners moves the four corners, and Points moves interior grid nodes through stored
 * offsets. Mouse and key handlers write into ConfigManager.CurrentConfig, then
 * UpdateEditModeVisuals redraws the markers from it, CreateMesh reshapes the base model, and the
 * config is saved to lastLoadedConfigPath. Messages that arrive before MainWindow_Loaded finishes
 * are held and replayed at its end.
 */
using EnvisionViewer.Managers;
using EnvisionViewer.Models;
using EnvisionViewer.Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace EnvisionViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Current edit stage. Initialize makes UpdateEditModeVisuals draw no markers and is
        /// replaced by Corners after the fourth calibration click; the C key switches between
        /// Corners and Points.
        /// </summary>
        private EditType currentEditType = EditType.Corners;
        /// <summary>
        /// Checked first by every edit handler. Only EnterEditMode and ExitEditMode change it, and
        /// they also attach and detach the key handler.
        /// </summary>
        private bool isEditMode = false;
        
        /// <summary>
        /// The overlay elements declared as null! are created in InitializeEditModeUI and must not
        /// be used before it runs.
        /// </summary>
        private Polygon greenOutline = null!;
        /// <summary>
        /// Warped interior grid nodes in row-major order. This matches the decoding of OffsetPoints
        /// keys in RefreshCachedBaseGrid, so an index into this list is also the key of that node's
        /// offset.
        /// </summary>
        private List<Rendering.MeshUtils.Vec2>? cachedBaseGrid;
        /// <summary>
        /// Warped nodes on the outer ring of the extended grid; they are drawn only when the mesh
        /// view is toggled on.
        /// </summary>
        private List<Rendering.MeshUtils.Vec2>? cachedPhantomGrid;
        /// <summary>
        /// Every node of the extended grid, warped, in row-major order with width cols+3;
        /// DrawWireframe reads it by that layout.
        /// </summary>
        private List<Rendering.MeshUtils.Vec2>? cachedFullGrid;
        private Image selectionImage = null!;
        /// <summary>
        /// Crosshair through the screen center, shown only during the Initialize stage.
        /// </summary>
        private Line initCrosshairX = null!;
        private Line initCrosshairY = null!;
        
        /// <summary>
        /// Highlighted corner (0–3) in Corners mode or interior grid index in Points mode; -1 means
        /// nothing is selected, and the arrow keys then do nothing.
        /// </summary>
        private int selectedPointIndex = -1;
        private bool isDragging = false;
        /// <summary>
        /// Cursor position at mouse-down in Points mode; move events measure the total drag from
        /// here.
        /// </summary>
        private Point dragStartPos;
        /// <summary>
        /// Offset the dragged point already had at mouse-down, or 0 when it had none; the drag adds
        /// its delta to this.
        /// </summary>
        private double dragStartOffsetX;
        private double dragStartOffsetY;
        
        /// <summary>
        /// Toggled by Ctrl+H; in Points mode it adds the border (phantom) markers and the
        /// wireframe.
        /// </summary>
        private bool settingsMeshVisible = false;

        /// <summary>
        /// Marker bitmaps are rendered once by the Draw* helpers and shared by every Image that
        /// shows them.
        /// </summary>
        private ImageSource texCornerLT = null!, texCornerRT = null!, texCornerLB = null!, texCornerRB = null!;
        private ImageSource texPoint = null!;
        private ImageSource texPointSelection = null!;
        private ImageSource texPointX = null!;
        private ImageSource texPhantomPoint = null!;
        
        /// <summary>
        /// Selects which quadrant of the bitmap DrawCornerTriangle fills.
        /// </summary>
        private enum CornerPosition { TopLeft, TopRight, BottomLeft, BottomRight }
        private enum EditType { Corners, Points, Initialize }

        /// <summary>
        /// Builds the overlay elements and hooks the events. The null check on the first texture
        /// makes every later call return at once, so canvas children and event subscriptions are
        /// not duplicated when edit mode is entered again.
        /// </summary>
        private void InitializeEditModeUI()
        {
            if (texCornerLT != null) return;

            texCornerLT = DrawCornerTriangle(CornerPosition.TopLeft);
            texCornerRT = DrawCornerTriangle(CornerPosition.TopRight);
            texCornerLB = DrawCornerTriangle(CornerPosition.BottomLeft);
            texCornerRB = DrawCornerTriangle(CornerPosition.BottomRight);
            texPoint = DrawPointCircle();
            texPointSelection = DrawSelectionRing();
            texPointX = DrawPointX();
            texPhantomPoint = DrawPhantomCircle();

            // The outline stays hidden until Corners mode fills its points.
            greenOutline = new Polygon
            {
                Stroke = Brushes.Green,
                StrokeThickness = 3,
                Fill = Brushes.Transparent,
                Visibility = Visibility.Hidden
            };
            OverlayCanvas.Children.Add(greenOutline);

            // Index i here is config corner i, in the order top-left, top-right, bottom-left,
            // bottom-right used by AssignPointsToCorners; Tag keeps that index.
            ImageSource[] cornerTextures = { texCornerLT, texCornerRT, texCornerLB, texCornerRB };
            for (int i = 0; i < 4; i++)
            {
                // IsHitTestVisible is false so clicks pass through the marker to the canvas
                // handlers, which pick the target by distance.
                cornerImages[i] = new Image { Source = cornerTextures[i], Width = 20, Height = 20, Visibility = Visibility.Hidden, IsHitTestVisible = false, Tag = i };
                OverlayCanvas.Children.Add(cornerImages[i]);
            }

            selectionImage = new Image { Source = texPointSelection, Width = 30, Height = 30, Visibility = Visibility.Hidden, IsHitTestVisible = false };
            OverlayCanvas.Children.Add(selectionImage);

            initCrosshairX = new Line { Stroke = Brushes.White, StrokeThickness = 1, Visibility = Visibility.Hidden };
            initCrosshairY = new Line { Stroke = Brushes.White, StrokeThickness = 1, Visibility = Visibility.Hidden };
            OverlayCanvas.Children.Add(initCrosshairX);
            OverlayCanvas.Children.Add(initCrosshairY);

            // Mouse handlers go on the canvas. The right button uses the window's Preview event so
            // it fires whichever child is under the cursor.
            OverlayCanvas.MouseMove += OverlayCanvas_MouseMove;
            OverlayCanvas.MouseLeftButtonDown += OverlayCanvas_MouseLeftButtonDown;
            OverlayCanvas.MouseLeftButtonUp += OverlayCanvas_MouseLeftButtonUp;
            this.PreviewMouseRightButtonUp += MainWindow_MouseRightButtonUp;
            
            // Show overlay when window gets focus back
            this.Activated += (s, ev) => {
                if (isEditMode && currentEditType != EditType.Initialize) OverlayCanvas.Visibility = Visibility.Visible;
            };
            // When the window loses activation the overlay is hidden and comes back when it is
            // activated again; Initialize is excluded in both handlers, so focus changes leave the
            // crosshair and click markers alone.
            this.Deactivated += (s, ev) => {
                if (isEditMode && currentEditType != EditType.Initialize) OverlayCanvas.Visibility = Visibility.Hidden;
            };
        }
        
        /// <summary>
        /// Renders a 32×32 bitmap holding a lime right triangle. Its right-angle vertex sits at the
        /// bitmap center and its legs run to the two edge midpoints on the chosen side, so for
        /// TopLeft the triangle fills the upper-left quadrant. Because markers are centered on
        /// their point, the vertex lands on the corner coordinate and the triangle extends outward
        /// from it.
        /// </summary>
        private static ImageSource DrawCornerTriangle(CornerPosition corner)
        {
            int w = 32, h = 32;
            double hw = w / 2.0, hh = h / 2.0;
            
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var geom = new StreamGeometry();
                using (var ctx = geom.Open())
                {
                    // The figure starts at the center and is filled and closed, so two LineTo
                    // calls make a triangle.
                    ctx.BeginFigure(new Point(hw, hh), true, true);
                    switch (corner)
                    {
                        case CornerPosition.TopLeft:
                            ctx.LineTo(new Point(0, hh), true, false);
                            ctx.LineTo(new Point(hw, 0), true, false);
                            break;
                        case CornerPosition.TopRight:
                            ctx.LineTo(new Point(hw, 0), true, false);
                            ctx.LineTo(new Point(w, hh), true, false);
                            break;
                        case CornerPosition.BottomLeft:
                            ctx.LineTo(new Point(hw, h), true, false);
                            ctx.LineTo(new Point(0, hh), true, false);
                            break;
                        case CornerPosition.BottomRight:
                            ctx.LineTo(new Point(w, hh), true, false);
                            ctx.LineTo(new Point(hw, h), true, false);
                            break;
                    }
                }
                // The geometry and the bitmap are frozen, which makes them read-only and lets one
                // texture back many Image elements.
                geom.Freeze();
                dc.DrawGeometry(Brushes.Lime, null, geom);
            }
            
            // 96 DPI makes one pixel equal one device-independent unit, so the bitmap is exactly
            // w×h units before the Image scales it to its own size.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Red disc with a white rim: radius 24/2−2 = 10 so the 2-unit pen fits inside the 24×24
        /// bitmap. Used for interior grid markers.
        /// </summary>
        private static ImageSource DrawPointCircle()
        {
            int size = 24;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawEllipse(Brushes.Red, new Pen(Brushes.White, 2), new Point(size / 2.0, size / 2.0), size / 2.0 - 2, size / 2.0 - 2);
            }
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Same shape as DrawPointCircle in DodgerBlue; used for border grid markers, shown smaller
        /// and semi-transparent.
        /// </summary>
        private static ImageSource DrawPhantomCircle()
        {
            int size = 24;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawEllipse(Brushes.DodgerBlue, new Pen(Brushes.White, 2), new Point(size / 2.0, size / 2.0), size / 2.0 - 2, size / 2.0 - 2);
            }
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Yellow ring with no fill, radius 14 in a 32×32 bitmap; it is shown at 30×30 so it
        /// surrounds a 20×20 marker at the same center.
        /// </summary>
        private static ImageSource DrawSelectionRing()
        {
            int size = 32;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawEllipse(null, new Pen(Brushes.Yellow, 3), new Point(size / 2.0, size / 2.0), size / 2.0 - 2, size / 2.0 - 2);
            }
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Marker placed at each Initialize click: a blue diamond with vertices 1 unit inside each
        /// edge midpoint, then a lime X from (5,5) to (19,19) and from (19,5) to (5,19).
        /// </summary>
        private static ImageSource DrawPointX()
        {
            int size = 24;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // Blue diamond first so the green X is drawn on top
                var geom = new StreamGeometry();
                using (var ctx = geom.Open())
                {
                    ctx.BeginFigure(new Point(size / 2.0, 1), true, true);
                    ctx.LineTo(new Point(size - 1, size / 2.0), true, false);
                    ctx.LineTo(new Point(size / 2.0, size - 1), true, false);
                    ctx.LineTo(new Point(1, size / 2.0), true, false);
                }
                geom.Freeze();
                dc.DrawGeometry(Brushes.DodgerBlue, new Pen(Brushes.DodgerBlue, 1), geom);

                var greenPen = new Pen(Brushes.Lime, 3);
                dc.DrawLine(greenPen, new Point(5, 5), new Point(size - 5, size - 5));
                dc.DrawLine(greenPen, new Point(size - 5, 5), new Point(5, size - 5));
            }
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Starts edit mode and does nothing if it is already on. The key handler is attached here
        /// and removed in ExitEditMode, so only one subscription exists at a time. With no config
        /// loaded the overlay is shown but no stage is chosen.
        /// </summary>
        public void EnterEditMode()
        {
            if (isEditMode) return;
            isEditMode = true;

            InitializeEditModeUI();
            OverlayCanvas.Visibility = Visibility.Visible;
            this.KeyDown += MainWindow_KeyDown;
            
            var config = ConfigManager.CurrentConfig;
            if (config == null) return;

            // Check if coordinates are essentially empty/unset (e.g. 0,0 for all, implies new calibration)
            if (config.Point_0_X == 0 && config.Point_0_Y == 0 &&
                config.Point_1_X == 0 && config.Point_1_Y == 0 &&
                config.Point_2_X == 0 && config.Point_2_Y == 0 &&
                config.Point_3_X == 0 && config.Point_3_Y == 0)
            {
                // The crosshair spans the target screen through its center; on 1920×1080 the
                // horizontal line is at y = 540 and the vertical one at x = 960.
                currentEditType = EditType.Initialize;
                
                double scrW = this.TargetScreenWidth;
                double scrH = this.TargetScreenHeight;
                initCrosshairX.X1 = 0; initCrosshairX.X2 = scrW;
                initCrosshairX.Y1 = scrH / 2; initCrosshairX.Y2 = scrH / 2;
                initCrosshairY.X1 = scrW / 2; initCrosshairY.X2 = scrW / 2;
                initCrosshairY.Y1 = 0; initCrosshairY.Y2 = scrH;
                
                initCrosshairX.Visibility = Visibility.Visible;
                initCrosshairY.Visibility = Visibility.Visible;
            }
            else
            {
                // Corner 0 is preselected so the arrow keys work without moving the mouse first.
                currentEditType = EditType.Corners;
                selectedPointIndex = 0;
            }

            // In Initialize this only hides the markers; the crosshair stays visible.
            UpdateEditModeVisuals();
        }

        /// <summary>
        /// Leaves edit mode and does nothing if it is already off. After saving, it tells the
        /// window that sent the edit command that calibration has ended, then clears that handle so
        /// the notice is sent once.
        /// </summary>
        public void ExitEditMode()
        {
            if (!isEditMode) return;
            isEditMode = false;
            OverlayCanvas.Visibility = Visibility.Hidden;
            // Detaching here matches the attach in EnterEditMode.
            this.KeyDown -= MainWindow_KeyDown;

            // Save updated config (corner positions) so the WPF Display command retains them
            if (!string.IsNullOrEmpty(lastLoadedConfigPath))
                ConfigManager.SaveConfig(lastLoadedConfigPath!);

            // A non-zero handle means the session was started by an IPC "edit" command.
            if (editCommandSourceHwnd != IntPtr.Zero)
            {
                SendCalibrationFinished(editCommandSourceHwnd);
                editCommandSourceHwnd = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Redraws the overlay from the current config. Everything is hidden first, then only the
        /// outline, markers, selection ring and wireframe that the stage and the H/Ctrl+H toggles
        /// allow are shown again. Phantom markers are hidden only in the branch further down.
        /// </summary>
        private void UpdateEditModeVisuals()
        {
            if (!isEditMode) return;

            var config = ConfigManager.CurrentConfig;
            if (config == null) return;
            
            greenOutline.Visibility = Visibility.Hidden;
            foreach (var img in cornerImages) img.Visibility = Visibility.Hidden;
            foreach (var pt in gridPointImages) pt.Visibility = Visibility.Hidden;
            selectionImage.Visibility = Visibility.Hidden;
            foreach (var line in wireframeLines) line.Visibility = Visibility.Hidden;

            if (currentEditType == EditType.Initialize)
            {
                return; // Initialize mode renders lines and X's directly in the mouse handler
            }

            if (currentEditType == EditType.Corners)
            {
                if (cornersGroupVisible)
                {
                    // The polygon goes through corners 0, 1, 3, 2 (top-left, top-right,
                    // bottom-right, bottom-left) so it traces the perimeter; the order 0, 1, 2, 3
                    // would draw a crossed bow-tie.
                    greenOutline.Points.Clear();
                    greenOutline.Points.Add(new Point(config.Point_0_X, config.Point_0_Y));
                    greenOutline.Points.Add(new Point(config.Point_1_X, config.Point_1_Y));
                    greenOutline.Points.Add(new Point(config.Point_3_X, config.Point_3_Y));
                    greenOutline.Points.Add(new Point(config.Point_2_X, config.Point_2_Y));
                    greenOutline.Visibility = Visibility.Visible;

                    SetCenteredPosition(cornerImages[0], config.Point_0_X, config.Point_0_Y);
                    SetCenteredPosition(cornerImages[1], config.Point_1_X, config.Point_1_Y);
                    SetCenteredPosition(cornerImages[2], config.Point_2_X, config.Point_2_Y);
                    SetCenteredPosition(cornerImages[3], config.Point_3_X, config.Point_3_Y);
                    foreach (var img in cornerImages) img.Visibility = Visibility.Visible;
                }

                // The selection ring is drawn even when H has hidden the corner group.
                if (selectedPointIndex >= 0 && selectedPointIndex < 4)
                {
                    Point[] pts = { 
                        new Point(config.Point_0_X, config.Point_0_Y), 
                        new Point(config.Point_1_X, config.Point_1_Y), 
                        new Point(config.Point_2_X, config.Point_2_Y), 
                        new Point(config.Point_3_X, config.Point_3_Y) 
                    };
                    SetCenteredPosition(selectionImage, pts[selectedPointIndex].X, pts[selectedPointIndex].Y);
                    selectionImage.Visibility = Visibility.Visible;
                }
            }
            else if (currentEditType == EditType.Points)
            {
                // The grid is built on demand; the second check covers a null config, where
                // RefreshCachedBaseGrid leaves the cache unset.
                if (cachedBaseGrid == null) RefreshCachedBaseGrid();
                if (cachedBaseGrid == null) return;
                
                // Determine dynamic grid size based on baseline count
                int baseCount = cachedBaseGrid.Count;

                if (pointsGroupVisible)
                {
                    // The marker pool grows to the grid size but never shrinks. Images beyond
                    // baseCount stay hidden from the reset at the top. Tag records each image's
                    // index.
                    while (gridPointImages.Count < baseCount)
                    {
                        var img = new Image { Source = texPoint, Width = 20, Height = 20, IsHitTestVisible = false, Tag = gridPointImages.Count };
                        gridPointImages.Add(img);
                        OverlayCanvas.Children.Add(img);
                    }
                    for (int i = 0; i < baseCount; i++)
                    {
                        SetCenteredPosition(gridPointImages[i], cachedBaseGrid[i].X, cachedBaseGrid[i].Y);
                        gridPointImages[i].Visibility = Visibility.Visible;
                    }
                    
                    // Border markers are drawn only while Ctrl+H has the mesh view on; their pool
                    // grows the same way.
                    if (cachedPhantomGrid != null && settingsMeshVisible)
                    {
                        while (phantomPointImages.Count < cachedPhantomGrid.Count)
                        {
                            var img = new Image { Source = texPhantomPoint, Width = 16, Height = 16, IsHitTestVisible = false, Opacity = 0.7 };
                            phantomPointImages.Add(img);
                            OverlayCanvas.Children.Add(img);
                        }
                        for (int i = 0; i < cachedPhantomGrid.Count; i++)
                        {
                            SetCenteredPosition(phantomPointImages[i], cachedPhantomGrid[i].X, cachedPhantomGrid[i].Y);
                            phantomPointImages[i].Visibility = Visibility.Visible;
                        }
                    }

                    // DrawWireframe reuses its own line pool and hides any lines it no longer
                    // needs.
                    if (settingsMeshVisible) DrawWireframe(config);
                    
                    if (!settingsMeshVisible)
                    {
                        foreach(var img in phantomPointImages) img.Visibility = Visibility.Hidden;
                        foreach(var ln in wireframeLines) ln.Visibility = Visibility.Hidden;
                    }
                }
                
                // The selection ring follows the selected grid node even when H has hidden the
                // grid markers.
                if (selectedPointIndex >= 0 && selectedPointIndex < cachedBaseGrid.Count)
                {
                    SetCenteredPosition(selectionImage, cachedBaseGrid[selectedPointIndex].X, cachedBaseGrid[selectedPointIndex].Y);
                    selectionImage.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Places an element so its center is at (x, y): a 20×20 marker at (100, 50) gets Left 90
        /// and Top 40. Elements that are not FrameworkElements are treated as 20×20.
        /// </summary>
        private void SetCenteredPosition(UIElement element, double x, double y)
        {
            double w = (element as FrameworkElement)?.Width ?? 20;
            double h = (element as FrameworkElement)?.Height ?? 20;
            Canvas.SetLeft(element, x - w / 2.0);
            Canvas.SetTop(element, y - h / 2.0);
        }

        /// <summary>
        /// Draws the warped extended grid as line segments. With the default 4×4 there are 7×7
        /// nodes; each links to its right and lower neighbour, giving 6×7 + 7×6 = 84 segments. The
        /// 40 segments whose two ends are both off the outer ring are yellow and 1 thick; the rest
        /// are cyan and 0.5 thick.
        /// </summary>
        private void DrawWireframe(ConfigDto config)
        {
            if (cachedFullGrid == null) return;

            // These dimensions must match RefreshCachedBaseGrid, because cachedFullGrid is read by
            // the same row-major layout.
            int numCols = config.WrapGrid?.Cols ?? 4;
            int numRows = config.WrapGrid?.Rows ?? 4;
            int origNumCols = numCols + 2;
            int origNumRows = numRows + 2;
            int width = origNumCols + 1;
            int height = origNumRows + 1;

            int lineIdx = 0;

            for (int gy = 0; gy < height; gy++)
            {
                for (int gx = 0; gx < width; gx++)
                {
                    int idx = gy * width + gx;
                    // Nodes past the end of the cached list are skipped, as are edges to them.
                    if (idx >= cachedFullGrid.Count) continue;
                    var pt = cachedFullGrid[idx];

                    // A node is inner when it is not on the outermost row or column.
                    bool isInner = (gx > 0 && gx < width - 1 && gy > 0 && gy < height - 1);

                    if (gx + 1 < width)
                    {
                        int idxR = gy * width + (gx + 1);
                        if (idxR < cachedFullGrid.Count)
                        {
                            bool isInnerR = ((gx + 1) > 0 && (gx + 1) < width - 1 && gy > 0 && gy < height - 1);
                            bool isInnerEdge = isInner && isInnerR;
                            AddOrUpdateLine(ref lineIdx, pt.X, pt.Y, cachedFullGrid[idxR].X, cachedFullGrid[idxR].Y, 
                                isInnerEdge ? System.Windows.Media.Colors.Yellow : System.Windows.Media.Colors.Cyan, isInnerEdge ? 1.0 : 0.5);
                        }
                    }

                    if (gy + 1 < height)
                    {
                        int idxD = (gy + 1) * width + gx;
                        if (idxD < cachedFullGrid.Count)
                        {
                            bool isInnerD = (gx > 0 && gx < width - 1 && (gy + 1) > 0 && (gy + 1) < height - 1);
                            bool isInnerEdge = isInner && isInnerD;
                            AddOrUpdateLine(ref lineIdx, pt.X, pt.Y, cachedFullGrid[idxD].X, cachedFullGrid[idxD].Y,
                                isInnerEdge ? System.Windows.Media.Colors.Yellow : System.Windows.Media.Colors.Cyan, isInnerEdge ? 1.0 : 0.5);
                        }
                    }
                }
            }

            // Pooled lines left over from an earlier, larger grid are hidden instead of removed.
            for (int i = lineIdx; i < wireframeLines.Count; i++)
                wireframeLines[i].Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reuses the pooled line at position idx or creates a new one, sets its geometry and
        /// style, and advances idx through the ref. The caller's count then equals the number of
        /// lines in use.
        /// </summary>
        private void AddOrUpdateLine(ref int idx, double x1, double y1, double x2, double y2, System.Windows.Media.Color color, double thickness)
        {
            Line line;
            if (idx < wireframeLines.Count)
            {
                line = wireframeLines[idx];
            }
            else
            {
                line = new Line { IsHitTestVisible = false };
                wireframeLines.Add(line);
                OverlayCanvas.Children.Insert(0, line); // Push behind grid image markers
            }

            line.X1 = x1; line.Y1 = y1; line.X2 = x2; line.Y2 = y2;
            // A new brush is created on every call, even when the line is reused.
            line.Stroke = new System.Windows.Media.SolidColorBrush(color);
            line.StrokeThickness = thickness;
            line.Opacity = 0.6;
            line.Visibility = Visibility.Visible;
            idx++;
        }

        /// <summary>
        /// Returns the index of the config corner nearest to the cursor by straight-line distance;
        /// on a tie the lower index wins. Without a config it returns 0, so Corners mode always has
        /// a selection.
        /// </summary>
        private int FindNearestCorner(double mx, double my)
        {
            var config = ConfigManager.CurrentConfig;
            if (config == null) return 0;
            double[][] pts = {
                new double[]{config.Point_0_X, config.Point_0_Y},
                new double[]{config.Point_1_X, config.Point_1_Y},
                new double[]{config.Point_2_X, config.Point_2_Y},
                new double[]{config.Point_3_X, config.Point_3_Y}
            };
            int best = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                double d = Math.Sqrt(Math.Pow(pts[i][0] - mx, 2) + Math.Pow(pts[i][1] - my, 2));
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Returns the index into cachedBaseGrid of the nearest interior node, which is also its
        /// offset key; -1 when the grid is missing or empty.
        /// </summary>
        private int FindNearestGridPoint(double mx, double my)
        {
            if (cachedBaseGrid == null || cachedBaseGrid.Count == 0) return -1;
            int bestIdx = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < cachedBaseGrid.Count; i++)
            {
                double d = Math.Sqrt(Math.Pow(cachedBaseGrid[i].X - mx, 2) + Math.Pow(cachedBaseGrid[i].Y - my, 2));
                if (d < bestDist) { bestDist = d; bestIdx = i; }
            }
            return bestIdx;
        }

        /// <summary>
        /// Rebuilds the three cached grids. An unwarped grid with one extra cell on every side is
        /// laid over the target screen, stored offsets are added to its nodes, the nodes are split
        /// into interior and border lists, and each list is passed to PerspectiveWarpPoints with
        /// the four configured corners. With no config the caches are left as they were.
        /// </summary>
        private void RefreshCachedBaseGrid()
        {
            var config = ConfigManager.CurrentConfig;
            if (config == null) return;

            // With Cols = Rows = 4 (also the values used without a WrapGrid) the extended grid has
            // 6×6 cells and 7×7 = 49 nodes, and its interior has 5×5 = 25 nodes.
            int finalCols = config.WrapGrid?.Cols ?? 4;
            int finalRows = config.WrapGrid?.Rows ?? 4;
            int origNumCols = finalCols + 2;
            int origNumRows = finalRows + 2;
            int origWidth = origNumCols + 1;
            int origHeight = origNumRows + 1;

            int finalWidth = finalCols + 1;
            int finalHeight = finalRows + 1;

            double w = this.TargetScreenWidth;
            double h = this.TargetScreenHeight;

            // On 1920×1080 the steps are 480 and 270. The extended rectangle then runs from (−480,
            // −270) to (2400, 1350), so its 6 columns are each 480 wide and the interior nodes
            // fall at x = 0, 480, …, 1920.
            double finalStepX = w / finalCols;
            double finalStepY = h / finalRows;

            var tl = new Rendering.MeshUtils.Vec2(0 - finalStepX, 0 - finalStepY);
            var tr = new Rendering.MeshUtils.Vec2(w + finalStepX, 0 - finalStepY);
            var bl = new Rendering.MeshUtils.Vec2(0 - finalStepX, h + finalStepY);
            var br = new Rendering.MeshUtils.Vec2(w + finalStepX, h + finalStepY);

            // Start with the complete original base grid (including edge phantoms)
            var allOrigGrid = Rendering.MeshUtils.CreateBaseGrid(null, tl, tr, bl, br, origNumCols, origNumRows);

            // Apply 2D OffsetPoints to the interior points
            if (config.WrapGrid?.OffsetPoints != null)
            {
                foreach (var kvp in config.WrapGrid.OffsetPoints)
                {
                    if (int.TryParse(kvp.Key, out int origPtIdx))
                    {
                        // A key is an index into the interior grid, which is finalWidth wide. Key
                        // "7" with finalWidth 5 gives ox 2 and oy 1, which shift to (3, 2) in the
                        // extended grid and full index 2×7+3 = 17. Keys that do not parse as
                        // integers are skipped.
                        int ox = origPtIdx % finalWidth;
                        int oy = origPtIdx / finalWidth;

                        int gridX = ox + 1;
                        int gridY = oy + 1;
                        int fullIdx = gridY * origWidth + gridX;

                        if (fullIdx >= 0 && fullIdx < allOrigGrid.Count)
                        {
                            // Offsets are added to the regular node position, so an offset of (0,
                            // 0) leaves the node where it was.
                            allOrigGrid[fullIdx] = new Rendering.MeshUtils.Vec2(
                                allOrigGrid[fullIdx].X + kvp.Value.X,
                                allOrigGrid[fullIdx].Y + kvp.Value.Y);
                        }
                    }
                }
            }

            // Extract base grid (interior points shown as red markers)
            cachedBaseGrid = new List<Rendering.MeshUtils.Vec2>();
            cachedPhantomGrid = new List<Rendering.MeshUtils.Vec2>();

            // Walking row by row gives interior node (ox, oy) the base index (oy−1)×5+(ox−1) in
            // the default grid. That is the same formula used to decode keys, which keeps list
            // index and offset key in step.
            for (int oy = 0; oy < origHeight; oy++)
            {
                for (int ox = 0; ox < origWidth; ox++)
                {
                    // The outer ring of the 7×7 default holds 49 − 25 = 24 phantom nodes.
                    bool isInterior = (oy > 0 && oy < origHeight - 1 && ox > 0 && ox < origWidth - 1);

                    var pt = allOrigGrid[oy * origWidth + ox];

                    if (isInterior)
                    {
                        cachedBaseGrid.Add(pt);
                    }
                    else
                    {
                        cachedPhantomGrid.Add(pt);
                    }
                }
            }

            // Apply the perspective warp to map unwrapped grid coordinates to actual physical screen coordinates
            Rendering.MeshUtils.Vec2 c0 = new Rendering.MeshUtils.Vec2(config.Point_0_X, config.Point_0_Y);
            Rendering.MeshUtils.Vec2 c1 = new Rendering.MeshUtils.Vec2(config.Point_1_X, config.Point_1_Y);
            Rendering.MeshUtils.Vec2 c2 = new Rendering.MeshUtils.Vec2(config.Point_2_X, config.Point_2_Y);
            Rendering.MeshUtils.Vec2 c3 = new Rendering.MeshUtils.Vec2(config.Point_3_X, config.Point_3_Y);

            // All three lists use the same corners and screen size, so base, phantom and full
            // nodes line up on screen.
            Rendering.MeshUtils.PerspectiveWarpPoints(cachedBaseGrid, c0, c1, c2, c3, w, h);
            Rendering.MeshUtils.PerspectiveWarpPoints(cachedPhantomGrid, c0, c1, c2, c3, w, h);

            // Build full mapped grid for visual wireframe rendering
            cachedFullGrid = new List<Rendering.MeshUtils.Vec2>(allOrigGrid);
            // cachedFullGrid is a new list, separate from allOrigGrid, and is warped on its own.
            Rendering.MeshUtils.PerspectiveWarpPoints(cachedFullGrid, c0, c1, c2, c3, w, h);
        }

        /// <summary>
        /// During Initialize the mouse only drives the preview lines. While dragging, the edit is
        /// applied and the mesh rebuilt on every move. Otherwise the nearest corner or grid node
        /// becomes the selection.
        /// </summary>
        private void OverlayCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isEditMode) return;
            Point pos = e.GetPosition(OverlayCanvas);

            if (currentEditType == EditType.Initialize)
            {
                UpdateInitPreviewLines(pos);
                return;
            }

            if (isDragging && currentEditType == EditType.Corners)
            {
                var config = ConfigManager.CurrentConfig;
                // The selected corner follows the cursor, truncated to whole pixels because the
                // config stores ints. The new mesh goes to ImageModel, the base layer's model, so
                // the projection updates while dragging.
                SetCornerPosition(selectedPointIndex, (int)pos.X, (int)pos.Y, config);
                UpdateEditModeVisuals();
                ImageModel.Geometry = MeshUtils.CreateMesh(config, currentRotation, TargetScreenWidth, TargetScreenHeight);
            }
            else if (isDragging && currentEditType == EditType.Points)
            {
                var config = ConfigManager.CurrentConfig;
                if (selectedPointIndex >= 0) 
                {
                    // The stored offset is the offset at mouse-down plus the total movement since
                    // then. Starting at (3, −2) and moving 10 right and 5 down stores (13, 3),
                    // whatever number of move events arrived.
                    double dx = pos.X - dragStartPos.X;
                    double dy = pos.Y - dragStartPos.Y;
                    // The dictionary is created on the first edit.
                    if (config!.WrapGrid!.OffsetPoints == null) config.WrapGrid.OffsetPoints = new Dictionary<string, ConfigPointDto>();
                    config.WrapGrid.OffsetPoints[selectedPointIndex.ToString()] = new ConfigPointDto { X = (float)(dragStartOffsetX + dx), Y = (float)(dragStartOffsetY + dy) };
                }
                // The grid must be rebuilt before redrawing because the markers and the selection
                // ring read cachedBaseGrid.
                RefreshCachedBaseGrid();
                UpdateEditModeVisuals();
                ImageModel.Geometry = MeshUtils.CreateMesh(config, currentRotation, TargetScreenWidth, TargetScreenHeight);
            }
            else if (!isDragging)
            {
                // Hovering only moves the selection; nothing in the config changes.
                if (currentEditType == EditType.Corners)
                {
                    selectedPointIndex = FindNearestCorner(pos.X, pos.Y);
                }
                else if (currentEditType == EditType.Points)
                {
                    selectedPointIndex = FindNearestGridPoint(pos.X, pos.Y);
                }
                UpdateEditModeVisuals();
            }
        }

        /// <summary>
        /// Starts a drag in Points or Corners mode, or records a calibration click in Initialize.
        /// CaptureMouse keeps move and release events coming to the canvas even if the cursor
        /// leaves it.
        /// </summary>
        private void OverlayCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!isEditMode) return;
            Point pos = e.GetPosition(OverlayCanvas);

            if (currentEditType == EditType.Points)
            {
                dragStartPos = pos;
                var config = ConfigManager.CurrentConfig;
                string ptKey = selectedPointIndex.ToString();
                // If the node has no stored offset the drag starts from zero.
                if (config!.WrapGrid?.OffsetPoints != null && config.WrapGrid.OffsetPoints.TryGetValue(ptKey, out var pt))
                {
                    dragStartOffsetX = pt.X;
                    dragStartOffsetY = pt.Y;
                }
                else
                {
                    dragStartOffsetX = 0;
                    dragStartOffsetY = 0;
                }
                isDragging = true;
                OverlayCanvas.CaptureMouse();
            }
            else if (currentEditType == EditType.Initialize)
            {
                HandleInitClick(pos);
            }
            else
            {
                // In Corners mode a click moves the hovered corner to the cursor at once and then
                // starts the drag.
                var config = ConfigManager.CurrentConfig;
                SetCornerPosition(selectedPointIndex, (int)pos.X, (int)pos.Y, config);
                isDragging = true;
                OverlayCanvas.CaptureMouse();
                UpdateEditModeVisuals();
                ImageModel.Geometry = MeshUtils.CreateMesh(config, currentRotation, TargetScreenWidth, TargetScreenHeight);
            }
        }

        /// <summary>
        /// Ends a drag and saves the config once, instead of on every move event.
        /// </summary>
        private void OverlayCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!isEditMode) return;
            cornerDragLocked = false;
            if (isDragging)
            {
                isDragging = false;
                OverlayCanvas.ReleaseMouseCapture();
                if (!string.IsNullOrEmpty(lastLoadedConfigPath))
                    ConfigManager.SaveConfig(lastLoadedConfigPath);
            }
        }

        /// <summary>
        /// If edit mode was started by an IPC "edit" command, a right-click ends edit mode and
        /// notifies the sender. Otherwise it saves any edits and shuts the whole application down.
        /// WndProc also calls this with null arguments, which the body does not use.
        /// </summary>
        private void MainWindow_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (isEditMode && editCommandSourceHwnd != IntPtr.Zero)
            {
                ExitEditMode();
                return;
            }
            if (isEditMode && !string.IsNullOrEmpty(lastLoadedConfigPath))
                ConfigManager.SaveConfig(lastLoadedConfigPath);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The first three clicks are stored with a marker and a line from the previous click. The
        /// fourth click completes the quadrilateral, sets the four config corners, clears the click
        /// markers and moves on to Corners mode.
        /// </summary>
        private void HandleInitClick(Point pos)
        {
            cornerDragLocked = true;
            var config = ConfigManager.CurrentConfig;

            if (preCornerPos.Count < 3)
            {
                preCornerPos.Add(pos);
                var markerX = new Image { Source = texPointX, Width = 20, Height = 20, IsHitTestVisible = false };
                SetCenteredPosition(markerX, pos.X, pos.Y);
                initXImages.Add(markerX);
                OverlayCanvas.Children.Add(markerX);

                // Committed lines go into initLines, which UpdateInitPreviewLines clears and
                // redraws on the next mouse move.
                if (preCornerPos.Count > 1)
                {
                    var p1 = preCornerPos[preCornerPos.Count - 2];
                    var line = new Line { X1 = p1.X, Y1 = p1.Y, X2 = pos.X, Y2 = pos.Y, Stroke = Brushes.White, StrokeThickness = 1 };
                    initLines.Add(line);
                    OverlayCanvas.Children.Add(line);
                }
            }
            else
            {
                // Identify triangle side where 4th point resides to insert it
                int insertAfterIdx = FindOut4thPointTriangleSide(pos);
                // −1, meaning the point is inside the triangle, beyond a vertex or on an edge
                // line, leaves the corners unchanged but still ends the stage. Inserting after
                // index i puts the point between vertices i and i+1, so the four form a perimeter
                // order; side 2 spans vertex 2 to vertex 0, so index 3 simply appends.
                if (insertAfterIdx >= 0)
                {
                    preCornerPos.Insert(insertAfterIdx + 1, pos);
                    // Assign positions to corners
                    var assigned = AssignPointsToCorners(preCornerPos);
                    // Coordinates are truncated to whole pixels because the config stores ints.
                    config!.Point_0_X = (int)assigned[0].X; config.Point_0_Y = (int)assigned[0].Y;
                    config.Point_1_X = (int)assigned[1].X; config.Point_1_Y = (int)assigned[1].Y;
                    config.Point_2_X = (int)assigned[2].X; config.Point_2_Y = (int)assigned[2].Y;
                    config.Point_3_X = (int)assigned[3].X; config.Point_3_Y = (int)assigned[3].Y;
                }

                // Clicks, markers and lines are cleared, so a later Initialize stage starts empty.
                preCornerPos.Clear();
                foreach (var m in initXImages) OverlayCanvas.Children.Remove(m);
                initXImages.Clear();
                foreach (var ln in initLines) OverlayCanvas.Children.Remove(ln);
                initLines.Clear();

                currentEditType = EditType.Corners; // Proceed to dynamic stage
                initCrosshairX.Visibility = Visibility.Hidden;
                initCrosshairY.Visibility = Visibility.Hidden;

                // Persist changes to file
                if (!string.IsNullOrEmpty(lastLoadedConfigPath))
                    ConfigManager.SaveConfig(lastLoadedConfigPath!);

                UpdateEditModeVisuals();
                // The mesh is rebuilt from the new corners right away.
                ImageModel.Geometry = MeshUtils.CreateMesh(config, currentRotation, TargetScreenWidth, TargetScreenHeight);
            }
        }

        /// <summary>
        /// Redraws the preview as a closed polygon through the clicks and the cursor. With one
        /// click it is two coincident segments, with two a triangle. With three, the cursor is
        /// inserted and assigned to corners exactly as HandleInitClick would do, so the preview
        /// matches the result of clicking there; when no side is found the cursor is appended.
        /// </summary>
        private void UpdateInitPreviewLines(Point mousePos)
        {
            foreach (var ln in initLines) OverlayCanvas.Children.Remove(ln);
            initLines.Clear();
            // Nothing is drawn before the first click.
            if (preCornerPos.Count == 0) return;

            var temp = new List<Point>(preCornerPos);
            // The count reaches 4 only when three clicks are already stored.
            if (temp.Count < 4) temp.Add(mousePos);

            List<Point> visiblePts;
            if (temp.Count >= 4)
            {
                // Dynamic preview: redistribute points to corners based on triangle side split
                var simulatedPts = new List<Point>(preCornerPos);
                int splitIdx = FindOut4thPointTriangleSide(mousePos);
                if (splitIdx >= 0)
                {
                    simulatedPts.Insert(splitIdx + 1, mousePos);
                }
                else
                {
                    simulatedPts.Add(mousePos);
                }

                var assigned = AssignPointsToCorners(simulatedPts);
                // Outline shape order: c0, c1, c3, c2 (clockwise outline path)
                visiblePts = new List<Point> { assigned[0], assigned[1], assigned[3], assigned[2] };
            }
            else
            {
                visiblePts = temp;
            }

            for (int i = 0; i < visiblePts.Count; i++)
            {
                // The modulo joins the last point back to the first to close the shape.
                int next = (i + 1) % visiblePts.Count;
                var ln = new Line { X1 = visiblePts[i].X, Y1 = visiblePts[i].Y, X2 = visiblePts[next].X, Y2 = visiblePts[next].Y, Stroke = Brushes.White, StrokeThickness = 1, IsHitTestVisible = false };
                OverlayCanvas.Children.Add(ln);
                initLines.Add(ln);
            }
        }

        /// <summary>
        /// Needs at least three stored clicks. For side i, from vertex i to vertex i+1, the flag is
        /// set when p and the third vertex give cross products of opposite sign, so p lies across
        /// that side. A side is returned only when its flag alone is set. For the triangle (0,0),
        /// (10,0), (0,10) and p = (10,10), only side 1 flips, so 1 is returned.
        /// </summary>
        private int FindOut4thPointTriangleSide(Point p)
        {
            // Find the triangle side (index 0, 1, 2) beyond which the point lies.
            // Uses cross-products to check winding order relative to each side.
            bool[] sameSide = new bool[3];
            for (int i = 0; i < 3; i++)
            {
                // A zero product, with p on the side's line, does not count as a flip.
                double cross1 = CrossZ(preCornerPos[i], preCornerPos[(i+1)%3], preCornerPos[(i+2)%3]);
                double cross2 = CrossZ(preCornerPos[i], preCornerPos[(i+1)%3], p);
                sameSide[i] = (cross1 * cross2 < 0);
            }

            // The split side is the one whose cross product flips relative to the triangle,
            // while the other two sides do not flip.
            for (int i = 0; i < 3; i++)
            {
                if (sameSide[i] &&!sameSide[(i+1)%3]&&!sameSide[(i+2)%3]) return i;
            }
            return -1;
        }

        /// <summary>
        /// Z component of (p1 − s) × (p2 − s). Its sign changes when p2 crosses the line through s
        /// and p1, and it is zero when the three are collinear; s=(0,0), p1=(1,0), p2=(0,1) gives
        /// 1.
        /// </summary>
        private double CrossZ(Point s, Point p1, Point p2)
        {
            double x1 = p1.X - s.X, y1 = p1.Y - s.Y;
            double x2 = p2.X - s.X, y2 = p2.Y - s.Y;
            return x1 * y2 - y1 * x2;
        }

        /// <summary>
        /// Orders exactly four perimeter-ordered points as top-left, top-right, bottom-left,
        /// bottom-right, matching config corners 0–3. The closest pair of window corner and point
        /// anchors the mapping, and the winding of the first three points chooses between a rotated
        /// and a mirrored index mapping. Uses the window's ActualWidth and ActualHeight.
        /// </summary>
        private List<Point> AssignPointsToCorners(List<Point> preCornerPoints)
        {
            double scrW = this.ActualWidth;
            double scrH = this.ActualHeight;
            // The reference corners go around the screen: top-left, top-right, bottom-right,
            // bottom-left.
            Point[] refCorners = {
                new Point(0, 0),
                new Point(scrW, 0),
                new Point(scrW, scrH),
                new Point(0, scrH)
            };

            // Find the closest pair of reference corner and captured point
            int baseIdx = 0;
            int preBaseIdx = 0;
            double minD = double.MaxValue;
            for (int r = 0; r < 4; r++)
            {
                for (int p = 0; p < preCornerPoints.Count; p++)
                {
                    double d = Math.Sqrt(Math.Pow(refCorners[r].X - preCornerPoints[p].X, 2) + Math.Pow(refCorners[r].Y - preCornerPoints[p].Y, 2));
                    // The strict < keeps the first pair found on a tie, scanning window corners in
                    // the outer loop.
                    if (d < minD) { minD = d; baseIdx = r; preBaseIdx = p; }
                }
            }

            // Compare winding order of the reference corners and the captured points
            double crossRef = CrossZ(refCorners[0], refCorners[1], refCorners[2]);
            double crossPre = CrossZ(preCornerPoints[0], preCornerPoints[1], preCornerPoints[2]);
            // crossRef equals W×H, which is positive. Example on 1920×1080 with points (1900,20),
            // (1900,1060), (20,1060), (20,20): crossPre is positive, so the rotated mapping is
            // used; the anchor is window corner 0 with point 3, dir = 3, and the result is
            // (20,20), (1900,20), (20,1060), (1900,1060).
            bool isCounter = (crossRef * crossPre > 0);

            // Map result order (TL, TR, BL, BR)
            var result = new List<Point>();
            if (isCounter)
            {
                // Counter direction
                int dir = preBaseIdx - baseIdx;
                result.Add(preCornerPoints[(dir + 4) % 4]); // TL assigned to point at ref index 0
                result.Add(preCornerPoints[(dir + 5) % 4]); // TR assigned to point at ref index 1
                result.Add(preCornerPoints[(dir + 7) % 4]); // BL assigned to point at ref index 3
                result.Add(preCornerPoints[(dir + 6) % 4]); // BR assigned to point at ref index 2
            }
            else
            {
                // Clockwise direction
                int dir = preBaseIdx + baseIdx;
                result.Add(preCornerPoints[(dir + 4) % 4]);
                result.Add(preCornerPoints[(dir + 7) % 4]);
                result.Add(preCornerPoints[(dir + 5) % 4]);
                result.Add(preCornerPoints[(dir + 6) % 4]);
            }

            return result;
        }

        /// <summary>
        /// Writes one corner of the config; any index outside 0–3, such as −1, changes nothing.
        /// </summary>
        private void SetCornerPosition(int index, int x, int y, ConfigDto config)
        {
            if (index == 0) { config.Point_0_X = x; config.Point_0_Y = y; }
            else if (index == 1) { config.Point_1_X = x; config.Point_1_Y = y; }
            else if (index == 2) { config.Point_2_X = x; config.Point_2_Y = y; }
            else if (index == 3) { config.Point_3_X = x; config.Point_3_Y = y; }
        }

        /// <summary>
        /// Keyboard edits for the Corners and Points stages; keys are ignored during Initialize.
        /// Each nudge and reset rebuilds the mesh and saves at once.
        /// </summary>
        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!isEditMode) return;
            if (currentEditType == EditType.Initialize) return;

            var config = ConfigManager.CurrentConfig;
            
            // Toggle Points ↔ Corners
            if (e.Key == System.Windows.Input.Key.C)
            {
                // The selection is cleared because corner indices and grid indices refer to
                // different things.
                currentEditType = currentEditType == EditType.Corners ? EditType.Points : EditType.Corners;
                selectedPointIndex = -1;
                // The grid is rebuilt on entering Points so its markers reflect the current
                // corners.
                if (currentEditType == EditType.Points) RefreshCachedBaseGrid();
                UpdateEditModeVisuals();
            }
            // Reset Points offsets
            else if (e.Key == System.Windows.Input.Key.R) 
            { 
                // Without a WrapGrid, R does nothing.
                if (config!.WrapGrid != null)
                {
                    // An empty dictionary returns every interior node to its regular position.
                    config.WrapGrid.OffsetPoints = new Dictionary<string, ConfigPointDto>();
                    RefreshCachedBaseGrid();
                    UpdateEditModeVisuals();
                    ImageModel.Geometry = MeshUtils.CreateMesh(config, currentRotation, TargetScreenWidth, TargetScreenHeight);
                    if (!string.IsNullOrEmpty(lastLoadedConfigPath))
                        ConfigManager.SaveConfig(lastLoadedConfigPath);
                }
            }
            // Toggle visibility (H, CTRL+H)
            else if (e.Key == System.Windows.Input.Key.H)
            {
                // Ctrl+H toggles the mesh view; plain H toggles the marker group of the current
                // stage.
                bool ctrlDown = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || 
                                System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);
                if (ctrlDown)
                {
                    settingsMeshVisible = !settingsMeshVisible;
                }
                else
                {
                    if (currentEditType == EditType.Points) pointsGroupVisible = !pointsGroupVisible;
                    else cornersGroupVisible = !cornersGroupVisible;
                }
                UpdateEditModeVisuals();
            }
            // Arrow keys offset adjustment (1 px base, SHIFT for 10 px)
            else if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down ||
                     e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right)
            {
                // With nothing selected the arrow keys are ignored.
                if (selectedPointIndex == -1) return;
                bool shiftPressed = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || 
                                    System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
                // Shift+Left, for example, gives dx = −10.
                int amount = shiftPressed ? 10 : 1;
                int dx = 0, dy = 0;
                if (e.Key == System.Windows.Input.Key.Left) dx = -amount;
                if (e.Key == System.Windows.Input.Key.Right) dx = amount;
                if (e.Key == System.Windows.Input.Key.Up) dy = -amount;
                if (e.Key == System.Windows.Input.Key.Down) dy = amount;

                if (currentEditType == EditType.Corners)
                {
                    // Corners change their int coordinates directly.
                    if (selectedPointIndex == 0) { config!.Point_0_X += dx; config.Point_0_Y += dy; }
                    else if (selectedPointIndex == 1) { config!.Point_1_X += dx; config.Point_1_Y += dy; }
                    else if (selectedPointIndex == 2) { config!.Point_2_X += dx; config.Point_2_Y += dy; }
                    else if (selectedPointIndex == 3) { config!.Point_3_X += dx; config.Point_3_Y += dy; }
                }
                else if (currentEditType == EditType.Points)
                {
                    if (config!.WrapGrid!.OffsetPoints == null) config.WrapGrid.OffsetPoints = new Dictionary<string, ConfigPointDto>();
                    string ptKey = selectedPointIndex.ToString();
                    // A missing entry is created at zero so the increment starts from the regular
                    // position.
                    if (!config.WrapGrid.OffsetPoints.ContainsKey(ptKey)) config.WrapGrid.OffsetPoints[ptKey] = new ConfigPointDto { X = 0, Y = 0 };
                    config.WrapGrid.OffsetPoints[ptKey].X += dx;
                    config.WrapGrid.OffsetPoints[ptKey].Y += dy;
                    RefreshCachedBaseGrid();
                }

                // The markers are redrawn and the base model gets a new mesh before saving.
                UpdateEditModeVisuals();
                ImageModel.Geometry = MeshUtils.CreateMesh(config, currentRotation, TargetScreenWidth, TargetScreenHeight);

                // Save immediately so the next WPF Display command picks up the new point coordinates
                if (!string.IsNullOrEmpty(lastLoadedConfigPath))
                    ConfigManager.SaveConfig(lastLoadedConfigPath);
            }
        }
        #region State
        /// <summary>
        /// Win32 SendMessage; it returns only after the receiving window has processed the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        
        /// <summary>
        /// Window that sent the current "edit" command. While it is non-zero, a right-click or
        /// ExitEditMode notifies it instead of closing the application.
        /// </summary>
        private IntPtr editCommandSourceHwnd = IntPtr.Zero;
        /// <summary>
        /// Standard Win32 message numbers for WM_COPYDATA (0x4A) and WM_RBUTTONUP (0x205).
        /// </summary>
        private const int WM_COPYDATA = 74;
        private const int WM_RBUTTONUP = 517;
        /// <summary>
        /// Matches the Win32 COPYDATASTRUCT; sequential layout keeps the field order for
        /// marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT { public IntPtr dwData; public int cbData; public IntPtr lpData; }
        /// <summary>
        /// Started in MainWindow_Loaded and stopped in OnClosed.
        /// </summary>
        private PipeServer? pipeServer;
        /// <summary>
        /// When set, its size replaces the window size for mesh, grid and crosshair calculations.
        /// </summary>
        private ScreenHelper.MonitorInfo? targetMonitor;

        // ── Multi-layer support ──
        // 10 internal layers; IPC layer n maps to internal layer n + 5 (clamped)
        // Internal index 0 = bottom, index 5 = base, index 9 = topmost
        private const int LAYER_COUNT = 10;
        /// <summary>
        /// Internal index of the layer defined in XAML; IPC layer 0 maps here.
        /// </summary>
        private const int BASE_LAYER_INDEX = 5;
        /// <summary>
        /// An IPC layer number, so overlay images land on internal layer 6.
        /// </summary>
        private const int OVERLAY_LAYER = 1; // Overlay
        /// <summary>
        /// These three arrays are indexed by internal layer, not IPC layer.
        /// </summary>
        private readonly GeometryModel3D?[] layerModels = new GeometryModel3D?[LAYER_COUNT];
        private readonly DiffuseMaterial?[] layerMaterials = new DiffuseMaterial?[LAYER_COUNT];
        private readonly bool[] layerVisible = new bool[LAYER_COUNT];
        /// <summary>
        /// Indexed by config corner 0–3 and filled in InitializeEditModeUI.
        /// </summary>
        private System.Windows.Controls.Image[] cornerImages = new System.Windows.Controls.Image[4];
        /// <summary>
        /// Marker and line pools reused across redraws; their elements stay on the canvas and are
        /// only hidden.
        /// </summary>
        private readonly List<System.Windows.Controls.Image> gridPointImages = new();
        private readonly List<System.Windows.Controls.Image> phantomPointImages = new();
        private readonly List<Line> wireframeLines = new();
        /// <summary>
        /// Clicks of the Initialize stage: up to three are kept between clicks, and the fourth is
        /// added only while corners are assigned.
        /// </summary>
        private readonly List<Point> preCornerPos = new();
        /// <summary>
        /// Holds both committed click lines and preview lines; the preview clears and redraws all
        /// of them.
        /// </summary>
        private readonly List<Line> initLines = new();
        private readonly List<Image> initXImages = new();
        /// <summary>
        /// Set at the end of MainWindow_Loaded; until then WM_COPYDATA text is deferred.
        /// </summary>
        private bool isLoaded = false;
        /// <summary>
        /// One slot only: a second early message replaces the first.
        /// </summary>
        private string? pendingIpcMessage;
        private IntPtr pendingIpcSourceHwnd;
        /// <summary>
        /// Also compared against the incoming path to decide whether to reload the config.
        /// </summary>
        private string? lastLoadedConfigPath;
        /// <summary>
        /// The H key toggles the group of the current stage.
        /// </summary>
        private bool pointsGroupVisible = true;
        private bool cornersGroupVisible = true;
        private bool cornerDragLocked = false;

        /// <summary>
        /// Both start at 90 degrees, and HandleIpcMessage updates them together when a command
        /// carries a rotation.
        /// </summary>
        private ImageProcessor imageProcessor = new ImageProcessor(90);
        private int currentRotation = 90;
        #endregion

        #region Init

        /// <summary>
        /// Layer setup waits for Loaded, when the window's size and the XAML scene are ready.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Its size is read through TargetScreenWidth and TargetScreenHeight.
        /// </summary>
        public void SetTargetMonitor(ScreenHelper.MonitorInfo monitor)
        {
            targetMonitor = monitor;
        }

        /// <summary>
        /// Shifts an IPC layer by 5 and clamps to 0–9: −5→0, 0→5, 1→6, 4→9, 7→9, −8→0.
        /// </summary>
        private static int IpcToInternal(int ipcLayer) => Math.Clamp(ipcLayer + BASE_LAYER_INDEX, 0, LAYER_COUNT - 1);

        /// <summary>
        /// Sets the camera, fills the layer arrays, puts the config mesh on every layer, starts the
        /// pipe server, then marks the window loaded and replays any deferred message. The order
        /// matters: the replayed message needs the layers and the mesh already in place.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateCamera();

            // Initialize 10 layer models
            // Internal layer 5 = the existing mesh (ImageModel / ImageMaterial from XAML)
            layerModels[BASE_LAYER_INDEX] = ImageModel;
            layerMaterials[BASE_LAYER_INDEX] = ImageMaterial;
            layerVisible[BASE_LAYER_INDEX] = true; // base layer inherently visible

            // Create layer models for all other layers (layer 9 is topmost)
            for (int i = 0; i < LAYER_COUNT; i++)
            {
                if (i == BASE_LAYER_INDEX) continue; // already set from XAML

                // The image stretches to fill the mesh texture coordinates.
                var imgBrush = new ImageBrush { Stretch = Stretch.Fill };
                var material = new DiffuseMaterial(imgBrush);
                // Internal z-offset: spread layers along Z in the 3D scene.
                // Layer i → world Z = -(i - 5) * step, so i=9 has Z = -0.4 (closest to camera).
                double zOff = -(i - BASE_LAYER_INDEX) * 0.1;

                // The back face draws nothing; at the Z offsets given above, layer 0 sits at +0.5,
                // farther from the camera at z = −10 than the base.
                var model = new GeometryModel3D
                {
                    Material = material,
                    BackMaterial = new DiffuseMaterial(System.Windows.Media.Brushes.Transparent),
                    Transform = new System.Windows.Media.Media3D.TranslateTransform3D(0, 0, zOff)
                };
                layerModels[i] = model;
                layerMaterials[i] = material;
                layerVisible[i] = false;
                // Only the created layers are added; the base model already belongs to the XAML
                // scene.
                LayerGroup.Children.Add(model);
            }

            // Apply current config mesh to all layers
            if (ConfigManager.CurrentConfig != null)
            {
                // One mesh instance is shared by all layers.
                var mesh = MeshUtils.CreateMesh(ConfigManager.CurrentConfig, currentRotation, TargetScreenWidth, TargetScreenHeight);
                SetMeshToAllLayers(mesh);
            }

            // Start IPC pipe server
            pipeServer = new PipeServer { OnImageReceived = LoadImage };
            pipeServer.Start();

            // isLoaded is set only after the layers and the pipe server are ready.
            isLoaded = true;

            // Process any IPC message received before MainWindow_Loaded completed
            if (pendingIpcMessage != null)
            {
                // The slot is cleared before handling so the message is processed once.
                var msg = pendingIpcMessage;
                var hwnd = pendingIpcSourceHwnd;
                pendingIpcMessage = null;
                HandleIpcMessage(msg, hwnd);
            }
        }

        /// <summary>
        /// Assigns the same geometry to every layer model that exists.
        /// </summary>
        private void SetMeshToAllLayers(MeshGeometry3D mesh)
        {
            for (int i = 0; i < LAYER_COUNT; i++)
            {
                if (layerModels[i] != null)
                    layerModels[i]!.Geometry = mesh;
            }
        }

        /// <summary>
        /// Stops the pipe server when the window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            pipeServer?.Stop();
        }

        /// <summary>
        /// The camera follows size changes so the scene keeps filling the window.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateCamera();
        }

        /// <summary>
        /// Centers the camera over the window at z = −10 and makes its width equal to the window
        /// width; it is skipped while the size is still zero before layout.
        /// </summary>
        private void UpdateCamera()
        {
            if (ActualWidth > 0 && ActualHeight > 0)
            {
                MainCamera.Width = ActualWidth;
                MainCamera.Position = new Point3D(ActualWidth / 2, ActualHeight / 2, -10);
            }
        }

        /// <summary>
        /// Uses the target monitor's size when one is set, otherwise the window's current size.
        /// </summary>
        private double TargetScreenWidth => targetMonitor?.Width ?? ActualWidth;
        private double TargetScreenHeight => targetMonitor?.Height ?? ActualHeight;

        /// <summary>
        /// Sends the bitmap to IPC layer 0, which is internal layer 5.
        /// </summary>
        public void LoadImage(BitmapSource bitmap)
        {
            LoadImageToLayer(0, bitmap);
        }

        /// <summary>
        /// Puts a bitmap on a layer, marks the layer visible and applies the current rotation.
        /// </summary>
        public void LoadImageToLayer(int ipcLayer, BitmapSource bitmap)
        {
            int internalLayer = IpcToInternal(ipcLayer);
            // Before MainWindow_Loaded fills the arrays, the base layer still resolves to the XAML
            // material; other layers are then skipped.
            var material = layerMaterials[internalLayer] ?? (internalLayer == BASE_LAYER_INDEX ? ImageMaterial : null);
            if (material == null) return;

            // Reusing an existing ImageBrush keeps its stretch and transform; any other brush is
            // replaced by a new ImageBrush.
            if (material.Brush is ImageBrush ib)
            {
                ib.ImageSource = bitmap;
            }
            else
            {
                material.Brush = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
            }
            layerVisible[internalLayer] = true;
            // The rotation is applied again because a newly created brush has no transform.
            ApplyRotationTransform(internalLayer);
        }

        /// <summary>
        /// Empties a layer by replacing its brush with an ImageBrush that has no image, and marks
        /// it hidden.
        /// </summary>
        public void ClearLayer(int ipcLayer)
        {
            int internalLayer = IpcToInternal(ipcLayer);
            var material = layerMaterials[internalLayer] ?? (internalLayer == BASE_LAYER_INDEX ? ImageMaterial : null);
            if (material == null) return;

            material.Brush = new ImageBrush { Stretch = Stretch.Fill };
            layerVisible[internalLayer] = false;
        }

        /// <summary>
        /// Loads a file onto the base layer. A missing file and any load error are ignored.
        /// </summary>
        public void LoadImage(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    LoadImageToLayer(0, bitmap); // Layer 0 = base layer
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The window handle first exists here, so the message hook for WM_COPYDATA and
        /// WM_RBUTTONUP is added now.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            hwndSource?.AddHook(WndProc);
        }

        /// <summary>
        /// Creates a hidden legacy-compatible window for old single-instance finder
        /// </summary>
        public void CreateLegacyCompatWindow()
        {
            // Create a hidden window with the legacy title that old finder expects
            var legacyWindow = new Window
            {
                Title = "ENVISION_COM",
                Width = 0,
                Height = 0,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                Visibility = Visibility.Hidden
            };

            // Show creates the window handle and also makes the window visible, so it is hidden
            // again right after.
            legacyWindow.Show();
            legacyWindow.Visibility = Visibility.Hidden;
            
            // Register window for WM_COPYDATA messages
            var hwndSource = PresentationSource.FromVisual(legacyWindow) as System.Windows.Interop.HwndSource;
            // Messages sent to this hidden window go through the same WndProc as the main
            // window's.
            hwndSource?.AddHook(WndProc);
        }

        /// <summary>
        /// Decodes "width:height:base64" into a frozen Bgra32 bitmap, or returns null when the text
        /// is malformed, the size is not positive or the data is too short.
        /// </summary>
        private BitmapSource? DecodeBase64Image(string imageDataStr)
        {
            try
            {
                // Expected format: W:H:base64
                var parts = imageDataStr.Split(new char[] { ':' }, 3);
                // The limit of 3 keeps everything after the second colon as the payload.
                if (parts.Length != 3) return null;

                int width = int.Parse(parts[0]);
                int height = int.Parse(parts[1]);
                string base64 = parts[2];

                byte[] pixels = Convert.FromBase64String(base64);

                if (width <= 0 || height <= 0) return null;
                // The product is computed as long so large sizes cannot overflow. Once this
                // passes, width×height×4 is at most the array length, so the int arithmetic below
                // stays in range; extra trailing bytes are ignored.
                if ((long)width * height * 4 > pixels.Length) return null;
                
                int pixelCount = width * height;
                byte[] rgbaPixels = new byte[pixelCount * 4];

                // Copy the source's B,G,R,A bytes into WPF's Bgra32 layout
                for (int i = 0; i < pixelCount; i++)
                {
                    int srcIdx = i * 4;
                    int dstIdx = i * 4;
                    
                    // The bytes are copied in the same order they arrive, 4 per pixel.
                    byte b = pixels[srcIdx + 0];
                    byte g = pixels[srcIdx + 1];
                    byte r = pixels[srcIdx + 2];
                    byte a = pixels[srcIdx + 3];

                    rgbaPixels[dstIdx + 0] = b; // WPF Bgra32: B
                    rgbaPixels[dstIdx + 1] = g; // G
                    rgbaPixels[dstIdx + 2] = r; // R
                    rgbaPixels[dstIdx + 3] = a; // A
                }

                // 4 bytes per pixel with no row padding.
                int stride = width * 4;
                var bitmapSource = BitmapSource.Create(
                    width, height, 96, 96, 
                    System.Windows.Media.PixelFormats.Bgra32, null, 
                    rgbaPixels, stride);
                
                // Freezing makes the bitmap read-only, so it can be passed between threads.
                bitmapSource.Freeze();
                return bitmapSource;
            }
            catch (Exception)
            {
                // Parse and Base64 errors end here as null.
                return null;
            }
        }

        /// <summary>
        /// Records the path without loading it; HandleIpcMessage then sees the same path as
        /// unchanged and does not reload.
        /// </summary>
        public void SetConfigPath(string path)
        {
            lastLoadedConfigPath = path;
        }

        /// <summary>Loads an image file and processes it with optional CommandParams (offsets, resize, rotation).</summary>
        private void LoadAndProcessImage(string filePath, CommandParams? cmdParams, int? layerOverride = null)
        {
            // A missing file is ignored, and so are load and processing errors.
            if (!File.Exists(filePath)) return;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Frozen before processing.
                bitmap.Freeze();

                BitmapSource? processed = bitmap;
                // Processing may return null, in which case no layer is changed.
                if (cmdParams != null)
                    processed = imageProcessor.Process(cmdParams, bitmap, filePath);

                // Layer priority: explicit override, then the command's Layer, then IPC layer 0.
                int layer = layerOverride ?? cmdParams?.Layer ?? 0;
                if (processed != null)
                {
                    LoadImageToLayer(layer, processed);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Stores the angle and applies it to every layer's brush. The mesh is not rebuilt here;
        /// HandleIpcMessage rebuilds it afterwards with currentRotation.
        /// </summary>
        public void SetRotation(int angle)
        {
            currentRotation = angle;
            // Apply rotation to all layers
            for (int i = 0; i < LAYER_COUNT; i++)
            {
                ApplyRotationTransform(i);
            }
        }

        /// <summary>
        /// Rotates a layer's image around its center using relative coordinates (0.5, 0.5); 0
        /// degrees removes the transform. Indices outside 0–9 and brushes that are not ImageBrush
        /// are left alone.
        /// </summary>
        private void ApplyRotationTransform(int layer)
        {
            if (layer < 0 || layer >= LAYER_COUNT) return;
            var mat = layerMaterials[layer] ?? (layer == BASE_LAYER_INDEX ? ImageMaterial : null);
            if (mat?.Brush is ImageBrush ib)
            {
                if (currentRotation == 0)
                {
                    ib.RelativeTransform = null;
                }
                else
                {
                    ib.RelativeTransform = new RotateTransform(currentRotation, 0.5, 0.5);
                }
            }
        }
        #endregion

        #region Message Handling

        /// <summary>
        /// Message hook shared by the main and the hidden window. A right-button release is posted
        /// to the right-click handler; WM_COPYDATA text is handled at once or deferred until load.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_RBUTTONUP)
            {
                // BeginInvoke queues the handler on the dispatcher instead of running it inside
                // the hook.
                Dispatcher.BeginInvoke(new Action(() => MainWindow_MouseRightButtonUp(null!, null!)));
                handled = true;
                return IntPtr.Zero;
            }
            if (msg == WM_COPYDATA)
            {
                // Messages may arrive before MainWindow_Loaded has completed;
                // they are deferred until then.
                var sourceHwnd = wParam;
                // cbData counts bytes, so dividing by 2 gives the number of UTF-16 characters.
                COPYDATASTRUCT data = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);

                // Remove null terminators
                string input = Marshal.PtrToStringUni(data.lpData, data.cbData / 2)!.TrimEnd('\0');

                // Before load, the text is kept in the single pending slot.
                if (!isLoaded)
                {
                    pendingIpcMessage = input;
                    pendingIpcSourceHwnd = sourceHwnd;
                    handled = true;
                    return IntPtr.Zero;
                }

                HandleIpcMessage(input, sourceHwnd);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sends the text "CalibrationFinished" to the given window through WM_COPYDATA, passing
        /// this window's handle as wParam.
        /// </summary>
        private void SendCalibrationFinished(IntPtr targetHwnd)
        {
            string reply = "CalibrationFinished";
            IntPtr text = Marshal.StringToHGlobalUni(reply);
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<COPYDATASTRUCT>());
            try
            {
                // 19 characters × 2 = 38 bytes; the terminator is not counted.
                var data = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = reply.Length * 2, lpData = text };
                Marshal.StructureToPtr(data, dataPtr, false);
                var ownHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                SendMessage(targetHwnd, WM_COPYDATA, ownHwnd, dataPtr);
            }
            finally
            {
                // Freeing after SendMessage works because SendMessage returns only after the
                // receiver has read the data.
                Marshal.FreeHGlobal(dataPtr);
                Marshal.FreeHGlobal(text);
            }
        }

        /// <summary>
        /// Message fields are separated by '|': 0 is the command (trimmed, case-insensitive), 1 the
        /// config path, 2 the parameters and 3 the payload. Rotation and config are applied and the
        /// mesh rebuilt before the command runs, so every command sees the current warp.
        /// </summary>
        private void HandleIpcMessage(string message, IntPtr sourceHwnd)
        {
            var commandSplit = message.Split('|');
            if (commandSplit.Length == 0) return;

            string command = commandSplit[0].Trim().ToLower();

            CommandParams? cmdParams = null;
            // The rotation is set before the mesh rebuild below, so the new mesh uses it.
            if (commandSplit.Length >= 3)
            {
                cmdParams = CommandParams.Parse(commandSplit[2]);
                if (cmdParams.Rotation.HasValue)
                {
                    SetRotation(cmdParams.Rotation.Value);
                    imageProcessor.SetRotation(cmdParams.Rotation.Value);
                }
            }

            if (commandSplit.Length >= 2)
            {
                // Change config if different
                string newPath = commandSplit[1];
                // The config reloads only when the path changes; it is then rescaled and given the
                // monitor size.
                if (lastLoadedConfigPath != newPath)
                {
                    lastLoadedConfigPath = newPath;
                    ConfigManager.LoadConfig(newPath);
                    ConfigManager.RescaleForResolution((int)TargetScreenWidth, (int)TargetScreenHeight);
                    ConfigManager.SetMonitorDimensions((int)TargetScreenWidth, (int)TargetScreenHeight);
                }
            }

            // The mesh is rebuilt for every layer on each message.
            if (ConfigManager.CurrentConfig != null)
            {
                var mesh = MeshUtils.CreateMesh(ConfigManager.CurrentConfig, currentRotation, TargetScreenWidth, TargetScreenHeight);
                SetMeshToAllLayers(mesh);
            }

            if (command == "displayfile" && commandSplit.Length >= 4)
            {
                string path = commandSplit[3];
                LoadAndProcessImage(path, cmdParams); // layer resolved from cmdParams
            }
            else if (command == "displayimage" && commandSplit.Length >= 4)
            {
                string imageData = commandSplit[3];
                // A payload of exactly "P:" is skipped without decoding.
                if (imageData != "P:")
                {
                    var bitmap = DecodeBase64Image(imageData);
                    if (bitmap != null)
                    {
                        var processed = cmdParams != null ? imageProcessor.Process(cmdParams, bitmap, null) : bitmap;
                        // The layer comes from the parameters, defaulting to IPC layer 0.
                        int layer = cmdParams?.Layer ?? 0;
                        if (processed != null) LoadImageToLayer(layer, processed);
                    }
                }
            }
            else if (command == "edit")
            {
                if (commandSplit.Length >= 4)
                {
                    string path = commandSplit[3];
                    LoadAndProcessImage(path, cmdParams); // layer resolved from cmdParams
                }
                // The sender is recorded before EnterEditMode and replaced even if edit mode is
                // already on, in which case EnterEditMode returns at once.
                editCommandSourceHwnd = sourceHwnd;
                EnterEditMode();
            }
            else if (command == "exitedit")
            {
                ExitEditMode();
            }
            else if (command == "clearlayer")
            {
                // Without parameters IPC layer 0 is cleared, which is the base layer.
                int layer = cmdParams?.Layer ?? 0;
                ClearLayer(layer);
            }
            else if (command == "overlay" && commandSplit.Length >= 4)
            {
                // Overlay images always go to IPC layer 1 (internal 6), whatever Layer the
                // parameters give.
                LoadAndProcessImage(commandSplit[3], cmdParams, layerOverride: OVERLAY_LAYER);
            }
            else if (command == "overlayhide")
            {
                ClearLayer(OVERLAY_LAYER);
            }
        }
        #endregion
    }
}
