using System;
using System.IO;
using System.Text;
using WpfOPA;
using Xunit;

public class USBControllerTests
{
    /// <summary>
    /// Plays the device: keeps what the controller writes and answers with the given reply,
    /// at most three bytes a read.
    /// </summary>
    private class DeviceStream : Stream
    {
        public readonly MemoryStream Received = new MemoryStream();
        private readonly MemoryStream reply;

        public DeviceStream(byte[] reply)
        {
            this.reply = new MemoryStream(reply);
        }

        public override int Read(byte[] buffer, int offset, int count) => reply.Read(buffer, offset, Math.Min(count, 3));
        public override void Write(byte[] buffer, int offset, int count) => Received.Write(buffer, offset, count);
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    [Fact]
    public void SendWritesTheFrameAndReadsAReplyArrivingInPieces()
    {
        byte[] command = USBCommand.MakeCommandVersion();
        var device = new DeviceStream(USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_VERSION, Encoding.ASCII.GetBytes("1.02")));
        byte[] data = new byte[0];

        Assert.Equal("success.", new USBController(device).Send(command, ref data));
        Assert.Equal(command, device.Received.ToArray());
        Assert.Equal("1.02", Encoding.ASCII.GetString(data));
    }

    [Fact]
    public void SendReportsABadReplyAndThrowsWhenTheStreamEnds()
    {
        byte[] reply = USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_VERSION, new byte[] { 1, 2 });
        reply[^1] ^= 0xFF;
        byte[] data = new byte[0];
        Assert.Equal("crc error.", new USBController(new DeviceStream(reply)).Send(USBCommand.MakeCommandVersion(), ref data));

        var cut = new DeviceStream(reply[..^1]);
        Assert.Throws<EndOfStreamException>(() => new USBController(cut).Send(USBCommand.MakeCommandVersion(), ref data));
    }
}
