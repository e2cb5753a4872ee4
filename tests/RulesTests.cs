/*
 * Checks the J1939 encoding rules with xUnit facts: NAME fields, byte order and comparison; PGN
 * decoding from identifiers and three-byte arrays; identifier building and its checks; transport
 * and config frame layouts; and parsing of acknowledgement, status and clear-to-send messages.
 * Each fact builds its own values, so no state is shared and order doesn't matter.
 */
using MelveNix.src;
using MelveNix.src.CanAPI;
using MelveNix.src.j1939;
using MelveNix.src.j1939.CanID;
using MelveNix.src.j1939.DataFrame;
using MelveNix.src.j1939.Messages;
using Xunit;
using static MelveNix.src.j1939.J1939StandardPGN;

namespace MelveNix.Tests;

/// <summary>The J1939 rules that the jobs rest on: NAME, PGN, identifiers, frames and messages.</summary>
public class RulesTests
{
    /// <summary>
    /// Parsing facts build their input here, so an identifier and payload reach each message class
    /// wrapped first in a CanFrame, with the third argument always true.
    /// </summary>
    private static J1939Message Message(uint canID, params byte[] data) => new(new CanFrame(canID, data, true));

    [Fact]
    public void NameFieldsBytesAndOrdering()
    {
        // Identity number 5, manufacturer code 294, function 60, arbitrary address capable.
        Name name = new(0x80003C0024C00005);
        // The low 32 bits are 0x24C00005, and shifting them right by 21 leaves 0x126, which is
        // 294; the function sits in byte 5 (0x3C) and the top bit gives arbitrary address capable.
        Assert.Equal(294, name.ManufacturerCode);
        Assert.Equal(60, name.Function);
        Assert.Equal(1, name.ArbitraryAddressCapable);
        // Bytes come out least significant first, the reverse of the hex literal.
        Assert.Equal(new byte[] { 0x05, 0x00, 0xC0, 0x24, 0x00, 0x3C, 0x00, 0x80 }, name.GetBytes());
        // Identifier 0x18EEFF80 has PF 0xEE, destination 0xFF and source 0x80; the claim payload
        // parses back to an equal NAME.
        Assert.Equal(name, new AddressClaimMsg(Message(0x18EEFF80, name.GetBytes())).Name);
        Assert.Equal("80003C0024C00005", name.ToString());

        // Ordering and equality follow the numeric value; the dictionary lookup also needs equal
        // NAMEs to hash alike.
        Assert.True(new Name(1) < new Name(2));
        Assert.True(new Name(2) > new Name(1));
        Assert.True(new Name(7) == new Name(7) && new Name(7) != new Name(8));
        Assert.Equal(1, new Dictionary<Name, int> { [new Name(7)] = 1 }[new Name(7)]);
    }

    [Fact]
    public void PgnFromIdentifierAndBytes()
    {
        // From 0x18FEDA80: DP 0, PF 0xFE, PS 0xDA. Because PF is at least 240, PS is a group
        // extension and stays in the value 0xFEDA.
        PGN fromIdentifier = Message(0x18FEDA80).PGN;
        Assert.Equal((0, 0xFE, 0xDA, 0xFEDAu), (fromIdentifier.DP, fromIdentifier.PF, fromIdentifier.PS, fromIdentifier.V));
        Assert.Equal(SoftwareIdPGN, fromIdentifier);

        // The array is least significant first, so 0x00 is PS, 0x33 is PF and 0x01 is DP.
        PGN fromBytes = new(new byte[] { 0x00, 0x33, 0x01 });
        Assert.Equal((1, 0x33, 0x00), (fromBytes.DP, fromBytes.PF, fromBytes.PS));
        Assert.Equal(TransportPGN, fromBytes);
        Assert.Equal(new byte[] { 0x00, 0x33, 0x01 }, TransportPGN.ToByte());
        // Only three bytes are accepted.
        Assert.Throws<ArgumentException>(() => new PGN(new byte[] { 0x00, 0x33 }));
    }

    [Fact]
    public void CanIdentifierAndItsChecks()
    {
        // 0x18EF8010 is priority 6, PF 0xEF, destination 0x80 and source 0x10, so the first
        // argument is the source and the second the destination.
        Assert.Equal(0x18EF8010u, new ConfigID(0x10, 0x80).Get());
        // The third argument sets priority 3, which gives a leading 0x0C.
        Assert.Equal(0x0CEC8010u, new TransportPortocolManagementID(0x10, 0x80, 3).Get());
        Assert.Throws<ArgumentException>(() => new J1939CanID(8));
        Assert.Throws<InvalidOperationException>(() => new J1939CanID().Get());
        Assert.Throws<ArgumentException>(() => new CustomPDU1ID(0x10, 0x80, 0, 0xF0));
    }

    [Fact]
    public void RequestToSendLayoutAndRefusals()
    {
        TPCMRequestToSendFrame frame = new(0x10, 0x80, 20, TransportPGN);
        // Control byte 16, size 20 split into 20 and 0, packets ceil(20/7)=3, a limit of 255 per
        // clear-to-send, then the PGN bytes.
        Assert.Equal(new byte[] { 16, 20, 0, 3, 255, 0x00, 0x33, 0x01 }, frame.Data);
        Assert.Throws<ArgumentException>(() => new TPCMRequestToSendFrame(0x10, 0x80, 8, TransportPGN));
        // 8 bytes or fewer are refused, and so is anything above 1785, which is 255 packets of 7
        // bytes.
        Assert.Throws<ArgumentException>(() => new TPCMRequestToSendFrame(0x10, 0x80, 1786, TransportPGN));
        Assert.Throws<ArgumentException>(() => new TPCMRequestToSendFrame(0x10, 0x80, 20, ConfigPGN, 1));
        Assert.Throws<ArgumentException>(() => new TPCMRequestToSendFrame(0x10, 0x80, 20, new PGN(0, 1, 0x33, 0x80)));
    }

