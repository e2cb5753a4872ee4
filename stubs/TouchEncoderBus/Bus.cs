// Stand-in for the touch encoders: no device is attached here, so this bus plays two touch encoders on
// each segment of the stand-in bus (shared BUS.md) and answers MelveNix's J1939 traffic, computing each
// answer from the frames it receives, with the frame layouts and values of MelveNix itself.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelveNix.src;
using MelveNix.src.CanAPI;
using MelveNix.src.j1939;
using MelveNix.src.j1939.CanID;
using MelveNix.src.j1939.DataFrame;
using MelveNix.src.j1939.Messages;
using MelveNix.src.j1939.Messages.Enums;

namespace TouchEncoderBus;

/// <summary>
/// Receives on 127.0.0.1:CAN_BUS_PORT. Each sender (one adapter channel) is a segment holding two
/// touch encoders, at 0x80 and 0x81; its frames are handled one at a time, in arrival order, and
/// answered to that sender.
/// </summary>
public sealed class Bus : IDisposable
{
    public static int Port => int.TryParse(Environment.GetEnvironmentVariable("CAN_BUS_PORT"), out int port) ? port : 47310;

    private readonly UdpClient Socket = new(new IPEndPoint(IPAddress.Loopback, Port));
    private readonly Dictionary<IPEndPoint, List<TouchEncoder>> Segments = new();
    private volatile bool Closed;

