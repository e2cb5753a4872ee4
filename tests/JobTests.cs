using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MelveNix.j1939;
using MelveNix.src;
using MelveNix.src.CanAPI.Controller;
using MelveNix.src.CanAPI.Controller.Korlan;
using MelveNix.src.DeviceManagers;
using MelveNix.src.Enums;
using MelveNix.src.j1939;
using MelveNix.src.j1939.ControllerApplication;
using MelveNix.src.j1939.DataFrame;
using Peak.Can.Basic;
using TouchEncoderBus;
using Xunit;

namespace MelveNix.Tests;

/// <summary>
/// The stand-in touch encoders, started in-process on CAN_BUS_PORT once a discovery with nothing on
/// the bus has been tried, and one discovered manager per adapter type, shared by the tests.
/// </summary>
public sealed class BusFixture : IDisposable
{
    /// <summary>
    /// This holds whatever the discovery threw before the Bus existed, or null if it threw nothing.
    /// </summary>
    public Exception? NoBusError { get; }
    public Bus Bus { get; }
    private readonly Dictionary<CanDeviceTypes, DeviceManager> Managers = new();
    private readonly DirectoryInfo Files = Directory.CreateTempSubdirectory();

    public BusFixture()
    {
        // This must run before the Bus is created below. Once the Bus is created, the touch
        // encoders answer and this error can no longer be recorded.
        using (DeviceManager all = TEDeviceFactory.GetDevice(500, null, CanDeviceTypes.All))
        {
            NoBusError = Record.Exception(() => all.DiscoverTouchEncoders());
        }
        // The Bus listens on the port that each adapter channel sends to, and its log lines are
        // discarded.
        Bus = new Bus(_ => { });
    }

    public DeviceManager Discovered(CanDeviceTypes adapter)
    {
        if (!Managers.TryGetValue(adapter, out DeviceManager? manager))
        {
            // Candle at J1939's own 250 kbit/s, the others at the default 500.
            manager = TEDeviceFactory.GetDevice(adapter == CanDeviceTypes.Candle ? 250 : 500, null, adapter);
            manager.DiscoverTouchEncoders();
            Managers[adapter] = manager;
        }
        return manager;
    }

    /// <summary>The stand-in device behind a discovered touch encoder.</summary>
    public TouchEncoder OnBus(ITouchEncoder touchEncoder) => Bus.TouchEncoders.Single(device => device.Name == ((J1939TouchEncoder)touchEncoder).Name);

    public string File(string extension, byte[] content)
    {
        // A fresh Guid for each file keeps the paths apart. The whole directory is deleted in
        // Dispose.
        string path = Path.Combine(Files.FullName, Guid.NewGuid() + extension);
        System.IO.File.WriteAllBytes(path, content);
        return path;
    }

    public static byte[] Zip(int contentSize)
    {
        using MemoryStream archive = new();
        // The archive bytes are read only after the ZipArchive is disposed, which completes them,
        // and leaveOpen keeps the MemoryStream for that read.
        using (ZipArchive zip = new(archive, ZipArchiveMode.Create, true))
        using (Stream entry = zip.CreateEntry("project.bin", CompressionLevel.NoCompression).Open())
        {
            entry.Write(RandomNumberGenerator.GetBytes(contentSize));
        }
        return archive.ToArray();
    }

    public void Dispose()
    {
        foreach (DeviceManager manager in Managers.Values)
        {
            manager.Dispose();
        }
        // The managers are released before the Bus stops listening.
        Bus.Dispose();
        Files.Delete(true);
    }
}

/// <summary>
/// This definition lets every class marked [Collection("bus")] share one BusFixture, and xUnit runs
/// the tests of one collection one at a time.
/// </summary>
[CollectionDefinition("bus")]
public class BusCollection : ICollectionFixture<BusFixture>
{
}

/// <summary>Collects the live update statuses as they are reported.</summary>
public class Statuses : ConcurrentQueue<ILiveUpdateStatus>, IProgress<ILiveUpdateStatus>
{
    /// <summary>
    /// Statuses can be reported from threads other than the test's, so they are queued in a
    /// ConcurrentQueue.
    /// </summary>
    public void Report(ILiveUpdateStatus status) => Enqueue(status);
}

[Collection("bus")]
public class JobTests(BusFixture fixture)
{
    [Theory]
    [InlineData(CanDeviceTypes.Pcan)]
    [InlineData(CanDeviceTypes.Candle)]
    [InlineData(CanDeviceTypes.Korlan)]
    public void DiscoversTheTouchEncodersWithTheirVersions(CanDeviceTypes adapter)
    {
        List<ITouchEncoder> found = fixture.Discovered(adapter).TouchEncoders;
        Assert.Equal(2, found.Count);
        foreach (ITouchEncoder touchEncoder in found)
        {
            TouchEncoder device = fixture.OnBus(touchEncoder);
            Assert.Equal((device.FirmwareVersion, device.BootloaderVersion, device.ProjectVersion), (touchEncoder.FirmwareVersion, touchEncoder.BootloaderVersion, touchEncoder.ProjectVersion));
            // The interface name ends with a colon and the address in hex, for example ":80".
            Assert.EndsWith($":{device.Address:X}", touchEncoder.Interface);
        }
    }

