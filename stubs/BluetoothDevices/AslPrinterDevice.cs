// Stand-in for an ASL label printer reached over Bluetooth: understands the commands the
// library's AslPrinter sends, answers each in one write once it is complete, and prints to a
// paper file: text lines in code page 437, underlined text between '_', barcodes as
// "[Barcode: data]".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BluetoothDevices
{
    /// <summary>
    /// The settings a printer keeps, in RAM and in flash.
    /// </summary>
    public class PrinterSettings
    {
        public int Aux = 1;
        public byte[] Internal = { 8, 0, 0 };
        public int Sleep = 300;
        public int PrintOffset = 0;
        public int LabelOffset = 10;
        public int LabelLength = 400;
        public int PerforationOffset = 20;
        public int BlackMarkLength = 3;

        public PrinterSettings Copy()
        {
            PrinterSettings copy = (PrinterSettings)MemberwiseClone();
            copy.Internal = (byte[])Internal.Clone();
            return copy;
        }
    }

    public class AslPrinterDevice
    {
        private const byte ESC = 0x1B;
        private const byte GS = 0x1D;
        private const byte ACK = 0x06;

        private static readonly Encoding CodePage437;

        private readonly string _Paper;
        private readonly List<byte> _Pending = new List<byte>();
        private readonly StringBuilder _Line = new StringBuilder();
        private bool _Underlined = false;

        public PrinterSettings Settings = new PrinterSettings();
        public PrinterSettings Flash;
        public string Serial = "ASL0815";
        public byte[] Firmware = { 3, 120 };
        public string SerialFormat = "";
        public int BarcodeHeight = 0;

        static AslPrinterDevice()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            CodePage437 = Encoding.GetEncoding(437);
        }

        /// <summary>
        /// Settings as name=value: aux, internal, sleep, serial, firmware (e.g. 3.120).
        /// </summary>
        public AslPrinterDevice(string paper, string[] settings)
        {
            _Paper = paper;
            foreach (string[] setting in settings.Select(s => s.Split('=')))
            {
                switch (setting[0])
                {
                    case "aux": Settings.Aux = int.Parse(setting[1]); break;
                    case "internal": Settings.Internal[0] = byte.Parse(setting[1]); break;
                    case "sleep": Settings.Sleep = int.Parse(setting[1]); break;
                    case "serial": Serial = setting[1]; break;
                    case "firmware": Firmware = setting[1].Split('.').Select(byte.Parse).ToArray(); break;
                }
            }
            Flash = Settings.Copy();
        }

        /// <summary>
        /// Takes received bytes; returns the answers of the commands they complete.
        /// </summary>
        public byte[] Receive(byte[] data, int count)
        {
            lock (this)
            {
                List<byte> answers = new List<byte>();
                _Pending.AddRange(data.Take(count));
                int used;
                while (_Pending.Count > 0 && (used = Execute(answers)) > 0)
                {
                    _Pending.RemoveRange(0, used);
                }
                return answers.ToArray();
            }
        }

        private static byte[] Word(int value)
        {
            return new byte[] { (byte)(value & 0xFF), (byte)(value >> 8) };
        }

        /// <summary>
        /// Carries out the command at the start of the pending bytes; returns its length, 0 while
        /// it is incomplete.
        /// </summary>
        private int Execute(List<byte> answers)
        {
            List<byte> p = _Pending;
            if (p[0] == ESC || p[0] == GS)
            {
                if (p.Count < 2 || (p[1] != '@' && p[1] != '\f' && p.Count < 3))
                {
                    return 0;
                }
                return p[0] == ESC ? Escape(p, answers) : Group(p, answers);
            }
            if (p[0] == '\n')
            {
                File.AppendAllText(_Paper, _Line + (_Underlined ? "_" : "") + Environment.NewLine);
                _Line.Clear().Append(_Underlined ? "_" : "");
            }
            else if (p[0] != '\r')
            {
                _Line.Append(CodePage437.GetString(new[] { p[0] }));
            }
            return 1;
        }

        private int Escape(List<byte> p, List<byte> answers)
        {
            if (p[1] == '@')
            {
                Underline(false);
                return 2;
            }
            if (p[1] == '-')
            {
                Underline((p[2] & 1) == 1);
                return 3;
            }
            if (p[1] != 'X')
            {
                return 2;
            }
            switch (p[2])
            {
                case 4:
                    // baud,parity,bits,stop: digits, a letter, a digit, a digit.
                    string text = Encoding.ASCII.GetString(p.Skip(3).ToArray());
                    int end = text.IndexOf(',');
                    end = end < 0 ? -1 : text.IndexOf(',', end + 1);
                    end = end < 0 ? -1 : text.IndexOf(',', end + 1);
                    if (end < 0 || text.Length < end + 2)
                    {
                        return 0;
                    }
                    SerialFormat = text.Substring(0, end + 2);
                    return 3 + end + 2;
                case 11:
                    if (p.Count < 5)
                    {
                        return 0;
                    }
                    Settings.Sleep = p[3] + 256 * p[4];
                    answers.Add(ACK);
                    return 5;
                case 9:
                case 23:
                    if (p.Count < 4)
                    {
                        return 0;
                    }
                    if (p[2] == 9)
                    {
                        Settings.Internal[0] = p[3];
                    }
                    else
                    {
                        Settings.Aux = p[3];
                    }
                    answers.Add(ACK);
                    return 4;
                case 76:
                    if (p.Count < 11)
                    {
                        return 0;
                    }
                    Settings.PrintOffset = p[3];
                    Settings.LabelOffset = p[4] + 256 * p[5];
                    Settings.LabelLength = p[6] + 256 * p[7];
                    Settings.PerforationOffset = p[8] + 256 * p[9];
                    Settings.BlackMarkLength = p[10];
                    answers.Add(ACK);
                    return 11;
                case 48:
                    Flash = Settings.Copy();
                    answers.Add(ACK);
                    return 3;
                case 77:
                    // Removal position after printing: past the label, at the perforation.
                    answers.AddRange(Word(Settings.LabelLength + Settings.PerforationOffset));
                    return 3;
                default:
                    return 3;
            }
        }

        private int Group(List<byte> p, List<byte> answers)
        {
            switch (p[1])
            {
                case (byte)'I':
                    answers.AddRange(Setting(p[2]));
                    return 3;
                case (byte)'h':
                    BarcodeHeight = p[2];
                    return 3;
                case (byte)'k':
                    int end = p.IndexOf(0xFF, 3);
                    if (end < 0)
                    {
                        return 0;
                    }
                    _Line.Append("[Barcode: " + Encoding.ASCII.GetString(p.Skip(3).Take(end - 3).ToArray()) + "]");
                    answers.Add(ACK);
                    return end + 1;
                case (byte)'\f':
                    // Next label position before printing: the label offset.
                    answers.AddRange(Word(Settings.LabelOffset));
                    return 2;
                default:
                    return 2;
            }
        }

        private byte[] Setting(byte n)
        {
            switch (n)
            {
                case 3: return Firmware;
                case 6: return Encoding.ASCII.GetBytes(Serial).Concat(new byte[] { 0, 0 }).ToArray();
                case 9: return Settings.Internal;
                case 11: return Word(Settings.Sleep);
                case 23: return new[] { (byte)Settings.Aux };
                case 71: return new[] { (byte)Settings.PrintOffset };
                case 72: return Word(Settings.LabelOffset);
                case 73: return Word(Settings.LabelLength);
                case 74: return Word(Settings.PerforationOffset);
                case 75: return new[] { (byte)Settings.BlackMarkLength };
                default: return new byte[0];
            }
        }

        private void Underline(bool on)
        {
            if (on != _Underlined)
            {
                _Line.Append('_');
                _Underlined = on;
            }
        }
    }
}
