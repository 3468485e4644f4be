namespace Bribelia.Common
{
	// Severity of a log message.
	public enum Severity
	{
		Information,
		Warning,
		Error,
		Critical
	}
}
