/*
 * Wraps a device found by 32feet (InTheHand) discovery as a BluetoothSocket. Name and address come
 * from its BluetoothDeviceInfo, and Connect opens an RFCOMM connection to the serial-port service.
 * Send and Receive pass through that connection's stream, and Close drops it. Send and Receive
 * need a prior Connect; before it or after Close the stream is null.
 */
using System.IO;

using Benning.Bluetooth;

using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Briberen.Bluetooth
{
  /// <summary>
  /// A discovered device this program has no protocol for, reached over RFCOMM (serial port
  /// service). Sockets with a protocol of their own derive from it.
  /// </summary>
  public class InTheHandSocket : BluetoothSocket
  {
    /// <summary>
    /// Both are null while not connected; Connect sets them together and Close clears them
    /// together.
    /// </summary>
    private BluetoothClient _Client = null;
    private Stream _Stream = null;

    public BluetoothDeviceInfo BluetoothDeviceInfo { get; private set; }

    public InTheHandSocket(BluetoothDeviceInfo bluetoothDeviceInfo)
    {
      BluetoothDeviceInfo = bluetoothDeviceInfo;
    }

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

    public override string Address
    {
      get
      {
        return BluetoothDeviceInfo.DeviceAddress.ToString();
      }
    }

    public override bool Compatible => false;

    public override void Connect()
    {
      BluetoothClient client = new BluetoothClient();
      client.Connect(BluetoothDeviceInfo.DeviceAddress, BluetoothService.SerialPort);
      _Stream = client.GetStream();
      // Assigned only after the connect and GetStream succeed, so a failing Connect throws before
      // either field changes.
      _Client = client;
    }

    public override bool Connected
    {
      get
      {
        // Without a client this is false, without touching _Client.Connected.
        return _Client != null && _Client.Connected;
      }
    }

    public override void Send(byte[] buffer, int offset, int size)
    {
      _Stream.Write(buffer, offset, size);
    }

    public override int Receive(byte[] buffer, int offset, int size)
    {
      // Returns the count of bytes actually read, which may be below size; 0 means the stream has
      // ended.
      return _Stream.Read(buffer, offset, size);
    }

    public override void Close()
    {
      // Close without a connection, or a second Close, does nothing.
      if (_Client != null)
      {
        _Client.Close();
        _Client = null;
        _Stream = null;
      }
    }

    public override string ToString()
    {
      return Name + " (" + Address + ")";
    }
  }
}
