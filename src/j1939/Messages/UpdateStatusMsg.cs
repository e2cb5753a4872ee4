/*
 * Decodes a live-update update status report and supplies a checker for it. The checker accepts
 * messages whose DP and PF match the expected PGN, whose PS is the destination address and whose
 * sender is the source address, with the update type in byte 0. The constructor repeats that type
 * test and reads the status from byte 1, throwing if the status is unknown.
 */
using System;

namespace MelveNix.src.j1939.Messages
{
    public class UpdateStatusMsg : J1939Message
    {
        public override Enums.MessageFormat Format => Enums.MessageFormat.LiveUpdateUpdate;

        public UpdateStatus UpdateStatus;

        private class UpdateMSGChecker : TransportPGNChecker
        {
            public UpdateMSGChecker(int sourceAddress, int destinationAddress, PGN specifiedPGN) : base(sourceAddress, destinationAddress, specifiedPGN)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                // Address fields are tested before Data[0], so messages from other nodes are
                // rejected without indexing their payload.
                if (msg.PGN.DP != this.SpecfiedPgn.DP || msg.PGN.PF != this.SpecfiedPgn.PF || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != (byte)UpdateStatusType.Update)
                {
                    return false;
                }
                return true;
            }
        }

        public static FormatChecker GetChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn)
        {
            return new UpdateMSGChecker(sourceAddress, destinationAddress, specfiedPgn);
        }

        public UpdateStatusMsg(J1939Message msg) : base(msg)
        {
            if (msg.Data[0] != (byte)UpdateStatusType.Update)
            {
                throw new ArgumentException("Invalid data field for Update status message.");
            }

            if (!Enum.IsDefined(typeof(UpdateStatus), Data[1]))
            {
                throw new NotSupportedException($"Unknown Update Status: {Data[1]}");
            }
            this.UpdateStatus = (UpdateStatus)Data[1];
        }
    }
}
