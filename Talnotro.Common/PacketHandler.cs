/*
 * Sends and receives framed packets over a TCP connection to a proxy, each with a 10-byte prefix
 * (three signature bytes, a type byte, a 16-bit header length and a 32-bit data length), then
 * type-specific header fields, then raw data bytes. SendPacketAsync puts the prefix and headers
 * into one buffer through SerializePacket and writes the data separately. ReceivePacketAsync reads
 * the prefix, then the headers, then the data. SerializeHeaders and DeserializeHeaders must write
 * and read the same fields in the same order for each type. An unexpected error logs, closes and
 * nulls the client, after which sends return false and receives return null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Bribelia.Common;
using Talnotro.AudioVideo;

namespace Talnotro.Common {
  /// <summary>
  /// A closed handler cannot be reopened, because Close nulls the client and ConnectAsync then
  /// refuses to connect, so recovery needs a new instance.
  /// </summary>
  public class PacketHandler {
    /// <summary>
    /// Started at construction and restarted each time UpdateBytesPerSecond computes a rate, so it
    /// measures the current window for both sending and receiving.
    /// </summary>
    private readonly Stopwatch bytesTimer = Stopwatch.StartNew();
    /// <summary>
    /// Null once Close has run; every public operation checks this before touching the socket.
    /// </summary>
    private TcpClient client;
    /// <summary>
    /// Set only by LoginAsync when the proxy answers with LoginError, otherwise it keeps its
    /// default value.
    /// </summary>
    private PacketErrorCode errorCode;
    /// <summary>
    /// Filled from the LoginAccepted reply; stays 0 until a login succeeds.
    /// </summary>
    private int roleId;
    /// <summary>
    /// Bytes sent plus bytes received since the timer was last restarted.
    /// </summary>
    private long bytesCount;
    /// <summary>
    /// Last computed rate; it stays 0 until one second has passed and a call to
    /// UpdateBytesPerSecond has occurred.
    /// </summary>
    private double bytesPerSecond;
    /// <summary>
    /// These three describe the last packet received successfully and are only logged when a later
    /// receive fails, to help locate where the stream broke.
    /// </summary>
    private PacketType? lastPacketType;
    private int lastHeadersLength;
    private int lastDataLength;

    /// <summary>
    /// Creates an unconnected client that ConnectAsync must connect before any traffic.
    /// </summary>
    public PacketHandler() {
      client = new TcpClient();
    }

    /// <summary>
    /// Wraps an existing client; if it is already connected, ConnectAsync returns false and sending
    /// and receiving can start at once.
    /// </summary>
    public PacketHandler(TcpClient client) {
      this.client = client;
    }

    /// <summary>
    /// Read from the device settings on every call, so a changed setting applies to the next
    /// connect.
    /// </summary>
    public static int ProxyPort {
      get {
        return BaseDeviceSettings.Instance.ProxyPort;
      }
    }

    /// <summary>
    /// Connected reflects the socket state as of its last I/O operation, so a dropped peer may show
    /// as open until a send or receive fails.
    /// </summary>
    public bool IsClosed {
      get {
        return client == null || client.Connected == false;
      }
    }

    public PacketErrorCode ErrorCode {
      get {
        return errorCode;
      }
    }

    public int RoleId {
      get {
        return roleId;
      }
    }

    public double BytesPerSecond {
      get {
        return bytesPerSecond;
      }
    }

    public async Task<bool> ConnectAsync(string address) {
      try {
        // Refuses both a closed handler and a second connect on a live socket.
        if(client == null || client.Connected == true) {
          return false;
        }

        await client.ConnectAsync(address, ProxyPort);
        return true;
      } catch(Exception ex) {
        Log.Write(ex);
        // A failed connect closes the handler for good.
        Close();
        return false;
      }
    }

    /// <summary>
    /// Safe to call repeatedly; the second call finds client null and does nothing.
    /// </summary>
    public void Close() {
      if(client != null) {
        client.Close();
        client = null;
      }
    }

    public async Task<bool> SendPacketAsync(Packet packet) {
      try {
        if(client == null || client.Connected == false) {
          return false;
        }

        NetworkStream stream = client.GetStream();
        // The buffer holds the prefix and headers only; its data-length field counts packet.Data,
        // which goes out in the second write.
        byte[] packetData = SerializePacket(packet);
        await stream.WriteAsync(packetData, 0, packetData.Length);

        // Each write counts toward the rate separately, so a packet with data adds twice.
        UpdateBytesPerSecond(packetData.Length);

        // Null or empty data sends nothing more, which agrees with the data length of 0 written in
        // the prefix.
        if(packet.Data != null && packet.Data.Length > 0) {
          await stream.WriteAsync(packet.Data, 0, packet.Data.Length);

          UpdateBytesPerSecond(packet.Data.Length);
        }

        return true;
      } catch(ObjectDisposedException) {
        return false;
      } catch(Exception ex) {
        Log.Write(ex);
        Close();
        return false;
      }
    }

    public async Task<Packet> ReceivePacketAsync() {
      try {
        if(client == null || client.Connected == false) {
          return null;
        }

        Packet result = null;
        NetworkStream stream = client.GetStream();
        int headersLength = 0;
        int dataLength = 0;

        // The prefix and headers share one buffer, so header bytes begin at offset 10 in it.
        using(MemoryStream buffer = new MemoryStream(256)) {
          using(BinaryReader reader = new BinaryReader(buffer)) {
            // The position resets below assume the 10 prefix bytes land at offset 0 and any header
            // bytes are appended after them at offset 10.
            await StreamHelpers.ReadToMemoryAsync(stream, buffer, 10);
            buffer.Position = 0;

            byte[] signature = reader.ReadBytes(4);

            // Only the first three bytes form the signature; the fourth is the packet type. The
            // cast does not check the type, so an unknown type passes and its header bytes are
            // read but not parsed.
            if(signature[0] != 0xff || signature[1] != 0x9b || signature[2] != 0x37) {
              throw new IOException("Invalid packet signature");
            }

            result = new Packet((PacketType) signature[3]);

            // BinaryReader reads these little-endian, the same byte order BinaryWriter uses in
            // SerializePacket. A header length of 0 means the type carries no header fields.
            headersLength = reader.ReadInt16();
            dataLength = reader.ReadInt32();

            if(headersLength > 0) {
              await StreamHelpers.ReadToMemoryAsync(stream, buffer, headersLength);
              // Reading more bytes left the position at the end of the buffer, so it moves back to
              // where the headers start.
              buffer.Position = 10;

              DeserializeHeaders(reader, result.Type, result.Headers);
            }
          }
        }

        // Data goes straight into an array of the announced length, after the header buffer has
        // been disposed.
        if(dataLength > 0) {
          result.Data = new byte[dataLength];
          await StreamHelpers.ReadAllAsync(stream, result.Data);
        }

        // Counted once per packet; for example a 10-byte prefix, 20 header bytes and 1000 data
        // bytes add 1030.
        UpdateBytesPerSecond(10 + headersLength + dataLength);

        // Recorded only after the whole packet arrived, so a failure log names the previous good
        // packet.
        lastPacketType = result.Type;
        lastHeadersLength = headersLength;
        lastDataLength = dataLength;

        return result;
      } catch(ObjectDisposedException) {
        // A disposed client or stream means Close already ran, so null is returned quietly.
        return null;
      } catch(Exception ex) {
        Log.Write(ex);
        if(lastPacketType != null) {
          Log.Write(Severity.Information, "Last packet received: {0} - headers: {1}, data: {2}", lastPacketType.Value, lastHeadersLength, lastDataLength);
        }
        Close();
        return null;
      }
    }

    /// <summary>
    /// Sends a Login packet carrying the device id and application version, then takes the next
    /// received packet as the reply. It should run right after connecting, before other traffic, or
    /// an unrelated packet would be taken as the answer. It returns false if the send fails, no
    /// reply arrives, the proxy answers with LoginError, or the reply has any other type. Every one
    /// of these cases leaves the handler closed.
    /// </summary>
    public async Task<bool> LoginAsync(string deviceId) {
      Packet loginPacket = new Packet(PacketType.Login);

      loginPacket.Headers.DeviceId = deviceId;
      loginPacket.Headers.Version = BaseApplication.Version;

      if(await SendPacketAsync(loginPacket)) {
        Packet loginResponsePacket = await ReceivePacketAsync();

        if(loginResponsePacket != null) {
          if(loginResponsePacket.Type == PacketType.LoginAccepted) {
            // DeserializeHeaders always sets RoleId for LoginAccepted, so Value is present here.
            roleId = loginResponsePacket.Headers.RoleId.Value;

            Log.Write(Severity.Information, "Connected to proxy.");
            return true;
          } else if(loginResponsePacket.Type == PacketType.LoginError) {
            errorCode = loginResponsePacket.Headers.ErrorCode.Value;

            Log.Write(Severity.Error, "Proxy login error: {0}.", loginResponsePacket.Headers.ErrorCode);
            Close();
          } else {
            Log.Write(Severity.Error, "Invalid login response packet type: {0}.", loginResponsePacket.Type);
            Close();
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Writes the prefix with a header length of 0, appends the headers, and then fills in the real
    /// length. For example, a Login with device id "abc" and version text "1.0" writes two
    /// length-prefixed strings of 1+3 bytes each. The position becomes 18, the header length is 8,
    /// and 8 goes into offset 4.
    /// </summary>
    private byte[] SerializePacket(Packet packet) {
      using(MemoryStream buffer = new MemoryStream(256)) {
        using(BinaryWriter writer = new BinaryWriter(buffer)) {
          writer.Write(new byte[] { 0xff, 0x9b, 0x37, (byte) packet.Type });
          writer.Write((short) 0);
          writer.Write((packet.Data != null) ? packet.Data.Length : 0);

          SerializeHeaders(writer, packet.Type, packet.Headers);

          long headersLength = buffer.Position - 10;

          // With no header fields the 0 placeholder is already correct, so no seek is needed.
          if(headersLength > 0) {
            // Offset 4 is the 16-bit header-length field, right after the signature and type.
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write((short) headersLength);
          }
        }

        // ToArray returns the whole contents regardless of position and still works after the
        // writer has closed the MemoryStream.
        return buffer.ToArray();
      }
    }

    /// <summary>
    /// Writes only the fields that belong to the packet type; a type with no case writes nothing.
    /// Required values use Nullable Value, which throws when the caller left that header unset, and
    /// SendPacketAsync then logs and closes.
    /// </summary>
    private void SerializeHeaders(
        BinaryWriter writer,
        PacketType type,
        PacketHeaders headers
        ) {
      switch(type) {
        case PacketType.Login: {
            writer.Write(headers.DeviceId);
            writer.Write(headers.Version.ToString());
          }
          break;
        case PacketType.LoginAccepted: {
            // A missing set name goes out as an empty string, so the receiver gets "" instead of
            // null.
            writer.Write(headers.SetName ?? string.Empty);
            writer.Write(headers.RoleId.Value);
          }
          break;
        case PacketType.LoginError: {
            writer.Write((byte) headers.ErrorCode.Value);
          }
          break;
        case PacketType.StartConference: {
            writer.Write(headers.ReceiverRoleId.Value);
          }
          break;
        case PacketType.ConferenceStarted: {
            writer.Write(headers.SetName ?? string.Empty);
            writer.Write(headers.RoleId.Value);
            writer.Write(headers.ReceiverRoleId.Value);
          }
          break;
        case PacketType.ConferenceError: {
            writer.Write((byte) headers.ErrorCode.Value);
          }
          break;
        case PacketType.StartTransmission: {
            writer.Write(headers.ReceiverRoleId.Value);
            writer.Write((byte) headers.TransmissionType.Value);

            // For a conference, Record comes before the size fields. The reader checks the same
            // conditions in the same order, so the optional fields line up.
            if(headers.TransmissionType.Value == TransmissionType.Conference) {
              writer.Write(headers.Record.Value);
            }

            if(headers.TransmissionType.Value == TransmissionType.Conference ||
              headers.TransmissionType.Value == TransmissionType.DesktopScreen ||
              headers.TransmissionType.Value == TransmissionType.PhotoPreview) {

              writer.Write(headers.Width.Value);
              writer.Write(headers.Height.Value);
            }

            if(headers.TransmissionType.Value == TransmissionType.Conference) {
              writer.Write(headers.Fps.Value);
            }
          }
          break;
        case PacketType.TransmissionReceived: {
            writer.Write(headers.RoleId.Value);
            writer.Write((byte) headers.TransmissionType.Value);
            // The GUID is written as its 16 raw bytes and read back with new Guid on exactly 16
            // bytes.
            writer.Write(headers.TransmissionGuid.Value.ToByteArray());

            if(headers.TransmissionType.Value == TransmissionType.Conference ||
              headers.TransmissionType.Value == TransmissionType.DesktopScreen ||
              headers.TransmissionType.Value == TransmissionType.PhotoPreview) {

              writer.Write(headers.Width.Value);
              writer.Write(headers.Height.Value);
            }

            if(headers.TransmissionType.Value == TransmissionType.Conference) {
              writer.Write(headers.Fps.Value);
            }
          }
          break;
        case PacketType.ConfirmTransmission:
        case PacketType.RejectTransmission: {
            writer.Write(headers.TransmissionGuid.Value.ToByteArray());
          }
          break;
        // Packets of this type carry no header fields, so the header length stays 0.
        case PacketType.TransmissionAccepted: {
            // nothing special
          }
          break;
        case PacketType.TransmissionStarted: {
            writer.Write(headers.ReceiverRoleId.Value);
            writer.Write((byte) headers.TransmissionType.Value);
            writer.Write(headers.TransmissionGuid.Value.ToByteArray());
          }
          break;
        case PacketType.TransmissionError: {
            writer.Write(headers.ReceiverRoleId.Value);
            writer.Write((byte) headers.TransmissionType.Value);
            writer.Write((byte) headers.ErrorCode.Value);
          }
          break;
        case PacketType.LoginSender:
        case PacketType.LoginReceiver: {
            writer.Write(headers.TransmissionGuid.Value.ToByteArray());
          }
          break;
        case PacketType.Data: {
            writer.Write((byte) headers.DataType.Value);

            // Only audio and video frames carry a timestamp and sync flag; other data types write
            // just the type byte.
            if(headers.DataType.Value == DataType.AudioFrame ||
              headers.DataType.Value == DataType.VideoFrame) {

              writer.Write(headers.TimeStamp.Value);
              writer.Write(headers.Synchronize.Value);
            }
          }
          break;
        case PacketType.SynchronizeData: {
            writer.Write(headers.TransmissionGuid.Value.ToByteArray());
            writer.Write(headers.TimeStamp.Value);
          }
          break;
        case PacketType.EndConference: {
            //nothing special
          }
          break;
        case PacketType.ConferenceEnded: {
            //nothing special
          }
          break;
        case PacketType.Control:
        case PacketType.ControlSet: {
            writer.Write(headers.ReceiverRoleId.Value);
            writer.Write((byte) headers.ControlCommand.Value);

            // Optional fields follow the command; for PlayFile this gives receiver (4) + command
            // (1) + FileId (4) + Volume (8) = 17 bytes.
            if(headers.ControlCommand.Value == ControlCommand.PlayFile ||
              headers.ControlCommand.Value == ControlCommand.MovieFinished) {

              writer.Write(headers.FileId.Value);
            }

            if(headers.ControlCommand.Value == ControlCommand.SetMoviePosition ||
              headers.ControlCommand.Value == ControlCommand.PauseMovie) {

              writer.Write(headers.Position.Value);
            }

            if(headers.ControlCommand.Value == ControlCommand.PlayFile ||
              headers.ControlCommand.Value == ControlCommand.SetMovieVolume ||
              headers.ControlCommand.Value == ControlCommand.SetConferenceVolume) {

              writer.Write(headers.Volume.Value);
            }

            if(headers.ControlCommand.Value == ControlCommand.SetCaption ||
              headers.ControlCommand.Value == ControlCommand.ShowInformation) {

              writer.Write(headers.Caption);
            }

            // The four echo-cancellation values are written as int32 each, which is how
            // DeserializeHeaders reads them back.
            if(headers.ControlCommand.Value == ControlCommand.SetEchoCancellation) {
              writer.Write(headers.EchoCancellationParameters.ReceiverThreshold);
              writer.Write(headers.EchoCancellationParameters.MuteVolume);
              writer.Write(headers.EchoCancellationParameters.MuteDelay);
              writer.Write(headers.EchoCancellationParameters.UnmuteDelay);
            }
          }
          break;
        case PacketType.SetConferenceEnabled: {
            writer.Write(headers.Enabled.Value);
          }
          break;
        case PacketType.ParticipantDisconnected: {
            writer.Write(headers.RoleId.Value);
          }
          break;
      }
    }

    /// <summary>
    /// Starts at offset 10 of the header buffer and does not check that exactly the announced
    /// header length was used. Extra bytes are ignored, but too few make the reader throw
    /// EndOfStreamException, and ReceivePacketAsync then logs and closes.
    /// </summary>
    private void DeserializeHeaders(BinaryReader reader, PacketType type, PacketHeaders headers) {
      switch(type) {
        case PacketType.Login: {
            headers.DeviceId = reader.ReadString();
            // Version.Parse throws on malformed text, which also ends up closing the connection.
            headers.Version = Version.Parse(reader.ReadString());
          }
          break;
        case PacketType.LoginAccepted: {
            headers.SetName = reader.ReadString();
            headers.RoleId = reader.ReadInt32();
          }
          break;
        case PacketType.LoginError: {
            headers.ErrorCode = (PacketErrorCode) reader.ReadByte();
          }
          break;
        case PacketType.StartConference: {
            headers.ReceiverRoleId = reader.ReadInt32();
          }
          break;
        case PacketType.ConferenceStarted: {
            headers.SetName = reader.ReadString();
            headers.RoleId = reader.ReadInt32();
            headers.ReceiverRoleId = reader.ReadInt32();
          }
          break;
        case PacketType.ConferenceError: {
            headers.ErrorCode = (PacketErrorCode) reader.ReadByte();
          }
          break;
        case PacketType.StartTransmission: {
            headers.ReceiverRoleId = reader.ReadInt32();
            // The byte is cast without range checks, so an unknown value matches none of the
            // conditions below and no optional fields are read.
            headers.TransmissionType = (TransmissionType) reader.ReadByte();

            if(headers.TransmissionType.Value == TransmissionType.Conference) {
              headers.Record = reader.ReadBoolean();
            }

            if(headers.TransmissionType.Value == TransmissionType.Conference ||
              headers.TransmissionType.Value == TransmissionType.DesktopScreen ||
              headers.TransmissionType.Value == TransmissionType.PhotoPreview) {

              headers.Width = reader.ReadInt32();
              headers.Height = reader.ReadInt32();
            }

            if(headers.TransmissionType.Value == TransmissionType.Conference) {
              headers.Fps = reader.ReadDouble();
            }
          }
          break;
        case PacketType.TransmissionReceived: {
            headers.RoleId = reader.ReadInt32();
            headers.TransmissionType = (TransmissionType) reader.ReadByte();
            headers.TransmissionGuid = new Guid(reader.ReadBytes(16));

            if(headers.TransmissionType.Value == TransmissionType.Conference ||
              headers.TransmissionType.Value == TransmissionType.DesktopScreen ||
              headers.TransmissionType.Value == TransmissionType.PhotoPreview) {

              headers.Width = reader.ReadInt32();
              headers.Height = reader.ReadInt32();
            }

            if(headers.TransmissionType.Value == TransmissionType.Conference) {
              headers.Fps = reader.ReadDouble();
            }
          }
          break;
        case PacketType.ConfirmTransmission:
        case PacketType.RejectTransmission: {
            headers.TransmissionGuid = new Guid(reader.ReadBytes(16));
          }
          break;
        case PacketType.TransmissionAccepted: {
            //nothing special
          }
          break;
        case PacketType.TransmissionStarted: {
            headers.ReceiverRoleId = reader.ReadInt32();
            headers.TransmissionType = (TransmissionType) reader.ReadByte();
            headers.TransmissionGuid = new Guid(reader.ReadBytes(16));
          }
          break;
        case PacketType.TransmissionError: {
            headers.ReceiverRoleId = reader.ReadInt32();
            headers.TransmissionType = (TransmissionType) reader.ReadByte();
            headers.ErrorCode = (PacketErrorCode) reader.ReadByte();
          }
          break;
        case PacketType.LoginSender:
        case PacketType.LoginReceiver: {
            headers.TransmissionGuid = new Guid(reader.ReadBytes(16));
          }
          break;
        case PacketType.Data: {
            headers.DataType = (DataType) reader.ReadByte();

            if(headers.DataType.Value == DataType.AudioFrame ||
              headers.DataType.Value == DataType.VideoFrame) {

              headers.TimeStamp = reader.ReadDouble();
              headers.Synchronize = reader.ReadBoolean();
            }
          }
          break;
        case PacketType.SynchronizeData: {
            headers.TransmissionGuid = new Guid(reader.ReadBytes(16));
            headers.TimeStamp = reader.ReadDouble();
          }
          break;
        case PacketType.EndConference: {
            //nothing special
          }
          break;
        case PacketType.ConferenceEnded: {
            //nothing special
          }
          break;
        case PacketType.Control:
        case PacketType.ControlSet: {
            headers.ReceiverRoleId = reader.ReadInt32();
            headers.ControlCommand = (ControlCommand) reader.ReadByte();

            if(headers.ControlCommand.Value == ControlCommand.PlayFile ||
              headers.ControlCommand.Value == ControlCommand.MovieFinished) {

              headers.FileId = reader.ReadInt32();
            }

            if(headers.ControlCommand.Value == ControlCommand.SetMoviePosition ||
              headers.ControlCommand.Value == ControlCommand.PauseMovie) {

              headers.Position = reader.ReadDouble();
            }

            if(headers.ControlCommand.Value == ControlCommand.PlayFile ||
              headers.ControlCommand.Value == ControlCommand.SetMovieVolume ||
              headers.ControlCommand.Value == ControlCommand.SetConferenceVolume) {

              headers.Volume = reader.ReadDouble();
            }

            if(headers.ControlCommand.Value == ControlCommand.SetCaption ||
              headers.ControlCommand.Value == ControlCommand.ShowInformation) {

              headers.Caption = reader.ReadString();
            }

            if(headers.ControlCommand.Value == ControlCommand.SetEchoCancellation) {
              // A new object is created because freshly received headers have no echo-cancellation
              // parameters.
              headers.EchoCancellationParameters = new EchoCancellationParameters();
              headers.EchoCancellationParameters.ReceiverThreshold = reader.ReadInt32();
              headers.EchoCancellationParameters.MuteVolume = reader.ReadInt32();
              headers.EchoCancellationParameters.MuteDelay = reader.ReadInt32();
              headers.EchoCancellationParameters.UnmuteDelay = reader.ReadInt32();
            }
          }
          break;
        case PacketType.SetConferenceEnabled: {
            headers.Enabled = reader.ReadBoolean();
          }
          break;
        case PacketType.ParticipantDisconnected: {
            headers.RoleId = reader.ReadInt32();
          }
          break;
      }
    }

    /// <summary>
    /// The rate is recalculated only on a call at least one second after the last restart. For
    /// example, 250000 bytes over 1250 ms gives 200000 bytes per second. Without traffic the old
    /// value stays.
    /// </summary>
    private void UpdateBytesPerSecond(int length) {
      bytesCount += length;
      if(bytesTimer.ElapsedMilliseconds >= 1000) {
        bytesPerSecond = bytesCount * 1000.0 / bytesTimer.ElapsedMilliseconds;
        bytesTimer.Restart();
        bytesCount = 0;
      }
    }
  }
}
