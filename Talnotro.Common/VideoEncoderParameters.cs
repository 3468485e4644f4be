/*
 * Encoder settings: constant bitrate in kbps, plus an optional output size where null keeps the
 * input size.
 */
namespace Talnotro.Common {
  public class VideoEncoderParameters {
    public int CbrKbps { get; set; }
    public int? TargetWidth { get; set; }
    public int? TargetHeight { get; set; }
  }
}
