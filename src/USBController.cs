/*
 * Builds command frames for a device, exchanges them over a stream and checks the replies; a
 * separate text box caps its input by Shift-JIS byte count. A frame is the eight-byte Header, a
 * two-byte little-endian total length, a two-byte command id, optional argument bytes and a
 * two-byte CRC over everything before it. The MakeCommand* helpers pack arguments and call
 * MakeCommand. USBController.Send writes the frame, reads the reply and passes it to
 * CheckResponse, which validates the reply and copies out its payload.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WpfOPA
{
    /// <summary>
    /// Text box that keeps its text within MaxByte bytes when encoded as Shift-JIS, where ASCII
    /// takes one byte and kana or kanji take two.
    /// </summary>
    class ByteLimitTextBox : TextBox
    {
        /// <summary>
        /// The default of 0 means an empty box already counts as full, so every typed input is
        /// rejected.
        /// </summary>
        public static readonly DependencyProperty MaxByteProperty =
        DependencyProperty.Register("MaxByte", typeof(int), typeof(ByteLimitTextBox), new PropertyMetadata(0));
        public int MaxByte
        {
            get { return (int)GetValue(MaxByteProperty); }
            set { SetValue(MaxByteProperty, value); }
        }
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);
            // The check uses the text as it stands before the incoming character is added.
            var en = Encoding.GetEncoding("shift-jis");
            if (en.GetByteCount(Text) >= MaxByte)
            {
                // Keeps the longest prefix whose encoding fits MaxByte; with MaxByte 4 and "aあい"
                // (1, 2 and 2 bytes) the prefixes measure 1, 3 and 5 bytes, so "aあ" remains.
                string textData = new string(Text.TakeWhile((c, i) => en.GetByteCount(Text.Substring(0, i + 1)) <= MaxByte).ToArray());
                Text = textData;
                // Puts the caret after the last character with nothing selected.
                Select(Text.Length, 0);
                // Marking the event handled stops the pending input from being inserted.
                e.Handled = true;
            }
        }
    }
    
    /// <summary>
    /// Static helpers that lay out request frames and validate reply frames; it holds no state.
    /// </summary>
    public class USBCommand
    {
        /// <summary>
        /// Each id is written into the frame's two-byte command field, low byte first.
        /// </summary>
        public enum Command : ushort
        {
            OPM_CMD_VERSION         = 0x72,
            OPM_CMD_SET_DATETIME    = 0x9A,
            OPM_CMD_GET_DATETIME    = 0x9B,
            OPM_CMD_ERASE_RECORD    = 0x3f4,

            OPM_CMD_SF_READ         = 0x07d1,
            OPM_CMD_SF_WRITE        = 0x07d2,
            OPM_CMD_SF_ERASE        = 0x07d3,
            OPM_CMD_SF_ERASE_ALL    = 0x07d4,
            OPM_CMD_SF_READ_SERIAL_NUM = 0x07d5,
            OPM_CMD_SF_WRITE_SERIAL_NUM = 0x07d6,
            OPM_CMD_SF_READ_LANG        = 0x07d7,
            OPM_CMD_SF_WRITE_LANG       = 0x07d8,
            OPM_CMD_SF_READ_WASHER_SERIAL_NUM   = 0x07d9,
            OPM_CMD_SF_WRITE_WASHER_SERIAL_NUM  = 0x07da,
            OPM_CMD_SF_READ_RECORD_NUM          = 0x07db,
            OPM_CMD_SF_READ_RECORD              = 0x07dc,
        }

        public const int HEADER_SIZE = 8;
        /// <summary>
        /// Every request starts with these eight bytes, and CheckResponse rejects any reply that
        /// does not start with them.
        /// </summary>
        public static readonly byte[] Header = { 0xAA, 0xA5, 0x5A, 0x55, 0x00, 0x00, 0x00, 0x00 };
        public const int CRC_SIZE = 2;
        public const int LEN_SIZE = 2;
        public const int CMDID_SIZE = 2;

        /// <summary>
        /// 8 + 2 + 2 + 2 = 14 bytes, the size of a frame with no argument and the smallest reply
        /// accepted.
        /// </summary>
        public const int CMD_SIZE = HEADER_SIZE + LEN_SIZE + CMDID_SIZE + CRC_SIZE;

        /// <summary>
        /// Little-endian: 0x07d1 is stored as 0xd1 then 0x07.
        /// </summary>
        private static void SetInt16(byte[] buff, int pos, ushort value)
        {
            buff[pos++] = (byte)(value & 0x00FF);
            buff[pos] = (byte)((value >> 8) & 0x00FF);
        }
        /// <summary>
        /// Little-endian, least significant byte first, four bytes from pos.
        /// </summary>
        private static void SetInt32(byte[] buff, int pos, uint value)
        {
            buff[pos++] = (byte)(value & 0x000000FF);
            buff[pos++] = (byte)((value >> 8) & 0x000000FF);
            buff[pos++] = (byte)((value >> 16) & 0x000000FF);
            buff[pos] = (byte)((value >> 24) & 0x000000FF);
        }

        /// <summary>
        /// Inverse of SetInt16; public because USBController reads the reply's length field with
        /// it.
        /// </summary>
        public static UInt16 GetInt16(byte[] buff, int pos)
        {
            return (UInt16)(buff[pos] | buff[pos+1]<<8);
        }
        private static UInt32 GetInt32(byte[] buff, int pos)
        {
            return (UInt32)(buff[pos+0] | buff[pos+1]<<8 | buff[pos+2]<<16 | buff[pos+3]<<24);
        }
        
        /// <summary>
        /// With no argument the frame is 14 bytes and its length field is 14; an 8-byte argument
        /// gives 22. A null argument and an empty one give the same frame.
        /// </summary>
        public static byte[] MakeCommand(Command cmd, byte[] arg = null)
        {
            byte[] data = null;
            if (arg == null)
            {
                data = new byte[CMD_SIZE];
            }
            else
            {
                data = new byte[CMD_SIZE + arg.Length];
            }
            Array.Copy(Header, data, Header.Length);

            // The length counts the whole frame, header and CRC included; the ushort cast keeps
            // only the low 16 bits.
            SetInt16(data, HEADER_SIZE, (ushort)data.Length);
            SetInt16(data, HEADER_SIZE+LEN_SIZE , (ushort)cmd);

            if (arg != null && arg.Length > 0)
            {
                Array.Copy(arg, 0, data, HEADER_SIZE + LEN_SIZE + CMDID_SIZE, arg.Length);
            }
            // The CRC covers every byte but the last two, which then receive it, low byte first.
            ushort crc = CRC.Calc(data, 0, data.Length - CRC_SIZE, 0, 0);
            SetInt16(data, data.Length - CRC_SIZE, crc);
            
            return data;
        }

        /// <summary>
        /// Returns "success." only when the length, header, length field and CRC all match, checked
        /// in that order, with the first failure's message returned. Pass a non-null data to ask
        /// for the payload: it is replaced by a new array of len - 14 bytes copied from offset 12,
        /// so a 22-byte reply yields 8 bytes. If data is null or the reply has no payload, data is
        /// left as it was.
        /// </summary>
        public static string CheckResponse(byte[] response, int len, ref byte[] data)
        {
            // Checked first so the header and length-field reads below stay inside the buffer.
            if (len < CMD_SIZE)
            {
                return ("length error.");
            }
            for (int i = 0; i<Header.Length; i++)
            {
                if (response[i] != Header[i])
                {
                    return ("header error.");
                }
            }

            if (GetInt16(response, HEADER_SIZE) != len)
            {
                return ("length error.");
            }
            ushort crc = CRC.Calc(response, 0, len - CRC_SIZE, 0, 0);
            if (GetInt16(response, len - CRC_SIZE) != crc)
            {
                return ("crc error.");
            }
            if (data != null && len > CMD_SIZE)
            {
                data = new byte[len - CMD_SIZE];
                Array.Copy(response, HEADER_SIZE + LEN_SIZE + CMDID_SIZE, data, 0, data.Length);
            }
            return ("success.");
         }

        public static byte[] MakeCommandVersion()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_VERSION);
        }
        /// <summary>
        /// Payload is eight bytes: one byte each for second, minute, hour, day, month and weekday,
        /// then the year little-endian in bytes 6 and 7.
        /// </summary>
        public static byte[] MakeCommandSetDateTime(byte sec, byte min, byte hour, byte day, byte month, byte week, ushort year)
        {
            byte[] param = new byte[8];
            param[0] = sec;
            param[1] = min;
            param[2] = hour;
            param[3] = day;
            param[4] = month;
            param[5] = week;
            SetInt16(param, 6, year);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SET_DATETIME, param);
        }
        public static byte[] MakeCommandGetDateTime()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_GET_DATETIME);
        }
        public static byte[] MakeCommandEraseRecord()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_ERASE_RECORD);
        }
        /// <summary>
        /// Payload is the address then the size, four little-endian bytes each.
        /// </summary>
        public static byte[] MakeCommandSFRead(uint addr, uint size)
        {
            byte[] param = new byte[8];
            SetInt32(param, 0, addr);
            SetInt32(param, 4, size);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_READ, param);
        }
        /// <summary>
        /// Payload is the four-byte address followed by the data bytes unchanged.
        /// </summary>
        public static byte[] MakeCommandSFWrite(uint addr, byte[] data)
        {
            byte[] param = new byte[4 + data.Length];
            SetInt32(param, 0, addr);
            Array.Copy(data, 0, param, 4, data.Length);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_WRITE, param);
        }
        public static byte[] MakeCommandSFErase(uint addr)
        {
            byte[] param = new byte[4];
            SetInt32(param, 0, addr);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_ERASE, param);
        }
        public static byte[] MakeCommandSFEraseAll()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_ERASE_ALL);
        }
        public static byte[] MakeCommandSFReadSerialNumber()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_READ_SERIAL_NUM);
        }
        /// <summary>
        /// The number bytes are the whole payload; a null number gives a 14-byte frame.
        /// </summary>
        public static byte[] MakeCommandSFWriteSerialNumber(byte[] number)
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_WRITE_SERIAL_NUM, number);
        }
        public static byte[] MakeCommandSFReadLang()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_READ_LANG);
        }
        public static byte[] MakeCommandSFWriteLang(byte lang)
        {
            byte[] param = new byte[1];
            param[0] = lang;
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_WRITE_LANG, param);
        }
        public static byte[] MakeCommandSFReadWasherSerialNumber(uint index)
        {
            byte[] param = new byte[4];
            SetInt32(param, 0, index);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_READ_WASHER_SERIAL_NUM, param);
        }
        /// <summary>
        /// Payload is the four-byte index followed by the number bytes.
        /// </summary>
        public static byte[] MakeCommandSFWriteWasherSerialNumber(uint index, byte[] number)
        {
            byte[] param = new byte[4 + number.Length];
            SetInt32(param, 0, index);
            Array.Copy(number, 0, param, 4, number.Length);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_WRITE_WASHER_SERIAL_NUM, param);
        }

        public static byte[] MakeCommandSFReadRecordNum()
        {
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_READ_RECORD_NUM);
        }
        public static byte[] MakeCommandSFReadRecord(uint index)
        {
            byte[] param = new byte[4];
            SetInt32(param, 0, index);
            return USBCommand.MakeCommand(USBCommand.Command.OPM_CMD_SF_READ_RECORD, param);
        }
    }

    /// <summary>
    /// Sends USBCommand frames to the device over a stream (the serial port's BaseStream) and
    /// reads its replies.
    /// </summary>
    public class USBController
    {
        private readonly Stream stream;

        /// <summary>
        /// The stream is not opened or closed here; the caller owns it.
        /// </summary>
        public USBController(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Writes the frame, reads the reply's header and length field, then the rest of the reply
        /// up to that length, and returns the result of USBCommand.CheckResponse.
        /// </summary>
        public string Send(byte[] command, ref byte[] data)
        {
            stream.Write(command, 0, command.Length);
            byte[] head = new byte[USBCommand.HEADER_SIZE + USBCommand.LEN_SIZE];
            // The first 12 bytes come in first because the length field they hold says how many
            // bytes remain.
            Read(head, 0, head.Length);
            int length = USBCommand.GetInt16(head, USBCommand.HEADER_SIZE);
            // Math.Max keeps room for the header when the reported length is under 12; a length of
            // 5 gives a 12-byte buffer, no further read, and "length error." from CheckResponse.
            byte[] response = new byte[Math.Max(length, head.Length)];
            Array.Copy(head, response, head.Length);
            // Blocks until the reported length has arrived, or throws EndOfStreamException if the
            // stream ends first.
            Read(response, head.Length, response.Length - head.Length);
            return USBCommand.CheckResponse(response, length, ref data);
        }

        /// <summary>
        /// A read may return fewer bytes than asked for, so it is repeated until count bytes are in.
        /// </summary>
        private void Read(byte[] buff, int pos, int count)
        {
            while (count > 0)
            {
                int read = stream.Read(buff, pos, count);
                // Stream.Read returns 0 only at end of stream, so throwing here keeps the loop
                // from spinning forever.
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                pos += read;
                count -= read;
            }
        }
    }
}
