/*
 * Drives the device notification thread through a changing devices list and checks the state
 * events it raises. Every handler feeds one BlockingCollection, so the test can take events in
 * order, with timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Benning;
using Xunit;

namespace Briberen.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void PlugAndUnplugAreReportedUntilStopped()
        {
            Device.Reset();
            Device.Write("devices", "COM2:", "KBD1:");
            Globals.SimulateCe = false;
            BlockingCollection<string> events = new BlockingCollection<string>();
            DeviceNotificationsThread.Com2StateChanged += state => events.Add("COM2: " + state);
            DeviceNotificationsThread.SDCardStateChanged += state => events.Add("SDCard " + state);
            DeviceNotificationsThread.MemStick1StateChanged += state => events.Add("DSK1: " + state);
            DeviceNotificationsThread.KeyBoardStatechanged += state => events.Add("keyboard " + state);
            DeviceNotificationsThread.MouseStateChanged += state => events.Add("mouse " + state);
            string e;

            // COM2: and KBD1: are listed before the thread starts. The takes below use a zero
            // timeout, so their True events must already be queued when StartThread returns.
            DeviceNotificationsThread.StartThread();
            Assert.True(events.TryTake(out e, 0));
            Assert.Equal("COM2: True", e);
            Assert.True(events.TryTake(out e, 0));
            Assert.Equal("keyboard True", e);

            Device.Write("devices", "COM2:", "KBD1:", "SDCard");
            // Later changes arrive from the thread after a delay, so each take waits up to three
            // seconds. Only the added SDCard should raise an event.
            Assert.True(events.TryTake(out e, 3000));
            Assert.Equal("SDCard True", e);

            Device.Write("devices", "KBD1:", "SDCard");
            // Dropping COM2: from the list raises its event with False, while the KBD1: and SDCard
            // entries that remain raise nothing.
            Assert.True(events.TryTake(out e, 3000));
            Assert.Equal("COM2: False", e);

            DeviceNotificationsThread.StopThread();
            Device.Write("devices", "SDCard", "DSK1:");
            // The handlers stay attached to the static events. A second with no event after the
            // list changes therefore shows that StopThread ended the checks.
            Assert.False(events.TryTake(out e, 1000));
        }
    }
}
