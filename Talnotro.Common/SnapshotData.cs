/*
 * Carries one raw image and the format details the sender needs to rebuild and encode it.
 */
using System.Windows.Media;

namespace Talnotro.Common
{
    public class SnapshotData
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public PixelFormat PixelFormat { get; set; }

        public bool IsVerticallyFlipped { get; set; }

        public byte[] Data { get; set; }
    }
}
