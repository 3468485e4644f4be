namespace Talnotro.Common
{
	/// <summary>
	/// Different types of transmitted multimedia data packets.
	/// </summary>
	public enum DataType : byte
	{
		/// <summary>
		/// Packet contains sound frame. Codex is defined in transmission
		/// options parameter.
		/// </summary>
		AudioFrame = 1,

		/// <summary>
		/// Packet contains video frame. Codex is defined in transmission
		/// options parameter.
		/// </summary>
		VideoFrame = 2,

		/// <summary>
		/// Packet contains mouse change event, with no special codex.
		/// </summary>
		MouseChange = 3,

		/// <summary>
		/// Packet contains anonymous keyboard input data.
		/// </summary>
		KeyboardInput = 4,

		/// <summary>
		/// Packet contains delta mouse position and keyboard input state.
		/// </summary>
		MouseInput = 5,

		/// <summary>
		/// Packet contains a JPEG image.
		/// </summary>
		JpegFile = 6,
		
		/// <summary>
		/// Packet contains data of type System.Windows.Xps (XML Paper
		/// Specifications).
		/// </summary>
		XpsFile = 7,
	}
}
