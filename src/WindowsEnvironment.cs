/*
 * Implements the Benning.SystemEnvironment operations for desktop Windows, forwarding some calls
 * to kernel32 and user32 through P/Invoke and answering the rest with fixed values. Time, keyboard
 * layout, simulated input, window messages and keyboard hooks reach the real Win32 functions. The
 * digital I/O entry points never touch a device: IOCreateFile always returns the invalid handle,
 * and reading, seeking and writing return zero, so a DigitalIO used with this environment logs an
 * open failure and reads as zero. Bluetooth, power, time zone and window-raising calls are stubs.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Benning;
using Benning.Bluetooth;

namespace Briberen
{
    public class WindowsEnvironment : Benning.SystemEnvironment
    {

        #region WindowsServices & Apis
        [DllImport("kernel32.dll")]
        private static extern void GetSystemTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("kernel32.dll")]
        private static extern UInt32 SetSystemTime(ref SYSTEMTIME lpSystemTime);

        [DllImport("kernel32.dll")]
        private static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);


        /// <summary>
        /// SetLastError = true makes the close error available to Marshal.GetLastWin32Error, which
        /// DigitalIO.CloseFile reads when this returns zero.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern int CloseHandleWin(IntPtr hObject);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, KeyboardHookProc callback, IntPtr hInstance, uint threadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hInstance);
        [DllImport("user32.dll")]
        private static extern int CallNextHookEx(IntPtr idHook, int nCode, int wParam, ref KeyboardHookStruct lParam);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, UInt32 dwFlags, Int32 dwExtraInfo);
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);
        [DllImport("user32.dll")]
        private static extern void mouse_event(UInt32 dwFlags, UInt32 dx, UInt32 dy, UInt32 cButtons, UInt32 dwExtraInfo);
        [DllImport("user32.dll")]
        private static extern IntPtr LoadKeyboardLayout(string pwszKLID, UInt32 Flags);
        #endregion

        /// <summary>
        /// The virtual-key code for Enter, and the flag that marks a key-release event;
        /// InvokeEnterKey uses the two together.
        /// </summary>
        const byte VK_RETURN = 0x0D;
        const UInt32 KEYEVENTF_KEYUP = 0x0002;

        public override int CloseIdleBthConnections()
        {
            // Nothing is closed; zero reports that no connections were affected.
            return 0;
        }

        public override long LoadKeyboard(string pwszKLID, uint flags)
        {
            // The layout handle is widened to long; zero means LoadKeyboardLayout failed.
            return LoadKeyboardLayout(pwszKLID, flags).ToInt64();
        }

        //Abstract Function
        public override void MouseEvent(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo)
        {
            mouse_event(dwFlags, dx, dy, cButtons, dwExtraInfo);
            return;
        }

        //Abstract Function
        public override void SetSysDateTime(DateTime dateNew)
        {
            SYSTEMTIME lpSystemTime = new SYSTEMTIME();
            // Filling the structure from the current system time first means fields not set below,
            // such as milliseconds and day of week, hold current values instead of zero.
            GetSystemTime(ref lpSystemTime);

            // SetSystemTime expects UTC, so the local offset is subtracted. For example, 14:30
            // local at UTC+02:00 becomes 12:30 UTC, and the date can shift across midnight.
            DateTime dateDest = dateNew - TimeZone.CurrentTimeZone.GetUtcOffset(dateNew);

            // Each int component is converted to ushort through its string form; every component
            // fits, the year included.
            lpSystemTime.wSecond = UInt16.Parse(dateDest.Second.ToString());
            lpSystemTime.wMinute = UInt16.Parse(dateDest.Minute.ToString());
            lpSystemTime.wHour = UInt16.Parse(dateDest.Hour.ToString());
            lpSystemTime.wDay = UInt16.Parse(dateDest.Day.ToString());
            lpSystemTime.wMonth = UInt16.Parse(dateDest.Month.ToString());
            lpSystemTime.wYear = UInt16.Parse(dateDest.Year.ToString());

            // Only the clock change itself is held under TimeChangeLock, so it cannot overlap
            // other code that locks the same object.
            lock (TimeChangeLock)
            {
                SetSystemTime(ref lpSystemTime);
            }
            return;
        }
        //Abstract Function
        public override DateTime GetSysDateTime()
        {
            SYSTEMTIME lpSystemTime = new SYSTEMTIME();
            GetLocalTime(ref lpSystemTime);
            // Reads local time, to match the local value given to SetSysDateTime; milliseconds
            // are dropped.
            return new DateTime(lpSystemTime.wYear, lpSystemTime.wMonth, lpSystemTime.wDay, lpSystemTime.wHour, lpSystemTime.wMinute, lpSystemTime.wSecond);
        }
        //Abstract Function
        public override void SetTimeZone(int minutes)
        {
            // Accepts the offset and ignores it.
            return;
        }
        //Abstract Function
        public override int GetTimeZone()
        {
            // Always reports an offset of zero minutes.
            return 0;
        }
        //Abstract Function
        public override int SetPowerState(string psState, int stateFlags, int options)
        {
            // Callers must expect NotSupportedException here.
            throw new NotSupportedException();
        }
        //Abstract Function
        public override int SendMsg(IntPtr hWnd, int wMsg, bool wParam, int lParam)
        {
            return SendMessage(hWnd, wMsg, wParam, lParam);
        }
        //Abstract Function
        public override List<BluetoothSocket> SearchBluetoothDevices()
        {
            // No search is performed; the empty list reads as no devices found.
            return new List<BluetoothSocket>();
        }

        //Abstract Function
        public override IntPtr IOCreateFile(string lpFileName, int dwDesiredAccess,
            int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDispostion,
            int dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            // Every open reports failure, so DigitalIO logs an error and keeps a zero handle.
            return DigitalIO.INVALID_HANDLE_VALUE;
        }

        public override int IOReadFile(IntPtr hFile, sbyte[] lpBuffer, int nNumberOfBytesToRead,
            ref int lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            // DigitalIO.Read treats zero as failure, logs it and returns 0.
            return 0;
        }

        public override int IOSetFilePointer(IntPtr hFile, int portnr, IntPtr lpDistanceToMoveHigh,
            int dwMoveMethod)
        {
            // DigitalIO only seeks after a successful open, which never happens here, so this is
            // not reached from DigitalIO.
            return 0;
        }

        public override int IOWriteFile(IntPtr hFile, sbyte[] lpBuffer, int nNumberOfBytesToWrite,
            ref int lpNumberOfBytesWritten, IntPtr lpOverlapped)
        {
            // DigitalIO.Write treats zero as failure and logs it.
            return 0;
        }

        public override int IOCloseHandle(IntPtr hObject)
        {
            // Returns nonzero on success and zero on failure, matching what DigitalIO.CloseFile
            // tests for.
            return CloseHandleWin(hObject);
        }
        public override void InvokeEnterKey()
        {
            try
            {
                // A key press followed by its release, so the focused window sees one complete
                // Enter keystroke. Any exception goes to Globals.HandleException with false
                // instead of propagating.
                keybd_event(VK_RETURN, 0x00, 0, 0);
                keybd_event(VK_RETURN, 0x00, KEYEVENTF_KEYUP, 0);
            }
            catch (Exception e)
            {
                Globals.HandleException(e, false);
            }
        }

        /// <summary>
        /// calls. 'SetWindowsHookEx'. From User32.dll
        /// </summary>
        public override IntPtr SetWindowsHook(int idHook, KeyboardHookProc callback, IntPtr hInstance, uint threadId)
        {
            // The unmanaged side keeps only a pointer to the callback, so the caller must keep the
            // delegate referenced for as long as the hook is installed.
            return SetWindowsHookEx(idHook, callback, hInstance, threadId);
        }

        /// <summary>
        /// calls 'UnhookWindowsHookEx' in user32.DLL
        /// </summary>
        public override bool UnhookWindowsHook(IntPtr hInstance)
        {
            return UnhookWindowsHookEx(hInstance);
        }


        /// <summary>
        /// calls 'CallNextHookEx' in user32.dll
        /// </summary>
        public override int CallNextHook(IntPtr idHook, int nCode, int wParam, ref KeyboardHookStruct lParam)
        {
            // The hook structure is passed through by reference unchanged, so the next hook sees
            // the same event data.
            return CallNextHookEx(idHook, nCode, wParam, ref lParam);
        }

        public override IntPtr LoadLib(string lpFileName)
        {
            return LoadLibrary(lpFileName);
        }

        public override bool BringWindowToFront(string name)
        {
            // Neither overload touches any window; both report success.
            return true;
        }

        public override bool BringWindowToFront(IntPtr ptr) 
        {
            return true;
        }
    }
}
