using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using System;
using MelveNix.src.DeviceManagers;

using MelveNix.src.Enums;

namespace MelveNix.src
{
    public static class TEDeviceFactory
    {
        /// <summary>
        /// Return an instance of device manager of either candle, peak, korlan or all <br></br>
        /// To instantiate a J1939 Touch Encoder from the device manager, see <seealso cref="DeviceManager.DiscoverTEs(double)"/>
        /// </summary>
        /// <param name="bitRate"> Bitrate options 
        /// [PCAN_500K, PCAN_250K, PCAN_125K, PCAN_100K, PEAK_50K, PEAK_SAE_J] <br></br>
        /// default is 500K
        /// </param>
        /// <param name="logger">Optional Logger, can be defined by the application</param>
        /// <param name="deviceType">Defaulted to All, but can choose candle, korlan, or peak</param>
        /// <returns>Device Manager instance of either candle, peak, korlan or all</returns>
        /// <exception cref="ArgumentException"></exception>
        public static DeviceManager GetDevice(int bitRate = 500, ILogger<DeviceManager>? logger = null, CanDeviceTypes deviceType = CanDeviceTypes.All)
        {
            // The defaulted logger is discarded, so managers receive null when no logger is given.
            _ = logger ?? NullLogger<DeviceManager>.Instance;

            // The bit rate is given in kbit/s and must be a defined value of TECANBitRate, for
            // example 500 or 250.
            if (!Enum.IsDefined(typeof(TECANBitRate), bitRate))
            {
                throw new ArgumentException($"Not valid bitrate : {bitRate}");
            }

            return deviceType switch
            {
                CanDeviceTypes.Candle => new CandleManager((TECANBitRate)bitRate, logger),
                CanDeviceTypes.Korlan => new KorlanManager((TECANBitRate)bitRate, logger),
                CanDeviceTypes.Pcan => new PcanManager((TECANBitRate)bitRate, logger),
                CanDeviceTypes.All => new AllDeviceManager((TECANBitRate)bitRate, logger),
                _ => throw new NotImplementedException(),
            };
        }
    }
}
