// Stand-in for 32feet.NET's InTheHand.Net.Bluetooth types: only the members the library calls.
using System;
using System.Collections.Generic;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid HumanInterfaceDevice = new Guid("00001124-0000-1000-8000-00805F9B34FB");
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    /// <summary>
    /// Major (bits 8 to 12) and minor (bits 2 to 7) device class, at their class-of-device values.
    /// </summary>
    public enum DeviceClass
    {
        Computer = 0x100,
        Phone = 0x200,
        PeripheralKeyboard = 0x540,
        PeripheralPointingDevice = 0x580
    }

    public class ClassOfDevice
    {
        private readonly uint _Value;

        public ClassOfDevice(uint value)
        {
            _Value = value;
        }

        public DeviceClass Device
        {
            get { return (DeviceClass)(_Value & 0x1FFC); }
        }

        public DeviceClass MajorDevice
        {
            get { return (DeviceClass)(_Value & 0x1F00); }
        }
    }

    public class ServiceRecord
    {
        public ServiceRecord(byte[] sourceBytes)
        {
            SourceBytes = sourceBytes;
        }

        /// <summary>
        /// The record as the device sent it.
        /// </summary>
        public byte[] SourceBytes { get; private set; }
    }

    /// <summary>
    /// Pairing with the radio: PINs are kept per address and every pairing succeeds.
    /// </summary>
    public static class BluetoothSecurity
    {
        private static readonly Dictionary<ulong, string> Pins = new Dictionary<ulong, string>();
        private static readonly HashSet<ulong> Paired = new HashSet<ulong>();

        public static bool SetPin(BluetoothAddress device, string pin)
        {
            lock (Pins)
            {
                Pins[device.ToUInt64()] = pin;
            }
            return true;
        }

        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            lock (Paired)
            {
                Paired.Add(device.ToUInt64());
            }
            return true;
        }
    }
}
