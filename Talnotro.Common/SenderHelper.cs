using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    // Keeps a sender started towards ReceiverRoleId while started, and shut down while stopped.
    public class SenderHelper
    {
        private AsyncCondition changedCondition = new AsyncCondition();
        private TransmissionSender sender;
        private bool isStarted;

        public SenderHelper(TransmissionSender sender, int receiverRoleId)
        {
            this.sender = sender;
            ReceiverRoleId = receiverRoleId;
        }

        public int ReceiverRoleId { get; set; }

        public void Start()
        {
            isStarted = true;
            changedCondition.State = true;
        }

        public void Stop()
        {
            isStarted = false;
            changedCondition.State = true;
        }

        public async Task BackgroundTask(CancellationToken cancellationToken)
        {
            while (true)
            {
                await changedCondition.WhenTrue(cancellationToken);
                // Leave the caller of Start or Stop before waiting again.
                await Task.Yield();
                changedCondition.State = false;
                if (isStarted && !sender.IsActive)
                {
                    sender.Startup(ReceiverRoleId);
                }
                else if (!isStarted && sender.IsActive)
                {
                    await sender.ShutdownAsync();
                }
            }
        }
    }
}
