/*
 * Decodes an H.264 byte stream into raw BGR24 frames by piping it through an FFmpeg process. Start
 * launches the process and fixes the frame size. DecodeAsync writes encoded bytes to the process's
 * stdin, and GetFrameAsync reads exactly one decoded frame from its stdout.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Talnotro.Common {
  public class VideoDecoder {
    private int frameSize;
    private Process process;

    public void Start(int width, int height) {
      // Three bytes per pixel: 640x480 gives 921600 bytes per frame.
      frameSize = width * height * 3;
      var argument = "-y -loglevel info " +
        "-f h264 -analyzeduration 1 -threads 1 " +
        "-i \"-\" " +
        "-f rawvideo -pix_fmt bgr24 \"-\"";

      var info = new ProcessStartInfo(Properties.Settings.Default.FFmpegPath,
                                      argument);
      info.UseShellExecute = false;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      info.StandardOutputEncoding = Encoding.Default;
      info.CreateNoWindow = true;
      process = Process.Start(info);
    }

    public void Stop() {
      if (process != null) {
        process.Kill();
        process.WaitForExit();
        process.Close();
        process = null;
      }
    }

    /// <summary>
    /// Requires Start to have run first.
    /// </summary>
    public async Task DecodeAsync(byte[] encodedFrame) {
      await process.StandardInput.BaseStream.WriteAsync(
        encodedFrame, 0, encodedFrame.Length);
      await process.StandardInput.BaseStream.FlushAsync();
    }

    public async Task<byte[]> GetFrameAsync() {
      var frame = new byte[frameSize];
      var offset = 0;
      // A read may return fewer bytes than requested, so reading repeats until the frame is full.
      // Returns null if the decoder is stopped or its output ends before a whole frame arrives.
      while (offset < frame.Length) {
        if (process == null) {
          // Wyłączone albo wyłącza się.
          return null;
        }

        var length = await process.StandardOutput.BaseStream.ReadAsync(
          frame, offset, frame.Length - offset);

        if (length == 0) {
          return null;
        }

        offset += length;
      }

      return frame;
    }
  }
}
