/*
 * Single-byte packet codes grouped in blocks of twenty: link-layer login and keepalive from 0,
 * conference control from 20, transmission negotiation from 40, user stream login and data from
 * 60, and presentation control from 80.
 */
namespace Talnotro.Common
{
	public enum PacketType : byte
	{
		// link layer packeting
		End = 0,
		Login = 1,
		LoginAccepted = 2,
		Close = 3,
		Ping = 4,
		Pong = 5,
		LoginError = 6,
		Closed = 7,

		// conference packets
		StartConference = 20,
		ConferenceStarted = 21,
		ConferenceError = 22,
		EndConference = 23,
		ConferenceEnded = 24,
		SetConferenceEnabled = 25,
		ParticipantDisconnected = 26,

		// transmission packets
		StartTransmission = 40,
		TransmissionReceived = 41,
		ConfirmTransmission = 42,
		RejectTransmission = 43,
		TransmissionStarted = 44,
		TransmissionError = 45,
		
		// user stream packets
		LoginSender = 60,
		LoginReceiver = 61,
		TransmissionAccepted = 62,
		Data = 63,

		// presentation control packets
		Control = 80,
		ControlSet = 81,
		SynchronizeData = 82
	}
}
