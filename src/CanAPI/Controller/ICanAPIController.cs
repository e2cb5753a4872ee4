/*
 * Contract for one CAN channel: init runs under a shared Lock, received frames arrive through
 * MessageQueue, and SendMessage sends one frame and returns a bool.
 */
using MelveNix.src.Enums;
using MelveNix.src.Utils;
using System;
using System.Threading;

namespace MelveNix.src.CanAPI.Controller
{
    public interface ICanAPIController : IDisposable
    {

        public string ChannelHandleName { get; }

        public TECANBitRate BitRate { get; }

        public string DeviceName { get; }

        public void init(Lock InitLock);

        public ValueEvent<CanFrame> MessageQueue { get; }

        public bool SendMessage(uint canId, bool extended, byte[] data, byte dlc);
    }
}
