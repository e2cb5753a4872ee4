using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelveNix.src.CanAPI.Controller.Korlan
{
    /// <summary>
    /// These are P/Invoke bindings to the 64-bit usb2can CANAL driver. The DLL is loaded from a
    /// relative path, so it resolves against the process working directory, and the process must
    /// run as 64-bit.
    /// </summary>
    public static class NativeFunctions
    {

        /// <summary>
        /// Represents the flags used to configure the behavior of a CAN (Controller Area Network) operation.
        /// </summary>
        [Flags]
        public enum CanFlags : uint
        {
            /// <summary>
            /// Represents the absence of any flags for a CAN (Controller Area Network) message.
            /// No specific behavior or options are set, and the message operates in its standard mode.
            /// </summary>
            None = 0u,

            /// <summary>
            /// Enables loopback mode for the CAN (Controller Area Network) operation,
            /// allowing CAN messages sent by the device to be received by itself for testing purposes.
            /// </summary>
            EnableLoopback = 1u,

            /// <summary>
            /// Enables silent mode for the CAN (Controller Area Network) message,
            /// preventing the node from actively participating in bus arbitration or transmitting data.
            /// Suitable for passive monitoring without affecting the bus state or other nodes.
            /// </summary>
            EnableSilent = 2u,

            /// <summary>
            /// Disables automatic retransmission of CAN messages after failed delivery attempts.
            /// This flag can be used to prevent retransmissions when the message cannot
            /// be delivered due to acknowledgment failures or other error conditions.
            /// </summary>
            DisableRetransmit = 4u,

            /// <summary>
            /// Enables the status flag for CAN messages, allowing the generation of CAN
            /// transmission or receipt status reports, which can provide feedback on the
            /// message's progress and any potential errors during transmission or reception.
            /// </summary>
            EnableStatus = 8u
        }

        /// <summary>
        /// Represents the flags that can be set on a CAN (Controller Area Network) message.
        /// </summary>
        [Flags]
        public enum MsgFlags : uint
        {
            /// <summary>
            /// Represents the absence of any flags for a CAN (Controller Area Network) message.
            /// No specific modifiers are applied, and the message adheres to its standard configuration.
            /// </summary>
            None = 0U,

            /// <summary>
            /// Indicates that the CAN (Controller Area Network) message contains an extended 29-bit identifier
            /// instead of the standard 11-bit identifier. This flag is used to differentiate message formats
            /// when handling messages in systems following the CAN specification with both standard and extended IDs.
            /// </summary>
            ExtendedFrame = 1U,

            /// <summary>
            /// Indicates that the CAN (Controller Area Network) message is a Remote Transmission Request (RTR) frame.
            /// An RTR frame requests the transmission of a specific frame instead of sending data, and does not
            /// contain a data payload. This flag is used to distinguish RTR frames from standard data frames.
            /// </summary>
            RtrFrame = 2U,

            /// <summary>
            /// Indicates that the CAN (Controller Area Network) message is an error frame.
            /// Error frames are used to signal errors detected during transmission or reception of messages on the bus.
            /// This flag helps in identifying messages that represent error conditions rather than normal data frames.
            /// </summary>
            ErrorFrame = 4U,

            /// <summary>
            /// Indicates that the CAN (Controller Area Network) message is a send frame.
            /// This flag differentiates outgoing messages from incoming ones in systems where
            /// messages are exchanged between a transmitter and receiver, allowing proper message handling and processing.
            /// </summary>
            SendFrame = 0x80000000u
        }

        /// <summary>
        /// The values are implicit and count up from 0, so the member order has to match the order
        /// of the driver's error codes exactly. Inserting or removing a member would misread every
        /// later code returned by the driver.
        /// </summary>
        public enum CanalErrorCodes
        {
            /// <summary>
            /// Only this value means success; every other member is a failure.
            /// </summary>
            CANAL_ERROR_SUCCESS = 0,
            CANAL_ERROR_BAUDRATE,
            CANAL_ERROR_BUS_OFF,
            CANAL_ERROR_BUS_PASSIVE,
            CANAL_ERROR_BUS_WARNING,
            CANAL_ERROR_CAN_ID,
            CANAL_ERROR_CAN_MESSAGE,
            CANAL_ERROR_CHANNEL,
            CANAL_ERROR_FIFO_EMPTY,
            CANAL_ERROR_FIFO_FULL,
            CANAL_ERROR_FIFO_SIZE,
            CANAL_ERROR_FIFO_WAIT,
            CANAL_ERROR_GENERIC,
            CANAL_ERROR_HARDWARE,
            CANAL_ERROR_INIT_FAIL,
            CANAL_ERROR_INIT_MISSING,
            CANAL_ERROR_INIT_READY,
            CANAL_ERROR_NOT_SUPPORTED,
            CANAL_ERROR_OVERRUN,
            CANAL_ERROR_RCV_EMPTY,
            CANAL_ERROR_REGISTER,
            CANAL_ERROR_TRM_FULL,
            CANAL_ERROR_ERRFRM_STUFF,
            CANAL_ERROR_ERRFRM_FORM,
            CANAL_ERROR_ERRFRM_ACK,
            CANAL_ERROR_ERRFRM_BIT1,
            CANAL_ERROR_ERRFRM_BIT0,
            CANAL_ERROR_ERRFRM_CRC,
            CANAL_ERROR_LIBRARY,
            CANAL_ERROR_PROCADDRESS,
            CANAL_ERROR_ONLY_ONE_INSTANCE,
            CANAL_ERROR_SUB_DRIVER,
            CANAL_ERROR_TIMEOUT,
            CANAL_ERROR_NOT_OPEN,
            CANAL_ERROR_PARAMETER,
            CANAL_ERROR_MEMORY,
            CANAL_ERROR_INTERNAL,
            /// <summary>
            /// This is the last code, at value 37 because the count starts at 0 for success.
            /// </summary>
            CANAL_ERROR_COMMUNICATION
        }


        /// <summary>
        /// Bit rates named in the configuration string of a channel open.
        /// </summary>
        public enum CanalBaudRate
        {
            CANAL_BAUD_1000K
        }

        /// <summary>
        /// This matches the driver's status block layout, with a single 32-bit status word.
        /// </summary>
        public struct CANALSTATUS
        {
            /// <summary>
            /// The meaning of the individual bits is defined by the driver, not here.
            /// </summary>
            public uint channel_status;
        }

        
        /// <summary>
        /// This layout of seven 32-bit counters has to match the driver's statistics struct field
        /// for field. Reordering the fields would shift every value read back from the driver.
        /// </summary>
        public struct PCANALSTATISTICS
        {
            /// <summary>
            /// This counts frames, while cntReceivedData counts data bytes, so the two normally
            /// differ.
            /// </summary>
            public uint cntReceiveFrames;
            public uint cntTransmittFrames;
            public uint cntReceivedData;
            public uint cntTransmittData;
            /// <summary>
            /// This counts frames lost because the receive buffer overflowed.
            /// </summary>
            public uint cntOverruns;
            public uint cntBusWarnings;
            /// <summary>
            /// This counts how many times the controller went bus-off, meaning it stopped taking
            /// part in traffic after too many errors.
            /// </summary>
            public uint cntBusOff;
        }


        /// <summary>
        /// The data structure defined in canal.h
        /// </summary>
        public struct CanalMSG
        {
            /// <summary>
            /// Message flags
            /// </summary>
            public MsgFlags flags;
            /// <summary>
            /// Message ID (sequential number)
            /// </summary>
            public uint obid;
            /// <summary>
            /// CAN ID
            /// </summary>
            public uint id;
            /// <summary>
            /// Number of bytes(0..8) in message data
            /// </summary>
            public byte count;
            /// <summary>
            /// Message data - upto 8 bytes
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] data;
            /// <summary>
            /// Value is filled in by driver the absolute time is stored
            /// in microsecond resolution.
            /// </summary>
            public uint timestamp;
        }



        /// <summary>
        /// Open a CAN channel on a CANAL interface.
        /// </summary>
        /// <param name="pConfigStr">A configuration string with parameters specifying the driver and initialization data.</param>
        /// <param name="flags">Flags are used to turn on specific features for the CAN driver.</param>
        /// <returns>A open count for the interface if the return value is greater than zero. It will
        /// return 0 if there are no no available device instance and it will be a negative value if an error occurs.
        /// </returns>
        /// 
        // Imports a DLL via its path
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit, Returns an interger (From msdn documentation)

        // Extern is a keyword specifying a method is implemented outside of the .net framework (implemented inside the dll imported)
        public static extern int CanalOpen(string pConfigStr, NativeFunctions.CanFlags flags);

        /// <summary>
        /// Close a open channel on a CANAL interface.
        /// </summary>
        /// <param name="handle">Handle to the interface to close.</param>
        /// <returns>CANAL_ERROR_SUCCESS is returned on success.
        /// CANAL_ERROR_MEMORY is return if unable to allocate memory in the driver.</returns>
        /// 
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern CanalErrorCodes CanalClose(int handle);



        /// <summary>
        /// Send a CAN message.
        /// </summary>
        /// <param name="handle">Handle to the interface associated with the write.</param>
        /// <param name="msg">Structure with the message to send.</param>
        /// <returns>CANAL_ERROR_SUCCESS is returned on success or else an error code.</returns>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern CanalErrorCodes CanalSend(int handle, in CanalMSG msg);

        /// <summary>
        /// Send a CAN message with blocking.
        /// </summary>
        /// <param name="handle">Handle to the interface associated with the write.</param>
        /// <param name="msg">Structure with the message to send.</param>
        /// <param name="timeout">ms to wait for send space. 0xFFFFFFFF is blocking until there is
        /// buffer space available.</param>
        /// <returns>CANAL_ERROR_SUCCESS is returned on success or else an error code.</returns>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern CanalErrorCodes CanalBlockingSend(int handle, in CanalMSG msg, uint timeout);

        /// <summary>
        /// Receive a CAN message.
        /// </summary>
        /// <param name="handle">Handle to the interface associated with the read.</param>
        /// <param name="msg">Structure with the received message.</param>
        /// <returns>CANAL_ERROR_SUCCESS is returned on success or else an error code.</returns>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern CanalErrorCodes CanalReceive(int handle, out CanalMSG msg);

        /// <summary>
        /// Read a CAN message from the read queue with blocking.
        /// </summary>
        /// <param name="handle">Handle to the interface associated with the write.</param>
        /// <param name="msg">Structure with the received message.</param>
        /// <param name="timeout">ms to wait for a message. 0xFFFFFFFF is blocking until a
        /// message is read.</param>
        /// <returns>CANAL_ERROR_SUCCESS is returned on success or else an error code.</returns>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern CanalErrorCodes CanalBlockingReceive(int handle, out CanalMSG msg, uint timeout);

        /// <summary>
        /// How many frames are there in the  input queue?
        /// </summary>
        /// <param name="handle">Handle to the interface associated with the read.</param>
        /// <returns>The number of CAN frames in the read queue.</returns>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern int CanalDataAvailable(int handle);



        /// <summary>
        /// Writes "hard" configuration information to a CANAL driver.
        /// Baud rate, frame id filer and mask, etc is set by this call. One or the other of this call
        /// and CanalSetFilter() should be called after CanalOpen() for the channel to work. Some interfaces
        /// have persistant setting so it my not be necessary for interfaces that store the information.
        /// </summary>
        /// <param name="handle">Handle to the interface for configuration.</param>
        /// <param name="baudrate">New baud rate.</param>
        /// <returns>CANAL_ERROR_SUCCESS is returned on success or else an error code.</returns>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern CanalErrorCodes CanalSetBaudrate(int handle, uint baudrate);

        /// <summary>
        /// Returns the version in the form: Byte 0=Major 1=Minor Byte 2=SubMinor Byte 3=Build (non zero
        /// if an internal build, ie not for public consumption used to signal an Alpha or Beta).
        /// </summary>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern uint CanalGetVersion();

        /// <summary>
        /// Returns the version in the form: Byte 0=Major 1=Minor Byte 2=SubMinor Byte 3=Build (non zero
        /// if an internal build, ie not for public consumption used to signal an Alpha or Beta).
        /// </summary>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll")] // 64 bit
        public static extern uint CanalGetDllVersion();

        /// <summary>
        /// Returns the driver vendor String. This is an ascii readable string.
        /// </summary>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll", CharSet = CharSet.Ansi)] // 64 bit
        public static extern IntPtr CanalGetVendorString();

        /// <summary>
        /// Returns the device IDs of the attached devices whose hardware ID contains hardwareID.
        /// This is an ascii readable string, the IDs separated by ';'.
        /// </summary>
        [DllImport(@".\src\CanAPI\Controller\Korlan\usb2canDll\x64_dll\usb2can.dll", CharSet = CharSet.Ansi)] // 64 bit
        public static extern IntPtr CanalGetHardwareList(string hardwareID);

    }

}
