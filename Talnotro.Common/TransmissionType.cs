/*
 * Byte-sized kinds of content that a transmission carries.
 */
namespace Talnotro.Common
{
	public enum TransmissionType : byte
	{
		Conference = 1,
		DesktopScreen = 2,
		DesktopInput = 3,
		PhotoPreview = 4,
		PhotoSnapshot = 5,
		VirtualPrinter = 6
	}
}
