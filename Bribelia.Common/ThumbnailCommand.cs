using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
 // Provides functionality for downloading thumbnails.
 public class ThumbnailCommand : Command
 {
  public ThumbnailCommand(string url)
   : base(HttpMethod.Get, url)
  {
  }

  public override async Task ExecuteAsync(HttpClient httpClient,
   CancellationToken cancellationToken)
  {
   // The checks below read response, which the base call fills in.
   await base.ExecuteAsync(httpClient, cancellationToken);

   var contentType = response.Content.Headers.ContentType;
   // A missing or non-JPEG content type is raised as HttpRequestException, so callers handle it
   // like a transport failure.
   if (contentType == null || contentType.MediaType != "image/jpeg")
   {
    // Something went really wrong.
    throw new HttpRequestException("Response has invalid content type.");
   }
  }

  // Write the response data into the specified stream.
  public async Task WriteToAsync(
   Stream outputStream,
   CancellationToken cancellationToken)
  {
   // Read the content using a large buffer and copy to
   // output stream.
   Stream inputStream = await response.Content.ReadAsStreamAsync();
   // Valid only after ExecuteAsync has succeeded; cancellation can leave the output partly
   // written.
   await inputStream.CopyToAsync(outputStream, 65536, cancellationToken);
  }
 }
}
