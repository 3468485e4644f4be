/*
 * Says who started an activity: a user, a remote party, or the system.
 */
namespace Talnotro.Common
{
	public enum ActivitySource
	{
		User = 1,
		Remote = 2,
		System = 3
	}
}
