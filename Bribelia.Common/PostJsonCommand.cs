using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;

namespace Bribelia.Common
{
 // Posts a JSON formatted content of type TData to the specified URL.
 // Response is not expected.
 public class PostJsonCommand<TData> : Command
 {
  // Request body of this instance.
  TData data;

  // Create a new instance of this class with the specified URL and data.
  public PostJsonCommand(string url, TData data)
   : base(HttpMethod.Post, url)
  {
   this.data = data;
  }

  protected override HttpContent CreateRequestContent()
  {
   MemoryStream stream = new MemoryStream();

   DataContractJsonSerializerSettings settings =
    new DataContractJsonSerializerSettings();
   // Dictionaries are written as plain JSON objects such as {"key":1}, not as arrays of Key/Value
   // pairs.
   settings.UseSimpleDictionaryFormat = true;

   DataContractJsonSerializer serializer =
    new DataContractJsonSerializer(typeof(TData), settings);
   serializer.WriteObject(stream, data);
   // Rewinds to the start; otherwise StreamContent would read from the end and send an empty body.
   stream.Position = 0;

   // The whole body is buffered in memory before it is sent.
   return new StreamContent(stream)
   {
    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
   };
  }
 }
}
