/*
 * Runs CUsbEvents end to end against the devices listed in USB_STANDIN_DEVICES and drives it with
 * the calls the window makes. Plug builds it while the variable is set. Run then polls usbProcess
 * and calls OnTimerEvent once a second until a condition holds, recording the texts that were
 * shown and the event strings. An update only begins after startAutoUpdate, which the tests call
 * once msgInfo asks for [OK]. The asserts then check the final msgInfo, the order of the shown
 * messages and the order of the event strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace FirmwareUpdateApp.Tests
{
    // Drives CUsbEvents as the main window does, with the stand-in devices plugged in
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Each msgInfo text that was flagged as new, in the order it appeared; tests use this
        /// order to see which part was updated first.
        /// </summary>
        private readonly List<string> shown = new List<string>();
        /// <summary>
        /// eventsMessage keeps its value between polls, so only changes are kept here; the same
        /// text coming back after a different one is added again.
        /// </summary>
        private readonly List<string> events = new List<string>();

        internal static CUsbEvents Plug(string devices)
        {
            // CUsbEvents finds its devices while it is being built, so the variable only has to
            // cover the constructor. The finally block clears it even if the constructor throws.
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", devices);
            try
            {
                return new CUsbEvents();
            }
            finally
            {
                Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", null);
            }
        }

        // The window's loop: usbProcess every few ms, OnTimerEvent once a second
        private void Run(CUsbEvents usb, Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            long nextSecond = 1000;
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 30000, "timed out; last message: " + usb.msgInfo);
                usb.usbProcess();
                if (usb.msgUpdateFlag)
                {
                    // Clearing the flag after reading it records each new msgInfo once, however
                    // many polls pass before the next change.
                    usb.msgUpdateFlag = false;
                    shown.Add(usb.msgInfo);
                }
                if (usb.eventsMessage != null && (events.Count == 0 || events[events.Count - 1] != usb.eventsMessage))
                {
                    events.Add(usb.eventsMessage);
                }
                // nextSecond moves forward by 1000 rather than restarting from the current time,
                // so a late poll does not push later ticks back.
                if (clock.ElapsedMilliseconds >= nextSecond)
                {
                    usb.OnTimerEvent();
                    nextSecond += 1000;
                }
                Thread.Sleep(2);
            }
        }

        private void RunUntilAsked(CUsbEvents usb)
        {
            Run(usb, () => usb.msgInfo.Contains("Please press [OK]"));
        }

        private void RunUntilCurrent(CUsbEvents usb)
        {
            Run(usb, () => usb.finishFlag);
            Assert.Contains("Firmware all are the latest version", usb.msgInfo);
        }

        [Fact]
        public void NothingPluggedListsTheLatestVersionsAndAsksForADevice()
        {
            CUsbEvents usb = Plug("");
            usb.usbProcess();

            // msgInfo separates list items with \n\r, so the expected text has to use the same
            // pair.
            Assert.Contains("1. Mouse:1.02\n\r2. 4K Dongle:1.02\n\r3. 4K Dongle Mcu2:1.02\n\r4. Dongle:1.02", usb.msgInfo);
            Assert.Contains("Please plug in the device or dongle", usb.msgInfo);
        }

        [Fact]
        public void PluggedMouseAndDongleShowTheirVersionsAndTheOkPrompt()
        {
            CUsbEvents usb = Plug("1915:0726,1915:0728");
            Run(usb, () => usb.msgInfo.Contains("3. Dongle Mcu2's") && usb.msgInfo.Contains("Please press [OK]"));

            Assert.Contains("1. Mouse's version:1.00,The latest version: 1.02", usb.msgInfo);
            Assert.Contains("2. Dongle's version:1.00,The latest version: 1.02", usb.msgInfo);
            Assert.Contains("3. Dongle Mcu2's version:1.00,The latest version: 1.02", usb.msgInfo);
            Assert.False(usb.finishFlag);
        }

        [Fact]
        public void OkUpdatesTheMouseBootloaderThenItsApplication()
        {
            CUsbEvents usb = Plug("1915:0726");
            RunUntilAsked(usb);
            usb.startAutoUpdate();
            RunUntilCurrent(usb);

            Assert.Contains("1. Mouse's version:1.02,The latest version: 1.02", usb.msgInfo);
            Assert.Equal(100, usb.barStep);
            Assert.Contains(shown, message => message.Contains("Updating the device's firmware"));
            // IndexOf fixes the order: "3#1.02" comes before "2#1.02#6", then "1#1.02", then
            // "1#1.02#4". A missing string gives -1 and fails these comparisons.
            int bootloaderDone = events.IndexOf("2#1.02#6");
            Assert.True(events.IndexOf("3#1.02") >= 0 && bootloaderDone > events.IndexOf("3#1.02"));
            Assert.True(events.IndexOf("1#1.02") > bootloaderDone);
            Assert.True(events.IndexOf("1#1.02#4") > events.IndexOf("1#1.02"));
            Assert.Contains("50", events);
        }

        [Fact]
        public void OkUpdatesEachPartInTurnDeviceThenDongleMcu2ThenMcu1ThenThe1KDongle()
        {
            CUsbEvents usb = Plug("1915:0726,1915:0728,1915:0727");
            RunUntilAsked(usb);
            usb.startAutoUpdate();
            RunUntilCurrent(usb);

            List<string> updating = shown.Where(message => message.Contains("Updating")).ToList();
            int device = updating.FindIndex(message => message.Contains("device's firmware"));
            int mcu2 = updating.FindIndex(message => message.Contains("MCU2 firmware"));
            int mcu1 = updating.FindIndex(message => message.Contains("2. Dongle's version:1.00") && message.Contains("dongle's firmware"));
            int dongle1K = updating.FindIndex(message => message.Contains("2. Dongle's version:1.02") && message.Contains("dongle's firmware"));
            Assert.True(device >= 0 && device < mcu2 && mcu2 < mcu1 && mcu1 < dongle1K);
            Assert.Contains("4. Dongle's version:1.02,The latest version: 1.02", usb.msgInfo);
            // Exactly four lines must show version 1.02 equal to the latest, one for each updated
            // part.
            Assert.Equal(4, usb.msgInfo.Split('\n').Count(line => line.Contains("version:1.02,The latest version: 1.02")));
        }

        [Fact]
        public void WirelessMouseBehindTheDongleDoesNotHoldTheUpdateOpen()
        {
            CUsbEvents usb = Plug("1915:0728");
            RunUntilAsked(usb);
            // the dongle reports its wireless mouse (logical device 2) at version 1.00
            byte[] packet = new byte[64];
            // The checksum is computed while byte 63 is still zero, then written into byte 63,
            // after every other byte has been set.
            packet[0] = 0x40;
            packet[2] = 0x80 | 26;
            BitConverter.GetBytes(1969u).CopyTo(packet, 4);
            packet[9] = 0x01;
            packet[63] = jalroRio.wanisharetoall.getPacketCrc(packet, 64);
            byte[] report = new byte[65];
            packet.CopyTo(report, 1);
            // The report is 65 bytes with byte 0 left empty, the same layout SendData produces, so
            // CUsbEvents receives it as if the dongle had sent it.
            usb.dongle4KUsbPort_App.DataRecieved(report);
            usb.startAutoUpdate();
            RunUntilCurrent(usb);

            // The update still finishes even though this mouse stays at 1.00.
            Assert.Contains("3. Mouse's version:1.00,The latest version: 1.02", usb.msgInfo);
        }

        [Fact]
        public void MouseOnItsDfuPortIsUpdated()
        {
            CUsbEvents usb = Plug("1915:0826");
            RunUntilAsked(usb);
            usb.startAutoUpdate();
            RunUntilCurrent(usb);

            Assert.Contains("1. Mouse's version:1.02,The latest version: 1.02", usb.msgInfo);
        }

        [Fact]
        public void RetryStartsTheCurrentPartAgainAndItCompletes()
        {
            CUsbEvents usb = Plug("1915:0727");
            RunUntilAsked(usb);
            usb.startAutoUpdate();
            Run(usb, () => usb.barStep >= 40);
            // The events list is cleared here, so the checks after the restart only see events
            // raised from reStartFirmwareUpdate onward.
            events.Clear();
            usb.reStartFirmwareUpdate();
            RunUntilCurrent(usb);

            Assert.True(events.IndexOf("4") >= 0 && events.IndexOf("4") < events.IndexOf("1#1.02#4"));
            Assert.Contains("1", events);
            Assert.Contains("1. Dongle's version:1.02,The latest version: 1.02", usb.msgInfo);
        }
    }
}
