/*
 * Byte-sized download results numbered upward from NoError at zero.
 */
using System;

namespace MelveNix.src
{
    public enum DownloadStatus : Byte
    {
        NoError = 0,
        Unknown,
        Timeout,
        Overflow,
        IOError,
    };
}