    [Fact]
    public void DataTransferSequenceAndPadding()
    {
        // Sequence number first, then up to 7 data bytes, with unused bytes padded with 0xFF.
        Assert.Equal(new byte[] { 2, 1, 2, 3, 0xFF, 0xFF, 0xFF, 0xFF }, new TPCMDataTransferFrame(0x10, 0x80, 2, [1, 2, 3]).Data);
        Assert.Throws<ArgumentException>(() => new TPCMDataTransferFrame(0x10, 0x80, 0, [1]));
        Assert.Throws<ArgumentException>(() => new TPCMDataTransferFrame(0x10, 0x80, 1, new byte[8]));
        // A data-transfer payload shorter than 8 bytes fails to parse.
        Assert.Throws<System.IO.InvalidDataException>(() => new TPCM_DataMsg(Message(0x18EBFF80, 0, 1, 2)));
    }

    [Fact]
    public void ConfigFrameLayouts()
    {
        LiveUpdateFrame update = new(0x10, 0x80, UpdateComponent.Project, 0x012345, TransportPGN);
        // Command 0x55, component 0x03, value 0x012345 in three bytes least significant first,
        // then the PGN.
        Assert.Equal(new byte[] { 0x55, 0x03, 0x45, 0x23, 0x01, 0x00, 0x33, 0x01 }, update.Data);
        Assert.Equal(0x18EF8010u, update.CanID.Get());
        Assert.Equal(new byte[] { (byte)ConfigCommands.ScreenCommand, 0x01, 7 }, new ScreenFrame(0x10, 0x80, 7).Data);
        Assert.Equal(new byte[] { 0x44 }, new RestartFrame(0x10, 0x80).Data);
    }

    [Fact]
    public void AcknowledgementParsingAndRefusal()
    {
        // Control 0 is a positive acknowledgement of group function 0x44, and the last three bytes
        // decode to ConfigPGN.
        J1939Message restartAck = Message(0x18E8FF80, 0, 0x44, 0xFF, 0xFF, 0xFF, 0x00, 0xEF, 0x00);
        AckMsg ack = new(restartAck);
        Assert.Equal((AckCode.PositiveAck, (byte)0x44, ConfigPGN), (ack.AckCode, ack.GroupFunction, ack.AckPgn));
        Assert.True(AckMsg.GetChecker(0x80, ConfigPGN, 0x44).CheckFormat(restartAck));
        // The checker also matches the group function, so 0x55 fails against the 0x44
        // acknowledgement.
        Assert.False(AckMsg.GetChecker(0x80, ConfigPGN, 0x55).CheckFormat(restartAck));
        Assert.Throws<NotSupportedException>(() => new AckMsg(Message(0x18E8FF80, 9, 0x44, 0xFF, 0xFF, 0xFF, 0x00, 0xEF, 0x00)));
    }

    [Fact]
    public void LiveUpdateStatusParsingAndRefusals()
    {
        ComponentStatusMsg progress = new(Message(0x19331080, 0x03, 0x03, 0x30, 50, 0, 0, 0));
        Assert.Equal((UpdateComponent.Project, ComponentStatus.Progress, 50u), (progress.ComponentType, progress.ComponentStatus, progress.progress));
        // Progress is capped at 100, so 101 is refused.
        Assert.Throws<ArgumentException>(() => new ComponentStatusMsg(Message(0x19331080, 0x03, 0x03, 0x30, 101, 0, 0, 0)));
        Assert.Equal(ComponentStatusCode.InvalidFile, new ComponentStatusMsg(Message(0x19331080, 0x03, 0x03, 0xF1, 0x05, 0x00, 0x02, 0x00)).ComponentStatusCode);
        Assert.Throws<NotSupportedException>(() => new ComponentStatusMsg(Message(0x19331080, 0x03, 0x03, 0xF1, 0x09, 0x00, 0x02, 0x00)));

        // A leading 0x01 selects download status; a leading 0x02 is refused here.
        Assert.Equal(DownloadStatus.Overflow, new DownloadStatusMsg(Message(0x19331080, 0x01, 3)).DownloadStatus);
        Assert.Throws<NotSupportedException>(() => new DownloadStatusMsg(Message(0x19331080, 0x01, 9)));
        Assert.Throws<ArgumentException>(() => new DownloadStatusMsg(Message(0x19331080, 0x02, 0)));
    }

    [Fact]
    public void ClearToSendParsingAndRefusals()
    {
        TPCMClearToSendCTSMsg cts = new(Message(0x18EC1080, 17, 3, 1, 0xFF, 0xFF, 0x00, 0x33, 0x01), TransportPGN);
        Assert.Equal((3, 1), (cts.NumPacketsToSend, cts.NextPacketToSend));
        // Assert.Throws needs the exact type, so a next packet of 0 must raise a plain Exception.
        Assert.Throws<Exception>(() => new TPCMClearToSendCTSMsg(Message(0x18EC1080, 17, 3, 0, 0xFF, 0xFF, 0x00, 0x33, 0x01), TransportPGN));
        // The PGN carried in the frame must match the expected one.
        Assert.Throws<ArgumentException>(() => new TPCMClearToSendCTSMsg(Message(0x18EC1080, 17, 3, 1, 0xFF, 0xFF, 0x00, 0xEF, 0x00), TransportPGN));
    }
}
