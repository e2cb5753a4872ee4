/*
 * Byte codes for update components, from Package at zero to Project at three.
 */
using System;

namespace MelveNix.src
{
    public enum UpdateComponent : Byte
    {
        Package = 0x00,
        BootLoader = 0x01,
        Firmware = 0x02,
        Project = 0x03
    };
}
