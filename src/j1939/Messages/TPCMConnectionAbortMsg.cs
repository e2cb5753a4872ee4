/*
 * Decodes a transport-protocol connection abort message, exposing its raw abort code and the
 * matching reason. The checker matches the TP.CM PF, the destination address in PS, the sender,
 * the TPCM_CMA control byte and the transported PGN in bytes 5 to 7. The constructor requires the
 * TPCM_ABORT control byte, and the base constructor checks the PGN.
 */
using MelveNix.src.j1939.Messages.Enums;
using System;
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public class TPCMConnectionAbortMsg : TPCMMsg
    {
        public override MessageFormat Format => MessageFormat.TPCMConnectionAbort;
        public byte AbortCode { get; }

        public AbortReasonEnum AbortReason { get; }

        private class ConnectAbortChecker : TransportPGNChecker
        {
            public ConnectAbortChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn) : base(sourceAddress, destinationAddress, specfiedPgn)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                if (msg.PGN.PF != PGN.PGN_PF_TP_CM || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != TP_CM.TPCM_CMA)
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
            return new ConnectAbortChecker(sourceAddress, destinationAddress, specfiedPgn);
        }

        public TPCMConnectionAbortMsg(J1939Message msg, PGN PacketMessagePGN): base(msg, PacketMessagePGN)
        {
            AbortCode = msg.Data[1];
            // An abort code missing from AbortReasonEnum maps to the enum's zero value while
            // AbortCode keeps the raw byte, so code 0xFE with no matching member gives AbortReason
            // 0 and AbortCode 254.
            AbortReason = Enum.IsDefined(typeof(AbortReasonEnum), this.AbortCode) ? (AbortReasonEnum)this.AbortCode : 0;

            if (ControlByte != TP_CM.TPCM_ABORT)
            {
                throw new ArgumentException($"Control byte of the Connection Abort J1939Message is wrong. Actual : {ControlByte} Expected: {TP_CM.TPCM_ABORT}");
            }

        }
    }
}
