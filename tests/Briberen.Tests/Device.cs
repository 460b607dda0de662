using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briberen.Tests
{
    /// <summary>
    /// The stand-in device folder, "device" in the tests' working folder, emptied for each test.
    /// </summary>
    public static class Device
    {
        public static readonly string Folder = Path.Combine(Directory.GetCurrentDirectory(), "device");

        public static void Reset()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Replaces the file at once, so a stand-in reading it never sees it half written.
        /// </summary>
        public static void Write(string file, params string[] lines)
        {
            string path = Path.Combine(Folder, file);
            File.WriteAllLines(path + ".new", lines);
            File.Move(path + ".new", path, true);
        }

        public static string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Folder, file));
        }

        /// <summary>
        /// A listener on a free port of this machine, playing a remote device.
        /// </summary>
        public static TcpListener Listen(out int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return listener;
        }

        /// <summary>
        /// What the action logs on standard error.
        /// </summary>
        public static string Log(Action action)
        {
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return log.ToString();
        }
    }
}
