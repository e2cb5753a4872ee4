/*
 * Builds the eight-byte request-to-send frame that opens a connection-mode transfer of 9 to 1785
 * bytes to one destination. The frame holds the size, the packet count, the packet limit and the
 * PGN being transferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelveNix.src.j1939.CanID;
using MelveNix.j1939.DataFrame;

namespace MelveNix.src.j1939.DataFrame
{
    public class TPCMRequestToSendFrame : IJ1939DataFrame
    {
        public J1939CanID CanID { get; }
        List<byte> DataList { get; }

        public byte[] Data { get => DataList.ToArray(); }

        public ushort MessageSize { get; }

        public PGN PGN { get; }

        public byte MaxPacketAtOnce { get; }

        public byte ControllByte { get; }

        public byte  TotalPackets {get;}

        public TPCMRequestToSendFrame(byte src, byte dest, UInt16 messageSize, PGN pgn, byte maxPacketAtOnce = 255)
        {
            // Up to 8 bytes fit in a single frame, and 1785 bytes is 255 packets of 7 bytes.
            if(messageSize < 9 || messageSize > 1785)
            {
                throw new ArgumentException($"MessageSize is invalid.  MessageSize : {messageSize} Allowed values : [9-1785]");
            }

            if(maxPacketAtOnce < 2)
            {
                throw new ArgumentException($"MaxPacketAtOnce is invalid.  MaxPacketAtOnce : {maxPacketAtOnce} Allowed values : [2-255]");
            }

            if(pgn.PS != 0)
            {
                throw new ArgumentException($"pgn page specific field(ps) should be zero.  pgn : {pgn} Allowed values : 0x00");
            }
            
            ControllByte = 16;
            PGN = pgn;
            MaxPacketAtOnce = maxPacketAtOnce;
            MessageSize = messageSize;
            // The count is seven payload bytes per packet, rounded up: 1785 bytes give 255 packets
            // and 20 bytes give 3.
            TotalPackets = (byte)Math.Ceiling((double)messageSize / 7);
            CanID = new TransportPortocolManagementID(src, dest);
            DataList = new List<byte>();
            DataList.Add(ControllByte);
            DataList.AddRange(BitConverter.GetBytes(messageSize));
            DataList.Add(TotalPackets);
            DataList.Add(MaxPacketAtOnce);
            DataList.AddRange(pgn.ToByte());

            // The control, size, count and limit bytes make five, so pgn.ToByte() must supply
            // exactly three bytes.
            if (DataList.Count() != 8)
            {
                throw new ArgumentException($"data length is not 8. data: {DataList}");
            }
        }
    }
}
