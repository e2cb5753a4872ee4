/*
 * Touch encoder of J1939 or HID type that reports three version strings and can be restarted,
 * switched to a screen, or updated.
 */
using System;
using System.Threading;

namespace MelveNix.src
{
    public interface ITouchEncoder
    {
        public TouchEncoderType Type { get; }

        public string Interface { get; }

        public string FirmwareVersion { get; }

        public string BootloaderVersion { get; }

        public string ProjectVersion { get; }


        public void Restart(double? timeout = null);

        /// <summary>
        /// Progress goes to the optional IProgress as ILiveUpdateStatus items, and the token
        /// defaults to none.
        /// </summary>
        public void Update(string path, IProgress<ILiveUpdateStatus>? progressReport = null, CancellationToken cancelToken = default);

        public void SetScreen(int screenNumber, double? timeout);
    }
}
