/*
 * Byte acknowledgement codes: PositiveAck at zero, followed by three other responses.
 */
using System;

namespace MelveNix.src.j1939.Messages
{
    public enum AckCode : Byte
    {
        PositiveAck = 0x00,
        NegativeAck = 0x01,
        AccessDenied = 0x02,
        CannotRespond = 0x03
    }
}
