/*
 * Stream extensions that read an exact byte count. They loop because a single ReadAsync may return
 * fewer bytes than asked, and they throw IOException when the stream ends first.
 */
using System.IO;
using System.Threading.Tasks;

namespace Talnotro.Common
{
    static class StreamHelpers 
    {
        public static async Task ReadAllAsync(this Stream stream, byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; )
            { 
                int j;
                if ((j = await stream.ReadAsync(buffer, i, buffer.Length - i)) == 0)
                    throw new IOException("End of stream reached");

                i += j;
            }
        }

        public static async Task ReadToMemoryAsync(this Stream stream, MemoryStream memoryStream, int length)
        {
            for (int i = 0; i < length; )
            {
                int j;
                // Chunks are at most 65536 bytes and are appended at memoryStream's position; e.g.
                // a length of 100000 reads 65536 and then up to 34464.
                var buffer = new byte[System.Math.Min(length, 65536)];
                if ((j = await stream.ReadAsync(buffer, 0, System.Math.Min(length - i, buffer.Length))) == 0)
                    throw new IOException("End of stream reached");

                memoryStream.Write(buffer, 0, j);
                i += j;
            }
        }
    }
}
