/*
 * Builds one eight-byte transport protocol data transfer frame from src to dest: a sequence number
 * followed by up to seven payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveNix.src.j1939.CanID;
using MelveNix.j1939.DataFrame;

namespace MelveNix.src.j1939.DataFrame
{
    public class TPCMDataTransferFrame : IJ1939DataFrame
    {
        public J1939CanID CanID { get; }
        List<byte> DataList { get; }

        public byte[] Data { get => DataList.ToArray(); }

        public byte SequenceNumber { get; }

        public byte[] PacketData { get; }
        public TPCMDataTransferFrame(byte src, byte dest, byte sequenceNumber, byte[] packetizedData)
        {
            // Sequence numbers start at 1, so zero is rejected.
            if (sequenceNumber < 1)
            {
                throw new ArgumentException($"Invalid Sequence Number, Accepted Range: [1-255]. Actual {sequenceNumber}");
            }

            if (packetizedData.Length > 7)
            {
                throw new ArgumentException($"Invalid data length. Should be less than 8. Actual {packetizedData.Length}");
            }

            SequenceNumber = sequenceNumber;
            PacketData = packetizedData;
            CanID = new TransportPortocolDataTransferID(src, dest);
            DataList = new List<byte>();
            DataList.Add(SequenceNumber);
            DataList.AddRange(PacketData);

            // Every frame is padded with 0xFF up to eight bytes. For example, a last packet of 3
            // bytes gives 1 sequence byte, 3 data bytes and 4 padding bytes.
            while (DataList.Count() < 8)
            {
                DataList.Add(0xff);
            }
        }

        public byte[] ToBytes()
        {
            return DataList.ToArray();
        }
    }
}
