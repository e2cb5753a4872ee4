/*
 * Decodes a transport-protocol clear-to-send message, in which the receiver states how many
 * packets to send next and from which sequence number. The checker matches the TP.CM PF, the
 * destination address in PS, the sender, the CTS control byte and the PGN bytes at positions 5 to
 * 7. The base constructor separately checks that PGN against the expected one.
 */
using MelveNix.src.j1939.Messages.Enums;
using MelveNix.src.Utils;
using System;
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public class TPCMClearToSendCTSMsg : TPCMMsg
    {
        public override MessageFormat Format => MessageFormat.TPCMClearToSendCTSMessage;
        public byte NumPacketsToSend { get; }
        public byte NextPacketToSend { get; }

        private class CTSChecker : TransportPGNChecker
        {
            public CTSChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn) : base(sourceAddress, destinationAddress, specfiedPgn)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                if (msg.PGN.PF != PGN.PGN_PF_TP_CM || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != TP_CM.TPCM_CTS)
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
            return new CTSChecker(sourceAddress, destinationAddress, specfiedPgn);
        }

        public TPCMClearToSendCTSMsg(J1939Message msg, PGN packetMessagePGN) : base(msg, packetMessagePGN)
        {
            // Byte 1 is the packet count and byte 2 the next sequence number; both are read before
            // the control byte is verified.
            NumPacketsToSend = msg.Data[1];
            NextPacketToSend = msg.Data[2];

            if(ControlByte != TP_CM.TPCM_CTS)
            {
                throw new ArgumentException($"Control byte of the Clear to Send J1939Message is wrong. Actual : {ControlByte} Expected: {TP_CM.TPCM_CTS}");
            }

            // Sequence numbers start at 1, so 0 is rejected.
            if(NextPacketToSend < 1)
            {
                throw new Exception("Invalid tpcm Clear to send message, next packet index to send should be greater than 0.");
            }
            
        }

    }
}
