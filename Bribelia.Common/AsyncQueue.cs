/*
 * Queue whose consumers can await the next item. Enqueue gives an item straight to the oldest
 * pending consumer and stores it only when no consumer is waiting. DequeueAsync takes a stored
 * item at once, or registers a waiter that completes on a later Enqueue or on cancellation.
 */
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
	public class AsyncQueue<T> : IEnumerable<T>
	{
		private Queue<T> queue = new Queue<T>();
		private Queue<TaskCompletionSource<T>> waiting = new Queue<TaskCompletionSource<T>>();

		public int Count
		{
			get
			{
				return queue.Count;
			}
		}

		public void Enqueue(T item)
		{
			// A cancelled waiter makes TrySetResult return false, so the item moves on to the next
			// waiter, or into the queue if none is left.
			while (waiting.Count > 0)
			{
				TaskCompletionSource<T> tcs = waiting.Dequeue();
				if (tcs.TrySetResult(item))
					return;
			}

			queue.Enqueue(item);
		}

		public Task<T> DequeueAsync(CancellationToken cancellationToken)
		{
			if (queue.Count > 0)
				return Task.FromResult<T>(queue.Dequeue());
			else
			{
				TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
				waiting.Enqueue(tcs);
				return WaitForCompletionOrCancellation(tcs, cancellationToken);
			}
		}

		/// <summary>
		/// Removes only stored items; pending waiters stay queued.
		/// </summary>
		public void Clear()
		{
			queue.Clear();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return queue.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return queue.GetEnumerator();
		}

		/// <summary>
		/// Disposing the registration after the await detaches the cancellation callback once the
		/// item arrives.
		/// </summary>
		private static async Task<T> WaitForCompletionOrCancellation(TaskCompletionSource<T> tcs, CancellationToken cancellationToken)
		{
			using (cancellationToken.Register(() => tcs.TrySetCanceled()))
				return await tcs.Task;
		}
	}
}
