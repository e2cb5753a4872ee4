/*
 * Decodes a live-update download status report and supplies a checker for it. The checker accepts
 * messages whose DP and PF match the expected PGN, whose PS is the destination address and whose
 * sender is the source address, with the download type in byte 0. The constructor then repeats the
 * type test and reads the status from byte 1.
 */
using System;

namespace MelveNix.src.j1939.Messages
{
    public class DownloadStatusMsg : J1939Message
    {
        public override Enums.MessageFormat Format => Enums.MessageFormat.LiveUpdateDownload;

        public DownloadStatus DownloadStatus { get; }

        private class DownloadStatusChecker : TransportPGNChecker
        {
            public DownloadStatusChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn) : base(sourceAddress, destinationAddress, specfiedPgn)
            {
            }

            public override bool CheckFormat(J1939Message msg)
            {
                if (msg.PGN.DP != this.SpecfiedPgn.DP || msg.PGN.PF != this.SpecfiedPgn.PF || msg.PGN.PS != DestinationAddress || msg.SA != SourceAddress)
                {
                    return false;
                }

                if (msg.Data[0] != (byte)UpdateStatusType.Download)
                {
                    return false;
                }
                return true;
            }
        }

        public static FormatChecker GetChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn)
        {
            return new DownloadStatusChecker(sourceAddress, destinationAddress, specfiedPgn);
        }

        public DownloadStatusMsg(J1939Message msg) : base(msg)
        {
            // Repeats the checker's type test, so a message built without checking still throws
            // ArgumentException instead of decoding another report type.
            if (msg.Data[0] != (byte)UpdateStatusType.Download)
            {
                throw new ArgumentException("Invalid data field for Download Acknowlegement message.");
            }

            if (!Enum.IsDefined(typeof(DownloadStatus), Data[1]))
            {
                throw new NotSupportedException($"Unknown download Status: {Data[1]}");
            }
            DownloadStatus = (DownloadStatus)Data[1];

        }
    }
}
