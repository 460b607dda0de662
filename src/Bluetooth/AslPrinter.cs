/*
 * Drives a Bluetooth label printer through a virtual serial port. Connect registers a Bluetooth
 * COM port for the device, opens it at 9600 baud, and then reads and adjusts several printer
 * settings. The serial port, its registration handle, the connected instance and the flow-control
 * flag are static, so only one printer is active at a time and a new Connect closes the previous
 * one. SerialPort_DataReceived collects incoming bytes into Buffer and toggles ShouldSend on
 * XON/XOFF. Query and setting methods send a command, then block on a temporary DataReceived
 * handler until data arrives or 5 seconds pass, and read the newest chunk from Buffer. The text
 * methods track the current column so that lines can be padded and aligned to MaxWidth.
 */
using Benning;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Briberen.Bluetooth
{
	public class AslPrinter : InTheHandSocket
	{
		/// <summary>
		/// Bit flags (each value a distinct power of two) for the uiportflags field of
		/// PORTEMUPortParams; values can be combined with bitwise OR.
		/// </summary>
		internal enum RFCOMM_PORT_FLAGS
		{
			REMOTE_DCB = 1,
			KEEP_DCD = 2,
			AUTHENTICATE = 4,
			ENCRYPT = 8
		}

		/// <summary>
		/// Passed by reference to the native RegisterBluetoothCOMPort, so fields keep this order
		/// and these types to match the native layout; Connect fills only device and channel and
		/// leaves the rest at their defaults.
		/// </summary>
		internal struct PORTEMUPortParams
		{
			internal int channel;

			internal int flocal;

			internal long device;

			internal int imtu;

			internal int iminmtu;

			internal int imaxmtu;

			internal int isendquota;

			internal int irecvquota;

			internal Guid uuidService;

			internal RFCOMM_PORT_FLAGS uiportflags;
		}

		private const byte RFCOMM_CHANNEL_ALL = 0;

		/// <summary>
		/// Connect registers the port with this channel value rather than a fixed channel number.
		/// </summary>
		private const byte RFCOMM_CHANNEL_MULTIPLE = 254;

		private const byte RFCOMM_CHANNEL_CLIENT_ONLY = 255;

		/// <summary>
		/// Type codes placed after the query and set prefixes: GetConfig ends its query with one of
		/// them, and the setters send one as the third command byte.
		/// </summary>
		public const int ASL_FW = 3;

		public const int ASL_Serial = 6;

		public const int ASL_INTERNAL = 9;

		public const int ASL_AUX = 23;

		public const int ASL_MT102FLAGS = 19;

		public const int ASL_LABEL_CONF = 76;

		public const int ASL_LABEL_PRINT_OFFSET = 71;

		public const int ASL_LABEL_LABEL_OFFSET = 72;

		public const int ASL_LABEL_LABEL_LENGTH = 73;

		public const int ASL_LABEL_PERFO_OFFSET = 74;

		public const int ASL_LABEL_BLACKMARK_LEN = 75;

		public const int ASL_LABEL_Next_AFTER_PRIN = 77;

		/// <summary>
		/// Column reached on the current output line. WriteText and SetPosition advance it, and
		/// PrintNewLine resets it to 0. SetPosition and WriteBarcode depend on it being accurate.
		/// </summary>
		private int position = 0;

		private bool _Underlined = false;

		public static string Prefix = "ASL";

		/// <summary>
		/// PIN handed to BluetoothSecurity.SetPin for the device before the COM port is registered.
		/// </summary>
		public static string Pin = "1234";

		/// <summary>
		/// Characters per printed line; SideAlign places right-hand text so that it ends at this
		/// column.
		/// </summary>
		public static int MaxWidth = 32;

		/// <summary>
		/// Handle returned by RegisterBluetoothCOMPort; zero means no registration is held. It is
		/// static, so it belongs to whichever instance connected last.
		/// </summary>
		private static IntPtr _Handle;

		private static SerialPort _SerialPort;

		/// <summary>
		/// The instance that owns the static port; Connected and Close act only when this equals
		/// the calling instance.
		/// </summary>
		private static AslPrinter _Instance = null;

		/// <summary>
		/// An XOFF byte clears this and an XON byte sets it in SerialPort_DataReceived;
		/// WaitForSendSlot blocks while it is false.
		/// </summary>
		private static bool _ShouldSend = false;

		/// <summary>
		/// Recent reply chunks in arrival order, newest last. SerialPort_DataReceived caps the
		/// count, and the query methods read only the last entry.
		/// </summary>
		private List<byte[]> _Buffer;

		public static IntPtr Handle
		{
			get
			{
				return _Handle;
			}
			set
			{
				_Handle = value;
			}
		}

		public static SerialPort SerialPort
		{
			get
			{
				return _SerialPort;
			}
			set
			{
				_SerialPort = value;
			}
		}

		public static AslPrinter Instance
		{
			get
			{
				return _Instance;
			}
			set
			{
				_Instance = value;
			}
		}

		public static bool ShouldSend
		{
			get
			{
				return _ShouldSend;
			}
			set
			{
				_ShouldSend = value;
			}
		}

		public List<byte[]> Buffer
		{
			get
			{
				return _Buffer;
			}
			set
			{
				_Buffer = value;
			}
		}

		[DllImport("coredll.dll", SetLastError = true)]
		private static extern IntPtr RegisterBluetoothCOMPort(string lpszType, int dwIndex, ref PORTEMUPortParams pep);

		[DllImport("coredll.dll", SetLastError = true)]
		private static extern IntPtr DeregisterBluetoothCOMPort(IntPtr handle);

		public AslPrinter(BluetoothDeviceInfo bluetoothDeviceInfo)
			: base(bluetoothDeviceInfo)
		{
			Buffer = new List<byte[]>();
		}

		/// <summary>
		/// Releases any earlier registration, registers and opens the virtual COM port, then brings
		/// the printer settings to fixed values. It throws when this instance is already connected
		/// or registration returns a zero handle. Failures during the later setting queries are
		/// only logged, so Connect can succeed with the settings unchanged.
		/// </summary>
		public override void Connect()
		{
			if (Connected)
			{
				throw new Exception("Already connected");
			}
			lock (this)
			{
				BluetoothSecurity.SetPin(BluetoothDeviceInfo.DeviceAddress, Pin);
				PORTEMUPortParams portParams = default(PORTEMUPortParams);
				portParams.device = BluetoothDeviceInfo.DeviceAddress.ToInt64();
				portParams.channel = RFCOMM_CHANNEL_MULTIPLE;
				// The fixed name is split for the native call: "COM7" gives portPrefix "COM" and
				// portIndex 7. Only one digit is read, so the name must have a single-digit index.
				string portName = "COM7";
				string portPrefix = portName.Substring(0, 3);
				int portIndex = int.Parse(portName[3].ToString());
				if (Instance != null)
				{
					Instance.Close();
				}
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
				// Together with the pause after registering, this holds the lock for at least 6
				// seconds, so the locked query methods on this instance wait that long.
				Thread.Sleep(3000);
				// A handle still held here is released directly. Otherwise a handle persisted
				// under the settings key by an earlier run is deregistered, and the key is cleared
				// after the attempt. Parse or deregister errors are logged and do not stop
				// Connect.
				if (Handle != IntPtr.Zero)
				{
					DeregisterBluetoothCOMPort(Handle);
					Handle = IntPtr.Zero;
					Globals.SetSetting("ASL-Printer-Handle", null);
				}
				else
				{
					string settingsValue = Globals.GetSettingsValue("ASL-Printer-Handle");
					try
					{
						if (!string.IsNullOrEmpty(settingsValue))
						{
							try
							{
								DeregisterBluetoothCOMPort(new IntPtr(long.Parse(settingsValue)));
							}
							catch (Exception ex)
							{
								Debug.WriteLine("Deregister-ASL-Printer: " + ex);
							}
							finally
							{
								Globals.SetSetting("ASL-Printer-Handle", null);
							}
						}
					}
					catch (Exception ex)
					{
						Debug.WriteLine("ASL-Printer-NULL-Pointer: " + ex);
					}
				}
				// Set before any write because no XON has arrived yet; without it the first
				// WaitForSendSlot would time out.
				ShouldSend = true;
				Handle = RegisterBluetoothCOMPort(portPrefix, portIndex, ref portParams);
				if (Handle == IntPtr.Zero)
				{
					throw new Exception("Register failed");
				}
				// Persisted so that a later Connect can deregister this handle even if Close never
				// ran.
				Globals.SetSetting("ASL-Printer-Handle", Handle.ToString());
				Thread.Sleep(3000);
				SerialPort = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
				SerialPort.ReadTimeout = 1500;
				SerialPort.WriteTimeout = 1500;
				SerialPort.Open();
				// Subscribed before any query runs, so this handler is first in the invocation
				// list. It therefore adds each chunk to Buffer before the temporary handlers in
				// the query methods signal their waiters.
				SerialPort.DataReceived += SerialPort_DataReceived;
				// Set before the first write; from here Connected reports true for this instance.
				Instance = this;
				Write("\u001b@");
				Write("\u001bX" + Convert.ToChar(4) + "9600,N,8,1");
				SetSleepPeriod(600);
				position = 0;
				// Setting Underlined also sends the command, so the stored flag and the printer
				// agree from the start.
				Underlined = false;
				try
				{
					string serial = GetSerial();
					Debug.WriteLine("Drucker Seriennummer: " + serial);
					int? auxConfiguration = GetAuxConfiguration();
					Debug.WriteLine("Drucker AUX-Config: " + auxConfiguration);
					// Each setting follows the same read, set, re-read pattern, and SafeToFlash
					// runs only when the re-read confirms the target (AUX 0, internal 24, sleep
					// period 600). For AUX and the internal value a null reading counts as a
					// mismatch; the sleep period is changed only when a value below 600 is read.
					if (auxConfiguration.GetValueOrDefault() != 0 || !auxConfiguration.HasValue)
					{
						Thread.Sleep(100);
						SetAuxConfiguration(0);
						Thread.Sleep(100);
						auxConfiguration = GetAuxConfiguration();
						Debug.WriteLine("Drucker AUX-Config neu: " + auxConfiguration);
						if (auxConfiguration.GetValueOrDefault() == 0 && auxConfiguration.HasValue)
						{
							Thread.Sleep(100);
							SafeToFlash();
						}
					}
					float? firmwareVersion = GetFWVersion();
					Debug.WriteLine("Drucker-FW-Version: " + firmwareVersion);
					int?[] internalConfiguration = GetInternalConfiguration();
					// The internal value is checked only when the reply had at least three bytes;
					// otherwise this step is skipped.
					if (internalConfiguration != null && internalConfiguration.Length == 3)
					{
						Debug.WriteLine("Interne Konfiguration: " + internalConfiguration[0] + " " + internalConfiguration[1] + " " + internalConfiguration[2]);
						int? internalValue = internalConfiguration[0];
						if (internalValue.GetValueOrDefault() != 24 || !internalValue.HasValue)
						{
							Thread.Sleep(100);
							SetInternalConfiguration(24);
							Thread.Sleep(100);
							internalConfiguration = GetInternalConfiguration();
							Debug.WriteLine("Neue Interne Konfiguration: " + internalConfiguration?[0] + " " + internalConfiguration?[1] + " " + internalConfiguration?[2]);
							internalValue = internalConfiguration?[0];
							if (internalValue.GetValueOrDefault() == 24 && internalValue.HasValue)
							{
								Thread.Sleep(100);
								SafeToFlash();
							}
						}
					}
					int? sleepPeriod = GetSleepPeriod();
					if (sleepPeriod.HasValue && sleepPeriod.GetValueOrDefault() < 600)
					{
						sleepPeriod = SetSleepPeriod(600);
						// After the set, the period is re-read up to five times, 100 ms apart,
						// stopping at the first non-null value.
						for (int i = 0; i < 5; i++)
						{
							Thread.Sleep(100);
							sleepPeriod = GetSleepPeriod();
							if (sleepPeriod.HasValue)
							{
								break;
							}
						}
						if (sleepPeriod.HasValue && sleepPeriod.GetValueOrDefault() == 600)
						{
							Thread.Sleep(100);
							sleepPeriod = SafeToFlash();
						}
					}
				}
				catch (Exception ex)
				{
					Globals.Logger.LogException(ex);
				}
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Runs on each DataReceived event on the port's event thread. It reads everything
		/// currently available as one chunk, stores the chunk, and scans it for flow-control bytes;
		/// if both appear in a chunk, the later one wins.
		/// </summary>
		private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort serialPort = SerialPort;
			if (serialPort == null)
			{
				return;
			}
			byte[] chunk = new byte[serialPort.BytesToRead];
			serialPort.Read(chunk, 0, chunk.Length);
			Buffer.Add(chunk);
			foreach (byte b in chunk)
			{
				if (b == 17)
				{
					ShouldSend = true;
				}
				if (b == 19)
				{
					ShouldSend = false;
				}
			}
			// Keeps Buffer small: when the tenth chunk is added the oldest is dropped, so at most
			// nine remain after each event.
			if (Buffer.Count >= 10)
			{
				Buffer.RemoveAt(0);
			}
		}

		public override bool Connected
		{
			// True only for the instance stored in Instance with an open port; another AslPrinter
			// object reports false even while the shared port is open.
			get
			{
				if (Instance == this && SerialPort != null)
				{
					return SerialPort.IsOpen;
				}
				return false;
			}
		}

		/// <summary>
		/// Does nothing unless this is the connected instance. It pauses 3 seconds between closing
		/// the port and deregistering the handle. The persisted handle setting is not cleared here.
		/// </summary>
		public override void Close()
		{
			if (Instance == this)
			{
				SerialPort.Close();
				SerialPort = null;
				Thread.Sleep(3000);
				DeregisterBluetoothCOMPort(Handle);
				Handle = IntPtr.Zero;
				Instance = null;
			}
		}

		/// <summary>
		/// Writes raw bytes to the shared port with no flow-control wait and no Sanitize. Connect
		/// must have run first, because the static port is null otherwise.
		/// </summary>
		public override void Send(byte[] buffer, int offset, int size)
		{
			SerialPort.Write(buffer, offset, size);
		}

		/// <summary>
		/// Blocks until data arrives; after ReadTimeout (1500 ms) SerialPort.Read throws
		/// TimeoutException.
		/// </summary>
		public override int Receive(byte[] buffer, int offset, int size)
		{
			return SerialPort.Read(buffer, offset, size);
		}

		public bool DataAvailable => SerialPort.BytesToRead > 0;

		/// <summary>
		/// Sends the query for type 11 and waits up to 5 seconds for data. The reply's last two
		/// bytes form a little-endian value: [..., 88, 2] gives (2 &lt;&lt; 8) | 88 = 600. A
		/// timeout or a reply shorter than two bytes returns null.
		/// </summary>
		public int? GetSleepPeriod()
		{
			lock (this)
			{
				int? result = null;
				byte[] buffer = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					Write("\u001dI" + Convert.ToChar(11));
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				if (buffer.Length >= 2)
				{
					result = 0;
					result = (result | buffer[buffer.Length - 1]);
					result <<= 8;
					result = (result | buffer[buffer.Length - 2]);
				}
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// Retries GetConfig up to five times, 100 ms apart, until exactly two bytes come back. The
		/// first byte is the whole part and the second gives thousandths: [2, 15] yields 2.015.
		/// Fewer than two bytes gives null; a longer last reply uses its first two bytes.
		/// </summary>
		public float? GetFWVersion()
		{
			float? result = null;
			byte[] answer = new byte[0];
			for (int i = 0; i < 5; i++)
			{
				answer = GetConfig(ASL_FW);
				if (answer.Length == 2)
				{
					break;
				}
				Thread.Sleep(100);
			}
			if (answer.Length >= 2)
			{
				float fraction = 0f;
				result = 0f;
				result = answer[0];
				fraction = answer[1] / 1000f;
				result += fraction;
			}
			return result;
		}

		/// <summary>
		/// Every reply byte except the last two becomes a character, written ahead of ten 'x'
		/// characters of padding that are then removed along with spaces. For example, "AB 1" plus
		/// two trailing bytes becomes "AB 1xxxxxxxxxx" and then "AB1". A reply of fewer than three
		/// bytes yields null.
		/// </summary>
		public string GetSerial()
		{
			string result = null;
			int index = 0;
			byte[] answer = GetConfig(ASL_Serial);
			if (answer.Length >= 3)
			{
				string text = new string('x', 10);
				index = 0;
				while (index < answer.Length - 2)
				{
					char c = Convert.ToChar(answer[index]);
					text = text.Insert(index, c.ToString());
					index++;
				}
				result = text.Replace("xx", "");
				result = result.Replace(" ", "");
			}
			return result;
		}

		/// <summary>
		/// Keeps the first three reply bytes; a shorter reply gives null, which Connect checks
		/// before reading.
		/// </summary>
		public int?[] GetInternalConfiguration()
		{
			int?[] configuration = null;
			byte[] answer = GetConfig(ASL_INTERNAL);
			if (answer.Length > 2)
			{
				configuration = new int?[3];
				configuration[0] = answer[0];
				configuration[1] = answer[1];
				configuration[2] = answer[2];
			}
			return configuration;
		}

		/// <summary>
		/// The four-byte command goes straight to Send, so the value byte bypasses Sanitize.
		/// Returns the first reply byte, or 0 after a timeout or an empty reply.
		/// </summary>
		public int? SetInternalConfiguration(int intConfig)
		{
			lock (this)
			{
				int? result = null;
				byte[] buffer = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					WaitForSendSlot();
					byte[] command = { 27, 88, ASL_INTERNAL, (byte)intConfig };
					Send(command, 0, command.Length);
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				if (buffer != null)
				{
					result = (buffer.Length > 0) ? buffer[0] : 0;
				}
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// The last reply byte is the value; an empty reply gives null.
		/// </summary>
		public int? GetAuxConfiguration()
		{
			int? result = null;
			byte[] answer = GetConfig(ASL_AUX);
			if (answer.Length >= 1)
			{
				result = 0;
				result = (result | answer[answer.Length - 1]);
			}
			return result;
		}

		/// <summary>
		/// Same exchange as SetInternalConfiguration, with the AUX type code and a byte-typed
		/// value.
		/// </summary>
		public int? SetAuxConfiguration(byte aux)
		{
			lock (this)
			{
				int? result = null;
				byte[] buffer = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					WaitForSendSlot();
					byte[] command = { 27, 88, ASL_AUX, aux };
					Send(command, 0, command.Length);
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				result = (buffer.Length <= 0) ? 0 : buffer[0];
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// Core query: sends the query prefix plus the one-character type code through Write. It
		/// returns the newest Buffer chunk, or an empty array when nothing arrives within 5
		/// seconds. The lock is reentrant, so Connect can call this while holding it, and the
		/// trailing 100 ms pause spaces out back-to-back queries.
		/// </summary>
		private byte[] GetConfig(int type)
		{
			lock (this)
			{
				byte[] result = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					// This handler only signals. SerialPort_DataReceived runs earlier in the same
					// event, so the chunk is already in Buffer when WaitOne returns.
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					Write("\u001dI" + Convert.ToChar(type));
					if (mre.WaitOne(5000))
					{
						result = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// Splits the period into two bytes by repeated subtraction: 600 gives low 88 and high 2,
		/// sent low byte first. The casts keep 8 bits each, so the command carries 0 to 65535.
		/// Returns the first reply byte, or 0 when none arrives.
		/// </summary>
		public int? SetSleepPeriod(int period)
		{
			lock (this)
			{
				int? result = null;
				byte[] buffer = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					int highByte = 0;
					while (period >= 256)
					{
						period -= 256;
						highByte++;
					}
					WaitForSendSlot();
					byte[] command = { 27, 88, 11, (byte)period, (byte)highByte };
					Send(command, 0, command.Length);
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				result = (buffer.Length <= 0) ? 0 : buffer[0];
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// Sends the set prefix with type code 48 and returns the first reply byte, or 0 on
		/// timeout. Connect calls it only after a read-back has confirmed a changed setting.
		/// </summary>
		public int? SafeToFlash()
		{
			lock (this)
			{
				int? result = null;
				byte[] buffer = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					Write("\u001bX" + Convert.ToChar(48));
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				result = (buffer.Length <= 0) ? 0 : buffer[0];
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// Returns the raw reply to its query, or an empty array after 5 seconds without data.
		/// </summary>
		public byte[] GetNextLabelPostionBeforePrinting()
		{
			lock (this)
			{
				byte[] result = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					Write("\u001d\f");
					if (mre.WaitOne(5000))
					{
						result = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				Thread.Sleep(100);
				return result;
			}
		}

		public int? GetRemovalPositionAfterPrinting()
		{
			lock (this)
			{
				// Starts at 0 rather than null and is always overwritten below, so the method
				// returns the first reply byte or 0 and never null.
				int? result = 0;
				byte[] buffer = new byte[0];
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					Write("\u001bX" + Convert.ToChar(ASL_LABEL_Next_AFTER_PRIN));
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				result = (buffer.Length <= 0) ? 0 : buffer[0];
				Thread.Sleep(100);
				return result;
			}
		}

		/// <summary>
		/// Repeats GetConfig up to five times, 100 ms apart, until the reply has the expected
		/// length. If no attempt matches, the last reply is returned whatever its length, and
		/// GetLabelConfig handles that.
		/// </summary>
		private byte[] GetConfig(int type, int length)
		{
			byte[] answer = new byte[0];
			for (int i = 0; i < 5; i++)
			{
				answer = GetConfig(type);
				if (length != answer.Length)
				{
					Thread.Sleep(100);
					continue;
				}
				return answer;
			}
			return answer;
		}

		/// <summary>
		/// The two-byte fields are little-endian. For example, [44,1] gives 300. When only one byte
		/// arrives, that byte is taken alone; when none does, the field is null.
		/// </summary>
		public int?[] GetLabelConfig()
		{
			// Slots follow SetLabelConfig's parameter order: print offset, label offset, label
			// length, perforation offset, black mark length. Each slot stays null when its query
			// returned nothing.
			int?[] labelConfig = new int?[5];
			byte[] answer = GetConfig(ASL_LABEL_PRINT_OFFSET, 1);
			labelConfig[0] = (answer.Length > 0) ? answer[0] : null;
			Thread.Sleep(10);
			answer = GetConfig(ASL_LABEL_LABEL_OFFSET, 2);
			if (answer.Length == 2)
			{
				labelConfig[1] = answer[0] + answer[1] * 256;
			}
			else if (answer.Length > 0)
			{
				labelConfig[1] = answer[0];
			}
			answer = GetConfig(ASL_LABEL_LABEL_LENGTH, 2);
			if (answer.Length == 2)
			{
				labelConfig[2] = answer[0] + answer[1] * 256;
			}
			else if (answer.Length > 0)
			{
				labelConfig[2] = answer[0];
			}
			answer = GetConfig(ASL_LABEL_PERFO_OFFSET, 2);
			if (answer.Length == 2)
			{
				labelConfig[3] = answer[0] + answer[1] * 256;
			}
			else if (answer.Length > 0)
			{
				labelConfig[3] = answer[0];
			}
			answer = GetConfig(ASL_LABEL_BLACKMARK_LEN, 1);
			labelConfig[4] = (answer.Length > 0) ? answer[0] : null;
			return labelConfig;
		}

		/// <summary>
		/// Builds an eleven-byte command: the prefix and type code, one byte each for print offset
		/// and black mark length, and low/high byte pairs for the other three (labelOffset 300
		/// gives 44 and 1). Convert.ToChar throws OverflowException for negative values or values
		/// above 65535, and the byte conversion keeps only the low 8 bits.
		/// </summary>
		public int? SetLabelConfig(int printOffset, int labelOffset, int labelLength, int perforationsOffset, int blackMarkLength)
		{
			lock (this)
			{
				int? result = null;
				// If the wait times out, this preset one-byte array stays in place and the result
				// is 0.
				byte[] buffer = new byte[1];
				char[] values = new char[8];
				int highByte = 0;
				values[0] = Convert.ToChar(printOffset);
				highByte = labelOffset / 256;
				values[1] = Convert.ToChar(labelOffset - highByte * 256);
				values[2] = Convert.ToChar(highByte);
				highByte = labelLength / 256;
				values[3] = Convert.ToChar(labelLength - highByte * 256);
				values[4] = Convert.ToChar(highByte);
				highByte = perforationsOffset / 256;
				values[5] = Convert.ToChar(perforationsOffset - highByte * 256);
				values[6] = Convert.ToChar(highByte);
				values[7] = Convert.ToChar(blackMarkLength);
				using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
				{
					Action<object, SerialDataReceivedEventArgs> action = delegate
					{
						try
						{
							mre.Set();
						}
						catch (Exception ex)
						{
							Globals.Logger.LogException(ex);
						}
					};
					SerialPort.DataReceived += action.Invoke;
					WaitForSendSlot();
					byte[] command = new byte[] { 27, 88, ASL_LABEL_CONF }.Concat(values.Select(c => (byte)c)).ToArray();
					Send(command, 0, command.Length);
					if (mre.WaitOne(5000))
					{
						buffer = Buffer.Last();
					}
					SerialPort.DataReceived -= action.Invoke;
				}
				if (buffer != null)
				{
					result = (buffer.Length > 0) ? buffer[0] : 0;
				}
				Thread.Sleep(100);
				return result;
			}
		}

		public override bool Compatible => true;

		/// <summary>
		/// Converts each character to one byte. The listed code points map to fixed single-byte
		/// values, and every other character is cast, which keeps its low 8 bits (U+0141 becomes
		/// 0x41). The output length always equals text.Length, and WriteText relies on that to
		/// track the column.
		/// </summary>
		public byte[] Sanitize(string text)
		{
			byte[] result = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				switch ((int)text[i])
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

		public bool Underlined
		{
			get
			{
				return _Underlined;
			}
			// Waits for the send slot, sends the underline command with 1 or 0, records the flag
			// and pauses 250 ms. The getter returns only the stored flag and does not ask the
			// printer.
			set
			{
				WaitForSendSlot();
				byte[] command = new byte[3]
				{
					27,
					45,
					(byte)(value ? 1 : 0)
				};
				Send(command, 0, command.Length);
				_Underlined = value;
				Thread.Sleep(250);
			}
		}

		/// <summary>
		/// Returns at once when sending is allowed. Otherwise it polls every 16 ms and throws on
		/// the 101st failed poll, after roughly 1.6 seconds.
		/// </summary>
		public void WaitForSendSlot()
		{
			int polls = 0;
			while (!ShouldSend)
			{
				Thread.Sleep(16);
				polls++;
				if (polls > 100)
				{
					throw new Exception("Timeout");
				}
			}
		}

		/// <summary>
		/// Command strings pass through Sanitize as well, so any command character in its table
		/// would be rewritten before sending.
		/// </summary>
		private void Write(string text)
		{
			WaitForSendSlot();
			byte[] buffer = Sanitize(text);
			Send(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Pads with spaces from the tracked column up to the target: going from column 5 to 12
		/// sends 7 spaces. At or past the target nothing is padded, but an empty write still waits
		/// for the send slot.
		/// </summary>
		public void SetPosition(int position)
		{
			string text = "";
			while (this.position < position)
			{
				text += " ";
				this.position++;
			}
			Write(text);
		}

		/// <summary>
		/// Starts the barcode on a fresh line when text is pending. It sends the setup and data
		/// commands, waits up to 5 seconds for any reply, then ends the line. Any failure,
		/// including a flow-control timeout, is logged and rethrown wrapped.
		/// </summary>
		public void WriteBarcode(string text)
		{
			try
			{
				if (position > 0)
				{
					PrintNewLine();
				}
				lock (this)
				{
					byte[] buffer = new byte[0];
					using (ManualResetEvent mre = new ManualResetEvent(initialState: false))
					{
						Action<object, SerialDataReceivedEventArgs> action = delegate
						{
							try
							{
								mre.Set();
							}
							catch (Exception ex)
							{
								Globals.Logger.LogException(ex);
							}
						};
						SerialPort.DataReceived += action.Invoke;
						Write("\u001dh2");
						// The barcode text sits between the command characters and a trailing 255
						// byte, which Sanitize passes unchanged because 255 is not in its table.
						Write("\u001dk" + Convert.ToChar(7) + text + Convert.ToChar(255));
						if (mre.WaitOne(5000))
						{
							buffer = Buffer.Last();
						}
						SerialPort.DataReceived -= action.Invoke;
					}
					Thread.Sleep(100);
				}
				PrintNewLine();
			}
			catch (Exception e)
			{
				Globals.Logger.LogException(e);
				throw new Exception("Unable to send data to printer", e);
			}
		}

		public void PrintNewLine()
		{
			Write("\r\n");
			position = 0;
		}

		public void WriteText(string text)
		{
			Write(text);
			// Counting characters matches the bytes sent, since Sanitize emits one byte per
			// character.
			position += text.Length;
		}

		/// <summary>
		/// Underlining is switched on only around each text part, so the padding between the parts
		/// is never underlined, and each switch adds a 250 ms pause. Errors are logged and rethrown
		/// wrapped.
		/// </summary>
		public void WriteLine(string text, int? pos2 = null, string secondText = null, bool? underline = null)
		{
			try
			{
				if (underline.HasValue && underline.Value)
				{
					Underlined = true;
				}
				WriteText(text);
				if (underline.HasValue && underline.Value)
				{
					Underlined = false;
				}
				if (pos2.HasValue)
				{
					SetPosition(pos2.Value);
				}
				if (secondText != null)
				{
					if (underline.HasValue && underline.Value)
					{
						Underlined = true;
					}
					WriteText(secondText);
					if (underline.HasValue && underline.Value)
					{
						Underlined = false;
					}
				}
				PrintNewLine();
			}
			catch (Exception e)
			{
				Globals.Logger.LogException(e);
				throw new Exception("Unable to send data to printer", e);
			}
		}

		public void WriteLine(int pos1, string text, int? pos2 = null, string secondText = null)
		{
			// The padding is measured from the current column, so text already pending on the line
			// reduces the spaces added.
			SetPosition(pos1);
			WriteLine(text, pos2, secondText, null);
		}

		/// <summary>
		/// When both parts fit, right is placed to end at MaxWidth. For example, "Sum" and "12,50"
		/// give 3 + 5 &lt; 32, so 24 spaces pad from column 3 to 27. A combined length of 32 or
		/// more puts left on its own line and right-aligns right on the next, and a right part
		/// longer than MaxWidth gets no padding.
		/// </summary>
		public void SideAlign(string left, string right = "")
		{
			if (left.Length + right.Length < MaxWidth)
			{
				WriteLine(left, MaxWidth - right.Length, right);
				return;
			}
			WriteLine(left);
			WriteLine(MaxWidth - right.Length, right);
		}
	}
}
