/*
 * Combines the Pcan, Candle and Korlan managers, all built with the same bit rate and logger, and
 * acts as one manager over them. Refresh and the touch-encoder lookup are passed to each child in
 * turn.
 */
namespace MelveNix.src.DeviceManagers;

using MelveNix.src.Enums;
using MelveNix.src.j1939;
using MelveNix.src.j1939.ControllerApplication;
using Microsoft.Extensions.Logging;


public class AllDeviceManager : DeviceManager
{
    public override CanDeviceTypes DeviceType => CanDeviceTypes.All;

    public DeviceManager PcanManager { get; }
    public DeviceManager CandleManager { get; }
    public DeviceManager KorlanManager { get; }

    public AllDeviceManager(TECANBitRate bitRate, ILogger<DeviceManager>? logger = null) : base(bitRate, logger)
    {
        this.PcanManager = new PcanManager(CanBitRate, logger);
        this.CandleManager = new CandleManager(CanBitRate, logger);
        this.KorlanManager = new KorlanManager(CanBitRate, logger);
    }

    protected internal override List<Exception> Refresh()
    {
        // Every child is refreshed even when an earlier one reports errors, and all errors are
        // returned together.
        List<Exception> e = [];
        e.AddRange(this.PcanManager.Refresh());
        e.AddRange(this.CandleManager.Refresh());
        e.AddRange(this.KorlanManager.Refresh());
        return e;
    }
    protected internal override List<ITouchEncoder> GetTouchEncoders()
    {
        var pcan = PcanManager.GetTouchEncoders();
        var candle = CandleManager.GetTouchEncoders();
        var korlan = KorlanManager.GetTouchEncoders();
        return [.. pcan, .. candle, .. korlan];
    }
    /// <summary>
    /// Never reached through Refresh, which is overridden here; the children supply the
    /// controllers.
    /// </summary>
    protected internal override List<IJ1939ControllerApplication> GetControllers() => throw new InvalidOperationException();
    public override void Dispose()
    {
        // Only the combined list is cleared here. Each child disposes its own controllers.
        TouchEncoders.Clear();
        this.PcanManager.Dispose();
        this.CandleManager.Dispose();
        this.KorlanManager.Dispose();
    }
}
