/*
 * Encodes raw frames to H.264 through an FFmpeg process over standard pipes, and exposes the
 * output's video parameters. Start stores the parameters and launches FFmpeg with arguments built
 * by ConvertParamsToArgs. EncodeAsync writes one frame, then collects the output that appears
 * within one frame interval. A read still pending at the timeout is kept and reused by the next
 * call, so its data is returned later.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Talnotro.Common {
  public class VideoEncoder : IVideoParameters {
    public static string FFmpegPath {
      get { return Properties.Settings.Default.FFmpegPath; }
    }

    /// <summary>
    /// Output width: the target width when set, otherwise the input width. This matches the -s
    /// argument.
    /// </summary>
    public int Width {
      get {
        return encoderParameters.TargetWidth != null ?
            encoderParameters.TargetWidth.Value : parameters.Width;
      }
    }

    public int Height {
      get {
        return encoderParameters.TargetHeight != null ?
            encoderParameters.TargetHeight.Value : parameters.Height;
      }
    }

    public double Fps {
      get { return parameters.Fps; }
    }

    public PixelFormat PixelFormat {
      get { return parameters.PixelFormat; }
    }

    /// <summary>
    /// Output is never flipped, because a flipped input gets the vflip filter.
    /// </summary>
    public bool IsVerticallyFlipped {
      get { return false; }
    }

    private IVideoParameters parameters;
    private VideoEncoderParameters encoderParameters;
    private Process process;
    /// <summary>
    /// Read chunk size. EncodeAsync stops reading once a read returns fewer bytes than this.
    /// </summary>
    private byte[] buffer = new byte[32768];
    /// <summary>
    /// Pending stdout read that carries over between EncodeAsync calls, so only one read is
    /// outstanding at a time.
    /// </summary>
    private Task<int> readTask;

    public void Start(IVideoParameters parameters,
                      VideoEncoderParameters encoderParameters) {
      this.parameters = parameters;
      this.encoderParameters = encoderParameters;

      var args = ConvertParamsToArgs(parameters, encoderParameters);
      var info = new ProcessStartInfo(Properties.Settings.Default.FFmpegPath,
                                      args);
      info.UseShellExecute = false;
      info.RedirectStandardInput = true;
      info.RedirectStandardOutput = true;
      info.StandardOutputEncoding = Encoding.Default;
      info.CreateNoWindow = true;
      process = Process.Start(info);
      // Cleared so no read belonging to a previous process is awaited.
      readTask = null;
    }

    public void Stop() {
      if (process != null) {
        process.Kill();
        process.WaitForExit();
        process.Close();
        process = null;
      }
    }

    public async Task<byte[]> EncodeAsync(byte[] rawFrame) {
      await process.StandardInput.BaseStream.WriteAsync(
        rawFrame, 0, rawFrame.Length);
      await process.StandardInput.BaseStream.FlushAsync();

      var outputStream = new MemoryStream();
      while (true) {
        if (readTask == null) {
          readTask = process.StandardOutput.BaseStream.ReadAsync(
            buffer, 0, buffer.Length);
        }
        // Odczyt, który przez czas jednej ramki nie dostał danych (wyjście
        // ramki jest wielokrotnością 32768 bajtów albo jeszcze go nie ma),
        // czeka dalej i oddaje dane w następnym wywołaniu.
        if (await Task.WhenAny(readTask,
              Task.Delay(TimeSpan.FromSeconds(1.0 / Fps))) != readTask) {
          // No data within 1/Fps seconds (40 ms at 25 fps), so the bytes gathered so far are
          // returned. The result may be empty.
          break;
        }
        // The task has already completed here, so this yields the byte count at once.
        var length = await readTask;
        readTask = null;
        await outputStream.WriteAsync(buffer, 0, length);

        // W trybie tunelowania (-tune zerolatency) sterownik wypluwa dane
        // dopiero gdy bufor wyjściowy jest pełny (32768 bajtów). Dalsze czytanie
        // wstrzyma wykonanie bo czeka na dane. Warunkiem stopu jest więc
        // otrzymanie mniej niż 32768 bajtów, co oznacza, że bufor wyjściowy
        // jest pusty.
        if (length < buffer.Length) {
          break;
        }
      }

      // May hold output from earlier frames or be empty.
      return outputStream.ToArray();
    }

    private static string ConvertParamsToArgs(
        IVideoParameters parameters,
        VideoEncoderParameters encoderParameters) {
      var stringBuilder = new StringBuilder();
      stringBuilder.Append("-stdin -y -loglevel info " +
          "-f rawvideo");
      // Only these two input formats are accepted. Any other throws before the process starts.
      if (parameters.PixelFormat == PixelFormats.Bgra32) {
        stringBuilder.Append(" -pix_fmt bgra");
      } else if (parameters.PixelFormat == PixelFormats.Bgr24) {
        stringBuilder.Append(" -pix_fmt bgr24");
      } else {
        throw new ArgumentException("Invalid pixel format");
      }
      // Invariant culture keeps a dot as the decimal separator: 29.97 becomes "29.970".
      var fpsStr = parameters.Fps.ToString("0.000", CultureInfo.InvariantCulture);
      stringBuilder.AppendFormat(" -video_size {0}x{1}",
                                 parameters.Width, parameters.Height);
      stringBuilder.AppendFormat(" -framerate {0}", fpsStr);
      stringBuilder.Append(" -i \"-\"");
      if (parameters.IsVerticallyFlipped) {
        stringBuilder.Append(" -vf vflip");
      }
      stringBuilder.Append(" -f h264 -pix_fmt yuv420p -preset ultrafast -tune zerolatency");
      // Keyframe interval is the truncated fps: at 29.97 fps it is 29 frames, roughly one keyframe
      // per second.
      stringBuilder.AppendFormat(" -g {0} -keyint_min {0} -sc_threshold 40",
                                 (int)parameters.Fps);
      // Bitrate and buffer size use the same value: 1000 gives "-b:v 1000k -bufsize 1000k".
      stringBuilder.AppendFormat(" -b:v {0}k -bufsize {0}k",
                                 encoderParameters.CbrKbps);

      // Scales to the target size, falling back to the input's own width or height where a target
      // is null.
      stringBuilder.AppendFormat(" -s {0}x{1}",
        encoderParameters.TargetWidth ?? parameters.Width,
        encoderParameters.TargetHeight ?? parameters.Height);

      stringBuilder.AppendFormat(" -r {0}", fpsStr);
      stringBuilder.Append(" -threads 1");

      // Poniżej ważne właściwości do wysyłania strumienia w standardowych potokach.
      // Ominięcie ich sprawia, że bufory są za dluże i streamowanie wyglada jak slajdy.
      stringBuilder.Append(" -flags -global_header -movflags frag_keyframe");
      stringBuilder.Append(" \"-\"");
      return stringBuilder.ToString();
    }
  }
}
