using System;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    // A virtual printer on this PC: each print job is sent to the remote device as an XPS file.
    public class PrinterTransmissionSender : FileTransmissionSender
    {
        private VirtualPrinter printer = new VirtualPrinter();
        private PrintPortListener listener = new PrintPortListener();
        private bool isListening;

        public PrinterTransmissionSender() : base(TransmissionType.VirtualPrinter)
        {
        }

        public string PrinterName { get; set; }
        public string PortName { get; set; }
        public string PortAddress { get; set; }
        public int PortNumber { get; set; }
        public string PortMonitor { get; set; }

        // The spooler refuses without administrator rights: the failure is logged and the sender stays idle
        // until shut down, as an exception here would end the conference manager's loop.
        protected override void OnStartup()
        {
            try
            {
                if (!SpoolerHelper.PortExists(PortName))
                {
                    SpoolerHelper.InstallTcpIpPort(PortName, PortMonitor, PortAddress, PortNumber);
                }
                printer.Start(PortName, PrinterName);
                listener.Start(PortAddress, PortNumber);
                isListening = true;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        protected override void OnActivated(int receiverRoleId)
        {
            if (isListening)
            {
                base.OnActivated(receiverRoleId);
            }
        }

        protected override void OnShutdown()
        {
            isListening = false;
            try
            {
                listener.Stop();
                printer.Stop();
                if (SpoolerHelper.PortExists(PortName))
                {
                    SpoolerHelper.UninstallPort(PortName, PortMonitor);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        protected override async Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken)
        {
            return new DataPacket { Type = DataType.XpsFile, Data = await listener.ReceiveDataAsync(cancellationToken) };
        }
    }
}
