namespace Bribelia.Common
{
	// Status of the main model and of the components it drives.
	public enum Status
	{
		StartingUp,
		Connected,
		ConnectionFailed,
		UnauthorizedAccess,
		UnexpectedError,
		ShuttingDown,
		ShutdownCompleted,
		Starting,
		Stopping,
		Stopped,
		Disconnected,
		Error,
		Failed,
		TransmissionStarted
	}
}
