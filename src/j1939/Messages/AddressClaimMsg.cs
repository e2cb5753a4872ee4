/*
 * Wraps a received address-claim message and decodes its whole data field into a Name. The checker
 * and the constructor test the same PF and PS values. The checker returns false where the
 * constructor throws, so checking first avoids the exception.
 */
using MelveNix.src.j1939.Messages.Enums;
using System;

namespace MelveNix.src.j1939.Messages
{
    public class AddressClaimMsg : J1939Message
    {
        public override Enums.MessageFormat Format => MessageFormat.AddressClaim;

        public Name Name = null!;

        public AddressClaimMsg(J1939Message msg) : base(msg) 
        {
            if(PGN.PF != PGN.PGN_PF_AddressClaim || PGN.PS != PGN.PGN_PS_AddressClaim)
            {
                throw new Exception("Invalid Address Claimed PGN");
            }
            // Name is given the complete data array, not a slice.
            Name = new Name(Data);
        }

        private class AddressClaimChecker : FormatChecker
        {
            public AddressClaimChecker() { }
            public override bool CheckFormat(J1939Message msg)
            {
                if (msg.PGN.PF != PGN.PGN_PF_AddressClaim || msg.PGN.PS != PGN.PGN_PS_AddressClaim)
                {
                    return false;
                }
                return true;
            }
        }

        public static FormatChecker GetChecker()
        {
            return new AddressClaimChecker();
        }
    }
}
