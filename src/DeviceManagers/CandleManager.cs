/*
 * Builds one J1939 controller application per channel of every attached Candle device, opening
 * each device as it goes. The devices are kept so that Dispose can close them after the
 * controllers have been disposed.
 */
using Candle;
using MelveNix.src.CanAPI.Controller;
using MelveNix.src.Enums;
using MelveNix.src.j1939;
using MelveNix.src.j1939.ControllerApplication;
using Microsoft.Extensions.Logging;

namespace MelveNix.src.DeviceManagers;

public class CandleManager : DeviceManager
{
    public override CanDeviceTypes DeviceType => CanDeviceTypes.Candle;

    private List<Device> Devices { get; }

    public CandleManager(TECANBitRate bitRate, ILogger<DeviceManager>? logger = null) : base(bitRate, logger)
    {
        Devices = new List<Device>();
    }

    protected internal override List<IJ1939ControllerApplication> GetControllers()
    {
        List<IJ1939ControllerApplication> list = new();

        // The base Refresh calls Dispose first, which empties Devices. So each round starts with
        // only the freshly listed devices.
        Devices.AddRange(Device.ListDevices());
        foreach (Device device in Devices)
        {
            // If Open throws, the exception leaves GetControllers, and devices already opened stay
            // in Devices until the next Dispose.
            device.Open();
            foreach (Channel channel in device.Channels.Values)
            {
                

                ICanAPIController touchEncoderController = new CandleCanController(channel, this.CanBitRate);
                list.Add(new J1939ControllerApplication(touchEncoderController,Logger));
            }
        }

        return list;
    }

    private void CloseAllControllers()
    {
        foreach (IJ1939ControllerApplication touchEncoderController in J1939Controllers)
        {
            touchEncoderController.Dispose();
        }
        J1939Controllers.Clear();
    }
    private void CloseAllDevices()
    {
        foreach (Device device in Devices)
        {
            device.Close();
        }
        Devices.Clear();
    }
    public override void Dispose()
    {
        // Controllers are disposed first, so their channels are stopped before the devices are
        // closed.
        CloseAllControllers();
        CloseAllDevices();
    }
}
