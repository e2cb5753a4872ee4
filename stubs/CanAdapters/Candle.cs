// Stand-in for the Candle adapter library (namespace Candle), which no registry serves: only the
// members that MelveNix calls. It reports one device with one channel, whose frames travel over the
// stand-in bus (Link.cs).
using CanAdapters;

namespace Candle;

public class Frame
{
    public uint Identifier { get; set; }
    public byte[] Data { get; set; } = [];
    public bool Extended { get; set; }
    public bool RTR { get; set; }
}

public class Device
{
    public int Index { get; }
    public Dictionary<byte, Channel> Channels { get; } = new();

    private Device(int index)
    {
        Index = index;
        Channels[0] = new Channel(this, 0);
    }

    public static List<Device> ListDevices() => [new Device(0)];

    public void Open()
    {
    }

    public void Close()
    {
        foreach (Channel channel in Channels.Values)
        {
            channel.Stop();
        }
    }
}

public class Channel
{
    public Device Device { get; }
    public byte Index { get; }
    private readonly List<Action<Frame>> ReceiveCallbacks = new();
    private Link? Link;

    internal Channel(Device device, byte index)
    {
        Device = device;
        Index = index;
    }

    public void AddReceiveCallback(Action<Frame> callback) => ReceiveCallbacks.Add(callback);

    /// <summary>The stand-in bus carries frames at any bit rate.</summary>
    public void Start(int bitRate)
    {
        Link ??= new Link((id, extended, rtr, data) =>
        {
            foreach (Action<Frame> callback in ReceiveCallbacks)
            {
                callback(new Frame { Identifier = id, Data = data, Extended = extended, RTR = rtr });
            }
        });
    }

    public void Stop()
    {
        Link?.Dispose();
        Link = null;
    }

    public void Send(Frame frame, bool wait)
    {
        if (Link == null)
        {
            throw new InvalidOperationException($"Channel {Index} is not started.");
        }
        Link.Send(frame.Identifier, frame.Extended, frame.RTR, frame.Data);
    }
}
