/*
 * Drives two command stacks, one for the device and one for the dongle, over HID ports from one
 * pumping thread. Each port's receive callback queues the packet on the work queue. Pump runs the
 * queued actions on its caller's thread and calls both stacks' timer_handler every 200 ms. Stacks
 * send through closures that Open returns; these record each send and stamp lastSend, which Settle
 * uses to wait for quiet. Read rebuilds a setting from the recorded packets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using jalroRio;
using pelbenix;
using UsbLibrary;

namespace LanreTraExample
{
    // Joins the older stack to its USB ports as a window would: one thread calls into the classes,
    // handing on the received packets and calling timer_handler every 200 ms.
    class Link
    {
        public readonly pelbenixDevice device = new pelbenixDevice();
        public readonly PelbeNixDongle dongle = new PelbeNixDongle();
        public readonly List<int> events = new List<int>();
        public readonly List<byte[]> sent = new List<byte[]>();
        public readonly List<byte[]> received = new List<byte[]>();
        public Action<int, int, string> onEvent = delegate { };

        /// <summary>
        /// Carries packets from the ports' read threads to the thread in Pump; each entry records
        /// and delivers one packet.
        /// </summary>
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long lastSend;
        /// <summary>
        /// Starts at 0, so the first Pump pass runs the timer handlers at once.
        /// </summary>
        private long nextTimer;

        public Link()
        {
            device.pelbenixCMD_init();
            dongle.pelbenixCMD_init();
            Func<byte[], bool> sendDevice = Open(wanisharetoall.get_usbDeviceVID(), wanisharetoall.get_usbDevicePID(), packet => device.on_usb_data_receive(packet, 65));
            Func<byte[], bool> sendDongle = Open(wanisharetoall.get_usbDongleVID(), wanisharetoall.get_usbDonglePID(), packet => dongle.on_usb_data_receive(packet, 65));
            device.delegate_usbData_send += data => sendDevice(data);
            dongle.delegate_usbData_send += data => sendDongle(data);
            // Answers true to every DFU start request from either stack.
            device.delegate_Dfu_startEvent += (type, pid) => true;
            dongle.delegate_Dfu_startEvent += (type, pid) => true;
            device.delegate_cmd_event += Event;
            dongle.delegate_cmd_event += Event;
        }

        private Func<byte[], bool> Open(int vid, int pid, Action<byte[]> receive)
        {
            UsbHidPort port = new UsbHidPort();
            port.VendorId = vid;
            port.ProductId = pid;
            port.OnDataRecieved += delegate (object sender, DataRecievedEventArgs args)
            {
                // Reports carry a leading report-ID byte, so bytes 1 to 64 of the report become
                // the 64-byte packet.
                byte[] packet = new byte[64];
                Array.Copy(args.data, 1, packet, 0, packet.Length);
                // Recording and delivery are deferred to the thread in Pump instead of running on
                // the port's read thread.
                work.Add(delegate { received.Add(packet); receive(packet); });
            };
            port.CheckDevicePresentVIDPID();
            return delegate (byte[] data)
            {
                sent.Add(data);
                lastSend = clock.ElapsedMilliseconds;
                // If no matching device was found when the port was opened, SpecifiedDevice is
                // null and every send returns false.
                return port.SpecifiedDevice != null && port.SpecifiedDevice.SendData(data);
            };
        }

        private void Event(int code, int type, string text)
        {
            events.Add(code);
            onEvent(code, type, text);
        }

        // Runs the loop until done() or the timeout; says whether done() came true
        public bool Pump(Func<bool> done, int timeoutMs = 20000)
        {
            long end = clock.ElapsedMilliseconds + timeoutMs;
            while (!done())
            {
                if (clock.ElapsedMilliseconds > end)
                {
                    return false;
                }
                Action next;
                // Waits at most 5 ms, so the timer check below still runs often when nothing
                // arrives.
                if (work.TryTake(out next, 5))
                {
                    next();
                }
                if (clock.ElapsedMilliseconds >= nextTimer)
                {
                    // The next deadline counts from now, so a late pass causes no catch-up calls.
                    nextTimer = clock.ElapsedMilliseconds + 200;
                    device.timer_handler();
                    dongle.timer_handler();
                }
            }
            return true;
        }

        // Runs the loop until nothing has been sent for a while and nothing is left to hand on: the step is over
        public bool Settle()
        {
            // Restarts the quiet window now, even if nothing was sent during it.
            lastSend = clock.ElapsedMilliseconds;
            // Ends after 700 ms with no send and an empty queue, or fails after the 20 s default
            // timeout.
            return Pump(() => clock.ElapsedMilliseconds - lastSend > 700 && work.Count == 0);
        }

        // The setting's bytes, put together from the received packets of one read command
        public byte[] Read(byte cmd, int length)
        {
            byte[] data = new byte[length];
            // Byte 0 selects the command and byte 1 gives the chunk index. Each chunk holds 62
            // bytes starting at packet byte 2, and a chunk whose index has the high bit set goes
            // to offset 0. For example, with a length of 100, chunk 1 lands at offset 62 and
            // copies min(62, 38) = 38 bytes.
            foreach (byte[] packet in received.FindAll(p => p[0] == cmd))
            {
                int offset = ((packet[1] & 0x80) != 0 ? 0 : packet[1]) * 62;
                Array.Copy(packet, 2, data, offset, Math.Max(0, Math.Min(62, length - offset)));
            }
            return data;
        }

        public string FirmwareFile(string folder, uint pid)
        {
            // Clears the low four bits of pid and formats the rest as eight uppercase hex digits,
            // so 0x12345678 becomes "12345670".
            return wanisharetoall.get_wholdfilenameinDirectory(folder, (pid & 0xFFFFFFF0).ToString("X8"));
        }
    }
}
