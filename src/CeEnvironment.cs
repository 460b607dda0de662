/*
 * Implements the Windows CE side of SystemEnvironment by forwarding each override to a coredll or
 * btdrt native call declared in the same class. Most overrides pass their arguments straight
 * through. The ones with logic of their own convert a local DateTime to UTC before setting the
 * clock, turn a brightness percentage into a display contrast escape, sort discovered Bluetooth
 * devices into socket types, and format a memory report for the logger. The only instance state is
 * the last brightness value set. The clock change runs under TimeChangeLock, so it cannot
 * interleave with other code that takes the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using Benning;
using Benning.Bluetooth;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Briberen.Bluetooth;
namespace Briberen
{
    public class CeEnvironment : SystemEnvironment
    {
        /// <summary>
        /// Mirrors the native memory status block field for field in declaration order, so
        /// GlobalMemoryStatus can fill it in place; every value is a 32-bit int.
        /// </summary>
        public struct MEMORYSTATUS
        {
            /// <summary>
            /// Must hold the struct's size before the native call; both GetMemoryStatus and
            /// ReportMemoryUsage set it from Marshal.SizeOf first.
            /// </summary>
            public int dwLength;
            /// <summary>
            /// Reported with a % sign, while the fields after it are printed as grouped byte
            /// counts.
            /// </summary>
            public int dwMemoryLoad;
            public int dwTotalPhys;
            public int dwAvailPhys;
            public int dwTotalPageFile;
            public int dwAvailPageFile;
            public int dwTotalVirtual;
            public int dwAvailVirtual;
        }
        ///////////////////////////////////////////////
        // DLL Import Statements + Control Constants //
        ///////////////////////////////////////////////
        private const int CONTRASTCOMMAND = 0x1805;
        private const byte VK_RETURN = 0x0d; // Enter key
        /// <summary>
        /// Passed as the flags of the second keybd_event call so the synthesized Enter is released
        /// after being pressed.
        /// </summary>
        private const UInt32 KEYEVENTF_KEYUP = 2;
        private const string CRLF = "\r\n";

        /// <summary>
        /// Last value given to DisplayBrightnessPercent after clamping to 0..100. The getter
        /// returns this rather than reading the display, so it is 0 until the setter first runs.
        /// </summary>
        private int _brightness;

        [DllImport("coredll.dll")]
        private static extern void GetSystemTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("coredll.dll")]
        private static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int SetSystemPowerState(string psState, int StateFlags, int Options);

        [DllImport("coredll.dll")]
        private static extern UInt32 SetSystemTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("coredll.dll")]
        private static extern UInt32 SetLocalTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("coredll.dll", CharSet = CharSet.Auto)]
        private static extern int GetTimeZoneInformation(out TimeZoneInformation lpTimeZoneInformation);

        [DllImport("coredll.dll", CharSet = CharSet.Auto)]
        private static extern bool SetTimeZoneInformation([In] ref TimeZoneInformation lpTimeZoneInformation);

        /// <summary>
        /// The native side keeps the callback pointer, so the caller must keep the delegate alive
        /// for as long as the hook is installed, or the garbage collector may free it.
        /// </summary>
        [DllImport("coredll.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, SystemEnvironment.KeyboardHookProc callback, IntPtr hInstance, uint threadId);

        [DllImport("coredll.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hInstance);

        [DllImport("coredll.dll")]
        private static extern int CallNextHookEx(IntPtr idHook, int nCode, int wParam, ref KeyboardHookStruct lParam);

        [DllImport("coredll.dll")]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("coredll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint Flags);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern int ExtEscape(IntPtr hdc, int nEscape, int cbInput, byte[] plszInData, int cbOutput, IntPtr lpszOutData);

        /// <summary>
        /// Supplies the first byte of the escape buffer built in DisplayBrightnessPercent; only
        /// ContrastSet is sent from this class.
        /// </summary>
        private enum ContrastCommand : byte
        {
            ContrastGet = 0x00,
            ContrastSet = 0x01,
            ContrastInc = 0x02,
            ContrastDec = 0x03,
            ContrastDefault = 0x04,
            ContrastMax = 0x05
        }
        [DllImport("coredll.dll")]
        private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);

        /// <summary>
        /// Public aliases for the coredll file functions; the IO* overrides further down forward to
        /// them with their arguments unchanged.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "CreateFile", SetLastError = true)]
        public static extern IntPtr DigitalIOCreateFile(
             string lpFileName,
             Int32 dwDesiredAccess,
             Int32 dwShareMode,
             IntPtr lpSecurityAttributes,
             Int32 dwCreationDispostion,
             Int32 dwFlagsAndAttributes,
             IntPtr hTemplateFile);

        [DllImport("coredll.dll", EntryPoint = "ReadFile", SetLastError = true)]
        public static extern Int32 DigitalIOReadFile(
           IntPtr hFile,
           sbyte[] lpBuffer,
           Int32 nNumberOfBytesToRead,
           ref Int32 lpNumberOfBytesRead,
           IntPtr lpOverlapped);

        [DllImport("coredll.dll", EntryPoint = "SetFilePointer", SetLastError = true)]
        public static extern Int32 DigitalIOSetFilePointer(IntPtr hFile, int portnr, IntPtr lpDistanceToMoveHigh, Int32 dwMoveMethod);

        [DllImport("coredll.dll", EntryPoint = "WriteFile", SetLastError = true)]
        public static extern Int32 DigitalIOWriteFile(
        IntPtr hFile,
        sbyte[] lpBuffer,
        Int32 nNumberOfBytesToWrite,
        ref Int32 lpNumberOfBytesWritten,
        IntPtr lpOverlapped);

        [DllImport("coredll.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern Int32 CloseHandleWinCE(IntPtr hObject);

        [DllImport("coredll.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, Int32 dwExtraInfo);

        [DllImport("coredll.dll")]
        private static extern Int32 SendMessage(IntPtr hWnd, int wMsg, bool wParam, Int32 lParam);

        /// <summary>
        /// Its native result is returned as is through CloseIdleBthConnections.
        /// </summary>
        [DllImport("btdrt.dll", SetLastError = true)]
        internal static extern Int32 BthTerminateIdleConnections();

        [DllImport("coredll.dll")]
        public static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

        [DllImport("coredll.dll")]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("coredll.dll")]
        private static extern bool SetForegroundWindow(IntPtr handle);

        #region Public Overrides

        public override long LoadKeyboard(string pwszKLID, uint flags)
        {
            // The native layout handle is widened to long, so a failed load shows up as zero.
            return LoadKeyboardLayout(pwszKLID, flags).ToInt64();
        }

        public override void SetSysDateTime(DateTime dateNew)
        {
            SYSTEMTIME st = new SYSTEMTIME();

            // Starts from the current UTC system time, so any fields not overwritten below, such
            // as milliseconds, keep the values the clock had.
            GetSystemTime(ref st);

            // SetSystemTime takes UTC, so the local offset in force at dateNew is subtracted; for
            // example 14:30 local with a +02:00 offset becomes 12:30 UTC.
            DateTime dateNewUTC = dateNew - TimeZone.CurrentTimeZone.GetUtcOffset(dateNew);

            // Each component is turned into UInt16 by formatting and parsing it; all of them fit,
            // since a DateTime year is at most 9999.
            st.wSecond = UInt16.Parse(dateNewUTC.Second.ToString());
            st.wMinute = UInt16.Parse(dateNewUTC.Minute.ToString());
            st.wHour = UInt16.Parse(dateNewUTC.Hour.ToString());
            st.wDay = UInt16.Parse(dateNewUTC.Day.ToString());
            st.wMonth = UInt16.Parse(dateNewUTC.Month.ToString());
            st.wYear = UInt16.Parse(dateNewUTC.Year.ToString());

            // Call SetSystemTime twice to handle TC55 bug
            lock (TimeChangeLock)
            {
                SetSystemTime(ref st);
                SetSystemTime(ref st);
            }
        }

        public override DateTime GetSysDateTime()
        {
            SYSTEMTIME st = new SYSTEMTIME();
            // Reads local time, the counterpart of the UTC conversion in SetSysDateTime;
            // milliseconds are not carried into the result.
            GetLocalTime(ref st);

            return new DateTime(st.wYear, st.wMonth, st.wDay, st.wHour, st.wMinute, st.wSecond);
        }

        public override void SetTimeZone(Int32 minutes)
        {
        }

        public override Int32 GetTimeZone()
        {
            return 0;
        }

        public override int SetPowerState(string psState, Int32 stateFlags, Int32 options)
        {
            return SetSystemPowerState(psState, stateFlags, options);
        }

        public override void MouseEvent(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo)
        {
            mouse_event(dwFlags, dx, dy, cButtons, dwExtraInfo);
        }

        public override Int32 DisplayBrightnessPercent
        {
            get
            {
                return _brightness;
            }
            set
            {
                short contrast = 0;
                _brightness = value;

                // Out-of-range input is clamped, so the getter can return a different value than
                // was set; for example 130 is stored as 100 and -5 as 0.
                if (_brightness > 100)
                {
                    _brightness = 100;
                }
                if (_brightness < 0)
                {
                    _brightness = 0;
                }

                // Maps 0..100 onto 5..90 percent, then inverts it onto a 12-bit scale so that
                // higher brightness gives a lower contrast value. An input of 50 gives 47.5, then
                // 4095 × 0.525 = 2149.875; 0 gives 3890.25 and 100 gives 409.5.
                float contrastPercent = (_brightness * 0.85F) + 5.0F;
                contrastPercent = 4095.0F * (1.0F - contrastPercent / 100.0F);

                // The cast truncates toward zero, so 2149.875 becomes 2149 (0x0865).
                contrast = (short)contrastPercent;

                // Takes the screen device context as the target of the escape and releases it
                // again right after the call.
                IntPtr hdc = GetDC(IntPtr.Zero);

                // Eight-byte buffer: the command byte, three zero bytes, the contrast as a
                // little-endian 16-bit value, then two zero bytes; 2149 is sent as 0x65, 0x08.
                byte[] lpInput = { (byte)ContrastCommand.ContrastSet, 0x00, 0x00, 0x00, (byte)(contrast & 0xFF), 
                                   (byte)((contrast >> 8) & 0xFF), 0x00, 0x00 };

                ExtEscape(hdc, CONTRASTCOMMAND, lpInput.Length, lpInput, 0, IntPtr.Zero);
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        public override List<Benning.Bluetooth.BluetoothSocket> SearchBluetoothDevices()
        {
            List<Benning.Bluetooth.BluetoothSocket> lst = new List<Benning.Bluetooth.BluetoothSocket>();

            // Discovering with names is associated with code freezes in the app.
            //  Executing service record stuff on some device against a device that doesnt
            //  exist nor responds causes code to permenantly block !!
            List<BluetoothDeviceInfo> devices;
            // The client is disposed as soon as discovery returns; ToList copies the results out
            // first, so the device list stays usable afterwards.
            using (BluetoothClient client = new BluetoothClient())
            {
                devices = client.DiscoverDevices().ToList();
            }

            foreach (BluetoothDeviceInfo d in devices)
            {
                // The name prefix is tested first, so a device named like a printer becomes an
                // AslPrinter even when its class says keyboard or pointing device.
                if (d.DeviceName.StartsWith(Briberen.Bluetooth.AslPrinter.Prefix))
                {
                    lst.Add(new Briberen.Bluetooth.AslPrinter(d));
                }
                else if ((0 == d.ClassOfDevice.Device.ToString().CompareTo("PeripheralKeyboard"))
                    || (0 == d.ClassOfDevice.Device.ToString().CompareTo("PeripheralPointingDevice")))
                {    // Human interface device
                    // Build base socket class here
                    Briberen.Bluetooth.HIDSocket btSocket = new Briberen.Bluetooth.HIDSocket(d);

                    // Set HIDSocket attributes from BluetoothService.HumanInterfaceDevice sdp records
                    // HIDSocket.Record will reflect a 3 byte header + the sdp record.
                    // The header (order) defines (1) if UUID is supported (2) sdp record length (3) sdp record
                    try
                    {
                        // This throws if the device has no HID record (rgRec[0] on an empty
                        // array); the catch then logs it and the device is listed without one.
                        ServiceRecord[] rgRec = d.GetServiceRecords(BluetoothService.HumanInterfaceDevice);
                        byte[] recBytes = rgRec[0].SourceBytes;

                        // Record is three bytes longer than the raw record, which is then copied
                        // whole after the header, its own first three bytes included. A 50-byte
                        // record gives a 53-byte Record with the raw bytes at indexes 3 to 52.
                        btSocket.Record = new byte[recBytes.Length + 3];

                        btSocket.Record[0] = recBytes[0];                   // (HasServiceClassIDList) Hid UUID is supported
                        btSocket.Record[1] = recBytes[1];                   // recBytes does not have number of bytes embedded, record[] will have.
                        // Convert.ToByte throws OverflowException when recBytes[2] + 3 exceeds
                        // 255, which also ends in the catch with the device listed without one.
                        btSocket.Record[2] = Convert.ToByte(recBytes[2] + 3);  // embed number of bytes, pad 3    
                        Buffer.BlockCopy(recBytes, 0, btSocket.Record, 3, recBytes.Length);

                        Debug.WriteLine("Got Record");

                    } catch (Exception e) {
                        // HID Socket will be lacking the Record member
                        // poll this and use default descriptor if no value
                        btSocket.Record = null;
                        // The exception is logged and the loop moves on to the next device, so one
                        // unreadable HID device does not fail the whole search.
                        Globals.Logger.LogException(e);
                         Debug.WriteLine("Exception on get Record");
                    }
                    // Added whether or not the record was read, so callers must allow for a null
                    // Record.
                    lst.Add(btSocket);
                    
                }
                else
                {
                    // Other devices could be: PhoneModem, Phone, Computer, Printer
                    bool fOtherDevicesOK = false;
                    if (fOtherDevicesOK)
                    {
                        if (0 == d.ClassOfDevice.MajorDevice.ToString().CompareTo("Computer") ||
                            (0 == d.ClassOfDevice.MajorDevice.ToString().CompareTo("Phone")))
                        {
                            lst.Add(new Briberen.Bluetooth.SerialPcCon(d));
                        }
                        else
                        {
                            lst.Add(new Briberen.Bluetooth.InTheHandSocket(d));
                        }

                    } else lst.Add(new Briberen.Bluetooth.InTheHandSocket(d));
                }
            }

            // Can be empty when discovery finds nothing; HID devices whose record could not be
            // read are included with a null Record.
            return lst;
        }

        public override int CloseIdleBthConnections()
        {
            return BthTerminateIdleConnections();
        }

        public override IntPtr IOCreateFile(
            string lpFileName,
            Int32 dwDesiredAccess,
            Int32 dwShareMode,
            IntPtr lpSecurityAttributes,
            Int32 dwCreationDispostion,
            Int32 dwFlagsAndAttributes,
            IntPtr hTemplateFile)
        {

            return (DigitalIOCreateFile(
                lpFileName,
                dwDesiredAccess,
                dwShareMode,
                lpSecurityAttributes,
                dwCreationDispostion,
                dwFlagsAndAttributes,
                hTemplateFile));
        }

        public override Int32 IOReadFile(IntPtr hFile,
               sbyte[] lpBuffer,
               Int32 nNumberOfBytesToRead,
               ref Int32 lpNumberOfBytesRead,
               IntPtr lpOverlapped)
        {

            return (DigitalIOReadFile(
            hFile,
            lpBuffer,
            nNumberOfBytesToRead,
            ref lpNumberOfBytesRead,
            lpOverlapped));
        }

        /// <summary>
        /// portnr is passed as the low distance argument, so it is the offset the file pointer
        /// moves by under dwMoveMethod.
        /// </summary>
        public override Int32 IOSetFilePointer(IntPtr hFile, int portnr, IntPtr lpDistanceToMoveHigh, Int32 dwMoveMethod)
        {
            return DigitalIOSetFilePointer(hFile, portnr, lpDistanceToMoveHigh, dwMoveMethod);
        }

        public override Int32 IOWriteFile(
        IntPtr hFile,
        sbyte[] lpBuffer,
        Int32 nNumberOfBytesToWrite,
        ref Int32 lpNumberOfBytesWritten,
        IntPtr lpOverlapped)
        {
            return DigitalIOWriteFile(
                hFile,
                lpBuffer,
                nNumberOfBytesToWrite,
                ref lpNumberOfBytesWritten,
                lpOverlapped);
        }

        public override Int32 IOCloseHandle(IntPtr hObject)
        {
            return CloseHandleWinCE(hObject);
        }

        public override int SendMsg(IntPtr hWnd, int wMsg, bool wParam, int lParam)
        {
            return SendMessage(hWnd, wMsg, wParam, lParam);
        }

        public override IntPtr SetWindowsHook(int idHook, SystemEnvironment.KeyboardHookProc callback, IntPtr hInstance, uint threadId)
        {
            return SetWindowsHookEx(idHook, callback, hInstance, threadId);
        }

        public override bool UnhookWindowsHook(IntPtr hInstance)
        {
            return UnhookWindowsHookEx(hInstance);
        }

        public override int CallNextHook(IntPtr idHook, int nCode, int wParam, ref KeyboardHookStruct lParam)
        {
            return CallNextHookEx(idHook, nCode, wParam, ref lParam);
        }

        public override IntPtr LoadLib(string lpFileName)
        {
            return LoadLibrary(lpFileName);
        }

        public override void InvokeEnterKey()
        {
            // A key down followed by a key up with the same virtual key, so the system sees one
            // complete press; sending only the first would leave Enter held.
            keybd_event(VK_RETURN, 0, 0, 0);
            keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, 0);
        }

        /// <summary>
        /// Returns a filled copy of the native memory block for callers that need the raw numbers;
        /// ReportMemoryUsage runs the same query and only formats it.
        /// </summary>
        public static MEMORYSTATUS GetMemoryStatus()
        {
            MEMORYSTATUS mstat = new MEMORYSTATUS();

            mstat.dwLength = Marshal.SizeOf(mstat);

            // Get memory usage 
            GlobalMemoryStatus(ref mstat);

            return mstat;
        }

        public override void ReportMemoryUsage()
        {
            MEMORYSTATUS mstat = new MEMORYSTATUS();

            mstat.dwLength = Marshal.SizeOf(mstat);

            // Get memory usage 
            GlobalMemoryStatus(ref mstat);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Memory Report");
            // Each line is label, tab, value and CRLF; byte counts use the #,##0 pattern, so
            // 33554432 prints as 33,554,432 in a culture with comma grouping.
            sb.Append("\tMemory Load = "); sb.Append("\t" + mstat.dwMemoryLoad.ToString() + "%"); sb.Append(CRLF);
            sb.Append("\tTotal RAM = "); sb.Append("\t" + mstat.dwTotalPhys.ToString("#,##0")); sb.Append(CRLF);
            sb.Append("\tAvail RAM = "); sb.Append("\t" + mstat.dwAvailPhys.ToString("#,##0")); sb.Append(CRLF);
            sb.Append("\tTotal Page = "); sb.Append("\t" + mstat.dwTotalPageFile.ToString("#,##0")); sb.Append(CRLF);
            sb.Append("\tAvail Page = "); sb.Append("\t" + mstat.dwAvailPageFile.ToString("#,##0")); sb.Append(CRLF);
            sb.Append("\tTotal Virt = "); sb.Append("\t" + mstat.dwTotalVirtual.ToString("#,##0")); sb.Append(CRLF);
            // The last line ends with AppendLine instead of CRLF, which gives the report its
            // trailing line break before it is logged.
            sb.Append("\tAvail Virt = "); sb.Append("\t" + mstat.dwAvailVirtual.ToString("#,##0")); sb.AppendLine();

            // The whole report goes out as a single Info entry, so its lines stay together in the
            // log.
            Globals.Logger.Info(sb.ToString());
        }

        public override bool BringWindowToFront(string name)
        {
            // A null class name makes FindWindow match on the window title alone, whatever the
            // window's class.
            IntPtr hWin = FindWindow(null, name);
            return SetForegroundWindow(hWin);
        }

        /// <summary>
        /// Skips the title lookup for callers that already hold the window handle.
        /// </summary>
        public override bool BringWindowToFront(IntPtr ptr)
        {
            return SetForegroundWindow(ptr);
        }

        #endregion

    }
}
