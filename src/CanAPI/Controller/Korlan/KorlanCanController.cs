/*
 * Drives a usb2can adapter through the native Canal functions. init opens the device by ID and bit
 * rate, then starts a background task that polls the receive buffer and pushes CanFrames into
 * MessageQueue. Sends make a blocking native call on the caller's thread. Handle, set by init, is
 * shared by the poll task, by sends and by Dispose, which cancels the task, waits for it and then
 * closes the handle. FindKorlanDevices lists attached device IDs, and VendorString reads the
 * vendor fields.
 */
using MelveNix.src.Enums;
using MelveNix.src.Utils;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace MelveNix.src.CanAPI.Controller.Korlan;

public class KorlanCanController : ICanAPIController
{
    public int Handle { get; private set; }
    public string DeviceID { get; }
    public TECANBitRate BitRate { get; }
    /// <summary>
    /// One token both ends the poll loop and makes SendMessage refuse to send once Dispose has
    /// cancelled it.
    /// </summary>
    protected readonly CancellationTokenSource CancelTask;

    protected Task MessageThread { get; private set; }
    public ValueEvent<CanFrame> MessageQueue { get; }

    protected BlockingCollection<Exception> ThreadExceptionQueue;
    protected int ChannelIndex { get; }

    /// <summary>
    /// Shared by all instances and incremented once per construction, so each controller in the
    /// process gets a distinct channel name.
    /// </summary>
    protected static int NextChannelIndex = 0;

    public string ChannelHandleName => $"Channel {ChannelIndex}";
    public string DeviceName => "usb2can";

    public KorlanCanController(string DeviceID, TECANBitRate bitRate)
    {
        this.DeviceID = DeviceID;
        this.BitRate = bitRate;
        this.MessageQueue = new ValueEvent<CanFrame>();
        CancelTask = new CancellationTokenSource();
        // Created but not started here. init starts it only after Handle is set, so the poll loop
        // never reads an unset handle.
        MessageThread = new Task(ThreadFunction, CancelTask.Token);
        ThreadExceptionQueue = new BlockingCollection<Exception>();

        this.ChannelIndex = NextChannelIndex++;
    }

    public void init(Lock InitLock)
    {
        // The open string is the device ID and the numeric value of the bit-rate enum, joined with
        // "; ".
        var configs = new List<string>(2) { DeviceID, $"{(uint)BitRate}" };

        int handle = 0;
        using (Lock.Scope scope = InitLock.EnterScope())
        {
            handle = NativeFunctions.CanalOpen(string.Join("; ", configs), NativeFunctions.CanFlags.None);
        }
        // A handle of zero or below is a failure code. In that case the task is not started and
        // Handle keeps its old value.
        if (handle <= 0)
        {
            throw new Exception($"failed to initialized with status code: {handle}");
        }

        Handle = handle;
        MessageThread.Start();
    }

