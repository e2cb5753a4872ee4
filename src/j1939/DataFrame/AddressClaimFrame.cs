/*
 * Builds an address-claim frame whose CAN ID carries the sender's source address and whose payload
 * is the bytes of the given Name.
 */
using MelveNix.j1939.DataFrame;
using MelveNix.src.j1939.CanID;
using System.Text;

namespace MelveNix.src.j1939.DataFrame
{
    public class AddressClaimFrame : IJ1939DataFrame
    {
        public byte[] Data { get; }

        public J1939CanID CanID { get; }

        public AddressClaimFrame(byte sourceAddress, Name name)
        {
            CanID = new AddressClaimID(sourceAddress);
            Data = name.GetBytes();
        }
    }
}
