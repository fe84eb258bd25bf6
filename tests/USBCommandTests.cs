using System;
using System.Linq;
using System.Text;
using WpfOPA;
using Xunit;

public class USBCommandTests
{
    [Fact]
    public void CrcIsXmodemCheckValue()
    {
        Assert.Equal(0x31C3, CRC.Calc(Encoding.ASCII.GetBytes("123456789"), 0, 9, 0, 0));
    }

    [Fact]
    public void SFReadFrameHasHeaderLengthIdArgumentsAndCrc()
    {
        byte[] frame = USBCommand.MakeCommandSFRead(0x12345678, 0x100);
        Assert.Equal(new byte[] {
            0xAA, 0xA5, 0x5A, 0x55, 0x00, 0x00, 0x00, 0x00,
            22, 0,
            0xD1, 0x07,
            0x78, 0x56, 0x34, 0x12,
            0x00, 0x01, 0x00, 0x00 }, frame[..^2]);
        Assert.Equal(CRC.Calc(frame, 0, 20, 0, 0), USBCommand.GetInt16(frame, 20));
    }

    [Fact]
    public void CheckResponseAcceptsGoodReplyAndCopiesPayload()
    {
        byte[] reply = USBCommand.MakeCommandSFWriteLang(7);
        byte[] data = new byte[0];
        Assert.Equal("success.", USBCommand.CheckResponse(reply, reply.Length, ref data));
        Assert.Equal(new byte[] { 7 }, data);

        byte[] none = null;
        Assert.Equal("success.", USBCommand.CheckResponse(reply, reply.Length, ref none));
        Assert.Null(none);
    }

    [Fact]
    public void CheckResponseReportsEachFailureInOrder()
    {
        byte[] reply = USBCommand.MakeCommandSFWriteLang(7);
        byte[] data = null;
        Assert.Equal("length error.", USBCommand.CheckResponse(reply, 13, ref data));

        byte[] badHeader = (byte[])reply.Clone();
        badHeader[3] = 0;
        Assert.Equal("header error.", USBCommand.CheckResponse(badHeader, badHeader.Length, ref data));

        Assert.Equal("length error.", USBCommand.CheckResponse(reply, reply.Length - 1, ref data));

        byte[] changed = (byte[])reply.Clone();
        changed[12] ^= 0x01;
        Assert.Equal("crc error.", USBCommand.CheckResponse(changed, changed.Length, ref data));
    }

    [Fact]
    public void EachBuilderSendsItsOwnCommandIdAndIdsAreUnique()
    {
        var frames = new (USBCommand.Command, byte[])[] {
            (USBCommand.Command.OPM_CMD_VERSION, USBCommand.MakeCommandVersion()),
            (USBCommand.Command.OPM_CMD_SET_DATETIME, USBCommand.MakeCommandSetDateTime(0, 0, 0, 1, 1, 0, 2026)),
            (USBCommand.Command.OPM_CMD_GET_DATETIME, USBCommand.MakeCommandGetDateTime()),
            (USBCommand.Command.OPM_CMD_ERASE_RECORD, USBCommand.MakeCommandEraseRecord()),
            (USBCommand.Command.OPM_CMD_SF_READ, USBCommand.MakeCommandSFRead(0, 256)),
            (USBCommand.Command.OPM_CMD_SF_WRITE, USBCommand.MakeCommandSFWrite(0, new byte[] { 1 })),
            (USBCommand.Command.OPM_CMD_SF_ERASE, USBCommand.MakeCommandSFErase(0)),
            (USBCommand.Command.OPM_CMD_SF_ERASE_ALL, USBCommand.MakeCommandSFEraseAll()),
            (USBCommand.Command.OPM_CMD_SF_READ_SERIAL_NUM, USBCommand.MakeCommandSFReadSerialNumber()),
            (USBCommand.Command.OPM_CMD_SF_WRITE_SERIAL_NUM, USBCommand.MakeCommandSFWriteSerialNumber(new byte[] { 1 })),
            (USBCommand.Command.OPM_CMD_SF_READ_LANG, USBCommand.MakeCommandSFReadLang()),
            (USBCommand.Command.OPM_CMD_SF_WRITE_LANG, USBCommand.MakeCommandSFWriteLang(0)),
            (USBCommand.Command.OPM_CMD_SF_READ_WASHER_SERIAL_NUM, USBCommand.MakeCommandSFReadWasherSerialNumber(0)),
            (USBCommand.Command.OPM_CMD_SF_WRITE_WASHER_SERIAL_NUM, USBCommand.MakeCommandSFWriteWasherSerialNumber(0, new byte[] { 1 })),
            (USBCommand.Command.OPM_CMD_SF_READ_RECORD_NUM, USBCommand.MakeCommandSFReadRecordNum()),
            (USBCommand.Command.OPM_CMD_SF_READ_RECORD, USBCommand.MakeCommandSFReadRecord(0)),
        };
        foreach (var (cmd, frame) in frames)
        {
            Assert.Equal((ushort)cmd, USBCommand.GetInt16(frame, 10));
        }
        var values = Enum.GetValues<USBCommand.Command>();
        Assert.Equal(values.Length, values.Distinct().Count());
    }
}
