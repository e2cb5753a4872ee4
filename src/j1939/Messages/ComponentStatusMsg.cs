/*
 * Decodes a live-update component status report and supplies a checker for it. The checker matches
 * messages on the DP and PF of the expected PGN, the destination address in PS and the sender
 * address, then requires the component type byte. The constructor repeats the type test and
 * decodes the rest, throwing on values its enums don't define.
 */
using MelveNix.src.j1939.Messages.Enums;
using System;
using System.Linq;

namespace MelveNix.src.j1939.Messages
{
    public class ComponentStatusMsg : J1939Message
    {
        public override Enums.MessageFormat Format => MessageFormat.LiveUpdateComponent;
        public UpdateComponent ComponentType { get; }
        public ComponentStatus ComponentStatus { get; }
        public ComponentStatusCode? ComponentStatusCode { get; }
        public uint? progress { get; }

        private class ComponentStatusChecker : TransportPGNChecker
        {
            public ComponentStatusChecker(int sourceAddress, int destinationAddress, PGN specifiedPgn) : base(sourceAddress, destinationAddress, specifiedPgn)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                // PS is compared with the destination address, not with the expected PGN's PS, so
                // any PGN sharing DP and PF that is sent to that address passes this step.
                if (msg.PGN.DP != this.SpecfiedPgn.DP || msg.PGN.PF != this.SpecfiedPgn.PF || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != (byte)UpdateStatusType.Component)
                {
                    return false;
                }
                return true;
            }
        }

        public static FormatChecker GetChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn)
        {
            return new ComponentStatusChecker(sourceAddress, destinationAddress, specfiedPgn);
        }

        public ComponentStatusMsg(J1939Message msg) : base(msg)
        {
            if (msg.Data[0] != (byte)UpdateStatusType.Component)
            {
                throw new ArgumentException("Invalid data field for component status message.");
            }

            if (!Enum.IsDefined(typeof(UpdateComponent), Data[1]))
            {
                throw new NotSupportedException($"Unknown Component: {Data[1]}");
            }

            if (!Enum.IsDefined(typeof(ComponentStatus), Data[2]))
            {
                throw new NotSupportedException($"Unknown component Status: {Data[2]}");
            }

            ComponentType = (UpdateComponent)Data[1];
            ComponentStatus = (ComponentStatus)Data[2];

            // Only End and Progress carry a payload after byte 2; any other status leaves
            // ComponentStatusCode and progress null.
            if(ComponentStatus == ComponentStatus.End)
            {
                // Bytes 3 to 6 are read as one 32-bit value in host byte order.
                var compStatusCodeVal = BitConverter.ToUInt32([.. Data.Skip(3).Take(4)]);
                if(!Enum.IsDefined(typeof(ComponentStatusCode), compStatusCodeVal))
                {
                    throw new NotSupportedException($"Unknown component status code: {compStatusCodeVal}");
                }
                
                ComponentStatusCode = (ComponentStatusCode)compStatusCodeVal;
            }
            else if (ComponentStatus == ComponentStatus.Progress)
            {
                // The same four bytes are read as a percentage: 32 00 00 00 gives 50 on a
                // little-endian host, while 65 00 00 00, which is 101, throws below.
                progress = BitConverter.ToUInt32(Data.Skip(3).Take(4).ToArray());
                if(progress > 100)
                {
                    throw new ArgumentException($"Invalid component status percent value: {progress}");
                }
            }
        }
    }
}
