/*
 * Transition effects; values start at 1, so zero names no member.
 */
namespace Talnotro.Common
{
	public enum Transition
	{
		None = 1,
		Fade = 2,
		SlideFromRight = 3,
		SlideFromLeft = 4,
	}
}
