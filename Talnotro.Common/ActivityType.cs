/*
 * Kinds of recorded activity: session and conference lifecycle events, and actions.
 */
using System;

namespace Talnotro.Common
{
	public enum ActivityType
	{
		SessionStart = 1,
		SessionEnd = 2,
		ConferenceStart = 3,
		Action = 4,
		ConferenceCancel = 5
	}
}
