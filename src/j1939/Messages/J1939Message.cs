/*
 * Holds one received CAN frame as raw ID, data, time, PGN and source address; typed messages copy
 * these through the copy constructor and decode Data further.
 */
using MelveNix.src.j1939.Messages.Enums;
using MelveNix.src.Utils;
using Peak.Can.Basic;
using System;

namespace MelveNix.src.j1939.Messages
{
    public class J1939Message
    {
        public virtual MessageFormat Format => MessageFormat.Default;
        public uint CanID { get; }
        public byte[] Data { get; }
        public DateTime Timestamp { get; }
        public PGN PGN { get; }
        public byte SA { get; }
        private readonly uint SAMask = 0xFF;

        public J1939Message(PcanMessage msg, long timestamp)
        {
            CanID = msg.ID;
            Data = msg.Data;
            // A tick is 100 ns, so multiplying by 10 treats timestamp as microseconds added to the
            // system start time.
            Timestamp = WindowsUtils._systemStartTime + TimeSpan.FromTicks(timestamp*10);
            // Drops the low byte that holds the source address: ID 0x18EEFF80 gives 0x18EEFF here
            // and SA 0x80 below.
            PGN = new(CanID >> 8);
            SA = (byte)(this.CanID & SAMask);
        }

        public J1939Message(CanAPI.CanFrame frame)
        {
            CanID = frame.CanID;
            Data = frame.Data;
            Timestamp = frame.timestamp;
            PGN = new(CanID >> 8);
            SA = (byte)(this.CanID & SAMask);
        }

        public J1939Message(J1939Message other)
        {
            CanID = other.CanID;
            // Shares the same array rather than copying it.
            Data = other.Data;
            Timestamp = other.Timestamp;
            PGN = new(other.PGN);
            SA = other.SA;
        }
        
        public override string ToString()
        {
            return $"{Timestamp.ToString("HH:mm:ss.fff")} -- 0x{CanID:X}: {BitConverter.ToString(Data)} ";
        }
    }
}
