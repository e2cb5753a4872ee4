/*
 * Wraps one PCAN channel, as listed by PcanManager, around the Peak library's Worker. The
 * constructor builds the worker at the chosen bit rate and registers message-type filters; init
 * starts it and Dispose stops it. Incoming messages raise MessageAvailable, whose handler drains
 * the worker's queue into MessageQueue as CanFrames. Sends go through Worker.Transmit.
 */
using MelveNix.src.Enums;
using MelveNix.src.Utils;
using Peak.Can.Basic;
using BasicWorker = Peak.Can.Basic.Worker;

namespace MelveNix.src.CanAPI.Controller;

public class PcanCanController : ICanAPIController
{
    private PcanChannelInformation PcanInfo { get; }
    public string ChannelHandleName => $"{PcanInfo.ChannelHandle}";
    public string DeviceName => PcanInfo.DeviceName;
    public TECANBitRate BitRate { get; }

    public ValueEvent<CanFrame> MessageQueue { get; }
    private BasicWorker ChannelWorker;

    public PcanCanController(PcanChannelInformation pcanInfo, TECANBitRate bitRate = TECANBitRate.CAN_500_kBit)
    {
        PcanInfo = pcanInfo;
        this.BitRate = bitRate;

        this.ChannelWorker = new Worker(pcanInfo.ChannelHandle, ToPcanBitRate(bitRate), false);
        ChannelWorker.MessageAvailable += PCanReceiveHandler;

        MessageQueue = new ValueEvent<CanFrame>();
        // Two criteria, one for standard and one for status message types, are registered with
        // FilterBehavior.Exclusive. A false from AddFilter is only written to the console, and
        // construction carries on.
        FilteringCriterion filterStandardCanMessages = new FilteringCriterion(MessageType.Standard, FilterBehavior.Exclusive);
        FilteringCriterion filterStatusCanMessages = new FilteringCriterion(MessageType.Status, FilterBehavior.Exclusive);
        if (!ChannelWorker.AddFilter(0, filterStandardCanMessages))
        {
            Console.WriteLine("The ignoreStandardMsg filter is already registered.");
        }
        if (!ChannelWorker.AddFilter(0, filterStatusCanMessages))
        {
            Console.WriteLine("The ignoreStatusMsg filter is already registered.");
        }
    }
    /// <summary>
    /// Any enum value not listed leaves the switch and throws. It is called while the worker is
    /// being built, so an unsupported rate fails in the constructor before the worker exists.
    /// </summary>
    private Bitrate ToPcanBitRate(TECANBitRate bitRate)
    {
        switch (bitRate)
        {
            case TECANBitRate.CAN_50_KBit:
                return Bitrate.Pcan50;
            case TECANBitRate.CAN_125_kBit:
                return Bitrate.Pcan125;
            case TECANBitRate.CAN_100_kBit:
                return Bitrate.Pcan100;
            case TECANBitRate.CAN_250_kBit:
                return Bitrate.Pcan250;
            case TECANBitRate.CAN_500_kBit:
                return Bitrate.Pcan500;
            case TECANBitRate.CAN_1000_kBit:
                return Bitrate.Pcan1000;
        }
        throw new Exception($"bit rate not supported: {bitRate}");
    }


    public void init(Lock InitLock)
    {
        using (Lock.Scope scope = InitLock.EnterScope())
        {
            // Start runs inside the shared init lock, so it never overlaps another start that
            // holds the same lock.
            ChannelWorker.Start(false, false, false);
        }
    }

    public bool SendMessage(uint canId, bool extended, byte[] data, byte dlc)
    {
        if (dlc > data.Length)
        {
            throw new ArgumentException("dlc is more than the data[] length");
        }
        MessageType msgType = extended ? MessageType.Extended : MessageType.Standard;
        // The dlc may not exceed data.Length, checked above; the message carries the first dlc
        // bytes.
        PcanMessage message = new PcanMessage(canId, msgType, dlc, data,false);

        // The result is Transmit's own boolean, with no retry.
        if (!ChannelWorker.Transmit(message))
        {
            return false;
        }
        return true;
    }

    public void Dispose()
    {
        MessageQueue.Dispose();
        ChannelWorker.Stop(true, true, true);
    }
    private void PCanReceiveHandler(object sender, MessageAvailableEventArgs e)
    {
        PcanMessage msg;
        UInt64 timestamp;
        // One event may stand for several messages, so the loop dequeues until the worker's queue
        // is empty. The worker's timestamp is dropped, and each CanFrame carries host time
        // instead.
        while (ChannelWorker.Dequeue(out msg, out timestamp))
        {
            // The message type is a set of flags: an extended remote request carries both.
            bool ext_id = msg.MsgType.HasFlag(MessageType.Extended);
            bool rtr = msg.MsgType.HasFlag(MessageType.RemoteRequest);
            CanFrame CurrentCanFrame = new CanFrame(msg.ID, msg.Data, ext_id, rtr);
            MessageQueue.Put(CurrentCanFrame);
        }
    }

}