    [Fact]
    public void DiscoversThroughAllAdaptersInOrder()
    {
        using DeviceManager all = TEDeviceFactory.GetDevice(500, null, CanDeviceTypes.All);
        List<ITouchEncoder> found = all.DiscoverTouchEncoders();
        // The All manager discovers through Pcan, Candle and Korlan in that order, and each of its
        // channels finds the two touch encoders of its segment.
        Assert.Equal(["PCAN-USB", "PCAN-USB", "Candle 0", "Candle 0", "usb2can", "usb2can"], found.Select(touchEncoder => touchEncoder.Interface.Split(':')[0]));
        Assert.All(found, touchEncoder => Assert.Equal(fixture.OnBus(touchEncoder).FirmwareVersion, touchEncoder.FirmwareVersion));
    }

    [Fact]
    public void DiscoveryWithNoTouchEncoderThrows()
    {
        // Nothing answered before the Bus was started, so this is the discovery's own message.
        Assert.Equal("Unable to discover touch encoders. Make sure other programs are not communicating with the CAN Channel.", fixture.NoBusError?.Message);
    }

    [Fact]
    public void SetScreenShowsTheScreen()
    {
        ITouchEncoder touchEncoder = fixture.Discovered(CanDeviceTypes.Pcan).TouchEncoders[0];
        touchEncoder.SetScreen(7, null);
        Assert.True(SpinWait.SpinUntil(() => fixture.OnBus(touchEncoder).Screen == 7, 10000));
        // 256 does not fit in a byte, and the test expects SetScreen to throw for it.
        Assert.Throws<IndexOutOfRangeException>(() => touchEncoder.SetScreen(256, null));
    }

    [Fact]
    public void RestartIsAcknowledgedAndTheAddressClaimedAgain()
    {
        J1939TouchEncoder touchEncoder = (J1939TouchEncoder)fixture.Discovered(CanDeviceTypes.Candle).TouchEncoders[0];
        Stopwatch watch = Stopwatch.StartNew();
        touchEncoder.Restart(null);
        // Well under the 10 s that Restart waits when no address claim comes.
        Assert.True(watch.ElapsedMilliseconds < 5000);
        // After restarting, the touch encoder claims the same address again.
        Assert.Equal(fixture.OnBus(touchEncoder).Address, touchEncoder.Address);
    }

    [Fact]
    public void UpdateOfAProjectRestartsThenIsUpToDate()
    {
        ITouchEncoder touchEncoder = fixture.Discovered(CanDeviceTypes.Korlan).TouchEncoders[0];
        byte[] project = BusFixture.Zip(4000);
        string path = fixture.File(".zip", project);

        Statuses statuses = new();
        touchEncoder.Update(path, statuses);
        Assert.True(SpinWait.SpinUntil(() => statuses.Select(status => status.mode).Distinct().Count() == 3, 10000));
        EndPhaseStatus end = statuses.OfType<EndPhaseStatus>().Single();
        Assert.Equal(UpdateStatus.UpdateRestart, end.UpdateStatus);
        Assert.Equal([(UpdateComponent.Project, ComponentStatusCode.OK)], end.ComponentStatusList);
        Assert.Equal(project, fixture.OnBus(touchEncoder).Held[UpdateComponent.Project]);

        Statuses again = new();
        touchEncoder.Update(path, again);
        Assert.Equal(UpdateStatus.UpdateUpToDate, again.OfType<EndPhaseStatus>().Single().UpdateStatus);
    }

    [Fact]
    public void UpdateSendsALastChunkOfEightBytesOrLessAsOneFrame()
    {
        ITouchEncoder touchEncoder = fixture.Discovered(CanDeviceTypes.Korlan).TouchEncoders[1];
        // 1790 bytes: one full transport transfer of 255 packets of 7 bytes, which is the J1939-21
        // maximum of 1785 bytes, and a remaining 5 bytes.
        byte[] package = RandomNumberGenerator.GetBytes(7 * 255 + 5);
        touchEncoder.Update(fixture.File(".tepkg", package));
        Assert.Equal(package, fixture.OnBus(touchEncoder).Held[UpdateComponent.Package]);
    }

    [Fact]
    public void UpdateRefusals()
    {
        ITouchEncoder touchEncoder = fixture.Discovered(CanDeviceTypes.Candle).TouchEncoders[1];
        // The .txt extension is refused with ArgumentException even though the content is a valid
        // zip.
        Assert.Throws<ArgumentException>(() => touchEncoder.Update(fixture.File(".txt", BusFixture.Zip(100))));
        Assert.Contains("NegativeAck", Assert.Throws<TouchEncoderException>(() => touchEncoder.Update(fixture.File(".zip", []))).Message);
        // 100 zero bytes lack the zip signature, so the project component ends with InvalidFile.
        Assert.Contains("InvalidFile", Assert.Throws<TouchEncoderException>(() => touchEncoder.Update(fixture.File(".zip", new byte[100]))).Message);
        // The token is already cancelled when Update is called.
        Assert.Throws<OperationCanceledException>(() => touchEncoder.Update(fixture.File(".zip", BusFixture.Zip(100)), null, new CancellationToken(true)));
        Assert.False(fixture.OnBus(touchEncoder).Held.ContainsKey(UpdateComponent.Project));
    }

