/*
 * Builds a request frame asking the destination for a PGN: the ID comes from PGNRequestID and the
 * payload is the requested PGN's bytes.
 */
using MelveNix.j1939.DataFrame;
using MelveNix.src.j1939.CanID;

namespace MelveNix.src.j1939.DataFrame
{
    public class PgnRequestFrame : IJ1939DataFrame
    {
        public byte[] Data { get; }

        public J1939CanID CanID { get; }

        public PgnRequestFrame(byte sourceAddress, byte destinationAddress, PGN requestedPGN)
        {
            CanID = new PGNRequestID(sourceAddress, destinationAddress);
            this.Data = requestedPGN.ToByte();
        }
    }
}
