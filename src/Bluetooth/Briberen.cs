/*
 * Two Bluetooth socket types are defined here. HIDSocket wraps a HID device by address: it finds
 * its entry in BTHID.KnownDevices, creates one with Remember, switches it on with Connect and off
 * with Close, and Forget deletes both the entry and the device's registry keys. It does not carry
 * data. SerialPcCon pairs with a device, registers a Bluetooth virtual COM port on COM7 through
 * coredll, and opens a SerialPort on it. Writes are gated by flow-control bytes from the peer. Its
 * port handle, SerialPort, current Instance and ShouldSend flag are static, so one connection at a
 * time owns the port, and each Connect first tears down the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Benning;
using Benning.Bluetooth;
using Benning.ComponentModel.Bluetooth;
using Benning.Devices;
using Benning.Windows;

using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

using Microsoft.Win32;

using static Benning.Globals;
using static Benning.Globals.Translator;

namespace Briberen.Bluetooth
{
  public class HIDSocket : BluetoothSocket
  {


    public static string ElekeleScannerPrefix = "BarCode";
    /// <summary>
    /// These paths are opened relative to Registry.LocalMachine; Forget and Connect append the
    /// device address in lowercase hex.
    /// </summary>
    public static string HID_CLIENT_REGKEY_SZ = @"Software\Microsoft\Bluetooth\Hid\Hid_Class";
    public static string HID_REGKEY_SZ = @"Software\Microsoft\Bluetooth\Hid\Instance";
    public static string HID_REGKEY_DEVICES = @"Software\Microsoft\Bluetooth\Device\";
    public static string HID_REGKEY_SUB_DEVICES = @"Software\Microsoft\Bluetooth\Device\HID\";
    public static string HID_REGKEY_INQUIRYRESULTS = @"Software\Microsoft\Bluetooth\InquiryResults\";
    public static string HID_REGKEY_HIDSECURITY = @"Comm\Security\Bluetooth\";

    private BluetoothDeviceInfo _BluetoothDeviceInfo = null;
    public BluetoothHID HIDInstance { get; set; } = null;


    /// <summary>
    /// Each pair of hex digits becomes one byte, e.g. "0A1B" gives {0x0A, 0x1B}. An odd-length
    /// string throws when the last Substring runs past the end, and a non-hex digit throws in
    /// Convert.ToByte.
    /// </summary>
    public static byte[] StringToByteArray(String hex)
    {
      return Enumerable.Range(0, hex.Length)
                      .Where(x => x % 2 == 0)
                      .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                      .ToArray();
    }

    /// <summary>
    /// Empty strings are skipped, and a malformed address is logged and skipped, so the result can
    /// be shorter than the input. Each string's bytes are reversed before building the address:
    /// "001122334455" becomes 55 44 33 22 11 00.
    /// </summary>
    public static List<HIDSocket> CreateSockets(List<string> addresses)
    {
      List<HIDSocket> hidSockets = new List<HIDSocket>();
      foreach (string address in addresses)
      {
        try
        {
          if (address.Length > 0)
          {
            byte[] newAddr = StringToByteArray(address);
            newAddr = newAddr.Reverse().ToArray();
            HIDSocket hidSocket = new HIDSocket(new BluetoothDeviceInfo(new BluetoothAddress(newAddr)));
            hidSockets.Add(hidSocket);
          }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }
      return hidSockets;
    }
    /// <summary>
    /// The setter keeps _Address in step with the device so that Address does not return a value
    /// cached for an earlier device.
    /// </summary>
    public BluetoothDeviceInfo BluetoothDeviceInfo
    {
      get
      {
        return _BluetoothDeviceInfo;
      }
      set
      {
        _BluetoothDeviceInfo = value;
        if (value != null)
        {
          // Name writes through to BluetoothDeviceInfo, which has already been assigned above.
          Name = value.DeviceName;
          _Address = value.DeviceAddress.ToString();
        }
        else
        {
          Name = null;
          _Address = null;
        }
      }
    }

    /// <summary>
    /// Name has no field of its own; it reads and writes the device info's DeviceName.
    /// </summary>
    public override string Name
    {
      get
      {
        return BluetoothDeviceInfo.DeviceName;
      }

      set
      {
        BluetoothDeviceInfo.DeviceName = value;
      }
    }

    private string _Address = null;

    public byte[] Record { get; set; } = null;
    /// <summary>
    /// Throwing here means every HIDSocket is built around a device info or an address.
    /// </summary>
    private HIDSocket()
    {
      throw new Exception("DeviceInfo is required");
    }

    public HIDSocket(BluetoothDeviceInfo bluetoothDeviceInfo)
    {
      BluetoothDeviceInfo = bluetoothDeviceInfo;
    }

    public HIDSocket(ulong address)
    {
      BluetoothDeviceInfo = new BluetoothDeviceInfo(new BluetoothAddress(address));
    }

    /// <summary>
    /// This rescans KnownDevices on every read and compares numeric addresses. It returns null when
    /// the system has no entry for this device. Callers that need it more than once should keep it
    /// in a local, as IsActive does.
    /// </summary>
    public BTHID BTHID
    {
      get
      {
        BTHID bTHID = null;
        foreach (var dev in BTHID.KnownDevices)
        {
          if (dev.Address == BluetoothDeviceInfo.DeviceAddress.ToUInt64())
          {
            bTHID = dev;
            break;
          }
        }
        return bTHID;
      }
    }
    public bool IsKnown
    {
      get
      {
        return BTHID != null;
      }
    }
    public bool IsActive
    {
      get
      {
        var bTHID = BTHID;
        return bTHID != null && bTHID.IsActive;
      }
    }
    /// <summary>
    /// Record should be set before this call, because it becomes the entry's SDP record. The stored
    /// name appends the lowercased address, e.g. "Scanner (001122aabbcc)". Update persists the
    /// entry.
    /// </summary>
    public void Remember()
    {
      var bTHID = BTHID.Create(BluetoothDeviceInfo.DeviceAddress.ToUInt64());
      bTHID.SdpRecord = Record;
      bTHID.DeviceName = BluetoothDeviceInfo.DeviceName + " (" + BluetoothDeviceInfo.DeviceAddress.ToString().ToLower() + ")";
      bTHID.HIDSubClass = 0x40;
      bTHID.Channel = 0;
      bTHID.Update();
    }
    /// <summary>
    /// Each registry tree is removed in its own try, so one failure does not stop the rest. Opening
    /// and closing the key first skips DeleteSubKeyTree for trees that are absent, since that call
    /// throws on a missing key. RegHelper.Save runs even when an error was logged.
    /// </summary>
    public void Forget()
    {
      try
      {
        // A device the system has not remembered has no entry, but its pairing keys may remain.
        BTHID?.Remove();
        var combinedAddressLowerCase = Address.ToLower();
        RegistryKey key;
        try
        {
          key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HID_REGKEY_SUB_DEVICES + combinedAddressLowerCase);
          if (key != null)
          {
            key.Close();
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(HID_REGKEY_SUB_DEVICES + combinedAddressLowerCase);
          }
        }
        catch(Exception e)
        {
          Debug.WriteLine(e);
        }

        try
        {
          key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HID_REGKEY_DEVICES + combinedAddressLowerCase);
          if (key != null)
          {
            key.Close();
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(HID_REGKEY_DEVICES + combinedAddressLowerCase);
          }
        }
        catch (Exception e)
        {
          Debug.WriteLine(e);
        }

        try
        {
          key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HID_REGKEY_INQUIRYRESULTS + combinedAddressLowerCase);
          if (key != null)
          {
            key.Close();
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(HID_REGKEY_INQUIRYRESULTS + combinedAddressLowerCase);
          }
        }
        catch (Exception e)
        {
          Debug.WriteLine(e);
        }

        try
        {
          key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(HID_REGKEY_HIDSECURITY + combinedAddressLowerCase);
          if (key != null)
          {
            key.Close();
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(HID_REGKEY_HIDSECURITY + combinedAddressLowerCase);
          }
        }
        catch (Exception e)
        {
          Debug.WriteLine(e);
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
      RegHelper.Save();
    }

    /// <summary>
    /// This builds the HID service Status key for this address: the device key, then Services, then
    /// the HID service id, then Status. HidConnected reads its "connected" value.
    /// </summary>
    public string DeviceRegKey
    {
      get
      {
        var combinedAddressLowerCase = Address.ToLower();
        return @""
          + BluetoothHID.HID_REGKEY_DEVICES
          + combinedAddressLowerCase
          + @"\Services\"
          + InTheHand.Net.Bluetooth.BluetoothService.HumanInterfaceDevice.ToString()
          + @"\Status\"
          ;
      }
    }


    /// <summary>
    /// The device must already be known, for example through Remember. Otherwise BTHID is null and
    /// the Activate call below throws. The numeric address is formatted as 12 lowercase hex digits,
    /// e.g. 0x001122AABBCC gives "001122aabbcc".
    /// </summary>
    public override void Connect()
    {
      try
      {
        var combinedAddressLowerCase = BTHID.Address.ToString("X12").ToLower();
        // Creates the Devices\<address>\Services\<HID service>\Status chain. Keys are flushed
        // innermost first and closed before their parents. A registry failure is only logged, and
        // activation below still runs.
        var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(HID_REGKEY_DEVICES + combinedAddressLowerCase);
        var servicesKey = key.CreateSubKey("Services");
        var hidServiceKey = servicesKey.CreateSubKey(InTheHand.Net.Bluetooth.BluetoothService.HumanInterfaceDevice.ToString());
        var statusKey = hidServiceKey.CreateSubKey("Status");
        statusKey.Flush();
        hidServiceKey.Flush();
        servicesKey.Flush();
        key.Flush();
        statusKey.Close();
        hidServiceKey.Close();
        servicesKey.Close();
        key.Close();
        RegHelper.Save();
      }
      catch (Exception e)
      {
        Debug.WriteLine(e);
      }
      // Each BTHID access repeats the lookup; Update persists the activation flag.
      BTHID.Activate(true);
      BTHID.IsActive = true;
      BTHID.Update();
    }
    /// <summary>
    /// The result is true only when the device is known, has a handle, and its Status key holds an
    /// integer "connected" value of 1. A missing value casts to null and compares false. A value of
    /// another type throws inside the try, which also yields false.
    /// </summary>
    public bool HidConnected
    {
      get
      {
        var result = false;
        try
        {
          if (BTHID != null && BTHID.Handle != null)
          {
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DeviceRegKey);
            if (key != null)
            {
              result = (1 == (int?)key.GetValue("connected"));
              key.Close();
            }
          }
        }
        catch (Exception e)
        {
          Debug.WriteLine(e);
        }
        return result;
      }
    }

    public override void Close()
    {
      BTHID.Deactivate();
    }

    /// <summary>
    /// HID input is handled by the system once the device is active, so this socket transfers no
    /// data: Receive reports 0 bytes and Send only logs.
    /// </summary>
    public override int Receive(byte[] buffer, int offset, int size)
    {
      Logger.Warn("HIDSocket cannot receive");
      return 0;
    }

    public override void Send(byte[] buffer, int offset, int size)
    {
      Logger.Warn("HIDSocket cannot send");
    }

    public override bool Connected
    {
      get
      {
        return IsActive;
      }
    }

    public override string Address
    {
      get
      {
        if (_Address == null)
        {
          _Address = BluetoothDeviceInfo.DeviceAddress.ToString();
        }
        return _Address;
      }
    }

    public override bool Compatible => true;

    /// <summary>
    /// The suffix depends on state: unknown gives no status, known but inactive gives " -
    /// Deaktiviert", active gives " - Bereit", and active with the registry flag set gives " -
    /// Verbunden". Example: "Scanner (001122AABBCC)  - Bereit".
    /// </summary>
    public override string ToString()
    {
      return Name + (String.IsNullOrEmpty(Address) ? "" : (" (" + Address + ")")) + " " + (IsKnown ? (IsActive ? (HidConnected ? _(" - Verbunden") : _(" - Bereit")) : _(" - Deaktiviert")) : "");
    }
  }

  public class SerialPcCon : InTheHandSocket
  {
    const byte RFCOMM_CHANNEL_ALL = 0;
    const byte RFCOMM_CHANNEL_MULTIPLE = 254;
    const byte RFCOMM_CHANNEL_CLIENT_ONLY = 255;


    [DllImport("coredll.dll", EntryPoint = "RegisterBluetoothCOMPort", SetLastError = true)]
    static extern IntPtr RegisterBluetoothCOMPort(string lpszType, int dwIndex, ref PORTEMUPortParams pep);

    [DllImport("coredll.dll", EntryPoint = "DeregisterBluetoothCOMPort", SetLastError = true)]
    static extern IntPtr DeregisterBluetoothCOMPort(IntPtr handle);

    /// <summary>
    /// The layout must match the native port parameters passed by ref to RegisterBluetoothCOMPort,
    /// so fields must not be reordered.
    /// </summary>
    internal struct PORTEMUPortParams
    {
      internal Int32 channel;
      internal Int32 flocal;
      internal Int64 device;
      internal Int32 imtu;
      internal Int32 iminmtu;
      internal Int32 imaxmtu;
      internal Int32 isendquota;
      internal Int32 irecvquota;
      internal Guid uuidService;
      internal RFCOMM_PORT_FLAGS uiportflags;
    }

    /// <summary>
    /// Values are single bits and can be combined with |.
    /// </summary>
    internal enum RFCOMM_PORT_FLAGS
    {
      REMOTE_DCB = 1,
      KEEP_DCD = 2,
      AUTHENTICATE = 4,
      ENCRYPT = 8
    }

    /// <summary>
    /// These statics are shared by every SerialPcCon. Handle is the native registration handle, and
    /// IntPtr.Zero means nothing is registered.
    /// </summary>
    public static IntPtr Handle { get; set; }
    public static SerialPort SerialPort { get; set; }

    public static SerialPcCon Instance { get; set; }
    public static bool ShouldSend { get; set; }

    /// <summary>
    /// Holds the most recent received chunks, capped by SerialPort_DataReceived.
    /// </summary>
    public List<byte[]> Buffer { get; set; }

    public SerialPcCon(BluetoothDeviceInfo bluetoothDeviceInfo) : base(bluetoothDeviceInfo)
    {

      Buffer = new List<byte[]>();
    }

    /// <summary>
    /// Pairs with an empty PIN, then releases any port held by a previous connection and waits 3 s.
    /// It registers COM7 on the multiple-channel setting and waits another 3 s before opening the
    /// port. Finally it makes this the Instance and writes a greeting.
    /// </summary>
    public override void Connect()
    {
      if (!Connected)
      {
        lock (this)
        {
          String pin = "";

          BluetoothSecurity.PairRequest(BluetoothDeviceInfo.DeviceAddress, pin);
          PORTEMUPortParams pcp = new PORTEMUPortParams();
          pcp.device = BluetoothDeviceInfo.DeviceAddress.ToInt64();
          pcp.channel = RFCOMM_CHANNEL_MULTIPLE;
          pcp.flocal = 1;
          String comPort = "COM7";
          // Splits "COM7" into the prefix "COM" and index 7. Only one digit after the prefix is
          // read, so a port name like "COM10" would yield index 1.
          string prefix = comPort.Substring(0, 3);
          int suffix = int.Parse(comPort[3].ToString());

          if (Instance != null)
            Instance.Close();
          if (SerialPort != null)
          {
            SerialPort.Close();
            SerialPort = null;
            if (Handle != IntPtr.Zero)
            {
              DeregisterBluetoothCOMPort(Handle);
              Handle = IntPtr.Zero;
            }
          }
          System.Threading.Thread.Sleep(3000);

          // With no handle in memory, a handle saved under "PC-Handle" is deregistered instead.
          // The setting is cleared whether that call succeeds or not.
          if (Handle != IntPtr.Zero)
          {
            DeregisterBluetoothCOMPort(Handle);
            Handle = IntPtr.Zero;
            Globals.SetSetting("PC-Handle", null);
          }
          else {
            var handle = Globals.GetSettingsValue("PC-Handle");
            try
            {
              if (!string.IsNullOrEmpty(handle))
              {
                try
                {

                  DeregisterBluetoothCOMPort(new IntPtr(Int64.Parse(handle)));
                }
                catch (Exception e)
                {
                  System.Diagnostics.Debug.WriteLine("Deregister-PC: " + e);
                }
                finally
                {
                  Globals.SetSetting("PC-Handle", null);
                }
              }
            }
            catch(Exception e)
            {
              System.Diagnostics.Debug.WriteLine("PC-NULL-Pointer: " + e);
            }
          }
          // Sending starts allowed; the peer can pause it with a flow-control byte.
          ShouldSend = true;
          Handle = RegisterBluetoothCOMPort(prefix, suffix, ref pcp);

          if (Handle == IntPtr.Zero)
          {
            throw new Exception("Register failed");
          }
          // The handle is persisted so a later Connect can deregister it even when the static
          // Handle has been lost.
          Globals.SetSetting("PC-Handle", Handle + "");
          System.Threading.Thread.Sleep(3000);
          // 9600 baud, 8 data bits, no parity and one stop bit, with 1.5 s read and write
          // timeouts.
          SerialPort = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One);
          SerialPort.ReadTimeout = 1500;
          SerialPort.WriteTimeout = 1500;
          SerialPort.Open();
          SerialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
          Instance = this;

          Write("Hello World");
        
        }
      }
    }

    /// <summary>
    /// Each chunk of available bytes is appended to Buffer and scanned for XON (0x11), which
    /// enables sending, and XOFF (0x13), which pauses it. The last such byte in a chunk decides
    /// ShouldSend.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      // Close may have released the port meanwhile; then there is nothing left to read.
      var serialPort = SerialPort;
      if (serialPort == null)
        return;
      byte[] buffer = new byte[serialPort.BytesToRead];
      serialPort.Read(buffer, 0, buffer.Length);
      Buffer.Add(buffer);
      foreach (var rec in buffer)
      {
        if (rec == 0x11)
        {
          ShouldSend = true;
        }
        if (rec == 0x13)
        {
          ShouldSend = false;
        }
      }
      // Removing once the count reaches 10 keeps at most 9 chunks: the 10th add drops the oldest.
      if (Buffer.Count >= 10)
      {
        Buffer.RemoveAt(0);
      }
    }
    /// <summary>
    /// Only the socket stored in Instance counts as connected, even if another instance shares the
    /// open static port.
    /// </summary>
    public override bool Connected
    {
      get
      {
        return Instance == this && SerialPort != null && SerialPort.IsOpen;
      }
    }

    /// <summary>
    /// Does nothing unless this is the current Instance. The port is closed and given 3 s before
    /// the COM registration is removed.
    /// </summary>
    public override void Close()
    {
      if (Instance == this)
      {
        SerialPort.Close();
        SerialPort = null;
        System.Threading.Thread.Sleep(3000);

        DeregisterBluetoothCOMPort(Handle);
        Handle = IntPtr.Zero;
        Instance = null;
      }
    }

    public override void Send(byte[] buffer, int offset, int size)
    {
      SerialPort.Write(buffer, offset, size);
    }

    /// <summary>
    /// Reads from the shared port; if nothing arrives within ReadTimeout (1500 ms), SerialPort
    /// throws a TimeoutException.
    /// </summary>
    public override int Receive(byte[] buffer, int offset, int size)
    {
      return SerialPort.Read(buffer, offset, size);
    }

    public bool DataAvailable
    {
      get
      {
        return SerialPort.BytesToRead > 0;
      }
    }

    public override bool Compatible
    {
      get
      {
        return true;
      }
    }
    /// <summary>
    /// Produces one byte per char. The listed code points map to fixed single-byte values, and
    /// every other char keeps only its low 8 bits: 'A' (65) stays 65, while 0x0141 becomes 0x41.
    /// </summary>
    public byte[] Sanitize(string text)
    {
      byte[] result = new byte[text.Length];
      for (int i = 0; i < text.Length; i++)
      {
        int code = text[i];
        switch (code)
        {
          case 196:
            result[i] = 142;
            break;
          case 228:
            result[i] = 132;

            break;
          case 214:
            result[i] = 153;

            break;
          case 246:
            result[i] = 148;

            break;
          case 220:
            result[i] = 154;

            break;
          case 252:
            result[i] = 129;

            break;
          case 223:
            result[i] = 225;

            break;
          case 937:
            result[i] = 234;

            break;
          case 176:
            result[i] = 248;

            break;
          default:
            result[i] = (byte)text[i];
            break;
        }
      }
      return result;
    }
    /// <summary>
    /// Polls ShouldSend every 16 ms and throws after 101 failed checks, roughly 1.6 s, if the peer
    /// has not re-enabled sending with XON.
    /// </summary>
    public void WaitForSendSlot()
    {
      var cancel = 0;
      while (!ShouldSend)
      {
        System.Threading.Thread.Sleep(16);
        cancel++;
        if (cancel > 100)
          throw new Exception("Timeout");
      }
    }
    /// <summary>
    /// Blocks until sending is allowed, then sends the text as sanitized bytes without a
    /// terminator.
    /// </summary>
    void Write(string text)
    {
      WaitForSendSlot();

      byte[] buffer = Sanitize(text);
      Send(buffer, 0, buffer.Length);
    }
  }
}
