/*
 * Wraps one Candle library channel as a CAN controller. Received frames arrive through a callback,
 * are converted to CanFrame and are pushed into MessageQueue. Sends run synchronously with a
 * timeout. The callback is registered in the constructor, but the channel starts only in init, at
 * the configured bit rate, and Dispose stops it.
 */
using Candle;
using MelveNix.src.Enums;
using MelveNix.src.Utils;

namespace MelveNix.src.CanAPI.Controller;

public class CandleCanController : ICanAPIController
{
    private Channel CandleChannel { get; }
    public TECANBitRate BitRate { get; }

    public string ChannelHandleName => $"Channel{this.CandleChannel.Index}";
    public string DeviceName => $"Candle {this.CandleChannel.Device.Index}";
    public ValueEvent<CanFrame> MessageQueue { get; }

    public CandleCanController(Channel candleChannel, TECANBitRate bitRate = TECANBitRate.CAN_500_kBit)
    {
        CandleChannel = candleChannel;
        this.BitRate = bitRate;
        MessageQueue = new ValueEvent<CanFrame>();
        candleChannel.AddReceiveCallback(ReceiveAction);
    }
    /// <summary>
    /// Maps the enum to bits per second for Channel.Start, e.g. CAN_500_kBit becomes 500000. Any
    /// other value throws.
    /// </summary>
    private int ConverToCandleBitRate(TECANBitRate bitRate)
    {
        switch (bitRate)

        {
            case TECANBitRate.CAN_50_KBit:
                return 50000;
            case TECANBitRate.CAN_100_kBit:
                return 100000;
            case TECANBitRate.CAN_125_kBit:
                return 125000;
            case TECANBitRate.CAN_250_kBit:
                return 250000;
            case TECANBitRate.CAN_500_kBit:
                return 500000;
            case TECANBitRate.CAN_1000_kBit:
                return 1000000;
            default:
                throw new Exception($"bit rate not supported: {bitRate}");
        }
    }
    public void Dispose()
    {
        this.MessageQueue.Dispose();
        CandleChannel.Stop();
    }
    public void init(Lock InitLock)
    {
        // Start runs inside the shared init lock, so it never overlaps another start that holds
        // the same lock.
        using (Lock.Scope scope = InitLock.EnterScope())
        {
            CandleChannel.Start(ConverToCandleBitRate(this.BitRate));
        }
    }

    public void ReceiveAction(Frame frame)
    {
        CanFrame canFrame = new CanFrame(frame.Identifier, frame.Data,extended:frame.Extended, rtr: frame.RTR);
        MessageQueue.Put(canFrame);
    }

    public bool SendMessage(uint canId, bool extended, byte[] data, byte dlc)
    {
        if (dlc > data.Length)
        {
            throw new ArgumentException("data length < dlc");
        }

        Frame frame = new Frame();
        frame.Identifier = canId;
        // The range copies the first dlc bytes into a new array, e.g. 8 data bytes with dlc 3 send
        // bytes 0 to 2.
        frame.Data = data[..dlc];
        frame.Extended = extended;

        // Send runs on a pool thread so the caller can give up after 10 seconds and return false.
        // An exception from Send is rethrown by Wait, wrapped in an AggregateException.
        Task task = Task.Run(() =>
        {
            CandleChannel.Send(frame, true);
        });
        if (!task.Wait(TimeSpan.FromSeconds(10)))
        {
            return false;
        }
        return true;
    }
}
