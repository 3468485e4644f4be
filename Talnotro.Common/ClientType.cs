namespace Talnotro.Common
{
	/// <summary>
	/// Defines types of our client applications
	/// </summary>
	public enum ClientType
	{
		/// <summary>
		/// Client is sending multimedia streams
		/// </summary>
		Sender,

		/// <summary>
		/// Client is receiving multimedia streams
		/// </summary>
		Receiver
	}
}
