/*
 * Checks the clock, display, power, memory report, keyboard hooks, window switching and keyboard
 * layout of the two system environments, mostly through files written to the device folder. Clock
 * tests set a time, read it back and put the clock back to now. Hook tests chain two hooks and
 * check both the hook calls and the key presses recorded in the input file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Benning;
using Xunit;

namespace Briberen.Tests
{
    /// <summary>
    /// Both environments on the Windows stand-in; the test host runs in Europe/Berlin time
    /// (tests.runsettings), so UTC and local time differ.
    /// </summary>
    public class EnvironmentTests
    {
        private static void AssertClockRoundTrip(SystemEnvironment env)
        {
            // Reading back must give the time just set, at most two seconds later. A mix-up of UTC
            // and local time would show as a whole-hour drift and fail.
            DateTime wanted = new DateTime(2031, 7, 14, 14, 0, 0);
            env.SetSysDateTime(wanted);
            TimeSpan drift = env.GetSysDateTime() - wanted;
            Assert.InRange(drift, TimeSpan.Zero, TimeSpan.FromSeconds(2));
            // Puts the clock back so later tests run on the current time.
            env.SetSysDateTime(DateTime.Now);
        }

        /// <summary>
        /// Two hooks, the newest passing on to the older; returns what each saw.
        /// </summary>
        private static List<string> EnterThroughHooks(SystemEnvironment env)
        {
            List<string> seen = new List<string>();
            IntPtr newest = IntPtr.Zero;
            // Each hook records the message and key code it saw. The older hook ends the chain by
            // returning 0.
            SystemEnvironment.KeyboardHookProc older = (int code, int wParam, ref KeyboardHookStruct l) =>
            {
                seen.Add("older " + wParam.ToString("X") + " " + l.vkCode.ToString("X2"));
                return 0;
            };
            SystemEnvironment.KeyboardHookProc newer = (int code, int wParam, ref KeyboardHookStruct l) =>
            {
                seen.Add("newer " + wParam.ToString("X") + " " + l.vkCode.ToString("X2"));
                // newest is read when the hook runs, so by then it holds the handle set below.
                return env.CallNextHook(newest, code, wParam, ref l);
            };
            IntPtr oldest = env.SetWindowsHook(13, older, IntPtr.Zero, 0);
            // The hook installed last is called first.
            newest = env.SetWindowsHook(13, newer, IntPtr.Zero, 0);

            env.InvokeEnterKey();

            Assert.True(env.UnhookWindowsHook(newest));
            Assert.True(env.UnhookWindowsHook(oldest));
            // With both hooks removed, this press reaches no hook. So seen keeps four entries
            // while the input file records a second press.
            env.InvokeEnterKey();
            // Keeps both delegates reachable until after they are unhooked, so the collector
            // cannot reclaim them while they are installed.
            GC.KeepAlive(older);
            GC.KeepAlive(newer);
            return seen;
        }

        [Fact]
        public void DeviceClockKeepsLocalTime()
        {
            Device.Reset();
            AssertClockRoundTrip(new CeEnvironment());
        }

        [Fact]
        public void DesktopClockKeepsLocalTime()
        {
            Device.Reset();
            AssertClockRoundTrip(new WindowsEnvironment());
        }

        [Fact]
        public void DeviceBrightnessSetsTheContrastRegister()
        {
            Device.Reset();
            CeEnvironment env = new CeEnvironment();

            env.DisplayBrightnessPercent = 0;
            // A higher brightness writes a lower register value: 3890 at 0 percent.
            Assert.Equal("3890", Device.Read("display").Trim());
            Assert.Equal(0, env.DisplayBrightnessPercent);

            env.DisplayBrightnessPercent = 150;
            // 150 is held to the top of the range: it writes 409 and reads back as 100.
            Assert.Equal("409", Device.Read("display").Trim());
            Assert.Equal(100, env.DisplayBrightnessPercent);
        }

        [Fact]
        public void DeviceReportsMemoryUsage()
        {
            string log = Device.Log(() => new CeEnvironment().ReportMemoryUsage());

            Assert.Contains("Memory Report", log);
            // The report must give a nonzero total with comma grouping and end that line with
            // CRLF.
            Assert.Matches(@"Total RAM = \t[1-9][0-9,]*\r\n", log);
        }

        [Fact]
        public void PowerStateGoesToTheDeviceNotTheDesktop()
        {
            Device.Reset();

            // The device returns 0 and records the state in the power file. The desktop refuses
            // with NotSupportedException.
            Assert.Equal(0, new CeEnvironment().SetPowerState("suspend", 0, 0));
            Assert.Equal("suspend", Device.Read("power").Trim());
            Assert.Throws<NotSupportedException>(() => new WindowsEnvironment().SetPowerState("suspend", 0, 0));
        }

        [Fact]
        public void EnterKeyIsPressedAndReleasedThroughTheHooks()
        {
            foreach (SystemEnvironment env in new SystemEnvironment[] { new CeEnvironment(), new WindowsEnvironment() })
            {
                // The folder is emptied per environment so each input file holds only that
                // environment's presses.
                Device.Reset();

                List<string> seen = EnterThroughHooks(env);

                // Message 100 goes with key down and 101 with key up, each passing newer then
                // older.
                Assert.Equal(new[] { "newer 100 0D", "older 100 0D", "newer 101 0D", "older 101 0D" }, seen);
                Assert.Equal(new[] { "key down 0D", "key up 0D", "key down 0D", "key up 0D" }, File.ReadAllLines(Path.Combine(Device.Folder, "input")));
            }
        }

        [Fact]
        public void DeviceBringsOnlyOpenWindowsToFront()
        {
            Device.Reset();
            // The windows file lists the open windows. Only those can be brought to front, and the
            // chosen one is written to the foreground file.
            Device.Write("windows", "Hauptmenü", "Messung");
            CeEnvironment env = new CeEnvironment();

            Assert.True(env.BringWindowToFront("Messung"));
            Assert.Equal("Messung", Device.Read("foreground").Trim());
            Assert.False(env.BringWindowToFront("Protokoll"));
        }

        [Fact]
        public void DeviceLoadsKeyboardLayout()
        {
            // The layout string is read as hex, giving 0x407.
            Assert.Equal(0x407, new CeEnvironment().LoadKeyboard("00000407", 1));
        }
    }
}
