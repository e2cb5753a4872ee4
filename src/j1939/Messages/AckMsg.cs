/*
 * Wraps a received acknowledgement message and decodes its code, its group function and the
 * acknowledged PGN. It also supplies a checker that picks out the acknowledgement expected from
 * one sender for one PGN and group function. The checker only tests a message; the constructor
 * then decodes it and throws on an unknown code.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MelveNix.src.j1939.Messages
{
    public class AckMsg : J1939Message
    {
        public override Enums.MessageFormat Format { get => Enums.MessageFormat.ACKMSG; }
        public AckCode AckCode { get; }
        public byte GroupFunction { get; }
        public PGN AckPgn { get; }

        public AckMsg(J1939Message msg) : base(msg)
        {
            if (!Enum.IsDefined(typeof(AckCode), Data[0]))
            {
                throw new NotSupportedException($"Unknown Acknowledgement Code: {Data[0]}");
            }

            AckCode = (AckCode)Data[0];
            GroupFunction = Data[1];
            // Bytes 5 to 7 hold the PGN low byte first; a zero fourth byte makes four bytes for
            // ToUInt32, so 00 EF 00 gives 0x00EF00 on a little-endian host.
            var tmpPGN = Data.Skip(5).Take(3).ToList();
            tmpPGN.Add(0x00);
            var pgnval = BitConverter.ToUInt32(tmpPGN.ToArray());
            AckPgn = new(pgnval);
        }

        private class AckChecker : FormatChecker
        {
            private int SourceAddr { get; init; }
            private PGN SpecifiedPGN { get; init; }
            private byte GroupFunction { get; init; }
            public AckChecker(int sourceAddr, PGN specifiedPGN, byte groupFunction)
            {
                SourceAddr = sourceAddr;
                SpecifiedPGN = specifiedPGN;
                GroupFunction = groupFunction;
            }

            public override bool CheckFormat(J1939Message msg)
            {
                // Address and PGN tests run first, so frames from other senders are rejected
                // before their data bytes are indexed.
                if(msg.PGN.PF != PGN.PGN_PF_ACK || msg.PGN.PS != PGN.PGN_PS_ACK || msg.SA != SourceAddr)
                {
                    return false;
                }

                if(msg.Data[1] != this.GroupFunction)
                {
                    return false;
                }

                // The three PGN bytes must equal exactly the bytes from SpecifiedPGN.ToByte();
                // fewer than eight data bytes gives a shorter sequence, and the test fails.
                if(!msg.Data.Skip(5).Take(3).ToArray().SequenceEqual(SpecifiedPGN.ToByte()))
                {
                    return false;
                }

                return true;
            }
        }

        public static FormatChecker GetChecker(int sourceAddr, PGN specifiedPGN, byte groupFunction)
        {
            return new AckChecker(sourceAddr, specifiedPGN, groupFunction);
        }
    }
}
