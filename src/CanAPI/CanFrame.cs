/*
 * CAN frame built by the controllers on receive. Its timestamp is the host's local clock when the
 * object is created, not a device time.
 */
namespace MelveNix.src.CanAPI;

public class CanFrame
{
    public uint CanID { get; }
    public byte[] Data { get; }
    public DateTime timestamp { get; }
    public bool Extended { get; }
    public bool RTR { get; }

    public CanFrame(uint canID, byte[] data, bool extended = false, bool rtr = false)
    {
        CanID = canID;
        Data = data;
        RTR = rtr;
        Extended = extended;
        timestamp = DateTime.Now;

    }

    public override string ToString()
    {
        // Prints only hundredths of a second ("ff"), followed by the hex id and the dash-separated
        // data bytes.
        string current_Time = timestamp.ToString("ff");
        return current_Time + $"  0x{this.CanID:X}  :  {BitConverter.ToString(this.Data)}";
    }
}
