/*
 * CAN device kinds with implicit values zero to three, All last.
 */
namespace MelveNix.src.Enums
{
    public enum CanDeviceTypes
    {
        Candle,
        Korlan,
        Pcan,
        All
    }
}
