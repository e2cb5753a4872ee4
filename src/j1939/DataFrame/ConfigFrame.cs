/*
 * Builds outgoing configuration frames that go from a source to a destination through a ConfigID.
 * ConfigFrame starts its payload with one command byte. LiveUpdateFrame and RestartFrame extend
 * that payload through the protected list, while ScreenFrame stands alone with a fixed three-byte
 * payload. Data returns a fresh array from the list on each read.
 */
using MelveNix.j1939.DataFrame;
using MelveNix.src.j1939.CanID;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelveNix.src.j1939.DataFrame
{
    public class ConfigFrame : IJ1939DataFrame
    {
        protected List<byte> DataList { get; }

        public byte[] Data => DataList.ToArray();

        public J1939CanID CanID { get; }
        public ConfigFrame(byte sourceAddress, byte destinationAddress, ConfigCommands command)
        {
            CanID = new ConfigID(sourceAddress, destinationAddress);
            DataList = new() { (byte)command };
        }

    }

    public class ScreenFrame
    {
        protected List<byte> DataList { get; }

        public byte[] Data => DataList.ToArray();

        public J1939CanID CanID { get; }
        public ScreenFrame(byte sourceAddress, byte destinationAddress, byte screenNumber)
        {
            CanID = new ConfigID(sourceAddress, destinationAddress);
            DataList = new() { (byte)ConfigCommands.ScreenCommand, 0x01, screenNumber };
        }


    }

    public class LiveUpdateFrame : ConfigFrame
    {
        public LiveUpdateFrame(byte src, byte dest, UpdateComponent component, uint fileSize, PGN transportPGN) : base(src, dest, ConfigCommands.LiveUpdate)
        {
            this.DataList.Add((byte)component);
            // Takes the low three bytes of fileSize in host byte order (little-endian on usual
            // hosts), so 0x012345 adds 45 23 01; anything above 24 bits is dropped.
            this.DataList.AddRange(BitConverter.GetBytes(fileSize).Take(3).ToArray());
            this.DataList.AddRange(transportPGN.ToByte());
            // Command, component, three size bytes and the PGN bytes must total eight, so this
            // throws unless ToByte yields exactly three bytes.
            if(DataList.Count != 8)
            {
                throw new ArgumentException("Failed to create LiveUpdate request");
            }
        }

    }

    public class RestartFrame: ConfigFrame
    {
        public RestartFrame(byte src, byte dest) : base(src, dest, ConfigCommands.Restart) { }
    }
}
