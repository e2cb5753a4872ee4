/*
 * Byte status kinds numbered downward from Component at three to Download at one.
 */
using System;

namespace MelveNix.src
{
    public enum UpdateStatusType : Byte
    {
        Component = 0x03,
        Update = 0x02,
        Download = 0x01
    };
}