    public Bus(Action<string> print)
    {
        new Thread(() =>
        {
            while (!Closed)
            {
                try
                {
                    IPEndPoint? sender = null;
                    byte[] datagram = Socket.Receive(ref sender);
                    if (datagram.Length < 5)
                    {
                        continue;
                    }
                    J1939Message message = new(new CanFrame(BinaryPrimitives.ReadUInt32LittleEndian(datagram), datagram[5..], (datagram[4] & 1) != 0, (datagram[4] & 2) != 0));
                    List<TouchEncoder>? segment;
                    lock (Segments)
                    {
                        if (!Segments.TryGetValue(sender, out segment))
                        {
                            int number = Segments.Count + 1;
                            Action<byte[]> send = datagram => Socket.Send(datagram, datagram.Length, sender);
                            segment = [new(number, 0x80, (uint)(2 * number - 1), send, print), new(number, 0x81, (uint)(2 * number), send, print)];
                            Segments[sender] = segment;
                        }
                    }
                    foreach (TouchEncoder touchEncoder in segment)
                    {
                        touchEncoder.Handle(message);
                    }
                }
                // A closed socket ends the loop.
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The touch encoders of every segment, in the order the segments first spoke.</summary>
    public List<TouchEncoder> TouchEncoders
    {
        get
        {
            lock (Segments)
            {
                return Segments.Values.SelectMany(segment => segment).ToList();
            }
        }
    }

    public void Dispose()
    {
        Closed = true;
        Socket.Dispose();
    }
}

public sealed class TouchEncoder
{
    private static readonly byte RequestPF = new PGNRequestID(0, 0).PGN!.PF;
    private static readonly byte RequestToSendControl = new TPCMRequestToSendFrame(0, 0, 9, new PGN()).ControllByte;
    private static readonly byte[] ZipSignature = [0x50, 0x4B, 0x03, 0x04];

    public int Segment { get; }
    public byte Address { get; }
    public Name Name { get; }
    public string FirmwareVersion { get; }
    public string BootloaderVersion { get; }
    public string ProjectVersion { get; }
    public int? Screen { get; private set; }
    /// <summary>The bytes that each component was last updated with.</summary>
    public Dictionary<UpdateComponent, byte[]> Held { get; } = new();

    private readonly Action<byte[]> SendDatagram;
    private readonly Action<string> Print;
    private Session? Update;

    private sealed class Session(UpdateComponent component, int size, PGN pgn, byte sender)
    {
        public UpdateComponent Component = component;
        public int Size = size;
        public PGN Pgn = pgn;
        public byte Sender = sender;
        public List<byte> Data = new();
        public int TransferSize;
        public int TransferPackets;
        public SortedDictionary<byte, byte[]> Packets = new();
    }

    public TouchEncoder(int segment, byte address, uint identityNumber, Action<byte[]> sendDatagram, Action<string> print)
    {
        Segment = segment;
        Address = address;
        // Manufacturer code 294, function 60, arbitrary address capable.
        Name = new Name(identityNumber | 294UL << 21 | 60UL << 40 | 1UL << 63);
        FirmwareVersion = $"1.0.{identityNumber}";
        BootloaderVersion = $"0.9.{identityNumber}";
        ProjectVersion = $"2.{identityNumber}.0";
        SendDatagram = sendDatagram;
        Print = print;
    }

    private void Log(string what) => Print($"segment {Segment}, touch encoder 0x{Address:X2}: {what}");

    /// <summary>Sends one extended frame, its data padded to 8 bytes with 0xFF.</summary>
    private void Send(J1939CanID canID, byte[] data)
    {
        byte[] datagram = [0, 0, 0, 0, 1, .. data, .. Enumerable.Repeat((byte)0xFF, 8 - data.Length)];
        BinaryPrimitives.WriteUInt32LittleEndian(datagram, canID.Get());
        SendDatagram(datagram);
    }

    private void ClaimAddress()
    {
        AddressClaimFrame claim = new(Address, Name);
        Send(claim.CanID, claim.Data);
        Log("address claimed");
    }

    private void Acknowledge(AckCode code, ConfigCommands command)
    {
        Send(new J1939CanID(6, Address, new PGN(0, 0, PGN.PGN_PF_ACK, PGN.PGN_PS_ACK)), [(byte)code, (byte)command, 0xFF, 0xFF, 0xFF, .. J1939StandardPGN.ConfigPGN.ToByte()]);
    }

    public void Handle(J1939Message message)
    {
        byte pf = message.PGN.PF;
        byte[] data = message.Data;
        // In this stub, only a request for address claimed that is sent to global is answered with
        // a claim. J1939-81 also has a device answer such a request sent to its own address.
        if (pf == RequestPF && message.PGN.PS == PGN.PGN_PS_Global && new PGN(data[..3]).PF == PGN.PGN_PF_AddressClaim)
        {
            ClaimAddress();
        }
        if (message.PGN.PS != Address)
        {
            return;
        }
        if (pf == RequestPF && new PGN(data[..3]) == J1939StandardPGN.SoftwareIdPGN)
        {
            SendVersions(message.SA);
        }
        else if (pf == J1939StandardPGN.ConfigPGN.PF)
        {
            Configure(message);
        }
        else if (pf == PGN.PGN_PF_TP_CM && data[0] == RequestToSendControl)
        {
            RequestToSend(message);
        }
        else if (pf == PGN.PGN_PF_DT && Update != null && Update.TransferPackets > 0)
        {
            Update.Packets[data[0]] = data[1..];
            if (Update.Packets.Count == Update.TransferPackets)
            {
                byte[] received = Update.Packets.Values.SelectMany(packet => packet).Take(Update.TransferSize).ToArray();
                Send(new TransportPortocolManagementID(Address, message.SA), [TP_CM.TPCM_EndAck, (byte)received.Length, (byte)(received.Length >> 8), (byte)Update.Packets.Count, 0xFF, .. Update.Pgn.ToByte()]);
                Update.TransferPackets = 0;
                Receive(received);
            }
        }
        else if (Update != null && message.PGN.DP == Update.Pgn.DP && pf == Update.Pgn.PF)
        {
            Receive(data);
        }
    }

    /// <summary>Answers a software identification request with a BAM transfer to global.</summary>
    private void SendVersions(byte requester)
    {
        byte[] text = Encoding.ASCII.GetBytes($"F:{FirmwareVersion}*B:{BootloaderVersion}*P:{ProjectVersion}*");
        byte[][] packets = text.Chunk(7).ToArray();
        Send(new TransportPortocolManagementID(Address, PGN.PGN_PS_Global), [TP_CM.TPCM_BAM, (byte)text.Length, (byte)(text.Length >> 8), (byte)packets.Length, 0xFF, .. J1939StandardPGN.SoftwareIdPGN.ToByte()]);
        for (int i = 0; i < packets.Length; i++)
        {
            TPCMDataTransferFrame packet = new(Address, PGN.PGN_PS_Global, (byte)(i + 1), packets[i]);
            Send(packet.CanID, packet.Data);
        }
        Log($"versions sent to 0x{requester:X2}");
    }

    private void Configure(J1939Message message)
    {
        byte[] data = message.Data;
        switch ((ConfigCommands)data[0])
        {
            case ConfigCommands.Restart:
                Acknowledge(AckCode.PositiveAck, ConfigCommands.Restart);
                Log("restart");
                // The device reboots, then claims its address again.
                Task.Delay(300).ContinueWith(_ => ClaimAddress());
                break;
            case ConfigCommands.ScreenCommand:
                Screen = data[2];
                Log($"screen {Screen} shown");
                break;
            case ConfigCommands.LiveUpdate:
                UpdateComponent component = (UpdateComponent)data[1];
                int size = data[2] | data[3] << 8 | data[4] << 16;
                bool accepted = (component == UpdateComponent.Package || component == UpdateComponent.Project) && size > 0;
                Update = accepted ? new Session(component, size, new PGN(data[5..8]), message.SA) : null;
                Acknowledge(accepted ? AckCode.PositiveAck : AckCode.NegativeAck, ConfigCommands.LiveUpdate);
                Log($"live update of {component}, {size} bytes: {(accepted ? "accepted" : "refused")}");
                break;
        }
    }

    private void RequestToSend(J1939Message message)
    {
        byte[] data = message.Data;
        PGN pgn = new(data[5..8]);
        if (Update == null || pgn != Update.Pgn)
        {
            Send(new TransportPortocolManagementID(Address, message.SA), [TP_CM.TPCM_ABORT, (byte)AbortReasonEnum.RESOURCES, 0xFF, 0xFF, 0xFF, .. pgn.ToByte()]);
            Log($"transfer of PGN {pgn} aborted: no update session for it");
            return;
        }
        Update.TransferSize = data[1] | data[2] << 8;
        Update.TransferPackets = data[3];
        Update.Packets.Clear();
        // In this stub, the clear to send grants every announced packet at once, from packet 1,
        // and ignores byte 4 of the request, which gives the most packets per clear to send.
        // J1939-21 has the responder stay within that limit.
        Send(new TransportPortocolManagementID(Address, message.SA), [TP_CM.TPCM_CTS, data[3], 1, 0xFF, 0xFF, .. pgn.ToByte()]);
    }

    /// <summary>
    /// Adds uploaded bytes to the session; once it holds the announced size, reports the download
    /// and runs the update phase.
    /// </summary>
    private void Receive(byte[] bytes)
    {
        Session session = Update!;
        session.Data.AddRange(bytes);
        if (session.Data.Count < session.Size)
        {
            return;
        }
        Update = null;
        byte[] file = session.Data.ToArray();
        CustomPDU1ID toSender = new(Address, session.Sender, session.Pgn.DP, session.Pgn.PF);
        if (file.Length > session.Size)
        {
            Send(toSender, [(byte)UpdateStatusType.Download, (byte)DownloadStatus.Overflow]);
            Log($"update of {session.Component}: {DownloadStatus.Overflow}, {file.Length} bytes");
            return;
        }
        Send(toSender, [(byte)UpdateStatusType.Download, (byte)DownloadStatus.NoError]);

        (ComponentStatusCode code, UpdateStatus status) =
            session.Component == UpdateComponent.Project && !file.AsSpan().StartsWith(ZipSignature) ? (ComponentStatusCode.InvalidFile, UpdateStatus.ComponentFailure)
            : Held.TryGetValue(session.Component, out byte[]? held) && held.SequenceEqual(file) ? (ComponentStatusCode.UpToDate, UpdateStatus.UpdateUpToDate)
            : (ComponentStatusCode.OK, UpdateStatus.UpdateRestart);
        for (uint percent = 25; percent <= 100; percent += 25)
        {
            Send(toSender, [(byte)UpdateStatusType.Component, (byte)session.Component, (byte)ComponentStatus.Progress, .. BitConverter.GetBytes(percent)]);
        }
        Send(toSender, [(byte)UpdateStatusType.Component, (byte)session.Component, (byte)ComponentStatus.End, .. BitConverter.GetBytes((uint)code)]);
        Send(toSender, [(byte)UpdateStatusType.Update, (byte)status]);
        if (code == ComponentStatusCode.OK)
        {
            Held[session.Component] = file;
        }
        Log($"update of {session.Component}: {code}, {status}, {file.Length} bytes");
    }
}
