using System.Linq;

namespace Talnotro.Common
{
	/// <summary>
	/// Defines video source implementation.
	/// The video source exports <see cref="IVideoParameters"/> interface
	/// and provides frames using <see cref="DataPacket"/>.
	/// The source has Pause, Resume, and Stop functions.
	/// </summary>
	public interface IVideoSource : IVideoParameters
	{
		/// <summary>
		/// Used to request a new video frame from the source. Result is original data packet structure.
		/// It can try and result false.
		/// </summary>
		bool TryGetFrame(out DataPacket frame);

		/// <summary>
		/// Pauses delivery of frames until it is resumed
		/// </summary>
		void Pause();

		/// <summary>
		/// Resumes source after Pause
		/// </summary>
		void Resume();

		/// <summary>
		/// Stops processing frame requests
		/// </summary>
		void Stop();
	}
}