    [Fact]
    public void PgnRequestThroughAControllerApplicationReturnsTheVersionText()
    {
        DeviceManager manager = fixture.Discovered(CanDeviceTypes.Pcan);
        J1939TouchEncoder touchEncoder = (J1939TouchEncoder)manager.TouchEncoders[1];
        IJ1939ControllerApplication controller = Assert.Single(manager.J1939Controllers);
        TouchEncoder device = fixture.OnBus(touchEncoder);
        // The version text arrives by a broadcast transfer, and each version ends with an
        // asterisk.
        Assert.Equal($"F:{device.FirmwareVersion}*B:{device.BootloaderVersion}*P:{device.ProjectVersion}*",
            Encoding.ASCII.GetString(controller.PGNRequest(J1939StandardPGN.SoftwareIdPGN, touchEncoder.Name)));
    }

    [Fact]
    public void DisposeReleasesTheControllersAndDiscoveryWorksAgain()
    {
        using DeviceManager manager = TEDeviceFactory.GetDevice(500, null, CanDeviceTypes.Korlan);
        manager.DiscoverTouchEncoders();
        // The using declaration disposes the manager a second time at the end of the test.
        manager.Dispose();
        Assert.Empty(manager.J1939Controllers);
        // Discovery on a disposed manager sets the adapter up again and finds the two touch
        // encoders.
        Assert.Equal(2, manager.DiscoverTouchEncoders().Count);
    }
}

[Collection("bus")]
public class AdapterTests
{
    [Fact]
    public void GetDeviceGivesTheManagerOfEachAdapterType()
    {
        Assert.IsType<PcanManager>(TEDeviceFactory.GetDevice(250, null, CanDeviceTypes.Pcan));
        Assert.IsType<CandleManager>(TEDeviceFactory.GetDevice(250, null, CanDeviceTypes.Candle));
        Assert.IsType<KorlanManager>(TEDeviceFactory.GetDevice(250, null, CanDeviceTypes.Korlan));
        Assert.IsType<AllDeviceManager>(TEDeviceFactory.GetDevice(250));
        // GetDevice without an adapter type gives the manager for all adapters, and 300 kbit/s is
        // not an accepted bit rate.
        Assert.Throws<ArgumentException>(() => TEDeviceFactory.GetDevice(300));
    }

    [Fact]
    public void FindKorlanDevicesListsTheDeviceWithItsVendorString()
    {
        // Exactly one device matches this vendor and product ID.
        string deviceID = Assert.Single(KorlanCanController.FindKorlanDevices("VID_0483&PID_1234"));
        // A search while channels are open closes none of them.
        KorlanCanController[] open = [new(deviceID, TECANBitRate.CAN_500_kBit), new(deviceID, TECANBitRate.CAN_500_kBit)];
        foreach (KorlanCanController channel in open)
        {
            channel.init(new Lock());
        }
        Assert.Equal([deviceID], KorlanCanController.FindKorlanDevices("VID_0483&PID_1234"));
        foreach (KorlanCanController channel in open)
        {
            channel.Dispose();
        }
        List<(string, string)> vendor = new KorlanCanController(deviceID, TECANBitRate.CAN_500_kBit).VendorString();
        // The vendor string is a list of name and value pairs in a fixed order, and only the names
        // are compared.
        Assert.Equal(["firmware_version", "hardware_version", "canal_version", "dll_version", "vendor"], vendor.Select(field => field.Item1));
    }

    [Fact]
    public void CandleAndPcanAdaptersSendTheFirstDlcBytes()
    {
        // The adapter controllers are built directly on the first Candle channel and the PCAN USB
        // channel, without a manager.
        ICanAPIController[] adapters = [new CandleCanController(Candle.Device.ListDevices()[0].Channels[0]), new PcanCanController(new PcanChannelInformation { ChannelHandle = PcanChannel.Usb01 })];
        RequestForAddressFrame request = new(J1939ControllerApplication.NullAddress);
        foreach (ICanAPIController adapter in adapters)
        {
            adapter.init(new Lock());
            // Two 0xFF bytes follow the request's data in the array. A dlc of 3 covers only a
            // J1939 request's 3-byte PGN, so the adapter sends just those first three bytes.
            Assert.True(adapter.SendMessage(request.CanID.Get(), true, [.. request.Data, 0xFF, 0xFF], 3));
            // The touch encoders of its segment answer the request for address claim.
            Assert.NotNull(adapter.MessageQueue.Wait(2000));
            adapter.Dispose();
        }
    }
}
