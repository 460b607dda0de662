/*
 * Declares structs laid out sequentially for passing clock, keyboard-hook and time-zone data to
 * native calls, and the abstract SystemEnvironment through which the program reaches the machine.
 * That covers the clock and time zone, power state, keyboard layout, mouse input, Bluetooth
 * search, raw file I/O, window messages, keyboard hooks and library loading. A concrete subclass
 * supplies each service, and Globals.SystemEnvironment holds the one in use. Only display
 * brightness and memory reporting have bodies here: brightness is just stored, and reporting does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Benning.Bluetooth;

namespace Benning
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order for native code: eight 16-bit fields,
    /// 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    /// <summary>
    /// IntPtr comes last, so its size follows the pointer width of the process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookStruct
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// With CharSet.Unicode, each ByValTStr name is marshalled as an inline UTF-16 array of 32
    /// characters, which holds at most 31 plus the terminating null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TimeZoneInformation
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
    }

    /// <summary>
    /// The services of the machine the program runs on, the device or the desktop.
    /// </summary>
    public abstract class SystemEnvironment
    {
        /// <summary>
        /// A delegate handed to native code as a hook must stay referenced while the hook is set,
        /// or the garbage collector may free it.
        /// </summary>
        public delegate int KeyboardHookProc(int code, int wParam, ref KeyboardHookStruct lParam);

        /// <summary>
        /// Held by every change of the clock.
        /// </summary>
        public static readonly object TimeChangeLock = new object();

        /// <summary>
        /// Starts at 0 until a value is set.
        /// </summary>
        private int _brightness;

        public abstract long LoadKeyboard(string pwszKLID, uint flags);
        public abstract void SetSysDateTime(DateTime dateNew);
        public abstract DateTime GetSysDateTime();
        public abstract void SetTimeZone(int minutes);
        public abstract int GetTimeZone();
        public abstract int SetPowerState(string psState, int stateFlags, int options);
        public abstract void MouseEvent(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);
        public abstract List<BluetoothSocket> SearchBluetoothDevices();
        public abstract int CloseIdleBthConnections();
        public abstract IntPtr IOCreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes,
            int dwCreationDispostion, int dwFlagsAndAttributes, IntPtr hTemplateFile);
        public abstract int IOReadFile(IntPtr hFile, sbyte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);
        public abstract int IOSetFilePointer(IntPtr hFile, int portnr, IntPtr lpDistanceToMoveHigh, int dwMoveMethod);
        public abstract int IOWriteFile(IntPtr hFile, sbyte[] lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);
        public abstract int IOCloseHandle(IntPtr hObject);
        public abstract int SendMsg(IntPtr hWnd, int wMsg, bool wParam, int lParam);
        public abstract IntPtr SetWindowsHook(int idHook, KeyboardHookProc callback, IntPtr hInstance, uint threadId);
        public abstract bool UnhookWindowsHook(IntPtr hInstance);
        public abstract int CallNextHook(IntPtr idHook, int nCode, int wParam, ref KeyboardHookStruct lParam);
        public abstract IntPtr LoadLib(string lpFileName);
        public abstract void InvokeEnterKey();
        public abstract bool BringWindowToFront(string name);
        public abstract bool BringWindowToFront(IntPtr ptr);

        /// <summary>
        /// The desktop has no display to dim, so it only keeps the value.
        /// </summary>
        public virtual int DisplayBrightnessPercent
        {
            get { return _brightness; }
            // No range check: any int, including negative or over 100, is kept as given.
            set { _brightness = value; }
        }

        /// <summary>
        /// The desktop has nothing to report.
        /// </summary>
        public virtual void ReportMemoryUsage()
        {
        }
    }
}
