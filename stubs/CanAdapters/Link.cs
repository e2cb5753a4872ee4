// Stand-in for the wire of a USB-CAN adapter: no adapter is attached here, so each started channel
// of the stand-in adapter libraries (Candle, Peak.Can.Basic) joins the stand-in bus of shared BUS.md.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace CanAdapters;

/// <summary>
/// One started adapter channel: its own UDP socket on 127.0.0.1, sending each frame as one datagram
/// to 127.0.0.1:CAN_BUS_PORT (47310 when unset) and handing each datagram it receives to deliver.
/// A datagram is the identifier (4 bytes little-endian), a flags byte (bit 0 extended, bit 1 remote
/// request) and the data bytes.
/// </summary>
internal sealed class Link : IDisposable
{
    private readonly UdpClient Socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IPEndPoint Bus = new(IPAddress.Loopback,
        int.TryParse(Environment.GetEnvironmentVariable("CAN_BUS_PORT"), out int port) ? port : 47310);
    private volatile bool Closed;

    public Link(Action<uint, bool, bool, byte[]> deliver)
    {
        new Thread(() =>
        {
            while (!Closed)
            {
                try
                {
                    IPEndPoint? from = null;
                    byte[] datagram = Socket.Receive(ref from);
                    if (datagram.Length >= 5)
                    {
                        deliver(BinaryPrimitives.ReadUInt32LittleEndian(datagram), (datagram[4] & 1) != 0, (datagram[4] & 2) != 0, datagram[5..]);
                    }
                }
                // A receiver that has already released its queue drops the frame, as a closing
                // adapter does; a closed socket ends the loop.
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Send(uint id, bool extended, bool rtr, byte[] data)
    {
        byte[] datagram = new byte[5 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(datagram, id);
        datagram[4] = (byte)((extended ? 1 : 0) | (rtr ? 2 : 0));
        data.CopyTo(datagram, 5);
        Socket.Send(datagram, datagram.Length, Bus);
    }

    public void Dispose()
    {
        Closed = true;
        Socket.Dispose();
    }
}
