/*
 * Decodes a transport-protocol end-of-message acknowledgement, which reports the total byte size
 * and packet count of a finished transfer. The checker matches the TP.CM PF, the destination
 * address in PS, the sender, the end-ack control byte and the PGN in bytes 5 to 7. The base
 * constructor also checks that PGN against the expected one.
 */
using MelveNix.src.j1939.Messages.Enums;
using System;
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public class TPCMEndAckMsg : TPCMMsg
    {
        public override MessageFormat Format => MessageFormat.TPCMEndMessageAck;
        public short TotalSize { get; }
        public byte TotalPackage { get; }

        private class EndAckChecker : TransportPGNChecker
        {
            public EndAckChecker(int sourceAddress, int destinationAddress, PGN specifiedPGN) : base(sourceAddress, destinationAddress,specifiedPGN)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                if(msg.PGN.PF != PGN.PGN_PF_TP_CM || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != TP_CM.TPCM_EndAck)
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

        public static FormatChecker GetChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn)
        {
            return new EndAckChecker(sourceAddress, destinationAddress, specfiedPgn);
        }

        public TPCMEndAckMsg(J1939Message msg, PGN packetMessagePGN): base(msg, packetMessagePGN)
        {
            // Bytes 1 and 2 are the size with the low byte first, so 05 01 gives 261 on a
            // little-endian host; byte 3 is the packet count.
            this.TotalSize = BitConverter.ToInt16([msg.Data[1],msg.Data[2]]);
            this.TotalPackage = msg.Data[3];

            if(ControlByte != TP_CM.TPCM_EndAck)
            {
                throw new ArgumentException($"Control byte of the Clear to Send J1939Message is wrong. Actual : {ControlByte} Expected: {TP_CM.TPCM_EndAck}");
            }
            
        }


    }
}
