/*
 * Keeps the Bluetooth HID devices stored in the registry under HKEY_LOCAL_MACHINE as objects, and
 * loads or unloads the HID driver for them through coredll. KnownDevices reads every sub-key once
 * into a shared list that Create, Remove and later look-ups reuse, so Create finds an existing
 * object rather than making a second one. Property changes stay in memory until Update writes them
 * to the key named after the address. Activate records the driver handle and sets IsActive only in
 * memory, while Deactivate unloads the driver, clears IsActive and writes the entry back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Benning.ComponentModel.Bluetooth;
using Microsoft.Win32;

namespace Benning.Devices
{
    /// <summary>
    /// A Bluetooth HID device known to the HID driver, kept in the registry under
    /// Device\HID\&lt;address&gt;.
    /// </summary>
    public class BTHID
    {
        /// <summary>
        /// Passed to ActivateDevice as the driver's registry key; it is the same for every device.
        /// </summary>
        private const string HID_INSTANCE_REGKEY = @"Software\Microsoft\Bluetooth\Hid\Instance";

        /// <summary>
        /// ActivateDevice loads a driver from the given registry key and returns zero on failure.
        /// SetLastError lets Marshal.GetLastWin32Error read the cause.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr ActivateDevice(string lpszDevKey, int dwClientInfo);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern bool DeactivateDevice(IntPtr hDevice);

        /// <summary>
        /// Null until KnownDevices is first read; afterwards it is the one list that every method
        /// below works on.
        /// </summary>
        private static List<BTHID> _KnownDevices = null;

        public ulong Address { get; private set; }
        public string DeviceName { get; set; }
        public byte[] SdpRecord { get; set; }
        public int HIDSubClass { get; set; }
        public int Channel { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// The HID driver instance loaded for the device, null when none is.
        /// </summary>
        public IntPtr? Handle { get; private set; }

        private BTHID(ulong address)
        {
            Address = address;
        }

        private static string HidRegKey
        {
            get { return BluetoothHID.HID_REGKEY_DEVICES + @"HID\"; }
        }

        private string RegKey
        {
            // For example, address 0x001122AABBCC gives the sub-key "001122aabbcc": twelve
            // lowercase hex digits, zero-padded, which KnownDevices parses back with HexNumber.
            get { return HidRegKey + Address.ToString("x12"); }
        }

        /// <summary>
        /// Read from the registry once, then kept, so repeated look-ups give the same objects.
        /// </summary>
        public static List<BTHID> KnownDevices
        {
            get
            {
                if (_KnownDevices == null)
                {
                    _KnownDevices = new List<BTHID>();
                    // A missing HID key gives null, which is read as no devices, so an empty list
                    // is cached.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(HidRegKey))
                    {
                        foreach (string name in key == null ? new string[0] : key.GetSubKeyNames())
                        {
                            using (RegistryKey devKey = key.OpenSubKey(name))
                            {
                                // A sub-key name that is not hexadecimal throws FormatException
                                // out of the getter.
                                BTHID dev = new BTHID(ulong.Parse(name, NumberStyles.HexNumber));
                                dev.DeviceName = (string)devKey.GetValue("name");
                                dev.SdpRecord = (byte[])devKey.GetValue("sdp_record");
                                // Missing values count as 0. DWORD values come back as int, which
                                // is what the casts expect.
                                dev.HIDSubClass = (int)(devKey.GetValue("hid_subclass") ?? 0);
                                dev.Channel = (int)(devKey.GetValue("channel") ?? 0);
                                // Only a stored value of exactly 1 counts as active.
                                dev.IsActive = 1 == (int)(devKey.GetValue("active") ?? 0);
                                _KnownDevices.Add(dev);
                            }
                        }
                    }
                }
                return _KnownDevices;
            }
        }

        /// <summary>
        /// Adds the device to the known devices; Update writes it to the registry.
        /// </summary>
        public static BTHID Create(ulong address)
        {
            // Matching by address, so a second Create with the same address returns the first
            // object; nothing reaches the registry until Update.
            BTHID dev = KnownDevices.FirstOrDefault(d => d.Address == address);
            if (dev == null)
            {
                dev = new BTHID(address);
                KnownDevices.Add(dev);
            }
            return dev;
        }

        public void Update()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegKey))
            {
                // A null name is stored as an empty string. A null SdpRecord leaves any value
                // already stored there untouched.
                key.SetValue("name", DeviceName ?? "");
                if (SdpRecord != null)
                {
                    key.SetValue("sdp_record", SdpRecord);
                }
                // Int values are written as DWORD, matching the int casts when KnownDevices reads
                // them back.
                key.SetValue("hid_subclass", HIDSubClass);
                key.SetValue("channel", Channel);
                key.SetValue("active", IsActive ? 1 : 0);
            }
        }

        public void Remove()
        {
            // With false, a key that does not exist raises no exception, so removing a device that
            // was never updated still works.
            Registry.LocalMachine.DeleteSubKeyTree(RegKey, false);
            KnownDevices.Remove(this);
        }

        /// <summary>
        /// Loads the HID driver instance; a loaded one is kept unless reload is set.
        /// </summary>
        public void Activate(bool reload)
        {
            // With a handle already loaded, reload decides between keeping it and unloading it
            // before loading anew.
            if (Handle != null)
            {
                if (!reload)
                {
                    return;
                }
                Deactivate();
            }
            // On failure the Win32Exception leaves Handle and IsActive as they were.
            IntPtr handle = ActivateDevice(HID_INSTANCE_REGKEY, 0);
            if (handle == IntPtr.Zero)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            Handle = handle;
            IsActive = true;
        }

        public void Deactivate()
        {
            if (Handle != null)
            {
                DeactivateDevice(Handle.Value);
                Handle = null;
            }
            IsActive = false;
            // Update creates the key if it is absent, so deactivating a device never stored writes
            // its entry.
            Update();
        }
    }
}
