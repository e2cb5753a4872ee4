/*
 * 32-bit status codes; OK and UpToDate keep the upper 16 bits zero, while the other members set
 * them.
 */
namespace MelveNix.src
{
    public enum ComponentStatusCode : uint
    {
        OK = 0x00000000,
        UpToDate = 0x00000001,
        FailedToOpenUpdateSource = 0x00010001,
        NoProjectFound = 0x00010002,
        InvalidFile = 0x00020005,
        FailedToOpenUpdateSource1 = 0x00020001,
        FailedToOpenUpdateSource2 = 0x00050001
    };
}
