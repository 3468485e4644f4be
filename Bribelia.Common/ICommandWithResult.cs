using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
	// A command whose response is read as a result.
	public interface ICommandWithResult<TResult>
	{
		Task<TResult> ExecuteWithResultAsync(HttpClient httpClient, CancellationToken cancellationToken);
	}
}
