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
                changedCondition.State = false;
                if (isStarted)
                {
                    sender.Startup(ReceiverRoleId);
                }
                else
                {
                    await sender.ShutdownAsync();
                }
            }
        }
    }
}
