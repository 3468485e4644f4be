using System.Windows.Media;

namespace Talnotro.Common
{
	/// <summary>
	/// <see cref="IVideoParameters"/> defines characteristics of
	/// <see cref="IVideoSource"/> frames, such as dimensions,
	/// frame rate, pixel format, and whether frames are vertically flipped.
	/// </summary>
	public interface IVideoParameters
	{
		/// <summary>
		/// Width, in pixels
		/// </summary>
		int Width { get; }

		/// <summary>
		/// Height, in pixels
		/// </summary>
		int Height { get; }

		/// <summary>
		/// Frame rate, in frames per second
		/// </summary>
		double Fps { get; }

		/// <summary>
		/// Pixel format
		/// </summary>
		PixelFormat PixelFormat { get; }

		/// <summary>
		/// Indicates whether frames are vertically flipped
		/// </summary>
		bool IsVerticallyFlipped { get; }
	}
}
