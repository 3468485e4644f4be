using System.Threading;
using System.Threading.Tasks;

namespace Talnotro.Common
{
    // Sends the packets of its InputGrabber while its transmission runs.
    public class InputTransmissionSender : TransmissionSender
    {
        private InputGrabber inputGrabber = new InputGrabber();

        public InputTransmissionSender() : base(TransmissionType.DesktopInput)
        {
        }

        public InputGrabber InputGrabber
        {
            get { return inputGrabber; }
        }

        protected override Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken)
        {
            return inputGrabber.GetPacketAsync(cancellationToken);
        }
    }
}
