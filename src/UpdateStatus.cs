/*
 * Byte update results; the two failures sit at 0xFE and 0xFF, and the others count up from zero.
 */
using System;

namespace MelveNix.src
{
    public enum UpdateStatus : Byte
    {
        ComponentFailure = 0xFE,
        UpdateFailure = 0xFF,
        UpdateOngoing = 0x00,
        UpdateSuccess = 0x01,
        UpdateRestart = 0x02,
        UpdateUpToDate = 0x3
    };
}
