/*
 * Lists attached PCAN channels through the Peak API and wraps each one in a PcanCanController
 * inside a J1939 controller application. The driver version is checked first; then the channel
 * count and the channel details are queried.
 */
using MelveNix.src.CanAPI.Controller;
using MelveNix.src.Enums;
using MelveNix.src.j1939;
using MelveNix.src.j1939.ControllerApplication;
using Microsoft.Extensions.Logging;
using Peak.Can.Basic;

namespace MelveNix.src.DeviceManagers;

public  class PcanManager : DeviceManager
{
    public override CanDeviceTypes DeviceType => CanDeviceTypes.Pcan;

    public PcanManager(TECANBitRate bitRate, ILogger<DeviceManager>? logger = null) : base(bitRate,logger)
    {
    }

    protected internal override List<IJ1939ControllerApplication> GetControllers()
    {
        throwIfVersionNotUpToDate();

        uint channelCount;
        // Any non-OK status becomes an exception carrying the library's error text, which the base
        // Refresh reports.
        PcanStatus status = Api.GetValue(PcanChannel.None, PcanParameter.AttachedChannelsCount, out channelCount);
        if (status != PcanStatus.OK)
        {
            Api.GetErrorText(status, out string sError);
            throw new Exception(sError);
        }
        // The array is sized from the count, so the second query fills one entry per attached
        // channel.
        PcanChannelInformation[] pcanChannels = new PcanChannelInformation[channelCount];
        status = Api.GetValue(PcanChannel.None, PcanParameter.AttachedChannelsInformation, pcanChannels);
        if (status != PcanStatus.OK)
        {
            Api.GetErrorText(status, out string sError);
            throw new Exception(sError);
        }

        List<IJ1939ControllerApplication> controllers = new();
        for (int i = 0; i < channelCount; i++)
        {
            ICanAPIController touchEncoderController = new PcanCanController(pcanChannels[i], CanBitRate);
            controllers.Add(new J1939ControllerApplication(touchEncoderController, Logger));
        }

        return controllers;
    }

    private static readonly Version MinVersion = new Version("5.0.0");


    private void throwIfVersionNotUpToDate()
    {
        Api.GetValue(PcanChannel.None, PcanParameter.ApiVersion, out string retrievedVersion);
        // Version compares field by field: "4.9.1" is below 5.0.0 and throws, while "5.0.0"
        // passes.
        if (new Version(retrievedVersion) < MinVersion)
        {
            throw new Exception(
                $"Current Pcan driver version =={retrievedVersion}\n" +
                $"Required Pcan driver version >={MinVersion}"
                );
        }
    }

}
