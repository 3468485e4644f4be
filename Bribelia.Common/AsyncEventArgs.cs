/*
 * Event arguments that let handlers return asynchronous work to the code raising the event:
 * handlers call AddTask, and the raiser checks IsAsync and then awaits WhenAll.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
    public class AsyncEventArgs : System.EventArgs
    {
        private CancellationToken cancellationToken;
        private List<Task> tasks;

        public AsyncEventArgs(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

		public CancellationToken CancellationToken
		{
			get
			{
				return cancellationToken;
			}
		}

		public bool IsAsync
		{
			get
			{
				return tasks != null;
			}
		}

		public void AddTask(Task task)
		{
			if (tasks == null)
				tasks = new List<Task>();

			tasks.Add(task);
		}

		/// <summary>
		/// Call only when IsAsync is true: before the first AddTask the list is null, which
		/// Task.WhenAll rejects.
		/// </summary>
		public Task WhenAll()
		{
			return Task.WhenAll(tasks);
		}
	}
}
