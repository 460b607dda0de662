/*
 * Holds the registry path, below HKEY_LOCAL_MACHINE, under which Bluetooth device entries are
 * kept.
 */
namespace Benning.ComponentModel.Bluetooth
{
    public class BluetoothHID
    {
        public static string HID_REGKEY_DEVICES = @"Software\Microsoft\Bluetooth\Device\";
    }
}
