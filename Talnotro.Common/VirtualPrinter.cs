/*
 * Installs or reuses a local print queue tied to a given port, and makes it the system default
 * while started. Stop puts the earlier default back and deletes the queue. The queue field records
 * whether the printer is started, so repeated Start or Stop calls return early.
 */
using System;
using System.Printing;

namespace Talnotro.Common
{
	public class VirtualPrinter
	{
		private const string PROCESSOR = "winprint";
		private const string DRIVER_NAME = "Microsoft XPS Document Writer v4";
		private PrintQueue queue;
		private PrintQueue previouslyDefault;

		public bool IsStarted => queue != null;

		public void Start(string portName, string queueName)
		{
			if (queue != null) {
				return;
			}

			LocalPrintServer local = new LocalPrintServer();
			PrintQueueCollection printers = local.GetPrintQueues();

			bool queueExists = false;
			// A queue found by a case-insensitive name match is reused only when its port matches,
			// and any other port throws.
			foreach (PrintQueue printer in printers) {
				if (string.Compare(queueName, printer.Name, StringComparison.InvariantCultureIgnoreCase) == 0) {
					queueExists = true;
					if (string.Compare(portName, printer.QueuePort.Name, true) == 0) {
						break;
					}

					throw new InvalidOperationException(string.Format("Found printer queue '{0}' is not associated with required port '{1}'.", printer.Name, printer.QueuePort.Name));
				}
			}

			if (queueExists) {
				queue = local.GetPrintQueue(queueName);
			}
			else {
				queue = local.InstallPrintQueue(queueName, DRIVER_NAME, new[] { portName }, PROCESSOR, PrintQueueAttributes.ScheduleCompletedJobsFirst);
			}

			// The old default is saved so that Stop can restore it, and Commit applies the change.
			previouslyDefault = local.DefaultPrintQueue;
			local.DefaultPrintQueue = queue;
			local.Commit();
		}

		public void Stop()
		{
			if (queue == null) {
				return;
			}

			LocalPrintServer local = new LocalPrintServer();
			// The default is restored before deletion, and the queue is deleted even if it existed
			// before Start.
			local.DefaultPrintQueue = previouslyDefault;
			local.Commit();

			PrintServer.DeletePrintQueue(queue);
			queue.Dispose();
			queue = null;
		}
	}
}
