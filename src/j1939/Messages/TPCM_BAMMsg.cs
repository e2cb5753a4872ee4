/*
 * Decodes a broadcast announce message that opens a transfer to all nodes, giving its byte size
 * and packet count. Its checker fixes the destination to the global address. Only broadcasts from
 * the given sender with the BAM control byte and the expected PGN in bytes 5 to 7 match.
 */
using MelveNix.src.j1939.Messages.Enums;
using System;
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public class TPCM_BAMMsg : TPCMMsg
    {
        public override MessageFormat Format => MessageFormat.TPCMBroadcastMessage;
        public int MessageSize { get; set; }
        public int TotalPackets { get; set; }

        private class BAMChecker : TransportPGNChecker
        {
            public BAMChecker(int sourceAddress, PGN specfiedPgn) : base(sourceAddress, PGN.PGN_PS_Global, specfiedPgn)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                if (msg.PGN.PF != PGN.PGN_PF_TP_CM || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != TP_CM.TPCM_BAM)
                {
                    return false;
                }

                if (!msg.Data.Skip(5).Take(3).ToArray().SequenceEqual(SpecfiedPgn.ToByte()))
                {
                    return false;
                }
                return true;
            }
        }

        public static FormatChecker GetChecker(int sourceAddress, PGN specfiedPgn)
        {
            return new BAMChecker(sourceAddress, specfiedPgn);
        }

        public TPCM_BAMMsg(J1939Message msg, PGN packetMessagePGN) : base(msg, packetMessagePGN) 
        {
            if (ControlByte != TP_CM.TPCM_BAM)
            {
                throw new ArgumentException($"Control byte of the Clear to Send J1939Message is wrong. Actual : {ControlByte} Expected: {TP_CM.TPCM_BAM}");
            }
            TotalPackets = msg.Data[3];
            // Bytes 1 and 2 hold the size with the low byte first, and byte 3 holds the packet
            // count: 09 00 and 02 mean 9 bytes in 2 packets on a little-endian host.
            MessageSize = BitConverter.ToUInt16(msg.Data.Skip(1).Take(2).ToArray());
        }

    }
}
