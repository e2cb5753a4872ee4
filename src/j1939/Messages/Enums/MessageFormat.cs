/*
 * Names message layouts, from address claim and acknowledgement through transport-protocol frames
 * and live-update reports, with Default last.
 */
namespace MelveNix.src.j1939.Messages.Enums
{
    public enum MessageFormat
    {
        AddressClaim,
        ACKMSG,
        RESTARTMSG,
        TPCMClearToSendCTSMessage,
        TPCMEndMessageAck,
        TPCMConnectionAbort,
        TPCMBroadcastMessage,
        TPCMDataMessage,
        LiveUpdateDownload,
        LiveUpdateUpdate,
        LiveUpdateComponent,
        Default
    }
}
