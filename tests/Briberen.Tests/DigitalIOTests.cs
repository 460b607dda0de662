/*
 * Checks digital I/O lines against the device folder's DIO1 file: eight port bytes, with the
 * chosen port's lines as the bits of one byte. Also checks that the desktop environment has no
 * digital I/O. Globals.SystemEnvironment is shared static state, so each test sets it before
 * making the DigitalIO.
 */
using System;
using System.IO;
using Benning;
using Xunit;

namespace Briberen.Tests
{
    public class DigitalIOTests
    {
        private const DigitalIO.DigitalIOAccessMode ReadWrite = DigitalIO.DigitalIOAccessMode.GENERIC_READ | DigitalIO.DigitalIOAccessMode.GENERIC_WRITE;

        private static byte[] Ports()
        {
            return File.ReadAllBytes(Path.Combine(Device.Folder, "DIO1"));
        }

        [Fact]
        public void LinesAreBitsOfThePortByte()
        {
            Device.Reset();
            Globals.SystemEnvironment = new CeEnvironment();
            DigitalIO dio = new DigitalIO(DigitalIO.DigitalIOPort.DIO1, ReadWrite, DigitalIO.DigitalIOPortA.PORTA2);

            dio.DigitalIOLine3 = true;
            dio.DigitalIOLine0 = true;
            Assert.Equal(new byte[] { 0, 0, 0x09, 0, 0, 0, 0, 0 }, Ports());
            dio.DigitalIOLine3 = false;
            Assert.Equal(new byte[] { 0, 0, 0x01, 0, 0, 0, 0, 0 }, Ports());

            File.WriteAllBytes(Path.Combine(Device.Folder, "DIO1"), new byte[] { 0, 0, 0xA5, 0, 0, 0, 0, 0 });
            Assert.Equal(0xA5, dio.DigitalIOLines);
            Assert.True(dio.DigitalIOLine7);
            Assert.False(dio.DigitalIOLine1);

            // After Dispose the handle reads as zero.
            dio.Dispose();
            Assert.Equal(IntPtr.Zero, dio.DigitalIOFileHandle);
        }

        [Fact]
        public void DesktopHasNoDigitalIO()
        {
            Device.Reset();
            Globals.SystemEnvironment = new WindowsEnvironment();
            DigitalIO dio = null;

            // Here the constructor logs a Win32Exception instead of throwing. That leaves a zero
            // handle whose lines read as 0.
            string log = Device.Log(() => dio = new DigitalIO(DigitalIO.DigitalIOPort.DIO1, ReadWrite, DigitalIO.DigitalIOPortA.PORTA0));

            Assert.Contains("Win32Exception", log);
            Assert.Equal(IntPtr.Zero, dio.DigitalIOFileHandle);
            Assert.Equal(0, dio.DigitalIOLines);
        }
    }
}
