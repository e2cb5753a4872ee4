/*
 * Type reported by ITouchEncoder.Type, pinned explicitly to zero and one.
 */
namespace MelveNix.src
{
    public enum TouchEncoderType
    {
        J1939 = 0,
        HID = 1
    }
}
