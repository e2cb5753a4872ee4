/*
 * Builds J1939 extended CAN identifiers from a priority, a source address and a PGN. Each subclass
 * fixes the PGN for one message type, mostly with a destination in the specific byte, and Get
 * packs the parts into the value sent to the CAN controller.
 */
using System;
using MelveNix.src.j1939.DataFrame;

namespace MelveNix.src.j1939.CanID
{
    public class J1939CanID
    {
        public byte Priority { get; }
        /// <summary>
        /// The setter is protected so that subclass constructors can assign the PGN after the base
        /// constructor runs. The PGN stays null if none is given.
        /// </summary>
        public PGN? PGN { get; protected set; }
        public byte SourceAddress { get; }

        public J1939CanID(byte priority = 6, byte sourceAddress = 0x00, PGN? pgn = null)
        {
            // Priority takes three bits of the identifier, so only 0-7 is accepted.
            if(priority > 7)
            {
                throw new ArgumentException($"Invalid priority value. Expected: [0-7] Actual: {priority}");
            }

            Priority = priority;
            SourceAddress = sourceAddress;
            PGN = pgn;
        }

        public UInt32 Get()
        {
            if (PGN == null)
            {
                throw new InvalidOperationException("PGN is null");
            }
            // Priority goes into bits 26-28, the PGN value is shifted above the low 8 bits, and
            // the source address fills those low bits. For example, priority 6 and source 0x10
            // give 0x18000000 | (PGN.V << 8) | 0x10.
            return ((UInt32)Priority << 26) | (PGN.V << 8) | SourceAddress;
        }
    }

    public class RequestForAddressClaimID : J1939CanID
    {
        public RequestForAddressClaimID(byte sourceAddress, byte priority = 6) : base(priority, sourceAddress)
        {
            PGN = new PGN(0x00, 0x00, 0xea, PGN.PGN_PS_Global);
        }
    }

    public class AddressClaimID : J1939CanID
    {
        public AddressClaimID(byte sourceAddress, byte priority = 6) : base(priority, sourceAddress)
        {
            PGN = new PGN(0x00, 0x00, PGN.PGN_PF_AddressClaim, PGN.PGN_PS_AddressClaim);
        }
    }

    public class PGNRequestID : J1939CanID
    {
        
        public PGNRequestID(byte sourceAddress, byte destination, byte priority = 6) : base(priority, sourceAddress)
        {
            // The destination address goes into the PS byte, so the request goes to one device.
            PGN = new PGN(0x00, 0x00, 0xea, destination);
        }
    }

    public class CustomPDU1ID : J1939CanID
    {

        public CustomPDU1ID(byte sourceAddress, byte destination, byte dp,  byte pf, byte priority = 6) : base(priority, sourceAddress)
        {

            // PF values of 0xF0 and above are PDU2 format, where the specific byte is not a
            // destination, so they are rejected.
            if(pf >= 0xF0)
            {
                throw new ArgumentException($"Invalid pf field for custom pdu1 format. Expected [0-239] Actual {pf}");
            }
            PGN = new PGN(0x00, dp, pf, destination);
        }
    }

    public class ConfigID : J1939CanID
    {

        public ConfigID( byte sourceAddress, byte destination, byte priority = 6) : base(priority, sourceAddress)
        {
            PGN = new PGN(0x00, 0x00, 0xef, destination);
        }
    }

    public class TransportPortocolManagementID : J1939CanID
    {

        public TransportPortocolManagementID(byte sourceAddress, byte destination, byte priority = 6) : base(priority, sourceAddress)
        {
            PGN = new PGN(0x00, 0x00, PGN.PGN_PF_TP_CM, destination);
        }
    }

    public class TransportPortocolDataTransferID : J1939CanID
    {

        public TransportPortocolDataTransferID(byte sourceAddress, byte destination, byte priority = 6) : base(priority, sourceAddress)
        {
            PGN = new PGN(0x00, 0x00, PGN.PGN_PF_DT, destination);
        }

    }
}
