/*
 * CAN bit rates whose integer value equals the kBit figure in each name.
 */
namespace MelveNix.src.Enums
{
    public enum TECANBitRate
    {
        CAN_50_KBit = 50,
        CAN_100_kBit = 100,
        CAN_125_kBit = 125,
        CAN_250_kBit = 250,
        CAN_500_kBit = 500,
        CAN_1000_kBit = 1000
    }
}
