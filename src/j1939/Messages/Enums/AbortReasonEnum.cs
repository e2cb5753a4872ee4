/*
 * Byte abort reasons, with Unknown at zero and three named causes.
 */
using System;

namespace MelveNix.src.j1939.Messages.Enums
{
    public enum AbortReasonEnum : Byte
    {
        Unknown =  0x00,
        BUSY = 0x01,
        RESOURCES = 0x02,
        TIMEOUT = 0x03
    }
}
