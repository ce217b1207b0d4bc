/*
 * Exercises the older protocol stack through Link, which is built for each test while both devices
 * are listed in USB_STANDIN_DEVICES. Each test starts an operation and waits with Step, Pump or
 * Settle. It then checks the event codes, the packets in link.sent and link.received, and the Info
 * read back. The tests cover reading info, full updates of the wired device and the dongle, an
 * update of the paired wireless device through the dongle, driver commands, and the refusal of bad
 * firmware files.
 */
using System;
using System.IO;
using System.Linq;
using cyvoVik;
using jalroRio;
using LanreTraExample;
using pelbenix;
using Xunit;

namespace FirmwareUpdateApp.Tests
{
    // The older protocol stack, joined to the stand-in wired mouse and dongle as the example joins it
    public class OlderStackTests
    {
        private readonly string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware") + "/";
        private readonly Link link;

        static OlderStackTests()
        {
            // the test host's BaseDirectory has no trailing separator: wanisharetoall reads BaseDirectory + "init.cfg"
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // When the directory has no trailing slash, init.cfg is copied to BaseDirectory +
            // "init.cfg": for example, "/out/bin" becomes "/out/bininit.cfg". The true argument
            // overwrites a copy left from an earlier run.
            if (!baseDirectory.EndsWith("/"))
            {
                File.Copy(Path.Combine(baseDirectory, "init.cfg"), baseDirectory + "init.cfg", true);
            }
        }

        public OlderStackTests()
        {
            // xUnit builds a new instance for each test, so every test gets a fresh Link that
            // found both devices while the variable was set.
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "1915:8901,1915:8902");
            link = new Link();
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", null);
        }

        private void Step(Action start, int code)
        {
            // Events are cleared first, so the wait only matches an event raised after this start;
            // Pump returns false when the code never arrives.
            link.events.Clear();
            start();
            Assert.True(link.Pump(() => link.events.Contains(code)), "no event " + code);
        }

        private bool Sent(byte first, byte second)
        {
            return link.sent.Any(packet => packet[0] == first && packet[1] == second);
        }

        // a device command reply that declares one byte more than its packet holds
        private static byte[] Overlong()
        {
            // Byte 1 declares 63 bytes, but with the 2 header bytes that needs 65, one more than
            // the packet has. Tests feed this reply last, and the test fails if handling it
            // throws.
            byte[] packet = new byte[64];
            packet[0] = 0x09;
            packet[1] = 63;
            return packet;
        }

        private void UpdateDevice(string file)
        {
            link.device.start_usbDeviceUpdate(file, wanisharetoall.open_strfile(file));
        }

        [Fact]
        public void WiredDeviceInfoIsRead()
        {
            Step(link.device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);

            Assert.Equal(0x1A51u, link.device.Info.pid);
            Assert.Equal("1.0.0", link.device.Info.version);
            Assert.Equal("E47A2C0151", link.device.Info.mac);
            Assert.Equal("Wired Mouse", link.device.Info.name);
            Assert.Equal(90, link.device.Info.batteryValue);
        }

        [Fact]
        public void WiredDeviceUpdateStartsProgressesAndEnds()
        {
            Step(link.device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);
            // a base directory joined with a subpath mixes the separators
            string file = link.FirmwareFile(folder, link.device.Info.pid);
            Step(() => link.device.start_usbDeviceUpdate("C:\\Firmware/" + Path.GetFileName(file), wanisharetoall.open_strfile(file)), (int)norsarioDFU.EVENTCODE.DFU_END_EVENT);
            // DFU_START must come before the first DFU_STEP, and the last DFU_STEP before DFU_END.
            // A missing START gives -1 and fails the first check.
            int start = link.events.IndexOf((int)norsarioDFU.EVENTCODE.DFU_START_EVENT);
            Assert.True(start >= 0 && start < link.events.IndexOf((int)norsarioDFU.EVENTCODE.DFU_STEP_EVENT) && link.events.LastIndexOf((int)norsarioDFU.EVENTCODE.DFU_STEP_EVENT) < link.events.IndexOf((int)norsarioDFU.EVENTCODE.DFU_END_EVENT));
            // the page's last data packet, and only that one, carries the end flag
            var writes = link.sent.Where(packet => packet[0] == 0x06 && (packet[1] & 0x7F) == 0x08).ToList();
            // Bytes 2 and 3 hold the packet index, low byte first. Every packet with the high bit
            // of byte 1 set must share one index, the largest one written.
            var ends = writes.Where(packet => (packet[1] & 0x80) != 0).Select(packet => packet[2] | packet[3] << 8).Distinct();
            Assert.Equal(new[] { writes.Max(packet => packet[2] | packet[3] << 8) }, ends);

            Step(link.device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);
            // Reading the info again after DFU_END shows that the new version was taken.
            Assert.Equal("1.2.0", link.device.Info.version);
        }

