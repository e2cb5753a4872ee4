// Stand-in for the touch encoders (see Bus.cs): `dotnet run --project stubs/TouchEncoderBus`, Ctrl+C stops it.
using TouchEncoderBus;

using Bus bus = new(Console.WriteLine);
Console.WriteLine($"Touch encoder bus listening on 127.0.0.1:{Bus.Port}. Ctrl+C stops it.");
ManualResetEventSlim stop = new();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
