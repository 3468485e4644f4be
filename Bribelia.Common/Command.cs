/*
 * Sends one HTTP request and keeps its response until Dispose. GET appends the query as a query
 * string; POST sends the body built by CreateRequestContent, which defaults to form-url-encoded
 * pairs. After sending, a 302 to the login path under the client's base address raises
 * SessionExpiredException, and any other non-2xx status throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
	public class Command : IDisposable
	{
		protected HttpMethod method;
		protected string url;
		protected NameValueCollection query;
		protected HttpResponseMessage response;

		public Command(HttpMethod method, string url, NameValueCollection query = null)
		{
			this.method = method;
			this.url = url;
			this.query = query;
		}

		public void Dispose()
		{
			if (response != null)
				response.Dispose();
		}

		public virtual async Task ExecuteAsync(HttpClient httpClient, CancellationToken cancellationToken)
		{
			// Only GET and POST are handled; any other method throws NotSupportedException.
			if (method == HttpMethod.Get)
			{
				string requestUrl = url + BuildQueryString();
                HttpRequestMessage request = new HttpRequestMessage(method, requestUrl);
				try
				{
					SetupRequestHeaders(request.Headers);
					// ResponseHeadersRead returns before the body is read, so the body stays open
					// in the response until Dispose.
					response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
				}
				finally
                {
                    // The request is released as soon as the send finishes; only the response is
                    // kept.
                    request.Dispose();
                }
			}
			else if (method == HttpMethod.Post)
			{
				HttpContent content = CreateRequestContent();
				HttpRequestMessage request = new HttpRequestMessage(method, url);
				try
				{
					request.Content = content;
					SetupRequestHeaders(request.Headers);
					response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
				}
				finally
				{
					request.Dispose();
				}
			}
			else
				throw new NotSupportedException();

			if (response.StatusCode == HttpStatusCode.Found)
			{
				// GetLeftPart drops the query, so "/app/login?next=x" under base "/app/" gives the
				// relative path "login".
				Uri uri = new Uri(response.Headers.Location.GetLeftPart(UriPartial.Path));
				Uri relativeUri = httpClient.BaseAddress.MakeRelativeUri(uri);
				if (relativeUri.ToString() == "login")
					throw new SessionExpiredException();
			}

			// A 302 to any other path also throws here, because 302 is not a 2xx status.
			response.EnsureSuccessStatusCode();
		}

		protected virtual void SetupRequestHeaders(HttpRequestHeaders headers)
		{
		}

		protected virtual HttpContent CreateRequestContent()
		{
			return BuildFormUrlEncodedContent();
		}

		protected string BuildQueryString()
		{
			if (query == null || query.Count == 0)
				return string.Empty;

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < query.Count; i++)
			{
				string key = query.GetKey(i);
				foreach (string value in query.GetValues(i))
				{
					// The first pair starts with '?' and each later pair with '&': a=1 and b with
					// values 2 and 3 give "?a=1&b=2&b=3".
					sb.Append(sb.Length > 0 ? '&' : '?');
					sb.Append(key);
					sb.Append('=');
					sb.Append(Uri.EscapeDataString(value));
				}
			}

			return sb.ToString();
		}

		protected FormUrlEncodedContent BuildFormUrlEncodedContent()
		{
			List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

			if (query != null)
			{
				for (int i = 0; i < query.Count; i++)
				{
					string key = query.GetKey(i);
					// A key with several values adds one pair per value; a null query gives an
					// empty body.
					foreach (string value in query.GetValues(i))
						values.Add(new KeyValuePair<string, string>(key, value));
				}
			}

			return new FormUrlEncodedContent(values);
		}
	}
}