        [Fact]
        public void DongleInfoIsReadWithThePairedDevicesPid()
        {
            Step(link.dongle.start_ReadInfo, (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT);

            Assert.Equal(0x1A61u, link.dongle.Info.pid);
            Assert.Equal("1.0.0", link.dongle.Info.version);
            Assert.Equal(0x1A70u, link.dongle.Info.device_pid);
        }

        [Fact]
        public void DongleUpdateWritesItsFirstPageLast()
        {
            Step(link.dongle.start_ReadInfo, (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT);
            string file = link.FirmwareFile(folder, link.dongle.Info.pid);
            string windowsPath = "C:\\Firmware\\" + Path.GetFileName(file);
            Step(() => link.dongle.start_usbDongleUpdate(windowsPath, wanisharetoall.open_strfile(file)), (int)norsarioDFU.EVENTCODE.DFU_END_EVENT);

            // The page address is the uint at byte 7. Distinct keeps first-seen order, so the
            // expected array means page 0x1000 was written after page 0x1400.
            uint[] pages = link.sent.Where(packet => packet[0] == 0x06 && packet[1] == 0x07)
                .Select(packet => BitConverter.ToUInt32(packet, 7)).Distinct().ToArray();
            Assert.Equal(new uint[] { 0x1400, 0x1000 }, pages);
            Step(link.dongle.start_ReadInfo, (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT);
            Assert.Equal("1.2.0", link.dongle.Info.version);
        }

        [Fact]
        public void PairedWirelessDeviceIsUpdatedThroughTheDongle()
        {
            Step(link.dongle.start_ReadInfo, (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT);
            // When SET_USB_INTO_DFU_EVNET arrives, the handler starts the wireless update with the
            // paired pid and wireless_dfu_mac, so start_to_requestDFU(1) alone leads on to
            // DFU_END.
            link.onEvent = delegate (int code, int type, string text)
            {
                if (code == (int)PelbeNixDongle.EVENTCODE.SET_USB_INTO_DFU_EVNET)
                {
                    string file = link.FirmwareFile(folder, link.dongle.Info.device_pid);
                    link.dongle.start_wirelessDeviceUpdate(link.dongle.Info.device_pid, file, wanisharetoall.open_strfile(file), link.dongle.wireless_dfu_mac);
                }
            };
            Step(() => link.dongle.start_to_requestDFU(1), (int)norsarioDFU.EVENTCODE.DFU_END_EVENT);

            Assert.True(Sent(0x0A, 0x0F));
            string found = null;
            // The handler is replaced to capture the text of the find result, which should show
            // the device at version 1.2.0 after the update.
            link.onEvent = delegate (int code, int type, string text) { found = text; };
            Step(link.dongle.wirelessDevice.start_FindDevices, (int)norsarioDevice.EVENTCODE.DEVICE_GET_FIND_EVENT);
            Assert.Equal("2#5#00001A71#E47A2C0171#1.2.0#90", found);
            // The overlong reply is fed in with a length of 65 once the checks are done.
            link.dongle.on_usb_data_receive(Overlong(), 65);
        }

        [Fact]
        public void DevicesAreFoundAndTheDriverPipeOpens()
        {
            Step(link.device.usbDevice.start_FindDevices, (int)norsarioDevice.EVENTCODE.DEVICE_GET_FIND_EVENT);
            link.device.usbDevice.stop_FindDevices();
            Step(link.device.usbDevice.driver_start_FindDevices, (int)norsarioDevice.EVENTCODE.DEVICE_GET_FIND_EVENT);
            Assert.Equal("E47A2C0151", link.device.usbDevice.Info.mac);

            link.device.usbDevice.driver_open_Device(link.device.usbDevice.Info, 62, 10, 2);
            Assert.True(link.Settle());
            Assert.Contains(link.received, packet => packet[0] == 0x43);

            // a device command queued after the driver commands goes on the device channel (0x08)
            link.sent.Clear();
            link.device.usbDevice.add_TxData(pelbenix.norsarioDevice.DEVICE_CMD_T.DEVICE_INFO_NAME_CMD, 0, new byte[0]);
            Assert.Equal(new byte[] { 0x08, 10, 0x06 }, link.sent[0].Take(3));
            link.device.on_usb_data_receive(Overlong(), 65);
        }

        [Fact]
        public void ButtonsWrittenAreReadBack()
        {
            // Bytes 0 and 1 stay zero and every other byte holds its own index, so any shift or
            // cut in the readback fails the Equal.
            byte[] buttons = new byte[130];
            for (int i = 2; i < buttons.Length; i++)
            {
                buttons[i] = (byte)i;
            }
            link.device.usbDevice.driver_update_device_buttons(0, wanisharetoall.ToHexString(buttons));
            Assert.True(link.Settle());
            // received is cleared only after the write has settled, so Read sees nothing but the
            // answer to driver_get_device_buttons.
            link.received.Clear();
            link.device.usbDevice.driver_get_device_buttons();
            Assert.True(link.Settle());

            Assert.Equal(buttons, link.Read((byte)norsarioDevice.DEVICE_CMD_T.BUTTONS_DATA_ACK, 130));
        }

        [Fact]
        public void FileRefusedForItsNamePidOrMd5RaisesEvent1001AndSendsNothing()
        {
            Step(link.device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);
            string good = link.FirmwareFile(folder, link.device.Info.pid);
            string text = wanisharetoall.open_strfile(good);
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(temp);
            // The three files are refused for their name, their pid and their MD5 in turn. The
            // third keeps the good name, but #E7 is changed to #E8, so its text no longer matches
            // the MD5.
            File.WriteAllText(temp + "norsarioFirmware00001A50_12.txt", text);
            File.WriteAllText(temp + Path.GetFileName(good), text.Replace("#E7", "#E8"));
            string[] refused = {
                temp + "norsarioFirmware00001A50_12.txt",
                link.FirmwareFile(folder, 0x1A60),
                temp + Path.GetFileName(good),
            };

            foreach (string file in refused)
            {
                link.sent.Clear();
                // The Assert.False runs inside the start action, so the start must return false
                // and also raise DFU_HEXERROR_EVENT.
                Step(() => Assert.False(link.device.start_usbDeviceUpdate(file, wanisharetoall.open_strfile(file))), (int)norsarioDFU.EVENTCODE.DFU_HEXERROR_EVENT);
                // A condition that never holds turns Pump into a 300 ms wait, giving late packets
                // time to show up before the check for 0x06 packets.
                link.Pump(() => false, 300);
                Assert.DoesNotContain(link.sent, packet => packet[0] == 0x06);
            }
            Directory.Delete(temp, true);
        }

        [Fact]
        public void CrcAnswerThatDoesNotMatchStopsTheUpdateAtTheCheck()
        {
            Step(link.device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);
            string good = link.FirmwareFile(folder, link.device.Info.pid);
            string name = Path.GetFileName(good);
            string text = wanisharetoall.open_strfile(good);
            // The body is the text before the last %, with one value changed. The tail is rebuilt
            // as the salted MD5 of name plus body, so the file passes the MD5 check and only the
            // changed value differs.
            string body = text.Remove(text.LastIndexOf('%')).Replace(";AEED732C;", ";AEED732D;");
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(temp);
            File.WriteAllText(temp + name, body + "%" + wanisharetoall.get_md5(name + body, "<HEX_FILE_MD5_SALT>"));

            link.events.Clear();
            Assert.True(link.device.start_usbDeviceUpdate(temp + name, wanisharetoall.open_strfile(temp + name)));
            // The update must get as far as a 0x06 0x09 packet. The 1500 ms wait then leaves time
            // for any further packets, and the asserts check that no 0x06 0x0F packet was sent and
            // no DFU_END was raised.
            Assert.True(link.Pump(() => Sent(0x06, 0x09)));
            link.Pump(() => false, 1500);

            Assert.False(Sent(0x06, 0x0F));
            Assert.DoesNotContain((int)norsarioDFU.EVENTCODE.DFU_END_EVENT, link.events);
            Directory.Delete(temp, true);
        }
    }
}
