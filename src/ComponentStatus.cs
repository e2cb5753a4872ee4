/*
 * Byte-sized component statuses, each with an explicit hexadecimal code.
 */
using System;

namespace MelveNix.src
{
    public enum ComponentStatus : Byte
    {
        Busy = 0xB1,
        Progress = 0x30,
        End = 0xF1,
    };
}
