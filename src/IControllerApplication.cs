/*
 * Disposable controller application, initialised under a shared Lock, that exposes a device name
 * and its touch encoders.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MelveNix.src
{
    public interface IControllerApplication : IDisposable
    {
        public void Init(Lock initLock);

        public string DeviceName { get; }

        public List<ITouchEncoder> GetTouchEncoders();
    }
}
