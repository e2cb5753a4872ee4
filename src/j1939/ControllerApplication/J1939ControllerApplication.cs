using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveNix.j1939.DataFrame;
using MelveNix.src.CanAPI;
using MelveNix.src.CanAPI.Controller;
using MelveNix.src.j1939;
using MelveNix.src.j1939.CanID;
using MelveNix.src.j1939.DataFrame;
using MelveNix.src.j1939.Messages;
using MelveNix.src.Utils;
using Microsoft.Extensions.Logging;

namespace MelveNix.src.j1939.ControllerApplication
{
    class ControllerApplicationException : Exception
    {
        public ControllerApplicationException(string msg) : base(msg) { }
    }
    /// <summary>
    /// Joins the bus through one CAN controller and claims an address. A background task routes
    /// incoming frames into one queue per device NAME. MessageQueueLock guards Devices, AddressBook
    /// and RecvQueueDict together, so they stay in sync.
    /// </summary>
    public class J1939ControllerApplication : IJ1939ControllerApplication, IControllerApplication, IDisposable
    {
        public const byte NullAddress = 254;
        private readonly Lock MessageQueueLock = new();
        private readonly ILogger? CALogger;

        private ConcurrentDictionary<Name, ValueEvent<AddressClaimMsg>> AddressClaimQueueDict;

        // J1939 Address Claim section
        public string ChannelHandleName { get => CanController.ChannelHandleName; }
        public byte ControllerApplicationAddress { get; private set; }

        // J1939 Address Claim section END

        public string DeviceName { get => CanController.DeviceName; }

        private ICanAPIController CanController { get; }

        public Name CAName { get; }

        /// <summary>
        /// A null value means the device once claimed an address and has since lost it to another
        /// NAME.
        /// </summary>
        private Dictionary<Name, byte?> Devices { get; }

        private ConcurrentDictionary<Name, BlockingCollection<J1939Message>> RecvQueueDict { get; }
        
        private Dictionary<byte, Name> AddressBook { get; }
        private Task CAReceiveThread { get; }
        private readonly CancellationTokenSource CancelTask;

        private void Log(LogLevel severity, string msg)
        {
            CALogger.Log(severity, $"{DeviceName}-{ChannelHandleName} : {msg}");
        }
        public J1939ControllerApplication(ICanAPIController canController, ILogger logger = null)
        {
            CALogger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            CanController = canController;
            Devices = new();
            RecvQueueDict = new();
            AddressBook = new();
            // 254 is the "no address" value that every send path checks before transmitting.
            ControllerApplicationAddress = NullAddress; // when init it will be set to 254 to indicate that it has not claim any addresses
            CAName = new Name(123);

            AddressClaimQueueDict = new();
            CancelTask = new CancellationTokenSource();
            // Created but not started. Init starts it, so frames are only collected after the
            // controller is initialised.
            CAReceiveThread = new Task(RecvHandler, CancelTask.Token);
        }

