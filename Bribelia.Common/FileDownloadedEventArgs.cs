/*
 * Event data carrying an integer id and a file path, both set at construction and read-only.
 */
using System;

namespace Bribelia.Common
{
	public class FileDownloadedEventArgs : EventArgs
	{
		private int id;
		private string path;

		public FileDownloadedEventArgs(int id, string path)
		{
			this.id = id;
			this.path = path;
		}

		public int Id
		{
			get { return id; }
		}

		public string Path
		{
			get { return path; }
		}
	}
}
