/*
 * Creates one J1939 controller application for each usb2can device ID that the native hardware
 * list returns for a fixed hardware ID string.
 */
using MelveNix.src.CanAPI.Controller.Korlan;
using MelveNix.src.Enums;
using MelveNix.src.j1939;
using MelveNix.src.j1939.ControllerApplication;
using Microsoft.Extensions.Logging;

namespace MelveNix.src.DeviceManagers;

public class KorlanManager : DeviceManager
{
    public override CanDeviceTypes DeviceType => CanDeviceTypes.Korlan;

    public KorlanManager(TECANBitRate bitRate,ILogger<DeviceManager>? logger = null) :base(bitRate,logger)
    {
    }

    protected internal override List<IJ1939ControllerApplication> GetControllers()
    {
        // A failed lookup throws here, and the base Refresh reports it as the Korlan error with no
        // controllers.
        List<string> deviceIds = KorlanCanController.FindKorlanDevices("VID_0483&PID_1234");
        List<IJ1939ControllerApplication> controllers = new List<IJ1939ControllerApplication>();
        foreach (string deviceId in deviceIds)
        {
            KorlanCanController controller = new KorlanCanController(deviceId, CanBitRate);
            controllers.Add(new J1939ControllerApplication(controller, Logger));
        }

        return controllers;
    }

}