        /// <summary>
        /// this will initialize the channel of the CAN controller.
        /// after initialization it will get added to the J1939 network and other J1939 name will receive a J1939Message notifying it of its existance
        /// the CA object is now ready to operate on the network.
        /// </summary>
        /// <param name="InitLock">lock held while the CAN controller is initialized.</param>
        /// <exception cref="ControllerApplicationException"></exception>
        public void Init(Lock InitLock)
        {
            // Must run before the receive task starts, because that task reads
            // CanController.MessageQueue.
            CanController.init(InitLock);

            // start the CA thread to store J1939Message from the canbus.
            CAReceiveThread.Start();

            // send a request for address claim to all device.
            RequestForAddressFrame request = new(ControllerApplicationAddress);

            if (!CanController.SendMessage(request.CanID.Get(), true, request.Data, 3))
            {
                Log(LogLevel.Critical, $"CA Failed to send Request for Address claim message.");
                throw new ControllerApplicationException("Request address Claim J1939Message is not send successfully.");
            }


            // wait for 2 second for devices to claim address.
            // technically we can put wait time at the end adding to the devices dict whenever we receive and AddressClaim.
            Log(LogLevel.Debug, $"CA wait for address claims");
            // The fixed wait lets address claims from devices already on the bus fill AddressBook
            // before the free address is picked.
            Thread.Sleep(2000);
            Log(LogLevel.Debug, $"CA finish wait");


            lock (MessageQueueLock)
            {
                // start at 16
                ControllerApplicationAddress = 0x10;

                // find the first free byte not used in the addressBook.
                while (AddressBook.ContainsKey(ControllerApplicationAddress))
                {
                    // Searches upward from 0x10. Past 0x3B the search wraps to 0 because of the
                    // modulo.
                    ControllerApplicationAddress = (byte)((ControllerApplicationAddress + 1) % 0x3c);
                }
            }

            // claim address.   if address was already used AddressBook[address] would of already have a name and this message would be ignored.
            AddressClaimFrame frame = new AddressClaimFrame(ControllerApplicationAddress, CAName);

            // The own NAME is recorded before sending the claim. The receive task then sees this
            // address as taken by this CA.
            lock (MessageQueueLock)
            {
                Devices[CAName] = ControllerApplicationAddress;
                AddressBook[ControllerApplicationAddress] = CAName;
            }

            if (!SendMsg(frame.CanID, frame.Data, 100))
            {
                Log(LogLevel.Critical, $"CA Failed to send Address claim message.");
                throw new ControllerApplicationException("Address Claim J1939Message is not send successfully.");
            }

            Log(LogLevel.Information, $"CA communicate with this channel: {ChannelHandleName}. CA address: {ControllerApplicationAddress}.");
        }

        public void EnableAddressClaimMsg(Name name, ValueEvent<AddressClaimMsg> addrEvent)
        {
            if (!AddressClaimQueueDict.TryAdd(name, addrEvent))
            {
                throw new Exception("Failed to add callback to the queue.");
            }
        }

        public void DisableAddressClaimMsg(Name name)
        {
            if (!AddressClaimQueueDict.TryRemove(name, out var _))
            {
                throw new Exception("Failed to remove callback from the queue.");
            }
        }

        /// <summary>
        /// Returns 254 when the NAME's address was lost to another device. A NAME that never
        /// claimed an address is not a key in Devices, and the indexer throws KeyNotFoundException.
        /// </summary>
        public byte GetDeviceAddress(Name name)
        {
            byte? deviceAddress;
            lock (MessageQueueLock)
            {
                deviceAddress = Devices[name];
                if (!deviceAddress.HasValue)
                {
                    Log(LogLevel.Debug, $"CA:  {name} does not have a address within deviceAddress dict.");
                    return NullAddress;
                }

                // Both dictionaries are updated together under the lock. A mismatch means that
                // rule was broken.
                if (!AddressBook.TryGetValue(deviceAddress.Value, out var _name) || _name != name)
                {
                    throw new ControllerApplicationException("AddressBook Dict is not in sync with Devices Dict.");
                }
            }

            return deviceAddress.Value;
        }

