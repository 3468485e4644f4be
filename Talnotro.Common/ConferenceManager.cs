/*
 * Keeps one device logged in to a proxy through a PacketHandler and relays conference and
 * transmission traffic between that proxy and the registered TransmissionReceiver and
 * TransmissionSender objects. Startup and Shutdown flip an AsyncCondition. BackgroundTask waits on
 * that condition, connects, then loops over three awaited sources: the next received packet, a
 * ping timer and the next packet from sendPacketQueue. Public methods such as StartConference or
 * SetConferenceEnabled only change flags and enqueue packets, and that loop is where the queue is
 * drained to the handler. Conference flags follow replies from the proxy and are reported through
 * events, while every status change goes through ChangeStatus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    public class ConferenceManager
    {
        /// <summary>
        /// Gate that BackgroundTask awaits before each connection attempt; it is true between
        /// Startup and Shutdown, and ConnectToProxy checks it again after login so a Shutdown
        /// during connecting drops the new session.
        /// </summary>
        private AsyncCondition activeCondition = new AsyncCondition();
        /// <summary>
        /// Outgoing packets from public methods and from sender and receiver events, sent one at a
        /// time by the session loop and cleared when a session ends.
        /// </summary>
        private AsyncQueue<Packet> sendPacketQueue = new AsyncQueue<Packet>();
        /// <summary>
        /// Searched for the first idle receiver of a matching type when the proxy offers a
        /// transmission, and shut down as a whole when a conference or session ends.
        /// </summary>
        private List<TransmissionReceiver> receivers = new List<TransmissionReceiver>();
        private List<TransmissionSender> senders = new List<TransmissionSender>();

        private Status status;
        private string deviceId;

        /// <summary>
        /// Non-null only while a session is up: ConnectToProxy sets it after a successful login and
        /// BackgroundTask clears it after its loop, which is why RoleId falls back to 0.
        /// </summary>
        private PacketHandler handler;
        /// <summary>
        /// Local copy of the last value sent; ChangeStatus resets it on any status other than
        /// Connected, so after a reconnect SetConferenceEnabled(true) queues a fresh packet.
        /// </summary>
        private bool isConferenceEnabled;
        /// <summary>
        /// Set by StartConference before the proxy answers; cleared by CancelConference when
        /// nothing started yet, or by OnConferenceEnded.
        /// </summary>
        private bool isConferenceRequested;
        private bool isConferenceStarted;
        private int initiatorRoleId;
        private string initiatorName;

        public event EventHandler<StatusChangedEventArgs> StatusChanged;
        public event EventHandler ConferenceStarted;
        public event EventHandler ConferenceEnded;
        public event EventHandler<PacketAsyncEventArgs> ControlPacketReceived;

        public static string ProxyAddress
        {
            get { return BaseDeviceSettings.Instance.ProxyAddress; }
        }

        public Status Status
        {
            get { return status; }
        }

        public int RoleId
        {
            get { return handler != null ? handler.RoleId : 0; }
        }

        public bool IsConferenceEnabled
        {
            get { return isConferenceEnabled; }
        }

        public bool IsConferenceRequested
        {
            get { return isConferenceRequested; }
        }

        public bool IsConferenceStarted
        {
            get { return isConferenceStarted; }
        }

        public int InitiatorRoleId
        {
            get { return initiatorRoleId; }
        }

        public string InitiatorName
        {
            get { return initiatorName; }
        }

        /// <summary>
        /// Calls made while already active are ignored; deviceId is read later by ConnectToProxy
        /// when it logs in.
        /// </summary>
        public void Startup(string deviceId)
        {
            if (!activeCondition.State)
            {
                this.deviceId = deviceId;
                ChangeStatus(Status.Starting);
                activeCondition.State = true;
            }
        }

        /// <summary>
        /// With a live session the stop is a sequence handled by the loop: a queued EndConference
        /// draws a ConferenceEnded reply, which under Stopping queues Close, and the loop sets
        /// Stopped when a Closed packet arrives.
        /// </summary>
        public void Shutdown()
        {
            if (activeCondition.State)
            {
                activeCondition.State = false;
                if (handler != null)
                {
                    ChangeStatus(Status.Stopping);
                    SetConferenceEnabled(false);
                    if (isConferenceStarted || isConferenceRequested)
                    {
                        sendPacketQueue.Enqueue(new Packet(PacketType.EndConference));
                    }
                    else
                    {
                        sendPacketQueue.Enqueue(new Packet(PacketType.Close));
                    }
                }
                else
                {
                    // No session exists, so status goes straight to Stopped; a connection still in
                    // progress is closed by the activeCondition check in ConnectToProxy.
                    ChangeStatus(Status.Stopped);
                }
            }
        }

        public void AddReceiver(TransmissionReceiver receiver)
        {
            // Packets the receiver raises are forwarded into the shared send queue.
            receiver.SynchronizeData += OnSynchronizeData;
            receivers.Add(receiver);
        }

        public void AddSender(TransmissionSender sender)
        {
            sender.TransmissionRequested += OnTransmissionRequested;
            senders.Add(sender);
        }

        /// <summary>
        /// Only a real change queues a packet, so repeated calls with the same value send nothing.
        /// </summary>
        public void SetConferenceEnabled(bool enabled)
        {
            if (isConferenceEnabled != enabled)
            {
                isConferenceEnabled = enabled;
                Packet packet = new Packet(PacketType.SetConferenceEnabled);
                packet.Headers.Enabled = enabled;
                sendPacketQueue.Enqueue(packet);
            }
        }

        public void StartConference(int receiverRoleId)
        {
            isConferenceRequested = true;
            Packet packet = new Packet(PacketType.StartConference);
            packet.Headers.ReceiverRoleId = receiverRoleId;
            sendPacketQueue.Enqueue(packet);
        }

        public void EndConference()
        {
            sendPacketQueue.Enqueue(new Packet(PacketType.EndConference));
        }

        /// <summary>
        /// If the conference already started, the requested flag is left for OnConferenceEnded to
        /// clear when the proxy reports the end.
        /// </summary>
        public void CancelConference()
        {
            EndConference();
            if (!isConferenceStarted)
            {
                isConferenceRequested = false;
            }
        }

        /// <summary>
        /// The packet waits behind earlier queued ones and is dropped by the Clear at session end
        /// if it was not sent by then.
        /// </summary>
        public void SendPacket(Packet packet)
        {
            sendPacketQueue.Enqueue(packet);
        }

        /// <summary>
        /// The token only ends the wait on the condition and the reconnect delay, and is passed on
        /// to control handlers; the inner session loop does not observe it.
        /// </summary>
        public async Task BackgroundTask(CancellationToken cancellationToken)
        {
            // when application become visible then start connecting
            await Task.Delay(TimeSpan.FromMilliseconds(200), CancellationToken.None);
            while (true)
            {
                // waiting when condition become active
                await activeCondition.WhenTrue(cancellationToken);

                // connecting to proxy
                if (await ConnectToProxy())
                {
                    // Cancelled after the session ends so the pending DequeueAsync on the shared
                    // queue does not stay waiting.
                    var packetReceiveTokenSource = new CancellationTokenSource();
                    var packetReceiveTask = handler.ReceivePacketAsync();
                    var pingDelayTask = Task.Delay(BaseDeviceSettings.Instance.PingPeriod);
                    var dequeueTask = sendPacketQueue.DequeueAsync(packetReceiveTokenSource.Token);
                    // Ping rule: each PingPeriod a Ping is sent, and if the next period elapses
                    // with no Pong the session is dropped. With a 5 s period, a ping at 5 s and no
                    // Pong by 10 s gives a timeout; a Pong at 7 s clears the flag and another ping
                    // goes out at 10 s.
                    var pingSent = false;

                    while (true)
                    {
                        // Only the task that finished is replaced after handling; the other two
                        // stay pending and are awaited again, so no packet or timer tick is lost.
                        var taskResult = await Task.WhenAny(packetReceiveTask, pingDelayTask, dequeueTask);

                        // The delay task, ping sent
                        if (taskResult == pingDelayTask)
                        {
                            if (pingSent)
                            {
                                Log.Write(Severity.Error, "Ping timeout.");
                                ChangeStatus(Status.Disconnected, "Ping timeout.");
                                break;
                            }
                            else if (!await handler.SendPacketAsync(new Packet(PacketType.Ping)))
                            {
                                ChangeStatus(Status.Disconnected, "Sending packet failed.");
                                break;
                            }
                            else
                            {
                                pingSent = true;
                                pingDelayTask = Task.Delay(BaseDeviceSettings.Instance.PingPeriod);
                            }
                        }
                        else if (taskResult == dequeueTask)
                        {
                            // The task already completed, so this await only takes its result.
                            var packet = await dequeueTask;
                            if (!await handler.SendPacketAsync(packet))
                            {
                                ChangeStatus(Status.Disconnected, "Sending packet failed.");
                                break;
                            }
                            else
                            {
                                dequeueTask = sendPacketQueue.DequeueAsync(packetReceiveTokenSource.Token);
                            }
                        }
                        // The proxy sent packet
                        else
                        {
                            var packet = await packetReceiveTask;
                            // A null packet stands for a failed read and ends the session.
                            if (packet == null)
                            {
                                ChangeStatus(Status.Disconnected, "Receiving packet failed.");
                                break;
                            }
                            else if (packet.Type == PacketType.Pong)
                            {
                                pingSent = false;
                            }
                            else if (packet.Type == PacketType.Closed)
                            {
                                ChangeStatus(Status.Stopped);
                                break;
                            }
                            else if (packet.Type == PacketType.Close)
                            {
                                // The proxy asked to close; End is sent back and the session is
                                // treated as disconnected, so the outer loop reconnects after
                                // UpdatePeriod while still active.
                                await handler.SendPacketAsync(new Packet(PacketType.End));
                                ChangeStatus(Status.Disconnected, "Proxy terminated.");
                                break;
                            }
                            else if (packet.Type == PacketType.ConferenceStarted)
                            {
                                OnConferenceStarted(packet.Headers.RoleId.Value, packet.Headers.SetName);
                            }
                            else if (packet.Type == PacketType.ConferenceEnded)
                            {
                                // Local transmissions stop first; if Shutdown is pending
                                // (Stopping), Close is queued now to continue the sequence
                                // Shutdown began.
                                OnConferenceEnded();
                                await ShutdownTransmissionsAsync();
                                if (status == Status.Stopping)
                                {
                                    sendPacketQueue.Enqueue(new Packet(PacketType.Close));
                                }
                            }
                            else if (packet.Type == PacketType.ConferenceError)
                            {
                                ChangeStatus(Status.Error, string.Format("Conference error: {0}.", packet.Headers.ErrorCode.Value));
                            }
                            else if (packet.Type == PacketType.ParticipantDisconnected)
                            {
                                // Sent directly rather than queued, so it goes out ahead of any
                                // packets still waiting in the queue.
                                await handler.SendPacketAsync(new Packet(PacketType.EndConference));
                            }
                            else if (packet.Type == PacketType.Control || packet.Type == PacketType.ControlSet)
                            {
                                // Handlers may mark the args async; the loop waits for them before
                                // reading again, so control packets are handled in order, and no
                                // packets, pongs or ping ticks are handled meanwhile.
                                if (ControlPacketReceived != null)
                                {
                                    // Raise AsyncEvent
                                    var eventArgs = new PacketAsyncEventArgs(packet, cancellationToken);
                                    ControlPacketReceived(this, eventArgs);

                                    // Wait until completed if async
                                    if (eventArgs.IsAsync)
                                    {
                                        await eventArgs.WhenAll();
                                    }
                                }
                            }
                            else if (packet.Type == PacketType.TransmissionReceived)
                            {
                                // The first receiver of the matching type that is not started
                                // takes the transmission; if none matches or its Startup returns
                                // false, the proxy gets a reject for that GUID.
                                bool start = false;
                                foreach (var receiver in receivers)
                                {
                                    if (receiver.Type == packet.Headers.TransmissionType.Value && !receiver.IsStarted)
                                    {
                                        start = receiver.Startup(
                                            packet.Headers.TransmissionGuid.Value, packet.Headers.RoleId.Value,
                                            packet.Headers.Width, packet.Headers.Height);
                                        break;
                                    }
                                }

                                if (start)
                                {
                                    var confirmPacket = new Packet(PacketType.ConfirmTransmission);
                                    confirmPacket.Headers.TransmissionGuid = packet.Headers.TransmissionGuid;
                                    await handler.SendPacketAsync(confirmPacket);
                                }
                                else
                                {
                                    var rejectPacket = new Packet(PacketType.RejectTransmission);
                                    rejectPacket.Headers.TransmissionGuid = packet.Headers.TransmissionGuid;
                                    await handler.SendPacketAsync(rejectPacket);
                                }
                            }
                            else if (packet.Type == PacketType.TransmissionStarted)
                            {
                                // The first idle sender of that type gets the GUID; with no such
                                // sender the packet is ignored.
                                foreach (var sender in senders)
                                {
                                    if (sender.Type == packet.Headers.TransmissionType.Value && !sender.IsStarted)
                                    {
                                        sender.StartTransmission(packet.Headers.TransmissionGuid.Value);
                                        break;
                                    }
                                }
                            }
                            else if (packet.Type == PacketType.TransmissionError)
                            {
                                // Stops the first idle sender of that type, then reports Error;
                                // the session itself continues, though ChangeStatus clears
                                // isConferenceEnabled.
                                foreach (var sender in senders)
                                {
                                    if (sender.Type == packet.Headers.TransmissionType.Value && !sender.IsStarted)
                                    {
                                        await sender.ShutdownAsync();
                                        break;
                                    }
                                }

                                ChangeStatus(Status.Error, string.Format("Transmission error: {0}.", packet.Headers.ErrorCode.Value));
                            }
                            else if (packet.Type == PacketType.SynchronizeData)
                            {
                                // Timing data is routed by GUID to the started sender that owns
                                // the transmission.
                                foreach (var sender in senders)
                                {
                                    if (sender.IsStarted && sender.TransmissionGuid == packet.Headers.TransmissionGuid.Value)
                                    {
                                        sender.SynchronizeData(packet.Headers.TimeStamp.Value);
                                        break;
                                    }
                                }
                            }

                            // The read is re-armed only after handling, so received packets are
                            // processed strictly one at a time; branches that break skip this and
                            // leave no read pending.
                            packetReceiveTask = handler.ReceivePacketAsync();
                        }
                    }

                    // Session teardown: the handler is closed and cleared, the pending dequeue is
                    // cancelled, unsent packets are discarded, a started conference is reported as
                    // ended and all transmissions are shut down.
                    handler.Close();
                    handler = null;
                    packetReceiveTokenSource.Cancel();
                    packetReceiveTokenSource.Dispose();
                    sendPacketQueue.Clear();
                    OnConferenceEnded();
                    
                    await ShutdownTransmissionsAsync();                    
                }

                // we should wait before next connection
                await Task.Delay(MainBaseModel.UpdatePeriod, cancellationToken);
            }
        }

        /// <summary>
        /// Works on a local handler that shadows the field and stores it only after login succeeds
        /// while still active, so the session loop never sees a half-opened connection; any failure
        /// sets Failed or Disconnected and returns false.
        /// </summary>
        private async Task<bool> ConnectToProxy()
        {
            var handler = new PacketHandler();
            if (await handler.ConnectAsync(ProxyAddress))
            {
                if (await handler.LoginAsync(deviceId))
                {
                    // shut down while connecting: no session starts
                    if (!activeCondition.State)
                    {
                        handler.Close();
                        return false;
                    }
                    this.handler = handler;
                    ChangeStatus(Status.Connected);
                    return true;
                }
                else
                {
                    // A version mismatch gets its own reason so it can be told apart from other
                    // login failures.
                    if (handler.ErrorCode == PacketErrorCode.InvalidVersion)
                    {
                        ChangeStatus(Status.Failed, "Invalid client version.");
                    }
                    else
                    {
                        ChangeStatus(Status.Failed, "Could not log in to proxy.");
                    }
                }
            }
            else
            {
                ChangeStatus(Status.Disconnected, "Could not connect to proxy.");
            }

            return false;
        }

        /// <summary>
        /// The field is stored before the event so handlers reading Status see the new value; any
        /// status other than Connected clears isConferenceEnabled.
        /// </summary>
        private void ChangeStatus(Status status, string reason = null)
        {
            this.status = status;
            if (StatusChanged != null)
            {
                StatusChanged(this, new StatusChangedEventArgs(status, reason));
            }

            if (status != Status.Connected)
            {
                isConferenceEnabled = false;
            }
        }

        /// <summary>
        /// Repeated ConferenceStarted packets are ignored, so the initiator values and the event
        /// come from the first one.
        /// </summary>
        private void OnConferenceStarted(int initiatorRoleId, string initiatorName)
        {
            if (!isConferenceStarted)
            {
                isConferenceStarted = true;
                this.initiatorRoleId = initiatorRoleId;
                this.initiatorName = initiatorName;
                if (ConferenceStarted != null)
                {
                    ConferenceStarted(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Called both for a ConferenceEnded packet and at session teardown; the started check
        /// makes the event fire at most once per conference.
        /// </summary>
        private void OnConferenceEnded()
        {
            if (isConferenceStarted)
            {
                isConferenceStarted = false;
                isConferenceRequested = false;
                if (ConferenceEnded != null)
                {
                    ConferenceEnded(this, EventArgs.Empty);
                }
            }
        }

        private void OnSynchronizeData(object sender, PacketEventArgs e)
        {
            sendPacketQueue.Enqueue(e.Packet);
        }

        /// <summary>
        /// Each sender's transmission request is queued and sent by the session loop like any other
        /// outgoing packet.
        /// </summary>
        private void OnTransmissionRequested(object sender, PacketEventArgs e)
        {
            sendPacketQueue.Enqueue(e.Packet);
        }

        /// <summary>
        /// Shuts down every receiver and sender together, started or not, and completes when all of
        /// them have finished.
        /// </summary>
        private Task ShutdownTransmissionsAsync()
        {
            var list = new List<Task>();
            foreach (var receiver in receivers)
            {
                list.Add(receiver.ShutdownAsync());
            }
            foreach (var sender in senders)
            {
                list.Add(sender.ShutdownAsync());
            }
            return Task.WhenAll(list);
        }
    }
}
