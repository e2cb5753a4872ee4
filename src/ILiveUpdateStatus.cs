/*
 * Progress item for a live update, reporting only its LiveUpdateMode.
 */
using MelveNix.src.j1939.Messages;

namespace MelveNix.src
{
    public interface ILiveUpdateStatus 
    {
        public LiveUpdateMode mode { get; }
    }
}
