/*
 * Listens for device notifications from the Windows CE device manager and turns each message into
 * a static bool event chosen by the device name in the message. The static constructor creates one
 * read-only message queue. StartThread then registers that queue for notifications, drains the
 * messages already waiting through EnumerateDevices, and starts DoWork, which waits on the queue
 * and drains it again each time it is signalled. StopThread sets the loop flag, releases the
 * notification request and the queue, and aborts the worker. All state is static and shared by
 * every caller, and event handlers run on whichever thread is draining the queue.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Benning;

namespace Briberen
{
    /// <summary>
    /// DeviceNotificationsThread Class
    /// </summary>
    public class DeviceNotificationsThread
    {
        /// <summary>
        /// Registers the queue handle with the device manager for the class given by devclass; with
        /// fAll true, already present devices are also reported, which StartThread relies on.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern IntPtr RequestDeviceNotifications( byte[] devclass, IntPtr hMsgQ, bool fAll );

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool StopDeviceNotifications( IntPtr msgQ );

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject( IntPtr handle, int wait );

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern IntPtr CreateMsgQueue( string name, ref msgQOptions options );

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool CloseMsgQueue( IntPtr handle );

        /// <summary>
        /// Copies one message into buffer and reports its length in numRead, waiting at most
        /// timeout milliseconds; returns false when nothing could be read, which ends the drain
        /// loop in EnumerateDevices.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool ReadMsgQueue( IntPtr msgQ, byte[] buffer, uint bufSize, ref uint numRead, int timeout, ref uint flags );

        /// <summary>
        /// Field order and widths must match the native options structure, because it is passed by
        /// reference and its size is computed with Marshal.SizeOf.
        /// </summary>
        public struct msgQOptions
        {
            public uint size;
            public uint flags;
            public uint maxMessages;
            public uint maxMessage;
            /// <summary>
            /// A bool marshals as a 4-byte value by default, so the structure is five 4-byte fields
            /// and size comes to 20.
            /// </summary>
            public bool readAccess;
        }

        /// <summary>
        /// Largest single message the queue accepts, in bytes; the read buffer in EnumerateDevices
        /// is larger, so one read always has room for a whole message.
        /// </summary>
        private const ushort MAX_MESSAGE_SIZE = 96;

        /// <summary>
        /// Every state delegate receives true when byte 20 of the notification is nonzero and false
        /// otherwise.
        /// </summary>
        public delegate void Com2StateChangeEventHandler(bool state);
        public delegate void Com5StateChangeEventHandler(bool state);
        public delegate void Com7StateChangeEventHandler(bool state);
        public delegate void Com8StateChangeEventHandler(bool state);
        public delegate void Com9StateChangeEventHandler(bool state);
        public delegate void BTStateChangeEventHandler(bool state);

        public delegate void MemStick1StateChangeEventHandler(bool state);
        public delegate void MemStick2StateChangeEventHandler(bool state);
        public delegate void MemStick3StateChangeEventHandler(bool state);

        public delegate void SDCardStateChangeEventHandler(bool state);
        /// <summary>
        /// The custom event accessors below store handlers in these public fields rather than in
        /// compiler-generated ones.
        /// </summary>
        public static EventHandler _USBStickFullRead = null;
        public static EventHandler _SDCardFullRead = null;

        public delegate void KeyBoardStatechangeEventHandler(bool state);
        public delegate void MouseStateChangeEventHandler(bool state);

        public static event Com2StateChangeEventHandler Com2StateChanged;
        public static event Com5StateChangeEventHandler Com5StateChanged;
        public static event Com7StateChangeEventHandler Com7StateChanged;
        public static event Com8StateChangeEventHandler Com8StateChanged;
        public static event Com9StateChangeEventHandler Com9StateChanged;
        public static event BTStateChangeEventHandler BTStateChanged;
        public static event SDCardStateChangeEventHandler SDCardStateChanged;
        public static event MemStick1StateChangeEventHandler MemStick1StateChanged;
        public static event MemStick2StateChangeEventHandler MemStick2StateChanged;
        public static event MemStick3StateChangeEventHandler MemStick3StateChanged;

        public static event EventHandler USBStickFullRead
        {
            add { _USBStickFullRead += value; }
            remove { _USBStickFullRead -= value; }
        }
        public static event EventHandler SDCardFullRead
        {
            add { _SDCardFullRead += value; }
            remove { _SDCardFullRead -= value; }
        }

        public static event KeyBoardStatechangeEventHandler KeyBoardStatechanged;
        public static event MouseStateChangeEventHandler MouseStateChanged;

        /// <summary>
        /// Set by StartThread and cleared by StopThread before it aborts the thread, so StopThread
        /// only acts while a worker exists.
        /// </summary>
        private static Thread m_thDeviceNotificationsThread;
        private static IntPtr m_iptrDeviceNotificationsMessageQueue;
        private static IntPtr m_iptrRequestDeviceNotificationsHandle;
        /// <summary>
        /// Read by DoWork once per wait, so after it is set the loop exits at most one wait later
        /// unless the abort ends it first.
        /// </summary>
        private static bool m_bDone;

        /// <summary>
        /// DeviceNotificationsThread static constructor
        /// </summary>
        static DeviceNotificationsThread()
        {
            // On the desktop simulation no queue is created, so the handle stays zero and
            // StartThread does nothing.
            if (Globals.SimulateCe == true)
            {
                Debug.WriteLine( "DeviceNotifications are disabled on desktop." );
            }
            else
            {

                try
                {
                    m_thDeviceNotificationsThread = null;
                    m_iptrDeviceNotificationsMessageQueue = IntPtr.Zero;
                    m_iptrRequestDeviceNotificationsHandle = IntPtr.Zero;
                    m_bDone = false;

                    msgQOptions od = new msgQOptions();

                    od.flags = 0x00000002;
                    od.maxMessages = 0;
                    od.maxMessage = MAX_MESSAGE_SIZE;
                    od.readAccess = true;
                    // Must be set after the other fields because it describes the whole structure;
                    // 20 bytes here.
                    od.size = (uint)Marshal.SizeOf( od );

                    // Create a message queue with the requested size
                    m_iptrDeviceNotificationsMessageQueue = CreateMsgQueue( null, ref od );
                }
                catch (Exception ex)
                {
                    // A failed creation leaves the handle unusable, and StartThread then skips
                    // registration and the thread.
                    Globals.Logger.Error( "DeviceThread error: " + ex.ToString() );
                }
            }
        }


        /// <summary>
        /// DeviceNotificationsThread destructor
        /// </summary>
        ~DeviceNotificationsThread()
        {
            // The fields are static, so any instance being finalized stops the one shared worker
            // for everyone.
            StopThread();
        }

        /// <summary>
        /// DeviceNotificationsThread StartThread
        /// </summary>
        public static void StartThread()
        {
            // Request device notifications from the device driver manager
            byte[] devClass = new byte[16];

            // Both zero and INVALID_HANDLE_VALUE mean the queue was not created.
            if ((m_iptrDeviceNotificationsMessageQueue != IntPtr.Zero) &&
                (m_iptrDeviceNotificationsMessageQueue != DigitalIO.INVALID_HANDLE_VALUE))
            {
                // Request the driver manager start enumerating devices matching this class type
                m_iptrRequestDeviceNotificationsHandle = RequestDeviceNotifications( devClass, m_iptrDeviceNotificationsMessageQueue, true );

                if ((m_iptrRequestDeviceNotificationsHandle != IntPtr.Zero) &&
                    (m_iptrRequestDeviceNotificationsHandle != DigitalIO.INVALID_HANDLE_VALUE))
                {
                    // Drains the notifications already queued for present devices on the caller's
                    // thread, so handlers attached before this call see the current states before
                    // the worker starts.
                    EnumerateDevices();

                    m_thDeviceNotificationsThread = new Thread( new ThreadStart( DoWork ) );
                    m_thDeviceNotificationsThread.Name = "DeviceNotification";
                    m_thDeviceNotificationsThread.Start();
                }
            }
        }

        /// <summary>
        /// DeviceNotificationsThread StopThread
        /// </summary>
        public static void StopThread()
        {
            try
            {
                if (m_thDeviceNotificationsThread != null)
                {
                    m_bDone = true;

                    // Both handles are released before the abort; DoWork holds no copies, so it
                    // always reads the same static handles.
                    StopDeviceNotifications( m_iptrRequestDeviceNotificationsHandle );
                    CloseMsgQueue( m_iptrDeviceNotificationsMessageQueue );

                    // Cleared first, so a later call finds nothing to stop and closes no handle twice.
                    Thread thread = m_thDeviceNotificationsThread;
                    m_thDeviceNotificationsThread = null;

                    // Abort raises an exception inside DoWork, which its catch logs; Join then
                    // waits at most 5000 ms for the thread to end.
                    thread.Abort();
                    thread.Join( 5000 );
                }
            }
            catch (Exception ex)
            {
                Globals.Logger.Error( "DeviceThread on stop error: " + ex.ToString() );
            }

        }

        /// <summary>
        /// Device notifications thread
        /// </summary>
        private static void DoWork()
        {
            long result = 0;
            // Shared by the abandoned and failed branches, so together they log at most 10 errors,
            // not 10 each.
            long round = 0;

            try
            {
                while (m_bDone == false)
                {
                    // A 60000 ms timeout lets the loop recheck m_bDone at least once a minute even
                    // with no device activity.
                    result = WaitForSingleObject( m_iptrDeviceNotificationsMessageQueue, 60000 ); // 1 minute timeout

                    // 0 means the queue is signalled and holds at least one message.
                    if (result == 0)
                    {
                        EnumerateDevices();
                    }
                    else if (result == 128)
                    {
                        // After the tenth logged error, further abandoned or failed waits are
                        // silent but still sleep.
                        if (round < 10)
                        {
                            round++;
                            Globals.Logger.Error( "DeviceNotifications WAIT_ABANDONED " + round );
                        }
                        // The 100 ms pause stops a handle that keeps failing from spinning the
                        // loop at full speed.
                        Thread.Sleep( 100 );
                    }
                    else if (result == 258)
                    {
                        // 258 is a timeout; the loop simply goes round to check m_bDone again.
                        Thread.Sleep( 100 );
                    }
                    else
                    {
                        if (round < 10)
                        {
                            round++;
                            Globals.Logger.Error( "DeviceNotifications WAIT_FAILED " + round );
                        }
                        Thread.Sleep( 100 );
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.Logger.Error( "DeviceThread on work error: " + ex.ToString() );
            }
        }

        /// <summary>
        /// Enumerate all devices
        /// </summary>
        private static void EnumerateDevices()
        {
            try
            {
                // 1000 bytes is well above the 96-byte message limit set on the queue.
                byte[] Buffer = new byte[1000];
                uint ActualSize = 0;
                uint Flags = 0;
                string DeviceName;

                // A 1 ms timeout turns this into a drain: it reads until the queue is empty and
                // then returns false; an exception ends the drain early and any remaining messages
                // wait for the next signal.
                while (ReadMsgQueue( m_iptrDeviceNotificationsMessageQueue, Buffer, (uint)Buffer.Length, ref ActualSize, 1, ref Flags ))
                {
                    DeviceName = "";
                    // The name starts at byte 28 and is stored as 2-byte characters; only the
                    // first byte of each is taken. For example bytes C,0,O,0,M,0,2,0,:,0,0 give
                    // "COM2:", stopping at the zero byte or the message length, whichever comes
                    // first.
                    for (int i = 28; (((i < ActualSize) && (Buffer[i] != 0))); i += 2)
                    {
                        // Taking one byte per character keeps only characters below 256.
                        DeviceName += (char)Buffer[i];
                    }

                    // Names that match no case, and the listed COM1: and COM3:, raise no event.
                    switch (DeviceName)
                    {
                        case "COM1:":
                            break;
                        case "COM2:":
                            if (Com2StateChanged != null)
                            {
                                // Byte 20 of the same message holds the state; any nonzero value
                                // becomes true.
                                Com2StateChanged(Buffer[20] != 0 ? true : false);
                            }
                            break;
                        case "COM3:":
                            break;
                        case "COM5:":
                            if (Com5StateChanged != null)
                            {
                                Com5StateChanged(Buffer[20] != 0 ? true : false);
                            }
                            break;
                        case "COM7:":
                            if (Com7StateChanged != null)
                            {
                                Com7StateChanged(Buffer[20] != 0 ? true : false);
                            }
                            break;
                        case "COM8:":
                            if (Com8StateChanged != null)
                            {
                                Com8StateChanged(Buffer[20] != 0 ? true : false);
                            }
                            break;
                        case "COM9:":
                            if (Com9StateChanged != null)
                            {
                                Com9StateChanged(Buffer[20] != 0 ? true : false);
                            }
                            break;
                        case "bthusb":
                            if (BTStateChanged != null)
                            {
                                BTStateChanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                        case "DSK1:":
                            if (MemStick1StateChanged != null)
                            {
                                MemStick1StateChanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                        case "DSK2:":
                            if (MemStick2StateChanged != null)
                            {
                                MemStick2StateChanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                        case "DSK3:":
                            if (MemStick3StateChanged != null)
                            {
                                MemStick3StateChanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                        case "SDCard":
                            if (SDCardStateChanged != null)
                            {
                                SDCardStateChanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                        case "KBD1:":
                            if (KeyBoardStatechanged != null)
                            {
                                KeyBoardStatechanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                        case "HID1:":
                            if (MouseStateChanged != null)
                            {
                                MouseStateChanged( Buffer[20] != 0 ? true : false );
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so an error while draining never stops the worker loop in
                // DoWork.
                Globals.Logger.Error( "DeviceThread on enumerate devices error: " + ex.ToString() );
            }
        }
    }
}
