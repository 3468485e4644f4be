namespace Bribelia.Common
{
	// What the file manager downloads.
	public enum DownloadMode
	{
		FilesOnly,
		ThumbnailsOnly,
		ThumbnailsAndFiles
	}
}
