using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Talnotro.Common
{
	/// <summary>
	/// <see cref="PrintPortListener"/> implements a TCP/IP listener that
	/// emulates printer port functionality. It starts a TCP server, listens
	/// for incoming connections and receives data sent by a Windows printer
	/// using RAW data print style. Data are binary representations of an XPS
	/// document.
	/// </summary>
	public class PrintPortListener
	{
		private TcpListener listener;

		/// <summary>
		/// Starts the port listener by starting to listen on affected IP address
		/// and port.
		/// </summary>
		public void Start(string address, int port)
		{
			// IPAddress.Parse throws on a malformed address before the listener is created or
			// started.
			listener = new TcpListener(IPAddress.Parse(address), port);
			listener.Start();
		}

		/// <summary>
		/// Waits for incomming connection, receives all sent data untill connection
		/// is closed and then closes the connection.
		/// </summary>
		public async Task<byte[]> ReceiveDataAsync(CancellationToken cancellationToken)
		{
			// Only the wait for a connection can be cancelled. Once a client is accepted, the copy
			// ignores the token and runs until the sender closes the connection.
			using (var client = await WaitForCompletionOrCancellation(listener.AcceptTcpClientAsync(),
			                                                          cancellationToken)) {
				using (var stream = client.GetStream()) {
					using (var ms = new MemoryStream()) {
						await stream.CopyToAsync(ms);
						return ms.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Stops running port listener by stopping underlaying TCP/IP
		/// server and listening socket and releasing all resources.
		/// </summary>
		public void Stop()
		{
			// The null check lets Stop run before Start or more than once.
			if (listener != null) {
				listener.Stop();
				listener = null;
			}
		}

		/// <summary>
		/// Cancelling ends the wait with a canceled task, but the wrapped task keeps running.
		/// </summary>
		private static async Task<T> WaitForCompletionOrCancellation<T>(Task<T> task, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<T>();
			using (cancellationToken.Register(() => tcs.TrySetCanceled())) {
				var completedTask = await Task.WhenAny(task, tcs.Task);
				return await completedTask;
			}
		}
	}
}
