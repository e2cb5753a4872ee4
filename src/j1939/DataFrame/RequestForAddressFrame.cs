/*
 * Builds a request for address claims from the given source address; the payload is the
 * address-claim PGN with its low byte first.
 */
using MelveNix.j1939.DataFrame;
using MelveNix.src.j1939.CanID;

namespace MelveNix.src.j1939.DataFrame
{
    public class RequestForAddressFrame : IJ1939DataFrame
    {
       

        public RequestForAddressFrame(byte sourceAddress)
        {
            Data = [0x00, PGN.PGN_PF_AddressClaim, 0x00];
            CanID = new RequestForAddressClaimID(sourceAddress);
        }

        public byte[] Data { get; }

        public J1939CanID CanID { get; }
    }
}
