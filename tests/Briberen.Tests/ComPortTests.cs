/*
 * Drives the printer, the PC link and plain RFCOMM devices end to end against loopback TCP
 * listeners that play the remote side. The radio takes each device's port from the bluetooth file,
 * so every test picks a port before writing that file. Reads on the far side go through
 * ReadExactly, so a missing reply fails after five seconds instead of hanging the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Benning.Bluetooth;
using BluetoothDevices;
using Briberen.Bluetooth;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Xunit;

namespace Briberen.Tests
{
    /// <summary>
    /// The Bluetooth devices reached over the virtual COM port (COM7) or RFCOMM.
    /// </summary>
    public class ComPortTests
    {
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            // Without this timeout a byte that never arrives would block the test forever.
            // ReadExactly also throws if the connection closes early.
            stream.ReadTimeout = 5000;
            stream.ReadExactly(data, 0, count);
            return data;
        }

        [Fact]
        public void PrinterIsSetUpAndPrintsAReceipt()
        {
            Device.Reset();
            // Only a free port number is wanted here. The listener is stopped at once, leaving the
            // port open for another listener to take.
            Device.Listen(out int port).Stop();
            Device.Write("bluetooth", "00A0960C0A51\t540\tASL-Printer\t" + port + "\t-");
            using (DeviceHost host = DeviceHost.Start())
            {
                AslPrinter printer = (AslPrinter)new CeEnvironment().SearchBluetoothDevices().Single();
                AslPrinterDevice device = host.Printer("00A0960C0A51");

                printer.Connect();

                Assert.Equal(new[] { 0, 24, 600 }, new[] { device.Flash.Aux, device.Flash.Internal[0], device.Flash.Sleep });
                Assert.Equal("ASL0815", printer.GetSerial());
                Assert.Equal(3.12f, printer.GetFWVersion().Value, 3);
                printer.SetLabelConfig(2, 300, 452, 20, 4);
                Assert.Equal(new int?[] { 2, 300, 452, 20, 4 }, printer.GetLabelConfig());

                printer.WriteLine("Messung", 20, "Nr. 1", true);
                printer.WriteLine("Kopf", null, null, true);
                printer.SideAlign("Summe", "12,50");
                printer.SideAlign("Messgerät Prüfprotokoll Anlage 7", "12,50");
                printer.WriteBarcode("12345678");
                // A second Connect on an open printer must fail with this message rather than
                // reconnect.
                Assert.Equal("Already connected", Assert.Throws<Exception>(() => printer.Connect()).Message);
                printer.Close();

                // The line is 32 characters wide: "Summe", 22 spaces and "12,50" fill it exactly.
                // The long title already takes all 32 characters, so its amount moves to a line of
                // its own after 27 spaces. The true flag shows as underscores around each text.
                Assert.Equal(new[]
                {
                    "_Messung_" + new string(' ', 13) + "_Nr. 1_",
                    "_Kopf_",
                    "Summe" + new string(' ', 22) + "12,50",
                    "Messgerät Prüfprotokoll Anlage 7",
                    new string(' ', 27) + "12,50",
                    "[Barcode: 12345678]"
                }, File.ReadAllLines(Path.Combine(Device.Folder, "00A0960C0A51.txt")));
                // Nothing may leave a file called COM7 in the working folder.
                Assert.False(File.Exists("COM7"));
            }
        }

        [Fact]
        public void PcLinkSaysHelloAndHonoursFlowControl()
        {
            Device.Reset();
            TcpListener pc = Device.Listen(out int port);
            Device.Write("bluetooth", "00A0960C0C01\t10C\tLaptop\t" + port + "\t-");
            // Class 0x10C has major class 0x100, Computer. The info is looked up in the bluetooth
            // file, which supplies the listener's port.
            SerialPcCon link = new SerialPcCon(new BluetoothDeviceInfo(new BluetoothAddress(0x00A0960C0C01)));
            // Accepting starts before Connect, so the accepted client is ready to be taken once
            // the link has dialled.
            Task<TcpClient> accepted = pc.AcceptTcpClientAsync();

            link.Connect();

            using (TcpClient client = accepted.Result)
            {
                NetworkStream stream = client.GetStream();
                Assert.Equal("Hello World", System.Text.Encoding.ASCII.GetString(ReadExactly(stream, 11)));

                // 0x13 is XOFF and 0x11 is XON in software flow control. The half-second pauses
                // give the link time to read each byte before WaitForSendSlot is tried.
                stream.WriteByte(0x13);
                Thread.Sleep(500);
                Assert.Equal("Timeout", Assert.Throws<Exception>(() => link.WaitForSendSlot()).Message);
                stream.WriteByte(0x11);
                Thread.Sleep(500);
                link.WaitForSendSlot();

                byte[] text = link.Sanitize("ÄäÖöÜüß°Ω");
                // Each character becomes exactly one byte: nine characters in, nine bytes out.
                Assert.Equal(new byte[] { 142, 132, 153, 148, 154, 129, 225, 248, 234 }, text);
                link.Send(text, 0, text.Length);
                Assert.Equal(text, ReadExactly(stream, text.Length));

                link.Close();
                Assert.False(link.Connected);
                Assert.False(File.Exists("COM7"));
                // A read of zero bytes shows that the link's Close shut the TCP connection.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            pc.Stop();
        }

        [Fact]
        public void OtherDevicesTalkOverRfcomm()
        {
            Device.Reset();
            TcpListener phoneSide = Device.Listen(out int port);
            // The old phone has '-' for its port, so it gets port 0 and cannot be reached.
            Device.Write("bluetooth", "00A0960C0D01\t5A020C\tPhone\t" + port + "\t-", "00A0960C0D02\t5A020C\tOld phone\t-\t-");
            List<BluetoothSocket> sockets = new CeEnvironment().SearchBluetoothDevices();
            InTheHandSocket phone = (InTheHandSocket)sockets[0];

            phone.Connect();

            using (TcpClient client = phoneSide.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                phone.Send(new byte[] { 65, 84, 13 }, 0, 3);
                Assert.Equal(new byte[] { 65, 84, 13 }, ReadExactly(stream, 3));
                stream.Write(new byte[] { 79, 75 }, 0, 2);
                byte[] answer = new byte[2];
                Assert.Equal(2, phone.Receive(answer, 0, 2));
                Assert.Equal(new byte[] { 79, 75 }, answer);
            }
            // Disposing the far end's client does not make Connected false; only the socket's own
            // Close does.
            Assert.True(phone.Connected);
            phone.Close();
            Assert.False(phone.Connected);
            phoneSide.Stop();

            // With port 0 the radio's Connect throws a SocketException with TimedOut, as for a
            // page that goes unanswered.
            Assert.Throws<SocketException>(() => sockets[1].Connect());
        }
    }
}
