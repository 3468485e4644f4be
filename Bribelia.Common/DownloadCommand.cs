/*
 * Downloads a binary file over GET and can resume from a stored byte position. SetupRequestHeaders
 * asks for the rest of the file from that position, tied to the stored version. ExecuteAsync
 * checks the response headers. It then either confirms that a partial response continues the same
 * file, or resets the position, version, extension and size from a full response. WriteToAsync
 * copies the body afterwards, so it must run after ExecuteAsync.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
	public class DownloadCommand : Command
	{
		private long position;
		private int version;
		private string extension;
		private long size;

		public DownloadCommand(string url, long position, int version, string extension, long size) : base(HttpMethod.Get, url, null)
		{
			this.position = position;
			this.version = version;
			this.extension = extension;
			this.size = size;
		}

		public long Position
		{
			get { return position; }
		}

		public int Version
		{
			get { return version; }
		}

		public string Extension
		{
			get { return extension; }
		}

		public long Size
		{
			get { return size; }
		}

		public override async Task ExecuteAsync(HttpClient httpClient, CancellationToken cancellationToken)
		{
			await base.ExecuteAsync(httpClient, cancellationToken);
			MediaTypeHeaderValue contentType = response.Content.Headers.ContentType;
			if (contentType == null || contentType.MediaType != "application/octet-stream")
			{
				throw new HttpRequestException("Response has invalid content type.");
			}
			int version;
			// The quoted ETag must parse as an integer version; for example, an ETag of "7" gives
			// 7.
			if (response.Headers.ETag == null || !int.TryParse(response.Headers.ETag.Tag.Trim('\"'), out version))
			{
				throw new HttpRequestException("Response has invalid version.");
			}
			// A 206 response must keep the stored version and must cover bytes from the stored
			// position within a total of exactly the stored size.
			if (response.StatusCode == HttpStatusCode.PartialContent)
			{
				if (version != this.version)
				{
					throw new HttpRequestException("Response has invalid version.");
				}
				ContentRangeHeaderValue contentRange = response.Content.Headers.ContentRange;
				if (contentRange == null || contentRange.Unit != "bytes" || !contentRange.From.HasValue || contentRange.From.Value != position || !contentRange.Length.HasValue || contentRange.Length.Value != size)
				{
					throw new HttpRequestException("Response has invalid content range.");
				}
			}
			else
			{
				// Any other status is treated as a whole file, so the resume state restarts from
				// what this response reports.
				position = 0;
				this.version = version;
				ContentDispositionHeaderValue contentDisposition = response.Content.Headers.ContentDisposition;
				if (contentDisposition == null || contentDisposition.FileNameStar == null)
				{
					throw new HttpRequestException("Response has invalid content disposition.");
				}
				// The extension is kept without its dot, so "report.pdf" gives "pdf".
				extension = Path.GetExtension(contentDisposition.FileNameStar).TrimStart('.');
				if (!response.Content.Headers.ContentLength.HasValue)
				{
					throw new HttpRequestException("Response has invalid content length.");
				}
				size = response.Content.Headers.ContentLength.Value;
			}
		}

		public async Task WriteToAsync(Stream outputStream, CancellationToken cancellationToken)
		{
			Stream downloadStream = await response.Content.ReadAsStreamAsync();
			// Copies in 64 KB chunks and stops on cancellation.
			await downloadStream.CopyToAsync(outputStream, 64 * 1024, cancellationToken);
		}

		protected override void SetupRequestHeaders(HttpRequestHeaders headers)
		{
			headers.Accept.Clear();
			headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
			// A position of zero or less sends no Range, which requests the whole file.
			if (position > 0)
			{
				headers.Range = new RangeHeaderValue(position, null);
				// The version is sent as a quoted entity tag, so 7 becomes "7", which matches how
				// the ETag is parsed.
				headers.IfRange = new RangeConditionHeaderValue(String.Format("\"{0}\"", version));
			}
		}
	}
}
