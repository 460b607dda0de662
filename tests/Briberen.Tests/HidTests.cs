/*
 * Exercises the Bluetooth keyboard socket's life cycle against the registry. Each test resets
 * Device and writes one keyboard entry, then finds it through CeEnvironment's Bluetooth search. It
 * then checks the registry keys and the German status suffix of ToString after Remember, Connect,
 * Close and Forget.
 */
using System.Linq;
using Briberen.Bluetooth;
using Microsoft.Win32;
using Xunit;

namespace Briberen.Tests
{
    public class HidTests
    {
        private const string Keys = @"Software\Microsoft\Bluetooth\";

        /// <summary>
        /// Resetting first keeps entries from earlier tests out of the search. Single throws unless
        /// exactly one device is found, and the cast throws unless that device is an HIDSocket.
        /// </summary>
        private static HIDSocket FindKeyboard(string address)
        {
            Device.Reset();
            Device.Write("bluetooth", address + "\t540\tKeyboard\t-\t350A0901");
            return (HIDSocket)new CeEnvironment().SearchBluetoothDevices().Single();
        }

        [Fact]
        public void RememberAndForgetKeepTheDeviceInTheRegistry()
        {
            HIDSocket keyboard = FindKeyboard("00A0960C00A1");

            keyboard.Remember();

            Assert.True(keyboard.IsKnown);
            Assert.EndsWith(" - Deaktiviert", keyboard.ToString());
            // The address is passed in upper case but appears in lower case in every registry key
            // name checked here.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Keys + @"Device\HID\00a0960c00a1"))
            {
                Assert.Equal(keyboard.Record, (byte[])key.GetValue("sdp_record"));
                Assert.Equal("Keyboard (00a0960c00a1)", key.GetValue("name"));
            }

            // These keys are created by hand to stand for pairing data, so Forget must remove them
            // as well as the HID key it wrote.
            string[] pairingKeys = { Keys + @"Device\00a0960c00a1", Keys + @"InquiryResults\00a0960c00a1", @"Comm\Security\Bluetooth\00a0960c00a1" };
            foreach (string pairingKey in pairingKeys)
            {
                Registry.LocalMachine.CreateSubKey(pairingKey).SetValue("paired", 1);
            }

            keyboard.Forget();

            Assert.False(keyboard.IsKnown);
            Assert.Null(Registry.LocalMachine.OpenSubKey(Keys + @"Device\HID\00a0960c00a1"));
            Assert.All(pairingKeys, k => Assert.Null(Registry.LocalMachine.OpenSubKey(k)));

            // Keys left by pairing a device that was never remembered go too.
            foreach (string pairingKey in pairingKeys)
            {
                Registry.LocalMachine.CreateSubKey(pairingKey).SetValue("paired", 1);
            }
            // Forget is called again on a device that is no longer known, so removing these keys
            // must not depend on the HID key still being there.
            keyboard.Forget();
            Assert.All(pairingKeys, k => Assert.Null(Registry.LocalMachine.OpenSubKey(k)));
        }

        [Fact]
        public void ConnectLoadsTheHidDriver()
        {
            HIDSocket keyboard = FindKeyboard("00A0960C00A2");
            keyboard.Remember();

            keyboard.Connect();

            Assert.True(keyboard.IsActive);
            Assert.EndsWith(" - Bereit", keyboard.ToString());
            // Connect is expected to create this Status key under the device's service entry.
            // ToString shows ' - Bereit' until a connected value appears there.
            string status = Keys + @"Device\00a0960c00a2\Services\00001124-0000-1000-8000-00805f9b34fb\Status";
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(status));

            // Only a registry value is set before ToString changes to ' - Verbunden', so the
            // status text follows the registry at the time it is read.
            Registry.LocalMachine.CreateSubKey(status).SetValue("connected", 1);
            Assert.EndsWith(" - Verbunden", keyboard.ToString());

            keyboard.Close();
            Assert.EndsWith(" - Deaktiviert", keyboard.ToString());
            // Forget removes the keys this test created, so they do not affect other tests.
            keyboard.Forget();
        }
    }
}
