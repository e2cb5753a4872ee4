/*
 * Byte command codes named LiveUpdate, Restart and ScreenCommand, each set explicitly.
 */
using System;

namespace MelveNix.src.j1939.DataFrame
{
    public enum ConfigCommands : Byte
    {
        LiveUpdate = 0x55,
        Restart = 0x44,
        ScreenCommand = 0x01

    }
}