    public bool SendMessage(uint canId, bool extended, byte[] data, byte dlc)
    {
        // After Dispose has cancelled the token, sends return false without touching the native
        // handle.
        if (CancelTask.Token.IsCancellationRequested)
        {
            return false;
        }
        try
        {
            SendData(canId, data, extended, false, dlc);
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    private void SendData(uint canid, byte[] data, bool extended, bool rtr, byte dlc, uint timeout = 100, uint timestamp = 0)
    {
        NativeFunctions.CanalMSG message = new NativeFunctions.CanalMSG();
        var flag = NativeFunctions.MsgFlags.SendFrame;
        if (rtr) flag |= NativeFunctions.MsgFlags.RtrFrame;
        if (extended) flag |= NativeFunctions.MsgFlags.ExtendedFrame;

        message.flags = flag;
        // Masks the id to 29 bits, the width of an extended CAN identifier.
        message.id = canid & 0x1FFFFFFF;
        // The native message always carries an 8-byte buffer. A dlc above 8 or above data.Length
        // makes BlockCopy throw, and SendMessage turns that into false.
        message.data = new byte[8];
        message.count = dlc;
        Buffer.BlockCopy(data, 0, message.data, 0, dlc);
        message.timestamp = timestamp;

        NativeFunctions.CanalErrorCodes status = NativeFunctions.CanalBlockingSend(Handle, in message, timeout);
        if (status != NativeFunctions.CanalErrorCodes.CANAL_ERROR_SUCCESS)
        {
            throw new Exception($"failed to send message. canid : {canid:X} data: {BitConverter.ToString(data)} Error code : {status}");
        }
    }
    private void ThreadFunction()
    {
        while (!CancelTask.Token.IsCancellationRequested)
        {
            // Polls without waiting: when nothing is available, the for loop is skipped and the
            // while loop comes straight back.
            int buffersize = NativeFunctions.CanalDataAvailable(this.Handle);
            for (int i = 0; i < buffersize; i++)
            {
                NativeFunctions.CanalMSG message = new NativeFunctions.CanalMSG();
                NativeFunctions.CanalErrorCodes status = NativeFunctions.CanalReceive(this.Handle, out message);
                // Every case moves on to the next available message. Only successes reach the
                // queue. Error frames are dropped, and unexpected statuses go to
                // ThreadExceptionQueue.
                switch (status)
                {
                    case NativeFunctions.CanalErrorCodes.CANAL_ERROR_SUCCESS:
                        if (message.flags.HasFlag(NativeFunctions.MsgFlags.ErrorFrame))
                        {
                            break;
                        }
                        MessageQueue.Put(ConverToCanFrame(message));
                        break;
                    case NativeFunctions.CanalErrorCodes.CANAL_ERROR_RCV_EMPTY:
                        continue;
                    case NativeFunctions.CanalErrorCodes.CANAL_ERROR_FIFO_EMPTY:
                        break;
                    case NativeFunctions.CanalErrorCodes.CANAL_ERROR_TIMEOUT:
                        continue;
                    default:
                        ThreadExceptionQueue.Add(new Exception($"Unexpected Receive Status: {status}"));
                        break;
                }
            }
        }
    }

    private CanFrame ConverToCanFrame(NativeFunctions.CanalMSG msg)
    {
        // Copies only count bytes, so a frame with count 2 yields a 2-byte Data array rather than
        // the full native buffer.
        byte[] data = new byte[msg.count];
        Buffer.BlockCopy(msg.data, 0, data, 0, msg.count);
        bool extended = msg.flags.HasFlag(NativeFunctions.MsgFlags.ExtendedFrame);
        bool rtr = msg.flags.HasFlag(NativeFunctions.MsgFlags.RtrFrame);

        return new CanFrame(msg.id, data, extended, rtr);
    }


    public void Dispose()
    {
        this.MessageQueue.Dispose();
        // If init never started the task, cancelling marks it Canceled. Wait then throws an
        // AggregateException, which is swallowed below, and the status check lets the close go
        // ahead.
        CancelTask.Cancel();
        try
        {
            // Waits up to 5 seconds for the poll loop to see the cancellation. A fault in the task
            // surfaces here as an AggregateException.
            if (!MessageThread.Wait(TimeSpan.FromMilliseconds(5000)))
            {
                throw new Exception(DeviceName + " task thread did not exit properly");
            }
        }
        catch (AggregateException)
        {
        }
        // Anything other than a normal finish or a cancellation counts as a failed shutdown. The
        // task has ended either way, so the handle is closed first.
        if (MessageThread.Status != TaskStatus.RanToCompletion && MessageThread.Status != TaskStatus.Canceled)
        {
            NativeFunctions.CanalClose(this.Handle);
            throw new Exception(DeviceName + " task thread did not exit properly");
        }


        // On a normal shutdown the handle is closed once, and any non-success close status becomes
        // an exception.
        NativeFunctions.CanalErrorCodes status = NativeFunctions.CanalClose(this.Handle);
        if (status != NativeFunctions.CanalErrorCodes.CANAL_ERROR_SUCCESS)
        {
            throw new Exception($"Cannot shutdown channel. Channel Error: {status}");
        }
    }

    /// <summary>
    /// Finds all attached usb2can devices containing the targetHardwareID, and returns all deviceID
    /// </summary>
    /// <param name="targetHardwareID"></param>
    /// <returns>a list of deviceID that was found</returns>
    public static List<string> FindKorlanDevices(string targetHardwareID)
    {
        // Opens a channel first, then closes it on both the failure path and the success path
        // before returning.
        var deviceIDs = new List<string>();
        int canChannel = 2;
        int handle = NativeFunctions.CanalOpen($"channel={canChannel};bitrate={NativeFunctions.CanalBaudRate.CANAL_BAUD_1000K}", NativeFunctions.CanFlags.None);


        string? matchingIDs;
        matchingIDs = Marshal.PtrToStringAnsi(NativeFunctions.CanalGetHardwareList(targetHardwareID));

        if (matchingIDs == null)
        {
            NativeFunctions.CanalClose(handle);
            throw new Exception("failed to retreive hardward device IDs");
        }
        
        // The native list is semicolon-separated, with one device ID per entry.
        string[] foundIDs = matchingIDs.Split(";");
        deviceIDs.AddRange(foundIDs);

        NativeFunctions.CanalClose(handle);

        return deviceIDs;
    }
    /// <summary>
    /// retreives information about the vendor
    /// </summary>
    /// <returns>a list of key-pair values of the vendor</returns>
    public List<(string, string)> VendorString()
    {
        List<string> keys = new List<string>(5) { "firmware_version", "hardware_version", "canal_version", "dll_version", "vendor" };
        string? parsableStr;

        parsableStr = Marshal.PtrToStringAnsi(NativeFunctions.CanalGetVendorString());


        if (parsableStr == null)
        {
            throw new Exception("failed to retreive vendor string");
        }

        // Zip pairs keys and fields in order and stops at the shorter list. For example, a
        // three-field string yields only the firmware, hardware and canal version pairs. Extra
        // fields are dropped.
        var list = keys
            .Zip
            (
                parsableStr.Split(";"),
                (key, value) => (key, value)
            )
            .ToList();

        return list;
    }
}
