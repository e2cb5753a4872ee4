/*
 * J1939 controller application that extends IControllerApplication with a channel name, its own
 * source address and messaging keyed by Name: address lookup, address-claim subscriptions through
 * a ValueEvent, timed sends and receives, format-checked receives, PGN requests and large-payload
 * sends with an optional callback and cancellation.
 */
using MelveNix.src.j1939.CanID;
using MelveNix.src.j1939.Messages;
using MelveNix.src.Utils;
using System;
using System.Threading;

namespace MelveNix.src.j1939
{
    public interface IJ1939ControllerApplication : IControllerApplication, IDisposable
    {
        public String ChannelHandleName { get; }
        public byte ControllerApplicationAddress { get; }

        public byte GetDeviceAddress(Name name);

        /// <summary>
        /// Pairs with DisableAddressClaimMsg, which takes the same Name.
        /// </summary>
        public void EnableAddressClaimMsg(Name name, ValueEvent<AddressClaimMsg> addrEvent);

        public void DisableAddressClaimMsg(Name name);

        public Boolean SendMsg(Name name, J1939CanID canID, byte[] data, Double timeout = 100);

        public int SendLargeDataChunk(Name name, PGN dataPGN, byte[] data, Action<uint> callback = null, CancellationToken cancelToken = default);

        public byte[] PGNRequest(PGN requestedPGN, Name name);

        public J1939Message RecevMsg(Name name, Double timeout = 100);

        public J1939Message RecevMsgWithFormat(Name name, FormatChecker checker, Double timeout = 100);
    }
}
