/*
 * Draws a source bitmap onto a black canvas, at the position and draw size taken from the command
 * parameters, then optionally shifts the brightness of every colour byte and returns a frozen
 * bitmap. The stored rotation does not turn the image. It only decides whether the final size is
 * swapped.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EnvisionViewer.Models;

namespace EnvisionViewer.Rendering
{
    /// <summary>
    /// Applies the command parameters (size, position, final size, flips, brightness) to an image.
    /// </summary>
    public class ImageProcessor
    {
        private int rotation;

        public ImageProcessor(int rotation)
        {
            this.rotation = rotation;
        }

        public void SetRotation(int rotation)
        {
            this.rotation = rotation;
        }

        public BitmapSource? Process(CommandParams cmdParams, BitmapSource source, string? filePath)
        {
            // A missing image size falls back to the source's pixel size, and a missing final size
            // falls back to the draw size, so with no sizes given the canvas matches the source
            // exactly.
            var (drawWidth, drawHeight) = cmdParams.ImageSize ?? (source.PixelWidth, source.PixelHeight);
            var (x, y) = cmdParams.ImagePosition ?? (0, 0);
            var (canvasWidth, canvasHeight) = cmdParams.FinalImageSize ?? (drawWidth, drawHeight);

            // The window turns the texture by the rotation, so the final size is laid out turned
            if (cmdParams.FinalImageSize.HasValue && (rotation == 90 || rotation == 270))
                (canvasWidth, canvasHeight) = (canvasHeight, canvasWidth);

            // A zero or negative canvas returns null instead of a bitmap.
            if (canvasWidth <= 0 || canvasHeight <= 0) return null;

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, canvasWidth, canvasHeight));
                // Both transforms pivot on the canvas centre and stay pushed until the context
                // closes. Used together they give a vertical flip: on a 1280 by 720 canvas the
                // mirror sends x to 1280 - x, and the rotation then sends (1280 - x, y) to (x, 720
                // - y).
                if (cmdParams.FlipRotate180)
                    dc.PushTransform(new RotateTransform(180, canvasWidth / 2.0, canvasHeight / 2.0));
                if (cmdParams.FlipMirror)
                    dc.PushTransform(new ScaleTransform(-1, 1, canvasWidth / 2.0, canvasHeight / 2.0));
                dc.DrawImage(source, new Rect(x, y, drawWidth, drawHeight));
            }

            var rtb = new RenderTargetBitmap(canvasWidth, canvasHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);

            BitmapSource result = rtb;
            if (cmdParams.Brightness != 0)
            {
                // Pbgra32 has four bytes per pixel with no row padding here, so a 1280 wide canvas
                // gives a 5120 byte stride.
                int stride = canvasWidth * 4;
                byte[] pixels = new byte[stride * canvasHeight];
                rtb.CopyPixels(pixels, stride, 0);
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Bytes are ordered B, G, R, A, so every fourth byte is alpha. Colour bytes
                    // are clamped, so 250 + 80 gives 255 and 20 - 50 gives 0.
                    if (i % 4 != 3) // leave alpha alone
                        pixels[i] = (byte)Math.Clamp(pixels[i] + cmdParams.Brightness, 0, 255);
                }
                result = BitmapSource.Create(canvasWidth, canvasHeight, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
            }

            // Freezing makes the bitmap read-only, so it can be used from another thread.
            result.Freeze();
            return result;
        }
    }
}
