/*
 * Tests J1939ControllerApplication and DeviceManager with no adapter library behind them.
 * TestAdapter stands in for the bus: frames that a test passes to Receive land in MessageQueue,
 * where the controller application reads them, and each frame the controller application sends
 * goes to OnSend, where a test can inspect it and answer through Receive. TestManager builds one
 * controller application for each adapter it is given, so a test can make just one of them fail at
 * init. The tests check that started controllers are released after a failed init, that an adapter
 * is released when a lower NAME claims its address, and that a large transfer works when the test
 * paces it with clear to send frames.
 */
using MelveNix.src.CanAPI;
using MelveNix.src.CanAPI.Controller;
using MelveNix.src.DeviceManagers;
using MelveNix.src.Enums;
using MelveNix.src.j1939;
using MelveNix.src.j1939.CanID;
using MelveNix.src.j1939.ControllerApplication;
using MelveNix.src.j1939.DataFrame;
using MelveNix.src.j1939.Messages;
using MelveNix.src.Utils;
using Xunit;
using static MelveNix.src.j1939.J1939StandardPGN;

namespace MelveNix.Tests;

/// <summary>
/// An adapter whose bus is the test: it receives what the test puts in MessageQueue, and hands each
/// frame it sends to OnSend.
/// </summary>
public sealed class TestAdapter : ICanAPIController
{
    public string ChannelHandleName => "Test";
    public TECANBitRate BitRate => TECANBitRate.CAN_250_kBit;
    public string DeviceName => "test";
    public ValueEvent<CanFrame> MessageQueue { get; } = new();
    public Exception? InitError { get; init; }
    public Action<J1939Message>? OnSend { get; set; }
    public bool Disposed { get; private set; }

    /// <summary>
    /// The lock is not used here. Setting InitError makes this adapter throw at start, which is how
    /// a test makes one adapter of a manager fail.
    /// </summary>
    public void init(Lock InitLock)
    {
        if (InitError != null)
        {
            throw InitError;
        }
    }

    public bool SendMessage(uint canId, bool extended, byte[] data, byte dlc)
    {
        // Only the first dlc bytes become the frame that the test sees, as on a real bus.
        OnSend?.Invoke(new J1939Message(new CanFrame(canId, data[..dlc], extended)));
        return true;
    }

    /// <summary>Puts a frame on the bus, for the controller application to receive.</summary>
    public void Receive(J1939CanID canID, byte[] data) => MessageQueue.Put(new CanFrame(canID.Get(), data, true));

    public void Dispose() => Disposed = true;
}

/// <summary>The controller application and the device manager over adapters that the test plays.</summary>
public class ControllerApplicationTests
{
    private static readonly Name TouchEncoderName = new(0x80003C0024C00005);

    private sealed class TestManager(params ICanAPIController[] adapters) : DeviceManager(TECANBitRate.CAN_250_kBit)
    {
        public override CanDeviceTypes DeviceType => CanDeviceTypes.All;
        /// <summary>
        /// Each adapter gets its own controller application, in the order the adapters were given.
        /// </summary>
        protected override List<IJ1939ControllerApplication> GetControllers() =>
            adapters.Select(adapter => (IJ1939ControllerApplication)new J1939ControllerApplication(adapter)).ToList();
    }

    [Fact]
    public void AFailedInitReleasesTheControllersThatStarted()
    {
        TestAdapter started = new();
        TestAdapter failing = new() { InitError = new Exception("adapter in use") };
        using TestManager manager = new(started, failing);
        // Discovery wraps the init failure in an AggregateException holding exactly one inner
        // exception. After that the manager keeps no controllers, and the adapter that had already
        // started has been disposed.
        Assert.Contains("adapter in use", Assert.Throws<AggregateException>(manager.DiscoverTouchEncoders).InnerExceptions.Single().Message);
        Assert.Empty(manager.J1939Controllers);
        Assert.True(started.Disposed);
    }

    [Fact]
    public void LosingItsAddressToALowerNameReleasesTheAdapter()
    {
        TestAdapter adapter = new();
        J1939ControllerApplication controller = new(adapter);
        controller.Init(new Lock());
        // This claims the controller's own address under NAME 5, which the test relies on being
        // lower than the controller's NAME, so the controller application loses arbitration.
        AddressClaimFrame claim = new(controller.ControllerApplicationAddress, new Name(5));
        adapter.Receive(claim.CanID, claim.Data);
        // The adapter is released asynchronously, so the test polls for up to 10 s instead of
        // checking right away.
        Assert.True(SpinWait.SpinUntil(() => adapter.Disposed, 10000));
    }

    [Fact]
    public void SendLargeDataChunkSendsEachClearToSendWindow()
    {
        TestAdapter adapter = new();
        using J1939ControllerApplication controller = new(adapter);
        controller.Init(new Lock());
        ValueEvent<AddressClaimMsg> claims = new();
        // The controller application must learn which address the touch encoder's NAME has before
        // SendLargeDataChunk can address it by NAME, so the test waits for this claim first.
        controller.EnableAddressClaimMsg(TouchEncoderName, claims);
        AddressClaimFrame claim = new(0x80, TouchEncoderName);
        adapter.Receive(claim.CanID, claim.Data);
        Assert.NotNull(claims.Wait(10000));

        // The touch encoder grants two packets per clear to send: 1-2, 3-4, then 5.
        byte[] data = Enumerable.Range(0, 33).Select(i => (byte)i).ToArray();
        List<byte> received = new();
        TransportPortocolManagementID toController = new(0x80, controller.ControllerApplicationAddress);
        adapter.OnSend = sent =>
        {
            if (sent.PGN.PF == PGN.PGN_PF_DT)
            {
                // Byte 0 of a data transfer frame is its sequence number, so only bytes 1 and on
                // are payload.
                received.AddRange(sent.Data[1..]);
            }
            if (received.Count >= data.Length)
            {
                // 33 bytes at 7 per packet make 5 packets. After packet 5 the count reaches 35,
                // which is at least 33, so the test answers with the end of message
                // acknowledgment.
                adapter.Receive(toController, [TP_CM.TPCM_EndAck, (byte)data.Length, 0, 5, 0xFF, .. TransportPGN.ToByte()]);
            }
            else if (received.Count % 14 == 0)
            {
                // A count of 0 also matches this branch, so the first frame sent, the request to
                // send, gets a clear to send for 2 packets from packet 0/7+1 = 1. At 14 bytes the
                // next grant starts at packet 3, and at 28 bytes at packet 5. At 7 or 21 bytes
                // nothing is sent back.
                adapter.Receive(toController, [TP_CM.TPCM_CTS, 2, (byte)(received.Count / 7 + 1), 0xFF, 0xFF, .. TransportPGN.ToByte()]);
            }
        };
        Assert.Equal(data.Length, controller.SendLargeDataChunk(TouchEncoderName, TransportPGN, data));
        // Take drops any bytes that the last packet carries past the 33 data bytes.
        Assert.Equal(data, received.Take(data.Length));
    }
}
