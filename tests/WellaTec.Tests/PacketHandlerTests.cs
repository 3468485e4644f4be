using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Talnotro.Common;
using Xunit;

namespace WellaTec.Tests
{
    public class PacketHandlerTests
    {
        static Packet P(PacketType type, Action<PacketHeaders> set)
        {
            var packet = new Packet(type);
            set(packet.Headers);
            return packet;
        }

        static Packet Control(PacketType type, ControlCommand command, Action<PacketHeaders> set)
        {
            return P(type, h => { h.ReceiverRoleId = 9; h.ControlCommand = command; set(h); });
        }

        static Packet Transmission(PacketType type, TransmissionType transmission, Action<PacketHeaders> set)
        {
            return P(type, h =>
            {
                if (type == PacketType.StartTransmission) h.ReceiverRoleId = 9;
                else { h.RoleId = 8; h.TransmissionGuid = Guid.NewGuid(); }
                h.TransmissionType = transmission;
                set(h);
            });
        }

        static readonly Packet[] Layouts =
        {
            P(PacketType.LoginAccepted, h => { h.SetName = "Kiosk 1"; h.RoleId = 3; }),
            Control(PacketType.Control, ControlCommand.PlayFile, h => { h.FileId = 12; h.Volume = 0.75; }),
            Control(PacketType.Control, ControlCommand.MovieFinished, h => h.FileId = 13),
            Control(PacketType.ControlSet, ControlCommand.PauseMovie, h => h.Position = 61.5),
            Control(PacketType.Control, ControlCommand.SetMoviePosition, h => h.Position = 2.25),
            Control(PacketType.Control, ControlCommand.SetConferenceVolume, h => h.Volume = 0.5),
            Control(PacketType.Control, ControlCommand.SetCaption, h => h.Caption = "Frau Müller"),
            Control(PacketType.Control, ControlCommand.ShowInformation, h => h.Caption = "<a href=\"x\">Öffnungszeiten</a>"),
            Control(PacketType.ControlSet, ControlCommand.SetEchoCancellation, h => h.EchoCancellationParameters =
                new EchoCancellationParameters { ReceiverThreshold = 1000, MuteVolume = 20, MuteDelay = 300, UnmuteDelay = 700 }),
            Control(PacketType.Control, ControlCommand.ResumeMovie, h => { }),
            Transmission(PacketType.StartTransmission, TransmissionType.Conference, h => { h.Record = true; h.Width = 640; h.Height = 480; h.Fps = 12.5; }),
            Transmission(PacketType.StartTransmission, TransmissionType.DesktopScreen, h => { h.Width = 1920; h.Height = 1080; }),
            Transmission(PacketType.StartTransmission, TransmissionType.VirtualPrinter, h => { }),
            Transmission(PacketType.TransmissionReceived, TransmissionType.Conference, h => { h.Width = 320; h.Height = 240; h.Fps = 25; }),
            Transmission(PacketType.TransmissionReceived, TransmissionType.PhotoPreview, h => { h.Width = 800; h.Height = 600; }),
            Transmission(PacketType.TransmissionReceived, TransmissionType.PhotoSnapshot, h => { }),
        };

        static async Task<PacketHandler[]> ConnectedPair()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = await accepted;
            listener.Stop();
            return new[] { new PacketHandler(client), new PacketHandler(server) };
        }

        static void AssertSameHeaders(Packet sent, Packet received)
        {
            Assert.Equal(sent.Type, received.Type);
            foreach (var property in typeof(PacketHeaders).GetProperties())
            {
                object expected = property.GetValue(sent.Headers), actual = property.GetValue(received.Headers);
                if (expected is EchoCancellationParameters e)
                {
                    var a = (EchoCancellationParameters)actual;
                    Assert.Equal(new[] { e.ReceiverThreshold, e.MuteVolume, e.MuteDelay, e.UnmuteDelay },
                                 new[] { a.ReceiverThreshold, a.MuteVolume, a.MuteDelay, a.UnmuteDelay });
                }
                else
                    Assert.True(Equals(expected, actual), $"{sent.Type} {sent.Headers.ControlCommand}{sent.Headers.TransmissionType} {property.Name}: sent {expected}, received {actual}");
            }
        }

        [Fact]
        public async Task EachHeaderLayoutRoundTripsOverOneConnection()
        {
            var pair = await ConnectedPair();
            foreach (var sent in Layouts)
            {
                Assert.True(await pair[0].SendPacketAsync(sent));
                AssertSameHeaders(sent, await pair[1].ReceivePacketAsync());
            }

            // A missing set name goes out as an empty one.
            Assert.True(await pair[1].SendPacketAsync(P(PacketType.LoginAccepted, h => h.RoleId = 4)));
            var login = await pair[0].ReceivePacketAsync();
            Assert.Equal("", login.Headers.SetName);
            Assert.Equal(4, login.Headers.RoleId);
            pair[0].Close();
            pair[1].Close();
        }

        [Fact]
        public async Task DataPacketsCarryTimestampsOnlyForFramesAndKeepTheirPayload()
        {
            var pair = await ConnectedPair();
            var frame = new DataPacket { Type = DataType.VideoFrame, TimeStamp = 12.04, Synchronize = true, Data = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray() };
            var xps = new DataPacket { Type = DataType.XpsFile, Data = new byte[] { 80, 75, 3, 4 } };
            var mouse = new DataPacket { Type = DataType.MouseInput, TimeStamp = 3, Synchronize = false, Data = new byte[] { 1 } };
            foreach (var sent in new[] { frame, xps, mouse })
                Assert.True(await pair[0].SendPacketAsync(sent.ToPacket()));

            foreach (var sent in new[] { frame, xps })
            {
                var received = DataPacket.FromPacket(await pair[1].ReceivePacketAsync());
                Assert.Equal(sent.Type, received.Type);
                Assert.Equal(sent.TimeStamp, received.TimeStamp);
                Assert.Equal(sent.Synchronize, received.Synchronize);
                Assert.Equal(sent.Data, received.Data);
            }
            // Timestamps of other data types are not sent.
            var input = DataPacket.FromPacket(await pair[1].ReceivePacketAsync());
            Assert.Equal(DataType.MouseInput, input.Type);
            Assert.Null(input.TimeStamp);
            Assert.Null(input.Synchronize);
            Assert.Equal(mouse.Data, input.Data);
            pair[0].Close();
            pair[1].Close();
        }

        class ConnectedReceiver : DataPacketReceiver
        {
            public ConnectedReceiver(PacketHandler connected) { handler = connected; }
        }

        [Fact]
        public async Task ReceiverWithNoReceivePendingClosesAfterItsWait()
        {
            var pair = await ConnectedPair();
            var closing = new ConnectedReceiver(pair[0]).CloseAsync();
            Assert.Same(closing, await Task.WhenAny(closing, Task.Delay(10000)));
            Assert.True(pair[0].IsClosed);
            pair[1].Close();
        }
    }
}
