/*
 * Runs a background loop that accepts one pipe client at a time and reads everything that client
 * sends until it closes its end. The bytes are decoded as an image and the bitmap is passed to
 * OnImageReceived on the WPF dispatcher thread. Start creates the cancellation source, and Stop
 * cancels it, which ends a pending wait or copy and leaves the loop. Transfers that fail or cannot
 * be decoded are dropped and the loop keeps listening.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace EnvisionViewer
{
    /// <summary>
    /// Receives image files over the named pipe "EnvisionViewer", one client at a time.
    /// </summary>
    public class PipeServer
    {
        private const string PipeName = "EnvisionViewer";
        /// <summary>
        /// Stays null until Start is called, so Stop before Start does nothing.
        /// </summary>
        private CancellationTokenSource? cancellation;

        public Action<BitmapSource>? OnImageReceived { get; set; }

        public void Start()
        {
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // The loop runs on the thread pool, and Start returns at once without waiting for it.
            Task.Run(() => ListenAsync(token));
        }

        public void Stop()
        {
            cancellation?.Cancel();
        }

        private async Task ListenAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Each connection gets a fresh buffer, so one image's bytes never mix with the
                    // next image's bytes.
                    var received = new MemoryStream();
                    try
                    {
                        // A maximum of one instance means a second client cannot connect while
                        // this one is being served. A new pipe is created for every connection and
                        // disposed after it.
                        using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            await pipe.WaitForConnectionAsync(token);
                            // The copy ends only when the client closes its end, so closing is the
                            // only end-of-image marker.
                            await pipe.CopyToAsync(received, token);
                        }
                    }
                    catch (IOException)
                    {
                        // A broken transfer or a busy pipe name: drop it and listen again shortly
                        await Task.Delay(1000, token);
                        continue;
                    }

                    // Data that cannot be decoded gives null and is skipped without any notice.
                    var bitmap = Decode(received);
                    if (bitmap != null)
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnImageReceived?.Invoke(bitmap)));
                }
            }
            catch (OperationCanceledException) { }
        }

        private static BitmapSource? Decode(MemoryStream data)
        {
            try
            {
                // The copy left the stream's position at its end, so it is rewound before
                // decoding.
                data.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = data;
                // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs
                // the stream afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
