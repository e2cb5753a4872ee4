namespace MelveNix.src.j1939.Messages
{
    /// <summary>
    /// SAE J1939-21 TP.CM control bytes (byte 0 of a transport protocol connection management frame).
    /// </summary>
    public static class TP_CM
    {
        public const byte TPCM_CTS = 17;
        public const byte TPCM_EndAck = 19;
        public const byte TPCM_BAM = 32;
        public const byte TPCM_ABORT = 255;
        public const byte TPCM_CMA = TPCM_ABORT;
    }
}
