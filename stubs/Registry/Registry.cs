// Stand-in for the Windows registry (Microsoft.Win32.Registry), which .NET has only on Windows.
// HKEY_LOCAL_MACHINE is kept under "registry" in the device folder ($DEVICE_DIR, else "device" in
// the working folder): a folder per key, and its values in a file "<key>.values" beside it, one
// value a line (name, kind, data; tab-separated). Only the members the library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(null);
    }

    public sealed class RegistryKey : IDisposable
    {
        private static readonly object Lock = new object();

        // The key's folder below the registry folder, "" for HKEY_LOCAL_MACHINE.
        private readonly string _Path;

        internal RegistryKey(string path)
        {
            _Path = path ?? "";
        }

        private static string Root
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("DEVICE_DIR");
                return Path.Combine(string.IsNullOrEmpty(dir) ? Path.Combine(Directory.GetCurrentDirectory(), "device") : dir, "registry");
            }
        }

        private string Folder
        {
            get { return Path.Combine(Root, _Path); }
        }

        private string ValuesFile
        {
            get { return Folder.TrimEnd('/') + ".values"; }
        }

        /// <summary>
        /// The key's folder for a path below this key, matching names without regard to case;
        /// null when a part is missing and create is not set.
        /// </summary>
        private string Find(string name, bool create)
        {
            string path = _Path;
            foreach (string part in name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string folder = Path.Combine(Root, path);
                string found = Directory.Exists(folder)
                    ? Directory.GetDirectories(folder).Select(Path.GetFileName).FirstOrDefault(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (found == null)
                {
                    if (!create)
                    {
                        return null;
                    }
                    found = part;
                    Directory.CreateDirectory(Path.Combine(folder, found));
                }
                path = Path.Combine(path, found);
            }
            return path;
        }

        public RegistryKey OpenSubKey(string name)
        {
            lock (Lock)
            {
                string path = Find(name, false);
                return path == null ? null : new RegistryKey(path);
            }
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Root);
                return new RegistryKey(Find(subkey, true));
            }
        }

        public void DeleteSubKeyTree(string subkey)
        {
            DeleteSubKeyTree(subkey, true);
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            lock (Lock)
            {
                string path = Find(subkey, false);
                if (path == null || path == _Path)
                {
                    if (throwOnMissingSubKey)
                    {
                        throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
                    }
                    return;
                }
                RegistryKey key = new RegistryKey(path);
                File.Delete(key.ValuesFile);
                Directory.Delete(key.Folder, true);
            }
        }

        public string[] GetSubKeyNames()
        {
            lock (Lock)
            {
                return Directory.Exists(Folder) ? Directory.GetDirectories(Folder).Select(Path.GetFileName).ToArray() : new string[0];
            }
        }

        public object GetValue(string name)
        {
            lock (Lock)
            {
                string[] value = ReadValues().FirstOrDefault(v => string.Equals(v[0], name, StringComparison.OrdinalIgnoreCase));
                if (value == null)
                {
                    return null;
                }
                switch (value[1])
                {
                    case "DWord":
                        return int.Parse(value[2]);
                    case "QWord":
                        return long.Parse(value[2]);
                    case "Binary":
                        return Convert.FromHexString(value[2]);
                    default:
                        return Regex.Unescape(value[2]);
                }
            }
        }

        /// <summary>
        /// The kind follows the value's type: int, long, byte[], else its text.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            string line;
            if (value is int)
            {
                line = "DWord\t" + value;
            }
            else if (value is long)
            {
                line = "QWord\t" + value;
            }
            else if (value is byte[])
            {
                line = "Binary\t" + Convert.ToHexString((byte[])value);
            }
            else
            {
                line = "String\t" + value.ToString().Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
            }
            lock (Lock)
            {
                List<string> lines = ReadValues()
                    .Where(v => !string.Equals(v[0], name, StringComparison.OrdinalIgnoreCase))
                    .Select(v => string.Join("\t", v))
                    .ToList();
                lines.Add(name + "\t" + line);
                File.WriteAllLines(ValuesFile, lines);
            }
        }

        private List<string[]> ReadValues()
        {
            return File.Exists(ValuesFile) ? File.ReadAllLines(ValuesFile).Select(l => l.Split('\t')).ToList() : new List<string[]>();
        }

        /// <summary>
        /// Every change is written at once, so there is nothing left to write out.
        /// </summary>
        public void Flush()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
