using Microsoft.Win32;

namespace Benning.Windows
{
    public static class RegHelper
    {
        /// <summary>
        /// Writes HKEY_LOCAL_MACHINE out, so registry changes survive a reset of the device.
        /// </summary>
        public static void Save()
        {
            Registry.LocalMachine.Flush();
        }
    }
}
