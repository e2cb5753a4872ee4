/*
 * J1939 frame view pairing a J1939CanID with its raw data bytes.
 */
using MelveNix.src.j1939.CanID;

namespace MelveNix.j1939.DataFrame
{
    public interface IJ1939DataFrame
    {
        public J1939CanID CanID { get; }

        public byte[] Data { get; }
    }
}
