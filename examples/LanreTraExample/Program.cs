// Example caller of the older USB protocol stack (part 002): nothing in the program calls it and its
// caller is not part of this program, so this console program does the caller's part. It finds the
// older wired mouse and dongle with init.cfg's VID/PID and runs each step in turn, printing the events.
//   mono LanreTraExample.exe [firmware folder]
// With no device here, plug in the stand-ins: USB_STANDIN_DEVICES=1915:8901,1915:8902
using System;
using System.Linq;
using jalroRio;
using pelbenix;
using cyvoVik;

namespace LanreTraExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // The folder is the first argument, or the exe folder's firmware subfolder. TrimEnd
            // removes every trailing slash before one is added, so "fw", "fw/" and "fw//" all
            // become "fw/" before FirmwareFile gets it.
            string folder = (args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory + "firmware").TrimEnd('/') + "/";
            Link link = new Link();
            pelbenixDevice device = link.device;
            PelbeNixDongle dongle = link.dongle;
            // Collects the percent texts of the DFU step events for one progress line per update.
            // It starts empty for the wired update and is emptied again before the dongle and
            // wireless updates.
            string progress = "";
            link.onEvent = delegate (int code, int type, string text)
            {
                // Step events are appended as "text% " and not printed, so a whole update produces
                // a single progress line.
                if (code == (int)norsarioDFU.EVENTCODE.DFU_STEP_EVENT)
                {
                    progress += text + "% ";
                    return;
                }
                Console.WriteLine("  event {0} (type {1}): {2}", code, type, text);
                // The wireless update is started from inside this handler, using the firmware file
                // for the paired PID in dongle.Info. It therefore depends on the dongle info
                // having been read before this event arrives.
                if (code == (int)PelbeNixDongle.EVENTCODE.SET_USB_INTO_DFU_EVNET)
                {
                    string file = link.FirmwareFile(folder, dongle.Info.device_pid);
                    dongle.start_wirelessDeviceUpdate(dongle.Info.device_pid, file, wanisharetoall.open_strfile(file), dongle.wireless_dfu_mac);
                }
            };
            // Each step ANDs its result into ok, so a failed step does not stop the later ones;
            // only the final message and the exit code report it.
            bool ok = true;

            Console.WriteLine("wired device info");
            // PrintInfo runs only after Step has seen the info event.
            ok &= Step(link, device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);
            PrintInfo(device.Info);

            Console.WriteLine("wired device update");
            // The file is picked by the PID just read, so the info read has to come first.
            string deviceFile = link.FirmwareFile(folder, device.Info.pid);
            ok &= Step(link, () => device.start_usbDeviceUpdate(deviceFile, wanisharetoall.open_strfile(deviceFile)), (int)norsarioDFU.EVENTCODE.DFU_END_EVENT);
            Console.WriteLine("  progress: " + progress);
            // Reading the info again after the update shows the version the device reports
            // afterwards.
            ok &= Step(link, device.start_ReadInfo, (int)pelbenixDevice.EVENTCODE.GET_USB_INFO_EVENT);
            PrintInfo(device.Info);
            // This update is expected to be refused: the step succeeds only when
            // DFU_HEXERROR_EVENT arrives.
            string otherFile = link.FirmwareFile(folder, 0x1A60);
            Console.WriteLine("  a file for another PID:");
            ok &= Step(link, () => device.start_usbDeviceUpdate(otherFile, wanisharetoall.open_strfile(otherFile)), (int)norsarioDFU.EVENTCODE.DFU_HEXERROR_EVENT);

            Console.WriteLine("dongle info");
            ok &= Step(link, dongle.start_ReadInfo, (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT);
            PrintInfo(dongle.Info);
            Console.WriteLine("  paired device PID {0:X8}", dongle.Info.device_pid);

            Console.WriteLine("dongle update");
            // The dongle's own PID picks its file; the paired device's PID is used later by the
            // event handler.
            string dongleFile = link.FirmwareFile(folder, dongle.Info.pid);
            progress = "";
            ok &= Step(link, () => dongle.start_usbDongleUpdate(dongleFile, wanisharetoall.open_strfile(dongleFile)), (int)norsarioDFU.EVENTCODE.DFU_END_EVENT);
            Console.WriteLine("  progress: " + progress);
            ok &= Step(link, dongle.start_ReadInfo, (int)PelbeNixDongle.EVENTCODE.GET_USB_INFO_EVENT);
            PrintInfo(dongle.Info);

            Console.WriteLine("paired wireless device update through the dongle");
            progress = "";
            // The handler above starts the wireless update when SET_USB_INTO_DFU_EVNET arrives;
            // this step succeeds only once DFU_END_EVENT is seen.
            ok &= Step(link, () => dongle.start_to_requestDFU(1), (int)norsarioDFU.EVENTCODE.DFU_END_EVENT);
            Console.WriteLine("  progress: " + progress);
            ok &= Step(link, dongle.wirelessDevice.start_FindDevices, (int)norsarioDevice.EVENTCODE.DEVICE_GET_FIND_EVENT);
            // Finding is stopped after the step, whether or not it succeeded.
            dongle.wirelessDevice.stop_FindDevices();

            Console.WriteLine("find devices, open the driver pipe");
            ok &= Step(link, device.usbDevice.start_FindDevices, (int)norsarioDevice.EVENTCODE.DEVICE_GET_FIND_EVENT);
            device.usbDevice.stop_FindDevices();
            ok &= Step(link, device.usbDevice.driver_start_FindDevices, (int)norsarioDevice.EVENTCODE.DEVICE_GET_FIND_EVENT);
            // The pipe is opened with the Info filled by the driver find just before; Settle's
            // result then counts as a step.
            device.usbDevice.driver_open_Device(device.usbDevice.Info, 62, 10, 2);
            ok &= link.Settle();

            Console.WriteLine("mouse settings");
            // The 130-byte buffer leaves byte 0 at zero and sets byte 1 to 0x01. It then fills 16
            // entries of 8 bytes from offset 2, where entry i starts with 0x02 and i + 1. So entry
            // 0 is 02 01 at offsets 2 and 3, entry 15 is 02 10 at offsets 122 and 123, and the
            // last entry ends at 2 + 16 * 8 = 130.
            byte[] written = new byte[130];
            written[1] = 0x01;
            for (int i = 0; i < 16; i++)
            {
                written[2 + i * 8] = 0x02;
                written[3 + i * 8] = (byte)(i + 1);
            }
            device.usbDevice.driver_update_device_buttons(0, wanisharetoall.ToHexString(written));
            ok &= link.Settle();
            // Packets received during the write are cleared before the read request goes out.
            link.received.Clear();
            device.usbDevice.driver_get_device_buttons();
            ok &= link.Settle();
            // The answer is taken as 130 bytes of BUTTONS_DATA_ACK data, the written length, so
            // SequenceEqual compares byte for byte; a result of another length counts as unequal.
            byte[] read = link.Read((byte)norsarioDevice.DEVICE_CMD_T.BUTTONS_DATA_ACK, 130);
            Console.WriteLine("  buttons written:   " + wanisharetoall.ToHexString(written));
            Console.WriteLine("  buttons read back: " + wanisharetoall.ToHexString(read));
            Console.WriteLine("  equal: " + written.SequenceEqual(read));
            ok &= written.SequenceEqual(read);
            // The remaining settings are only requested and settled, not compared.
            foreach (Action readSetting in new Action[] {
                device.usbDevice.driver_get_device_state, device.usbDevice.driver_get_device_performace,
                device.usbDevice.driver_get_device_lighting, device.usbDevice.driver_get_device_macros,
                device.usbDevice.driver_get_device_profilename })
            {
                readSetting();
                ok &= link.Settle();
            }

            Console.WriteLine(ok ? "all steps done" : "a step failed");
            // The exit code is 0 when every step succeeded and 1 otherwise.
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Events are emptied before start, so a code left from an earlier step cannot end this
        /// wait at once. If Pump returns false, the missing code is printed and the step fails.
        /// </summary>
        static bool Step(Link link, Action start, int code)
        {
            link.events.Clear();
            start();
            if (link.Pump(() => link.events.Contains(code)))
            {
                return true;
            }
            Console.WriteLine("  no event {0}", code);
            return false;
        }

        /// <summary>
        /// Prints the PID as 8 hex digits and the other fields in their default string form.
        /// </summary>
        static void PrintInfo(wanisharetoall.this_info_t info)
        {
            Console.WriteLine("  PID {0:X8}, version {1}, MAC {2}, name \"{3}\", battery {4}", info.pid, info.version, info.mac, info.name, info.batteryValue);
        }
    }
}
