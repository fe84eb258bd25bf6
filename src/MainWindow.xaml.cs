using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace WpfOPA
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// FlashRead reads one page of the serial flash.
        /// </summary>
        private const uint FLASH_PAGE_SIZE = 256;
        private static readonly Encoding ShiftJis = Encoding.GetEncoding("shift-jis");
        private SerialPort port;
        private USBController controller;

        public MainWindow()
        {
            InitializeComponent();
            PortList.ItemsSource = SerialPort.GetPortNames();
        }

        /// <summary>
        /// Makes the command, sends it and adds one line to the log: the command's name, the
        /// result of the check and the payload in hex. A wrong entry or an I/O error adds its
        /// message instead. Returns the payload, or null when the exchange failed.
        /// </summary>
        private byte[] Exchange(Func<byte[]> makeCommand)
        {
            try
            {
                byte[] command = makeCommand();
                if (controller == null)
                {
                    throw new InvalidOperationException("No port is chosen.");
                }
                byte[] data = new byte[0];
                string result = controller.Send(command, ref data);
                var cmd = (USBCommand.Command)USBCommand.GetInt16(command, USBCommand.HEADER_SIZE + USBCommand.LEN_SIZE);
                string line = cmd + ": " + result + " " + Hex(data);
                if (cmd == USBCommand.Command.OPM_CMD_VERSION)
                {
                    line += " " + Encoding.ASCII.GetString(data).TrimEnd('\0');
                }
                AddLog(line);
                return result == "success." ? data : null;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException
                || ex is UnauthorizedAccessException || ex is IOException || ex is TimeoutException)
            {
                AddLog(ex.Message);
                return null;
            }
        }

        private void AddLog(string line)
        {
            Log.AppendText(line + Environment.NewLine);
            Log.ScrollToEnd();
        }

        private static string Hex(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        private void PortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Exchange(() =>
            {
                port?.Close();
                controller = null;
                port = new SerialPort((string)PortList.SelectedItem, 115200) { ReadTimeout = 1000, WriteTimeout = 1000 };
                port.Open();
                controller = new USBController(port.BaseStream);
                return USBCommand.MakeCommandVersion();
            });
        }

        private void MeasurerRead_Click(object sender, RoutedEventArgs e)
        {
            byte[] data = Exchange(USBCommand.MakeCommandSFReadSerialNumber);
            if (data != null)
            {
                MeasurerSN.Text = ShiftJis.GetString(data).TrimEnd('\0');
            }
        }

        private void MeasurerWrite_Click(object sender, RoutedEventArgs e)
        {
            Exchange(() => USBCommand.MakeCommandSFWriteSerialNumber(ShiftJis.GetBytes(MeasurerSN.Text)));
        }

        private void WasherRead_Click(object sender, RoutedEventArgs e)
        {
            byte[] data = Exchange(() => USBCommand.MakeCommandSFReadWasherSerialNumber(uint.Parse(WasherIndex.Text)));
            if (data != null)
            {
                WasherSN.Text = ShiftJis.GetString(data).TrimEnd('\0');
            }
        }

        private void WasherWrite_Click(object sender, RoutedEventArgs e)
        {
            Exchange(() => USBCommand.MakeCommandSFWriteWasherSerialNumber(uint.Parse(WasherIndex.Text), ShiftJis.GetBytes(WasherSN.Text)));
        }

        private void ParaRead_Click(object sender, RoutedEventArgs e)
        {
            byte[] lang = Exchange(USBCommand.MakeCommandSFReadLang);
            if (lang != null)
            {
                LanguageList.SelectedIndex = lang[0];
            }
            // sec, min, hour, day, month, weekday, then the year at 6.
            byte[] time = Exchange(USBCommand.MakeCommandGetDateTime);
            if (time != null)
            {
                DeviceDate.Text = string.Format("{0:D4}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}",
                    USBCommand.GetInt16(time, 6), time[4], time[3], time[2], time[1], time[0]);
            }
        }

        private void ParaWrite_Click(object sender, RoutedEventArgs e)
        {
            Exchange(() => USBCommand.MakeCommandSFWriteLang(checked((byte)LanguageList.SelectedIndex)));
            DateTime now = DateTime.Now;
            Exchange(() => USBCommand.MakeCommandSetDateTime((byte)now.Second, (byte)now.Minute, (byte)now.Hour,
                (byte)now.Day, (byte)now.Month, (byte)now.DayOfWeek, (ushort)now.Year));
        }

        private void HistGet_Click(object sender, RoutedEventArgs e)
        {
            byte[] count = Exchange(USBCommand.MakeCommandSFReadRecordNum);
            if (count == null)
            {
                return;
            }
            uint total = USBCommand.GetInt16(count, 0);
            var records = new StringBuilder();
            for (uint i = 0; i < total; i++)
            {
                byte[] record = Exchange(() => USBCommand.MakeCommandSFReadRecord(i));
                if (record == null)
                {
                    break;
                }
                records.AppendLine(i + ": " + Hex(record));
            }
            HistRecords.Text = records.ToString();
        }

        private void HistErase_Click(object sender, RoutedEventArgs e)
        {
            Exchange(USBCommand.MakeCommandEraseRecord);
        }

        private uint FlashAddressValue()
        {
            return uint.Parse(FlashAddress.Text, NumberStyles.HexNumber);
        }

        private void FlashRead_Click(object sender, RoutedEventArgs e)
        {
            byte[] data = Exchange(() => USBCommand.MakeCommandSFRead(FlashAddressValue(), FLASH_PAGE_SIZE));
            if (data != null)
            {
                FlashData.Text = Hex(data);
            }
        }

        private void FlashWrite_Click(object sender, RoutedEventArgs e)
        {
            Exchange(() => USBCommand.MakeCommandSFWrite(FlashAddressValue(),
                FlashData.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray()));
        }

        private void FlashSectorErase_Click(object sender, RoutedEventArgs e)
        {
            Exchange(() => USBCommand.MakeCommandSFErase(FlashAddressValue()));
        }

        private void FlashEraseAll_Click(object sender, RoutedEventArgs e)
        {
            Exchange(USBCommand.MakeCommandSFEraseAll);
        }
    }
}
