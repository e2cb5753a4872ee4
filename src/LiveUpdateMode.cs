/*
 * Modes carried by ILiveUpdateStatus.mode, with implicit values zero to two.
 */
namespace MelveNix.src
{
    public enum LiveUpdateMode
    {
        Upload,
        Update,
        End
    }
}
