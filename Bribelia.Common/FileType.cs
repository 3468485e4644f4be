namespace Bribelia.Common
{
	// Kind of a file listed by the server.
	public enum FileType
	{
		Unknown = 0,
		Image,
		Movie
	}
}
