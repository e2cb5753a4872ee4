/*
 * Decodes one transport-protocol data packet into its sequence number and payload bytes. Its
 * checker matches the data-transfer PF, the destination address in PS and the sender. It makes no
 * PGN test, so packets are tied to a transfer only by their addresses.
 */
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public class TPCM_DataMsg : J1939Message
    {
        public int SequenceNumber { get; set; }

        public byte[] PacketData { get; set; }

        private class DataTransferChecker : FormatChecker
        {
            private int SourceAddress { get; set; }
            private int DestinationAddress { get; set; }

            public DataTransferChecker(int sourceAddress, int destinationAddress)
            {
                SourceAddress = sourceAddress;
                DestinationAddress = destinationAddress;
            }

            public override bool CheckFormat(J1939Message msg)
            {
                if (msg.PGN.PF != PGN.PGN_PF_DT || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                // Sequence numbers start at 1, so a zero in byte 0 is rejected here, as in the
                // constructor.
                if(msg.Data[0] < 1)
                {
                    return false;
                }
                return true;
            }
        }

        public static FormatChecker GetChecker(int sourceAddress, int destinationAddress)
        {
            return new DataTransferChecker(sourceAddress, destinationAddress);
        }

        public TPCM_DataMsg(J1939Message msg) : base(msg) 
        {
            this.SequenceNumber = msg.Data[0];
            // Everything after the sequence byte is payload, so an 8-byte frame yields 7 bytes.
            this.PacketData = msg.Data.Skip(1).ToArray();
            if(this.SequenceNumber < 1)
            {
                throw new System.IO.InvalidDataException($"The sequence number {this.SequenceNumber} should be greater than 1.");
            }
        }
    }
}
