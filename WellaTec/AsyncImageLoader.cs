using Bribelia.Common;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WellaTec
{
    /// <summary>
    /// Decodes an image file off the UI thread and shows it in an Image, unless cancelled or superseded.
    /// </summary>
    public class AsyncImageLoader
    {
        private CancellationTokenSource cancellation;

        public void LoadImage(Image image, string path)
        {
            Cancel();
            var current = new CancellationTokenSource();
            cancellation = current;
            var token = current.Token;

            Task.Run(() =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    using (var stream = File.OpenRead(path))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }
                    bitmap.Freeze();

                    image.Dispatcher.BeginInvoke((Action)delegate()
                    {
                        // Cancel() and LoadImage() run on the UI thread, so this check cannot race with them.
                        if (!token.IsCancellationRequested)
                        {
                            image.Source = bitmap;
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }, token);
        }

        public void Cancel()
        {
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation = null;
            }
        }
    }
}
