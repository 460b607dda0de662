// Stand-in for the remote Bluetooth devices: listens on 127.0.0.1 at the port of each device in
// the "bluetooth" file of the device folder ($DEVICE_DIR, else "device" in the working folder)
// and plays that device: an ASL printer for names starting with "ASL", else a device that
// records what it receives in "<address>.txt".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BluetoothDevices
{
    public sealed class DeviceHost : IDisposable
    {
        private readonly List<TcpListener> _Listeners = new List<TcpListener>();
        private readonly List<TcpClient> _Clients = new List<TcpClient>();
        private readonly Dictionary<string, AslPrinterDevice> _Printers = new Dictionary<string, AslPrinterDevice>();

        public static string DeviceFolder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Directory.GetCurrentDirectory(), "device") : dir;
            }
        }

        /// <summary>
        /// Starts every device of the "bluetooth" file that has a port; printers start from the
        /// given settings.
        /// </summary>
        public static DeviceHost Start(params string[] printerSettings)
        {
            DeviceHost host = new DeviceHost();
            foreach (string[] fields in File.ReadAllLines(Path.Combine(DeviceFolder, "bluetooth")).Select(l => l.Split('\t')))
            {
                if (fields.Length < 4 || fields[3] == "-")
                {
                    continue;
                }
                string paper = Path.Combine(DeviceFolder, fields[0] + ".txt");
                Func<byte[], int, byte[]> play;
                if (fields[2].StartsWith("ASL"))
                {
                    AslPrinterDevice printer = new AslPrinterDevice(paper, printerSettings);
                    host._Printers[fields[0]] = printer;
                    play = (data, count) => printer.Receive(data, count);
                }
                else
                {
                    play = (data, count) =>
                    {
                        using (FileStream file = new FileStream(paper, FileMode.Append))
                        {
                            file.Write(data, 0, count);
                        }
                        return new byte[0];
                    };
                }
                TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(fields[3]));
                listener.Start();
                host._Listeners.Add(listener);
                new Thread(() => host.Accept(listener, play)) { IsBackground = true }.Start();
            }
            return host;
        }

        /// <summary>
        /// The printer at that address.
        /// </summary>
        public AslPrinterDevice Printer(string address)
        {
            return _Printers[address];
        }

        private void Accept(TcpListener listener, Func<byte[], int, byte[]> play)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_Clients)
                    {
                        _Clients.Add(client);
                    }
                    new Thread(() => Serve(client, play)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private static void Serve(TcpClient client, Func<byte[], int, byte[]> play)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        byte[] answer = play(buffer, count);
                        if (answer.Length > 0)
                        {
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The connection was closed.
            }
        }

        public void Dispose()
        {
            _Listeners.ForEach(l => l.Stop());
            lock (_Clients)
            {
                _Clients.ForEach(c => c.Close());
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Plays the devices until ended; printer settings as name=value (aux, internal, sleep,
        /// serial, firmware).
        /// </summary>
        public static void Main(string[] args)
        {
            using (DeviceHost.Start(args))
            {
                Console.WriteLine("Playing the devices of " + Path.Combine(DeviceHost.DeviceFolder, "bluetooth"));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
