using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
	// Executes a request and reads the JSON formatted response as TResult.
	public class JsonCommand<TResult> : Command, ICommandWithResult<TResult>
	{
		public JsonCommand(HttpMethod method, string url, NameValueCollection query = null) : base(method, url, query)
		{
		}

		public async Task<TResult> ExecuteWithResultAsync(HttpClient httpClient, CancellationToken cancellationToken)
		{
			await ExecuteAsync(httpClient, cancellationToken);

			DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
			settings.UseSimpleDictionaryFormat = true;

			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TResult), settings);
			using (Stream stream = await response.Content.ReadAsStreamAsync())
				return (TResult)serializer.ReadObject(stream);
		}
	}
}
