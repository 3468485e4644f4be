/*
 * Lets callers await the moment a boolean flag becomes true. Setting State from false to true
 * completes every pending waiter in the order it was queued. WhenTrue returns a finished task when
 * the flag is already true; otherwise it queues a completion source whose cancellation hook lasts
 * only as long as the wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
	public class AsyncCondition
	{
		private Queue<TaskCompletionSource<bool>> waiting = new Queue<TaskCompletionSource<bool>>();
		private bool state;

		public bool State
		{
			get
			{
				return state;
			}
			set
			{
				// Assigning the current value does nothing, and setting false leaves any queued
				// waiters pending.
				if (value != state)
				{
					state = value;

					if (value)
					{
						while (waiting.Count > 0)
						{
							TaskCompletionSource<bool> tcs = waiting.Dequeue();
							// TrySetResult is used because a cancelled waiter is already complete,
							// and setting it again must not throw.
							tcs.TrySetResult(true);
						}
					}
				}
			}
		}

		public Task WhenTrue(CancellationToken cancellationToken)
		{
			if (state)
				return Task.FromResult(true);
			else
			{
				TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
				waiting.Enqueue(tcs);
				return WaitForCompletionOrCancellation(tcs, cancellationToken);
			}
		}

		private static async Task WaitForCompletionOrCancellation(TaskCompletionSource<bool> tcs, CancellationToken cancellationToken)
		{
			using (cancellationToken.Register(() => tcs.TrySetCanceled()))
				await tcs.Task;
		}
	}
}
