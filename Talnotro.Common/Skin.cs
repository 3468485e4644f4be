/*
 * Visual skins chosen by value, with zero as the default.
 */
namespace Talnotro.Common
{
	public enum Skin
	{
		Default = 0,
		Aura = 1
	}
}
