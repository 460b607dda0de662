// Stand-in for 32feet.NET's InTheHand.Net.Sockets types and the Bluetooth radio: the
// neighbourhood is the file "bluetooth" in the device folder ($DEVICE_DIR, else "device" in the
// working folder), one device a line: address, class of device (hex), name, TCP port on
// 127.0.0.1 or "-", HID SDP record as hex or "-", tab-separated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        private readonly byte[] _HidRecord;

        internal int Port { get; private set; }

        /// <summary>
        /// Looks the device up in the neighbourhood; an unknown one has no name, class 0 and no
        /// records.
        /// </summary>
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            BluetoothDeviceInfo known = BluetoothClient.Neighbourhood().FirstOrDefault(d => d.DeviceAddress.ToUInt64() == address.ToUInt64());
            DeviceAddress = address;
            DeviceName = known == null ? "" : known.DeviceName;
            ClassOfDevice = known == null ? new ClassOfDevice(0) : known.ClassOfDevice;
            Port = known == null ? 0 : known.Port;
            _HidRecord = known == null ? null : known._HidRecord;
        }

        internal BluetoothDeviceInfo(string[] fields)
        {
            DeviceAddress = new BluetoothAddress(Convert.ToUInt64(fields[0], 16));
            ClassOfDevice = new ClassOfDevice(Convert.ToUInt32(fields[1], 16));
            DeviceName = fields[2];
            Port = fields[3] == "-" ? 0 : int.Parse(fields[3]);
            _HidRecord = fields[4] == "-" ? null : Convert.FromHexString(fields[4]);
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public string DeviceName { get; set; }

        public ClassOfDevice ClassOfDevice { get; private set; }

        /// <summary>
        /// The device's HID record for the HID service, else none.
        /// </summary>
        public ServiceRecord[] GetServiceRecords(Guid service)
        {
            if (service == BluetoothService.HumanInterfaceDevice && _HidRecord != null)
            {
                return new ServiceRecord[] { new ServiceRecord(_HidRecord) };
            }
            return new ServiceRecord[0];
        }
    }

    /// <summary>
    /// RFCOMM over the radio: a connection is TCP to the port where the device's stand-in listens.
    /// </summary>
    public class BluetoothClient : IDisposable
    {
        private TcpClient _Tcp = null;

        internal static string DeviceFolder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Directory.GetCurrentDirectory(), "device") : dir;
            }
        }

        internal static List<BluetoothDeviceInfo> Neighbourhood()
        {
            string file = Path.Combine(DeviceFolder, "bluetooth");
            if (!File.Exists(file))
            {
                return new List<BluetoothDeviceInfo>();
            }
            return File.ReadAllLines(file)
                .Select(l => l.Split('\t'))
                .Where(f => f.Length >= 5)
                .Select(f => new BluetoothDeviceInfo(f))
                .ToList();
        }

        /// <summary>
        /// Every device in the neighbourhood, read afresh.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices()
        {
            return Neighbourhood().ToArray();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            BluetoothDeviceInfo device = new BluetoothDeviceInfo(address);
            if (device.Port == 0)
            {
                // As a radio whose page of the device goes unanswered.
                throw new SocketException((int)SocketError.TimedOut);
            }
            TcpClient tcp = new TcpClient();
            tcp.Connect("127.0.0.1", device.Port);
            _Tcp = tcp;
        }

        public bool Connected
        {
            get { return _Tcp != null && _Tcp.Connected; }
        }

        public NetworkStream GetStream()
        {
            return _Tcp.GetStream();
        }

        public void Close()
        {
            if (_Tcp != null)
            {
                _Tcp.Close();
                _Tcp = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
