/*
 * Starts the program in device or desktop mode and prints a line for each attach or removal that
 * DeviceNotificationsThread reports. It then lists the Bluetooth devices the environment finds and
 * prints a sample receipt on the first ASL printer among them. The handlers are attached before
 * StartThread, and the thread is stopped only after the printing is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Benning;
using Benning.Bluetooth;
using Briberen.Bluetooth;

namespace Briberen.Example
{
    /// <summary>
    /// The calling program's part: picks the environment, reports device changes, lists the
    /// Bluetooth devices and prints a receipt on the first ASL printer.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool desktop = args.Contains("--desktop");
            // Set from the switch, overriding the default that Globals takes from the running
            // platform.
            Globals.SimulateCe = desktop;
            // The cast gives both branches of the conditional a common type.
            Globals.SystemEnvironment = desktop ? (SystemEnvironment)new WindowsEnvironment() : new CeEnvironment();

            DeviceNotificationsThread.Com2StateChanged += state => Report("COM2:", state);
            DeviceNotificationsThread.Com5StateChanged += state => Report("COM5:", state);
            DeviceNotificationsThread.Com7StateChanged += state => Report("COM7:", state);
            DeviceNotificationsThread.Com8StateChanged += state => Report("COM8:", state);
            DeviceNotificationsThread.Com9StateChanged += state => Report("COM9:", state);
            DeviceNotificationsThread.BTStateChanged += state => Report("Bluetooth", state);
            DeviceNotificationsThread.SDCardStateChanged += state => Report("SD card", state);
            DeviceNotificationsThread.MemStick1StateChanged += state => Report("DSK1:", state);
            DeviceNotificationsThread.MemStick2StateChanged += state => Report("DSK2:", state);
            DeviceNotificationsThread.MemStick3StateChanged += state => Report("DSK3:", state);
            DeviceNotificationsThread.KeyBoardStatechanged += state => Report("KBD1:", state);
            DeviceNotificationsThread.MouseStateChanged += state => Report("HID1:", state);
            // These two events pass sender and event arguments rather than an attached flag.
            DeviceNotificationsThread.USBStickFullRead += (sender, e) => Console.WriteLine("USB stick read");
            DeviceNotificationsThread.SDCardFullRead += (sender, e) => Console.WriteLine("SD card read");
            // Subscribing first means the handlers are in place for whatever the thread raises
            // once it runs.
            DeviceNotificationsThread.StartThread();

            List<BluetoothSocket> sockets = Globals.SystemEnvironment.SearchBluetoothDevices();
            foreach (BluetoothSocket socket in sockets)
            {
                // Compatible tells whether the program has a protocol for the device; a plain
                // InTheHandSocket always reports false.
                Console.WriteLine(socket.GetType().Name + ": " + socket + ", compatible: " + socket.Compatible);
            }

            // Only sockets that are AslPrinter instances qualify. With none, printing is skipped
            // and the program goes straight to stopping the thread.
            AslPrinter printer = sockets.OfType<AslPrinter>().FirstOrDefault();
            if (printer != null)
            {
                // The connection must be open before any write, and Close ends it once the receipt
                // is sent.
                printer.Connect();
                printer.WriteLine("Messprotokoll", 20, "Nr. 1");
                printer.SideAlign("Messwert", "230 V");
                printer.WriteBarcode("12345678");
                printer.Close();
                Console.WriteLine("Receipt printed on " + printer);
            }

            DeviceNotificationsThread.StopThread();
        }

        private static void Report(string device, bool attached)
        {
            // For example, Report("COM2:", true) prints "COM2: attached".
            Console.WriteLine(device + (attached ? " attached" : " removed"));
        }
    }
}
