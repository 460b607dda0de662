/*
 * Wraps one eight-line digital I/O port behind a device handle obtained through
 * Globals.SystemEnvironment, so the actual open, read, write, seek and close calls come from
 * whichever environment is installed there. The constructor opens a device name chosen from the
 * port enum and then seeks to the port number. After that, each read or write moves exactly one
 * byte. DigitalIOLines reads or writes the whole byte, and the eight DigitalIOLineN properties
 * read-modify-write single bits through it, so every bit access goes back to the device. Open,
 * read and write failures are logged rather than thrown, while a failed close throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Benning;

namespace Briberen
{
    public class DigitalIO : IDisposable
    {
        /// <summary>
        /// Value that IOCreateFile returns when an open fails; CreateFile compares against it to
        /// decide whether to seek and whether to report an error.
        /// </summary>
        public static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Zero means no handle is open; CreateFile and CloseFile both test against zero, and a
        /// failed open resets the field to zero instead of leaving the invalid value in it.
        /// </summary>
        private IntPtr m_iptrDigitalIOFileHandle = IntPtr.Zero;

        #region #####  Dispose ##########################################################
        public void Dispose()
        {
            Dispose(true);
            // The handle has already been closed at this point, so the finalizer has nothing left
            // to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing branch is empty because the class owns no managed resources; the handle is
        /// closed on both the Dispose path and the finalizer path.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
            // Close our file handle.
            CloseFile();
        }

        // Finalizer
        ~DigitalIO()
        {
            Dispose(false);
        }
        #endregion

        #region #####  Constructors  ####################################################
        public DigitalIO(
        DigitalIOPort deviceName,
            DigitalIOAccessMode desiredAccess,
            DigitalIOPortA portnr
         )
        {
            // The device is opened immediately; if that fails, the object is still constructed
            // with a zero handle and the failure shows up only in the log.
            CreateFile(deviceName, desiredAccess, portnr);
        }
        #endregion

        #region ##### Properties ############################################################
        public IntPtr DigitalIOFileHandle
        {
            get { return m_iptrDigitalIOFileHandle; }
        }


        /// <summary>
        /// The getter performs a device read on every access. The setter reads the current byte
        /// first and writes only if it differs, so assigning the value already present costs one
        /// read and no write.
        /// </summary>
        public byte DigitalIOLines
        {
            get { return Read(); }
            set
            {
                if (DigitalIOLines != value)
                    Write(value);
            }
        }
        /// <summary>
        /// Setting a bit reads the byte to compare, the compound assignment reads it again, and the
        /// DigitalIOLines setter reads once more before writing. The AND masks keep every bit
        /// except the target.
        /// </summary>
        public bool DigitalIOLine0
        {
            get { return (DigitalIOLines & 0x01) != 0; }
            set { if (DigitalIOLine0 != value) { if (value) DigitalIOLines |= 0x01; else DigitalIOLines &= 0xfe; } }
        }
        public bool DigitalIOLine1
        {
            get { return (DigitalIOLines & 0x02) != 0; }
            // Example: with the lines at 0x05, setting this true writes 0x05 | 0x02 = 0x07, and
            // setting it false afterwards writes 0x07 & 0xfd = 0x05.
            set { if (DigitalIOLine1 != value) { if (value) DigitalIOLines |= 0x02; else DigitalIOLines &= 0xfd; } }
        }
        public bool DigitalIOLine2
        {
            get { return (DigitalIOLines & 0x04) != 0; }
            // Example: with the lines at 0x05, clearing this bit writes 0x05 & 0xfb = 0x01.
            set { if (DigitalIOLine2 != value) { if (value) DigitalIOLines |= 0x04; else DigitalIOLines &= 0xfb; } }
        }
        public bool DigitalIOLine3
        {
            get { return (DigitalIOLines & 0x08) != 0; }
            set { if (DigitalIOLine3 != value) { if (value) DigitalIOLines |= 0x08; else DigitalIOLines &= 0xf7; } }
        }
        public bool DigitalIOLine4
        {
            get { return (DigitalIOLines & 0x10) != 0; }
            set { if (DigitalIOLine4 != value) { if (value) DigitalIOLines |= 0x10; else DigitalIOLines &= 0xef; } }
        }
        public bool DigitalIOLine5
        {
            get { return (DigitalIOLines & 0x20) != 0; }
            set { if (DigitalIOLine5 != value) { if (value) DigitalIOLines |= 0x20; else DigitalIOLines &= 0xdf; } }
        }
        public bool DigitalIOLine6
        {
            get { return (DigitalIOLines & 0x40) != 0; }
            set { if (DigitalIOLine6 != value) { if (value) DigitalIOLines |= 0x40; else DigitalIOLines &= 0xbf; } }
        }
        public bool DigitalIOLine7
        {
            get { return (DigitalIOLines & 0x80) != 0; }
            set { if (DigitalIOLine7 != value) { if (value) DigitalIOLines |= 0x80; else DigitalIOLines &= 0x7f; } }
        }
        #endregion

        #region ##### Writing ############################################################
        /// <summary>
        /// Sends the byte as a single signed byte to the current handle. A zero return from
        /// IOWriteFile becomes a Win32Exception built from the last error, which is logged, so
        /// callers never see the failure.
        /// </summary>
        protected void Write(
            byte digitalIOLines
            )
        {
            int nState;
            int nNoByteW = 0;

            sbyte[] buf = new sbyte[1] { (sbyte)digitalIOLines };

            nState = Globals.SystemEnvironment.IOWriteFile(
                DigitalIOFileHandle,							// identifies the device 
                buf,											// pointer to the data
                1,												// number of bytes to transfer
                ref nNoByteW,									// returns the number of bytes processed (written)
                IntPtr.Zero										// don't use the overlappeed I/O
                );
            if (nState == 0)
            {
                try
                {
                    int nErr;
                    nErr = Marshal.GetLastWin32Error();
                    // Throwing and catching on the spot gives the logger a Win32Exception carrying
                    // the system message and a stack trace.
                    throw new Win32Exception(nErr);
                }
                catch (Exception e)
                {
                    Globals.Logger.LogException(e);
                }
            }
        }
        #endregion

        #region ##### Reading ############################################################
        /// <summary>
        /// On failure the error is logged and the buffer's initial zero is returned, so a failed
        /// read looks the same as all lines low.
        /// </summary>
        protected byte Read()
        {
            int nState;
            int nNoByteR = 0;

            sbyte[] buf = new sbyte[1] { 0 };

            nState = Globals.SystemEnvironment.IOReadFile(
                DigitalIOFileHandle,							// identifies the device 
                buf,											// pointer to the data
                1,												// number of bytes to transfer
                ref nNoByteR,									// returns the number of bytes processed (read)
                IntPtr.Zero										// don't use the overlappeed I/O
                );

            if (nState == 0)
            {
                try
                {
                    int nErr;
                    nErr = Marshal.GetLastWin32Error();
                    throw new Win32Exception(nErr);
                }
                catch (Exception e)
                {
                    Globals.Logger.LogException(e);
                }
            }

            return (byte)buf[0];
        }
        #endregion

        #region ##### Init ###############################################################
        /// <summary>
        /// Any handle already open is closed first, so a repeated call reopens the device. DIO1 and
        /// DIO2 map to their own names; every other enum value, DIO3 through DIO7, opens DIO3:.
        /// </summary>
        private void CreateFile(
            DigitalIOPort deviceName,
            DigitalIOAccessMode desiredAccess,
            DigitalIOPortA portnr
            )
        {
            if (DigitalIOFileHandle != IntPtr.Zero)
                CloseFile();

            // Use the I/O device.
            string sDevice;

            if (deviceName == DigitalIOPort.DIO1)
                sDevice = "DIO1:";
            else if (deviceName == DigitalIOPort.DIO2)
                sDevice = "DIO2:";
            else
                sDevice = "DIO3:";

            // Share mode 0 and creation mode 3 mean the device must already exist and cannot be
            // shared with another open handle.
            m_iptrDigitalIOFileHandle = Globals.SystemEnvironment.IOCreateFile(
                sDevice,										// identifies the device or file to create
                (int)desiredAccess,								// access to the device
                0,												// device must be opened with exclusive access
                IntPtr.Zero,									// default security
                3,												// Windows CE device: must specify OPEN_EXISTING
                128,											// file attributes
                IntPtr.Zero										// handle to file with attributes to copy
                );
            // set file pointer to the approriate port; a failed open keeps its own last error
            if (m_iptrDigitalIOFileHandle != INVALID_HANDLE_VALUE)
                Globals.SystemEnvironment.IOSetFilePointer(m_iptrDigitalIOFileHandle, (int)portnr, IntPtr.Zero, 0);

            // Test for success...
            if (DigitalIOFileHandle == INVALID_HANDLE_VALUE)
            {
                try
                {
                    int nErr;
                    // The error code is read first, and the handle is then reset to zero so that
                    // CloseFile and Dispose treat the object as unopened.
                    nErr = Marshal.GetLastWin32Error();
                    m_iptrDigitalIOFileHandle = IntPtr.Zero;
                    throw new Win32Exception(nErr);
                }
                catch (Exception e)
                {
                    Globals.Logger.LogException(e);
                }
            }
        }


        /// <summary>
        /// Unlike the read and write paths, this throws on failure, and in that case the handle is
        /// left as it was rather than zeroed.
        /// </summary>
        private void CloseFile()
        {
            // Test for our handle != 0...
            if (DigitalIOFileHandle != IntPtr.Zero)
            {

                int nState;

                // Close our file handle.
                nState = Globals.SystemEnvironment.IOCloseHandle(DigitalIOFileHandle);
                // Test for success...
                if (nState == 0)
                {
                    int nErr;
                    nErr = Marshal.GetLastWin32Error();
                    // if we have an error during our close, then what is the best action
                    // an exception shall be the best
                    throw new Win32Exception(nErr);
                }
                // Zeroing after a successful close makes any later CloseFile call, from Dispose or
                // from a reopen, do nothing.
                m_iptrDigitalIOFileHandle = IntPtr.Zero;
            }

        }
        #endregion

        #region #### ENUMS ################################################################
        /// <summary>
        /// Cast to int and passed as the offset to IOSetFilePointer, selecting port A0 to A7.
        /// </summary>
        public enum DigitalIOPortA : int
        {
            PORTA0 = 0,
            PORTA1 = 1,
            PORTA2 = 2,
            PORTA3 = 3,
            PORTA4 = 4,
            PORTA5 = 5,
            PORTA6 = 6,
            PORTA7 = 7
        }

        /// <summary>
        /// Only DIO1 and DIO2 get a distinct device name in CreateFile.
        /// </summary>
        public enum DigitalIOPort : int
        {
            DIO1 = 1,
            DIO2 = 2,
            DIO3 = 3,
            DIO4 = 4,
            DIO5 = 5,
            DIO6 = 6,
            DIO7 = 7,
        }

        /// <summary>
        /// Cast to int and passed as the access flags. GENERIC_READ needs unchecked because
        /// 0x80000000 exceeds the range of int and so becomes negative.
        /// </summary>
        public enum DigitalIOAccessMode : int
        {
            ZERO = 0,
            GENERIC_WRITE = 0x40000000,
            GENERIC_READ = unchecked((int)0x80000000)
        }
        #endregion
    }
}
