// Stand-in for the PCAN-Basic .NET library (namespace Peak.Can.Basic), which no registry serves:
// only the members that MelveNix calls. It reports one attached channel, whose frames travel over
// the stand-in bus (Link.cs).
using System.Collections.Concurrent;
using CanAdapters;

namespace Peak.Can.Basic;

public enum PcanChannel : ushort
{
    None = 0,
    Usb01 = 0x51,
}

public enum PcanParameter
{
    ApiVersion,
    AttachedChannelsCount,
    AttachedChannelsInformation,
}

public enum PcanStatus : uint
{
    OK = 0,
}

public enum Bitrate
{
    Pcan50,
    Pcan100,
    Pcan125,
    Pcan250,
    Pcan500,
    Pcan1000,
}

/// <summary>Flags: an extended remote request is Extended | RemoteRequest.</summary>
[Flags]
public enum MessageType
{
    Standard = 0,
    RemoteRequest = 1,
    Extended = 2,
    /// <summary>
    /// Status is 4 in this stub, but in PCAN-Basic it is 0x80, and 4 marks a CAN FD frame there.
    /// </summary>
    Status = 4,
}

public enum FilterBehavior
{
    Exclusive,
}

public struct PcanChannelInformation
{
    public PcanChannel ChannelHandle;
    public string DeviceName;
}

public class PcanMessage
{
    public uint ID { get; }
    public MessageType MsgType { get; }
    public byte DLC { get; }
    public byte[] Data { get; }

    public PcanMessage(uint id, MessageType msgType, byte dlc, byte[] data, bool extendedDataLength)
    {
        ID = id;
        MsgType = msgType;
        DLC = dlc;
        Data = data;
    }
}

public class FilteringCriterion
{
    public MessageType Type { get; }
    public FilterBehavior Behavior { get; }

    public FilteringCriterion(MessageType type, FilterBehavior behavior)
    {
        Type = type;
        Behavior = behavior;
    }
}

public class MessageAvailableEventArgs : EventArgs
{
}

public static class Api
{
    private static readonly PcanChannelInformation[] Attached = [new() { ChannelHandle = PcanChannel.Usb01, DeviceName = "PCAN-USB" }];

    public static PcanStatus GetValue(PcanChannel channel, PcanParameter parameter, out uint value)
    {
        value = parameter == PcanParameter.AttachedChannelsCount ? (uint)Attached.Length : throw new NotSupportedException($"{parameter} is not a number.");
        return PcanStatus.OK;
    }

    public static PcanStatus GetValue(PcanChannel channel, PcanParameter parameter, out string value)
    {
        // This stub returns a fixed version text, while PCAN-Basic reports the version of the
        // installed API.
        value = parameter == PcanParameter.ApiVersion ? "5.0.0" : throw new NotSupportedException($"{parameter} is not a text.");
        return PcanStatus.OK;
    }

    public static PcanStatus GetValue(PcanChannel channel, PcanParameter parameter, PcanChannelInformation[] value)
    {
        if (parameter != PcanParameter.AttachedChannelsInformation)
        {
            throw new NotSupportedException($"{parameter} is not channel information.");
        }
        Array.Copy(Attached, value, Math.Min(Attached.Length, value.Length));
        return PcanStatus.OK;
    }

    public static PcanStatus GetErrorText(PcanStatus status, out string text)
    {
        // This stub's text only names the status, while PCAN-Basic returns a description of the
        // error.
        text = $"PCAN status {status}";
        return PcanStatus.OK;
    }
}

/// <summary>
/// Receives on its channel into a queue, dropping the message types of its exclusive filters, and
/// raises MessageAvailable for each message queued.
/// </summary>
public class Worker
{
    public event EventHandler<MessageAvailableEventArgs>? MessageAvailable;
    private readonly List<FilteringCriterion> Filters = new();
    private readonly ConcurrentQueue<(PcanMessage, ulong)> Received = new();
    private Link? Link;

    /// <summary>
    /// This stub ignores the channel, bit rate and FD choice, while PCAN-Basic opens that channel
    /// at that bit rate.
    /// </summary>
    public Worker(PcanChannel channel, Bitrate bitrate, bool fd)
    {
    }

    public bool AddFilter(int index, FilteringCriterion filter)
    {
        if (Filters.Any(f => f.Type == filter.Type && f.Behavior == filter.Behavior))
        {
            return false;
        }
        Filters.Insert(index, filter);
        return true;
    }

    /// <summary>The three options change nothing on the stand-in bus.</summary>
    public void Start(bool option1, bool option2, bool option3)
    {
        Link ??= new Link((id, extended, rtr, data) =>
        {
            MessageType type = (rtr ? MessageType.RemoteRequest : MessageType.Standard) | (extended ? MessageType.Extended : MessageType.Standard);
            if (Filters.Any(f => f.Type == type))
            {
                return;
            }
            Received.Enqueue((new PcanMessage(id, type, (byte)data.Length, data, false), (ulong)Environment.TickCount64 * 1000));
            MessageAvailable?.Invoke(this, new MessageAvailableEventArgs());
        });
    }

    public void Stop(bool option1, bool option2, bool option3)
    {
        Link?.Dispose();
        Link = null;
    }

    public bool Transmit(PcanMessage message)
    {
        if (Link == null)
        {
            return false;
        }
        Link.Send(message.ID, message.MsgType.HasFlag(MessageType.Extended), message.MsgType.HasFlag(MessageType.RemoteRequest), message.Data[..message.DLC]);
        return true;
    }

    public bool Dequeue(out PcanMessage message, out ulong timestamp)
    {
        bool found = Received.TryDequeue(out var entry);
        (message, timestamp) = entry;
        return found;
    }
}
