/*
 * Base for transport-protocol connection management messages: it keeps the control byte from byte
 * 0 and the PGN from bytes 5 to 7, and throws when that PGN differs from the one the caller
 * expects.
 */
using System;
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public abstract class TPCMMsg : J1939Message
    {
        public byte ControlByte { get; }

        public PGN PacketMessagePGN { get; }

        public TPCMMsg(J1939Message msg, PGN packetMessagePgn) : base(msg) 
        {
            this.ControlByte = msg.Data[0];
            this.PacketMessagePGN = new(msg.Data.Skip(5).Take(3).ToArray());
            
            if(PacketMessagePGN != packetMessagePgn)
            {
                throw new ArgumentException("J1939Message specified PGN is not equal to the actual PacketPGN");
            }
        }
    }
}