        public bool IsTouchEncoder(Name name)
        {
            if (this.CAName == name)
            {
                return false;
            }

            // A touch encoder must match all three NAME fields: manufacturer 294, function 60, and
            // arbitrary-address capable.
            if (name.ManufacturerCode != 294 || name.Function != 60 || name.ArbitraryAddressCapable != 0b1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The names are copied under the lock so filtering and construction run without holding
        /// it.
        /// </summary>
        public List<ITouchEncoder> GetTouchEncoders()
        {
            List<Name> snapShotNames;
            lock (MessageQueueLock)
            {
                snapShotNames = Devices.Keys.ToList();
            }
            // the NAMES of all the connected device.
            return snapShotNames.Where(name => IsTouchEncoder(name)).Select(name => (ITouchEncoder)new MelveNix.j1939.J1939TouchEncoder(name, this, CALogger)).ToList();
        }

        public byte[] PGNRequest(PGN requestedPGN, Name name)
        {
            byte deviceAddress = GetDeviceAddress(name);

            if (deviceAddress == NullAddress)
            {
                throw new ArgumentException("Unable to locate the device address.");
            }

            PgnRequestFrame frame = new PgnRequestFrame(ControllerApplicationAddress, deviceAddress, requestedPGN);

            // The checker is built before the request is sent, with the address resolved at that
            // moment.
            FormatChecker bamChecker = TPCM_BAMMsg.GetChecker(deviceAddress, requestedPGN);

            SendMsg(frame.CanID, frame.Data, 100);

            // The first frame from the device must be the BAM header. Anything else is rejected
            // below.
            J1939Message? response = RecevMsg(name, 500);
            if (response == null)
            {
                throw new TimeoutException();
            }

            if (bamChecker.CheckFormat(response))
            {
                TPCM_BAMMsg bamHeaderMsg = new TPCM_BAMMsg(response, requestedPGN);
                return HandleTPCMBroadcast(name, bamHeaderMsg, deviceAddress);
            }
            else
            {
                throw new NotSupportedException("Only broadcast transfers are supported as response to a PGN request.");
            }
            
        }

        /// <summary>
        /// Reads totalPackets TP.DT frames and trims them to the announced size. For example, 10
        /// bytes arrive as 2 packets (14 bytes) and the last 4 padding bytes are dropped.
        /// </summary>
        private byte[] HandleTPCMBroadcast(Name name, TPCM_BAMMsg bamMsg, byte deviceAddress)
        {
            int messageSize = bamMsg.MessageSize;
            int totalPackets = bamMsg.TotalPackets;

            List<byte> receivedDatas = new List<byte>();
            FormatChecker dataChecker = TPCM_DataMsg.GetChecker(deviceAddress, PGN.PGN_PS_Global);

            for(int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
            {
                J1939Message? response = RecevMsgWithFormat(name, dataChecker, 500);
                if(response == null)
                {
                    throw new TimeoutException("Did not receive data transfer messages.");
                }

                TPCM_DataMsg dataMsg = new TPCM_DataMsg(response);
                // An out-of-order sequence number is only logged. The data is still appended in
                // arrival order.
                if(dataMsg.SequenceNumber != packetNumber)
                {
                    Log(LogLevel.Information, $"Did not received Bam packet number no.{packetNumber}. Received no.{dataMsg.SequenceNumber}");
                }

                receivedDatas.AddRange(dataMsg.PacketData);
            }

            return receivedDatas.Take(messageSize).ToArray();
        }
        public J1939Message? RecevMsg(Name name, double timeout = 100)
        {
            J1939Message? retVal;
            // Throws KeyNotFoundException if this NAME has never sent an address claim, because
            // its queue is created only then.
            RecvQueueDict[name].TryTake(out retVal, TimeSpan.FromMilliseconds(timeout));
            return retVal;
        }

        /// <summary>
        /// Polls until the timeout. Messages taken from the queue that fail the checker are
        /// discarded, not put back.
        /// </summary>
        public J1939Message? RecevMsgWithFormat(Name name, FormatChecker checker, double timeout = 100)
        {
            BlockingCollection<J1939Message> queue = RecvQueueDict[name];

            Stopwatch sw = new Stopwatch();
            sw.Start();

            while(sw.ElapsedMilliseconds < timeout)
            {
                queue.TryTake(out J1939Message? ret, millisecondsTimeout: 0);

                if(ret == null)
                    continue;
                
                // found correct message
                if(checker.CheckFormat(ret))
                    return ret;
            }

            sw.Stop();
            return null;
        }

        /// <summary>
        /// This is the large data manager. this will handle all the protocols for large data (>8 bytes).
        /// This will return the total byte sent. if there is a failure this will return the bytes send so far.
        /// </summary>
        /// <param name="name">The device do operate</param>
        /// <param name="dataPGN">The data PGN that is being accessed</param>
        /// <param name="data">The Data being Sent</param>
        /// <param name="callback">a function that accepts a uint and return nothing. Used to report progress back.</param>
        /// <param name="cancelToken">a cancelation token so the operation can be cancel while in progress</param>
        /// <returns>The Number of bytes send</returns>
        /// <exception cref="ArgumentException"></exception>
        public int SendLargeDataChunk(Name name, PGN dataPGN, byte[] data, Action<uint>? callback = null, CancellationToken cancelToken = default)
        {
            /*
            what is considered large in this case is anything above 8 bytes

            if it is the last iteration and the data length is less then 8
                send through PDU1 format PGNFF00 to access data
            else
                send through TCMP protocol PGN 0xEC00
            */
            Log(LogLevel.Information, "Start SendLargeDataChunk");

            byte deviceAddress = GetDeviceAddress(name);

            if (deviceAddress == NullAddress)
            {
                throw new ArgumentException("Unable to locate the device address.");
            }

            // chunk the data to 7 bytes per iteration then send using TCPM protocol.

            IEnumerable<byte[]> chunkedDatas = data.Chunk(7 * 255);

            int bytesSent = 0;
            uint currentProgress = 0;

            // Callbacks run on the thread pool, so their order relative to each other and to this
            // method is not guaranteed.
            if(callback != null)
            {
                uint startProgress = currentProgress;
                Task.Run(() => callback(startProgress));
            }

            foreach (byte[] chunk in chunkedDatas)
            {

                cancelToken.ThrowIfCancellationRequested();

                // A chunk of 8 bytes or less goes out as one frame. This also keeps larger chunks
                // at 9 bytes or more, the RTS minimum.
                if (chunk.Length <= 8)
                {
                    Log(LogLevel.Trace, $"Send small data chunk <8. Chunk size: {chunk.Length}.");
                    // send with PDU1 PGN ff00
                    CustomPDU1ID can_id = new CustomPDU1ID(ControllerApplicationAddress, deviceAddress, dataPGN.DP, dataPGN.PF);

                    // A failed single-frame send returns the count so far. Transport-protocol
                    // failures throw instead.
                    if(!SendMsg(can_id, chunk))
                    {
                        return bytesSent;
                    }
                }
                else
                {
                    Log(LogLevel.Trace, $"Send Large data chunk >8. Chunk size: {chunk.Length}.");
                    // send with TCMP
                    SendTCMP(chunk, dataPGN, deviceAddress, name);
                }

                bytesSent += chunk.Length;

                // Percentage of the whole buffer, truncated. It is reported only when it lands
                // exactly on a multiple of 5. For example, 3 equal chunks give 33, 66 and 100, so
                // only 100 is reported.
                uint _progress = (uint)((double)bytesSent / data.Length * 100);
                if( _progress > currentProgress)
                {
                    currentProgress = _progress;
                    if(currentProgress % 5 == 0 && callback != null)
                    {
                        Log(LogLevel.Debug, $"Upload progress: {currentProgress}");
                        Task.Run(() => callback(_progress));
                    }
                }
            }

            return bytesSent;
        }

        /// <summary>
        /// Runs one RTS/CTS exchange. It keeps answering CTS requests until an End-of-Message ACK
        /// arrives, and throws on abort, timeout or any other message from the device.
        /// </summary>
        private int SendTCMP(byte[] data, PGN dataPGN, byte deviceAddress, Name name)
        {
            Log(LogLevel.Trace, "Sending TCMP request");
            // should not operate on data larger than 255 packets.
            if (data.Length > 1785)
            {
                throw new ArgumentException($"Data length exceed maximum allowed in TCMP. Actual {data.Length}");
            }

            byte[][] packets = data.Chunk(7).ToArray();

            TPCMRequestToSendFrame frame = new TPCMRequestToSendFrame(ControllerApplicationAddress, deviceAddress, (UInt16)data.Length, dataPGN);

            // Cross-checks the frame's rounding against the real number of 7-byte pieces.
            if (frame.TotalPackets != packets.Length)
            {
                throw new Exception($"number of packets from the rts data frame {frame.TotalPackets} != {packets.Length} actual amount of packets.");
            }

            if (!SendMsg(frame.CanID, frame.Data))
            {
                throw new ControllerApplicationException("Failed to send TPCM request to send J1939Message");
            }

            FormatChecker clearToSendChecker = TPCMClearToSendCTSMsg.GetChecker(deviceAddress, ControllerApplicationAddress, dataPGN);
            FormatChecker abortChecker = TPCMConnectionAbortMsg.GetChecker(deviceAddress, ControllerApplicationAddress, dataPGN);
            FormatChecker endAckChecker = TPCMEndAckMsg.GetChecker(deviceAddress, ControllerApplicationAddress, dataPGN);

            J1939Message? res;
            while (true)
            {
                // Reads the device's plain queue, so any frame from the device that is not TP.CM
                // ends the transfer with an exception.
                res = RecevMsg(name, timeout: 500);
                if (res == null)
                {
                    throw new TimeoutException("TCMP protocol has timed out.");
                }
                 
                if (clearToSendChecker.CheckFormat(res))
                {
                    TPCMClearToSendCTSMsg msg = new TPCMClearToSendCTSMsg(res, dataPGN);

                    int cur_packet = msg.NextPacketToSend;
                    if (cur_packet < 1 || cur_packet > packets.Length)
                    {
                        throw new UnexpectedMessageException(res);
                    }
                    // The loop sends packets cur_packet through min(packets, TotalPackets,
                    // cur_packet + NumPacketsToSend - 1). For example, with 5 packets, next = 2 and
                    // num = 5, it sends packets 2 to 5; with next = 3 and num = 2, packets 3 and 4.
                    int upper = Math.Min(packets.Length, Math.Min(frame.TotalPackets, cur_packet - 1 + msg.NumPacketsToSend)) - cur_packet;

                    for (int i = 0; i <= upper; i++)
                    {
                        TPCMDataTransferFrame dataFrame = new TPCMDataTransferFrame(ControllerApplicationAddress, deviceAddress, (byte)(i + cur_packet), packets[i + cur_packet - 1]);
                        // Individual send failures are not checked here. Missing data surfaces
                        // through the End-of-Message ACK check.
                        SendMsg(dataFrame.CanID, dataFrame.Data);
                    }
                }
                else if (abortChecker.CheckFormat(res))
                {
                    TPCMConnectionAbortMsg msg = new TPCMConnectionAbortMsg(res, dataPGN);
                    throw new Exception($"TPCM Connection aborted. Abort code:   {msg.AbortCode}-{msg.AbortReason}." +
                        $" Unknown Abort code can be found in j1939/21 documentation.");
                }
                else if (endAckChecker.CheckFormat(res))
                {
                    TPCMEndAckMsg msg = new TPCMEndAckMsg(res, dataPGN);
                    // Both the byte count and the packet count reported by the device must match
                    // what was sent.
                    if (msg.TotalSize != data.Length || msg.TotalPackage != packets.Length)
                    {
                        throw new Exception($"ECU did not receive all required data. total size: Actual: {msg.TotalSize} Expected: {data.Length} \n" +
                            $"packets: Actual {msg.TotalPackage} Expected: {packets.Length}");
                    }
                    break;
                }
                else
                {
                    // break on any message not recognized as part of the TPCM protocol.
                    throw new UnexpectedMessageException(res);
                }
            }
            Log(LogLevel.Trace, "End Sending TCMP request");

            return data.Length;
        }

        /// <summary>
        /// Public path that refuses to send to a NAME whose address is lost (returns false). It
        /// also rejects payloads over 8 bytes.
        /// </summary>
        public bool SendMsg(Name name, J1939CanID canID, byte[] data, double timeout = 100)
        {
            if (ControllerApplicationAddress == NullAddress)
            {
                throw new ControllerApplicationException("Controller Application Address is null address, please invoke ControllerApplication.Init().");
            }

            byte deviceAddress = GetDeviceAddress(name);
            if (deviceAddress == NullAddress)
            {
                return false;
            }

            // protect CA from breaking because it is unable to break message up to 8 bytes.
            if (data.Length > 8)
            {
                Log(LogLevel.Debug, $"data length is more than 8 bytes. data:" + BitConverter.ToString(data));
                return false;

            }

            return SendMsg(canID, data, timeout);
        }

        /// <summary>
        /// The 8-byte limit also returns false here, because one CAN frame carries at most 8 bytes.
        /// </summary>
        private bool SendMsg(J1939CanID canID, byte[] data, double timeout = 100)
        {
            if (ControllerApplicationAddress == NullAddress)
            {
                throw new ControllerApplicationException("Controller Application Address is null address, please invoke ControllerApplication.Init().");
            }

            
            // protect CA from breaking because it is unable to break message up to 8 bytes.
            if (data.Length > 8)
            {
                return false;
            }


            UInt32 Id = canID.Get();

            Log(LogLevel.Trace, "send : " + canID.Get().ToString("x") + "  -- " + BitConverter.ToString(data));

            if (!CanController.SendMessage(
                    Id,
                    true,
                    data,
                    (byte)data.Length))
            {
                Log(LogLevel.Error, $"Failed to send message");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs until Dispose cancels the token. The 100 ms wait lets it check for cancellation
        /// regularly.
        /// </summary>
        private void RecvHandler()
        {
            while (!CancelTask.Token.IsCancellationRequested)
            {
                CanFrame? frame = CanController.MessageQueue.Wait(100);
                if (frame != null)
                {

                    J1939Message message = new(frame);
                    Log(LogLevel.Trace, $"receive : " + message.ToString());

                    // Address claims are handled here and never reach the per-device queues.
                    if (AddressClaimMsg.GetChecker().CheckFormat(message))
                    {
                        AddressClaimMsg addrMsg = new(message);
                        // Another NAME is claiming this CA's own address.
                        if (addrMsg.SA == this.ControllerApplicationAddress)
                        {
                            if (CAName < addrMsg.Name)
                            {
                                throw new NotSupportedException("Reclaiming the Controller Application address is not supported.");
                            }
                            else
                            {
                                Log(LogLevel.Critical, "Controller Application address got claimed. Please destroy this object and start a new instance.");
                                // Dispose waits for this task to end, so it runs on another one.
                                Task.Run(this.Dispose);
                            }
                        }
                        AddNewDeviceFromAddrressClaim(addrMsg);
                        continue;
                    }

                    lock (MessageQueueLock)
                    {
                        // message sent from a device with a claimed address, just let it through
                        if (AddressBook.TryGetValue(message.SA, out var src) && src != null)
                        {
                            RecvQueueDict[src].Add(message);
                        }
                        // message sent from a device with no claimed ECU Address is thrown away,
                        // when it signals it is claiming a address will be added.
                    }
                }
            }
        }

        /// <summary>
        /// The newest claim for an address wins. The previous owner keeps its entry in Devices but
        /// with a null address, so GetDeviceAddress returns 254 for it.
        /// </summary>
        private void AddNewDeviceFromAddrressClaim(AddressClaimMsg msg)
        {
            lock (MessageQueueLock)
            {
                // unclaim the address of the device that claimed it first
                if (AddressBook.TryGetValue(msg.SA, out var name) && name != null)
                {
                    AddressBook[msg.SA] = null;
                    Devices[name] = null;
                }

                Devices[msg.Name] = msg.SA;
                AddressBook[msg.SA] = msg.Name;

                // add to the recv queue to avoid the InvalidKey exception.
                if (!RecvQueueDict.ContainsKey(msg.Name))
                {
                    RecvQueueDict[msg.Name] = new BlockingCollection<J1939Message>();
                }

            }

            // notify the user that a new address claim messages has been sent.
            foreach(ValueEvent<AddressClaimMsg> v in  AddressClaimQueueDict.Values)
            {
                v.Put(msg);
            }
        }

        /// <summary>
        /// Stops the receive task and waits for it before disposing the controller, so the task
        /// never reads from a disposed controller.
        /// </summary>
        public void Dispose()
        {
            Log(LogLevel.Information, "CA removal cleanup");
            CancelTask.Cancel();

            try 
            { 
                CAReceiveThread.Wait(); 
            }
            catch (AggregateException) 
            {
                // This is fine because the thread is cancel intentionally.
            }

            CanController.Dispose();

            if (CAReceiveThread.Status != TaskStatus.Canceled && CAReceiveThread.Status != TaskStatus.RanToCompletion)
            {
                throw new Exception($"{CAName} task thread did not exit properly");
            }
        }
    }
}
