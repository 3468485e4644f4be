/*
 * Kinds of input event: press, release, move, wheel, or clear.
 */
namespace Talnotro.Common
{
	internal enum InputEventType
	{
		Clear = 0,
		Press = 1,
		Release = 2,
		Move = 3,
		Wheel = 4
	}
}
