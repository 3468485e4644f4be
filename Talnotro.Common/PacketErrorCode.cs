/*
 * Single-byte error codes grouped by range: 0 to 8 for login and link errors, the 20s for
 * conference sessions and the 40s for transmissions, with 0 meaning no error.
 */
namespace Talnotro.Common
{
	public enum PacketErrorCode : byte
	{
		NoError = 0,
		InvalidDeviceId = 1,
		InvalidTransmissionId = 2,
		InvalidLoginPacket = 3,
		DeviceAlreadyLoggedIn = 4,
		SenderAlreadyLoggedIn = 5,
		ReceiverAlreadyLoggedIn = 6,
		TransmissionNotConfirmed = 7,
		InvalidVersion = 8,

		// conference session errors
		InvalidListId = 20,
		DeviceAlreadyInConference = 21,

		// transmission session errors
		InvalidReceiverRoleId = 40,
		SenderNotInConference = 41,
		TransmissionRejected = 42,
		ReceiverOffline = 43
	}
}
