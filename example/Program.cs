// What an application does with MelveNix:
// dotnet run --project example -- <adapter> [bitRate] [screen] [file]
// adapter: Pcan, Candle, Korlan or All; bitRate in kbit/s (500); screen (1); file: a .zip or .tepkg to live-update.
using MelveNix.src;
using MelveNix.src.DeviceManagers;
using MelveNix.src.Enums;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <Pcan|Candle|Korlan|All> [bitRate] [screen] [file]");
    return 1;
}
try
{
    CanDeviceTypes adapter = Enum.Parse<CanDeviceTypes>(args[0], ignoreCase: true);
    int bitRate = args.Length > 1 ? int.Parse(args[1]) : 500;
    int screen = args.Length > 2 ? int.Parse(args[2]) : 1;
    string? file = args.Length > 3 ? args[3] : null;

    using DeviceManager manager = TEDeviceFactory.GetDevice(bitRate, null, adapter);
    foreach (ITouchEncoder touchEncoder in manager.DiscoverTouchEncoders())
    {
        Console.WriteLine($"{touchEncoder.Interface}: firmware {touchEncoder.FirmwareVersion}, bootloader {touchEncoder.BootloaderVersion}, project {touchEncoder.ProjectVersion}");
        touchEncoder.SetScreen(screen, null);
        Console.WriteLine($"{touchEncoder.Interface}: screen {screen}");
        if (file != null)
        {
            touchEncoder.Update(file, new PrintProgress());
        }
        touchEncoder.Restart();
        Console.WriteLine($"{touchEncoder.Interface}: restarted");
    }
    return 0;
}
catch (Exception e)
{
    foreach (Exception error in e is AggregateException aggregate ? [e, .. aggregate.InnerExceptions] : new[] { e })
    {
        Console.Error.WriteLine($"{error.GetType().Name}: {error.Message}");
    }
    return 1;
}

/// <summary>Prints each live update status as it arrives.</summary>
class PrintProgress : IProgress<ILiveUpdateStatus>
{
    public void Report(ILiveUpdateStatus status) => Console.WriteLine(status);
}
