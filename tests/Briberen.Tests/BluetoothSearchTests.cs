/*
 * Checks that a Bluetooth search turns each line of the neighbourhood file into a socket of the
 * matching kind, and that building HID sockets from address strings drops bad entries. Each test
 * empties the device folder first. Device.Log captures what the code writes to standard error, so
 * the tests can assert on exceptions the code logs instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Benning.Bluetooth;
using Briberen.Bluetooth;
using Xunit;

namespace Briberen.Tests
{
    public class BluetoothSearchTests
    {
        [Fact]
        public void SearchTurnsTheNeighbourhoodIntoSockets()
        {
            Device.Reset();
            // The first three devices share class 0x540, which the Device mask (0x1FFC) keeps as
            // PeripheralKeyboard. The last, 0x5A020C, masks to major class 0x200, Phone. A '-'
            // field means no TCP port or no HID record.
            Device.Write("bluetooth",
                "00A0960C0001\t540\tASL-Printer\t-\t-",
                "00A0960C0002\t540\tKeyboard\t-\t350A0901",
                "00A0960C0003\t540\tOld keyboard\t-\t-",
                "00A0960C0004\t5A020C\tPhone\t-\t-");

            List<BluetoothSocket> sockets = null;
            string log = Device.Log(() => sockets = new CeEnvironment().SearchBluetoothDevices());

            // Sockets come back in file order. With the same class, the name "ASL-Printer" yields
            // an AslPrinter where the others yield HIDSocket.
            Assert.Equal(4, sockets.Count);
            Assert.IsType<AslPrinter>(sockets[0]);
            HIDSocket keyboard = Assert.IsType<HIDSocket>(sockets[1]);
            Assert.Equal("00A0960C0002", keyboard.Address);
            // Four record bytes in the file come out as seven here, so Record is not the raw file
            // record.
            Assert.Equal(new byte[] { 0x35, 0x0A, 0x0C, 0x35, 0x0A, 0x09, 0x01 }, keyboard.Record);
            Assert.Null(Assert.IsType<HIDSocket>(sockets[2]).Record);
            InTheHandSocket phone = Assert.IsType<InTheHandSocket>(sockets[3]);
            Assert.False(phone.Compatible);
            Assert.Equal("Phone", phone.Name);
            // The search logs an IndexOutOfRangeException yet still returns all four sockets.
            Assert.Contains("IndexOutOfRangeException", log);
        }

        [Fact]
        public void CreateSocketsSkipsEmptyAndMalformedAddresses()
        {
            Device.Reset();
            List<HIDSocket> sockets = null;
            // The empty string is skipped and the malformed one is logged as a FormatException and
            // dropped, leaving one socket.
            string log = Device.Log(() => sockets = HIDSocket.CreateSockets(new List<string> { "0011223344AA", "", "00112233XYZ1" }));

            HIDSocket socket = Assert.Single(sockets);
            Assert.Equal("0011223344AA", socket.Address);
            Assert.Equal(0x0011223344AAUL, socket.BluetoothDeviceInfo.DeviceAddress.ToUInt64());
            Assert.Contains("FormatException", log);
        }
    }
}
