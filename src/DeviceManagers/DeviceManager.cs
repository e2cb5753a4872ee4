/*
 * Base class for device managers. A subclass lists controllers in GetControllers. Refresh disposes
 * the previous set, initialises the new controllers in parallel and keeps them only if all
 * succeed. DiscoverTouchEncoders is the public entry point: it refreshes, collects touch encoders
 * from the kept controllers into TouchEncoders, and throws when none are found.
 */
namespace MelveNix.src.DeviceManagers;

using MelveNix.src.Enums;
using MelveNix.src.j1939;
using Microsoft.Extensions.Logging;

public abstract class DeviceManager:IDisposable
{
    public abstract CanDeviceTypes DeviceType { get; }
    protected readonly ILogger Logger;
    protected internal abstract List<IJ1939ControllerApplication> GetControllers();
    public List<ITouchEncoder> TouchEncoders { get; }
    public TECANBitRate CanBitRate { get; }
    public List<IJ1939ControllerApplication> J1939Controllers { get; }
    protected DeviceManager(TECANBitRate bitRate, ILogger<DeviceManager>? logger = null)
    {
        // Without a logger, a NullLogger is used, so logging calls never need a null check.
        Logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DeviceManager>.Instance;
        CanBitRate = bitRate;
        J1939Controllers = new List<IJ1939ControllerApplication>();
        TouchEncoders = new List<ITouchEncoder>();
    }
    protected internal virtual List<Exception> Refresh()
    {
        // Dispose is virtual, so a subclass's own cleanup, such as closing Candle devices, runs
        // before devices are listed again.
        Dispose();
        List<IJ1939ControllerApplication> controllers = new List<IJ1939ControllerApplication>();
        // A failure while listing controllers ends the refresh with that single prefixed error and
        // no controllers.
        Exception? exception = ExceptionHandler.CatchException(() =>
        {
            controllers.AddRange(GetControllers());
        });
        if (exception != null)
        {
            return [CanDriverException.AddCanDriverPref(exception, DeviceType)];
        }

        List<Exception> initErrors = new List<Exception>();
        List<IJ1939ControllerApplication> started = new List<IJ1939ControllerApplication>();
        // The same lock is handed to every Init. It also guards the started and initErrors lists,
        // which the parallel bodies share.
        Lock initLock = new Lock();
        Parallel.ForEach(controllers, controller =>
        {
            try
            {
                controller.Init(initLock);
                using (Lock.Scope scope = initLock.EnterScope())
                {
                    started.Add(controller);
                }
            }
            catch (Exception e)
            {
                // A controller that fails Init is disposed here, so it never joins started.
                controller.Dispose();
                Logger.LogError(controller.DeviceName + " : " + e.Message);
                using (Lock.Scope scope = initLock.EnterScope())
                {
                    initErrors.Add(CanDriverException.AddCanDriverPref(e, DeviceType));
                }
            }
        });

        // Controllers are kept only if every one initialised; a single failure leaves
        // J1939Controllers empty, and the ones that did start are disposed.
        if (initErrors.Count == 0)
        {
            J1939Controllers.AddRange(controllers);
        }
        else
        {
            started.ForEach(controller => controller.Dispose());
        }

        return initErrors;
    }
    protected internal virtual List<ITouchEncoder> GetTouchEncoders()
    {
        return J1939Controllers
            .SelectMany(controller => controller.GetTouchEncoders())
            .ToList();
    }

    public List<ITouchEncoder> DiscoverTouchEncoders()
    {
        TouchEncoders.Clear();
        List<Exception> exceptions = Refresh();
        TouchEncoders.AddRange(GetTouchEncoders());

        // Errors surface only when no encoder is found. With AllDeviceManager, one child's errors
        // are dropped if another child yields encoders.
        if (TouchEncoders.Count == 0)
        {
            if (exceptions.Count !=0)
            {
                throw new AggregateException(exceptions);
            }
            else
            {
                throw new Exception("Unable to discover touch encoders. Make sure other programs are not communicating with the CAN Channel.");
            }
        }

        // Returns the TouchEncoders list itself, which the next discovery clears and refills.
        return TouchEncoders;
    }

    public virtual void Dispose()
    {
        foreach (IJ1939ControllerApplication controller in J1939Controllers)
        {
            controller.Dispose();
        }
        J1939Controllers.Clear();
    }
}
