/*
 * Checks that a mouse DFU stops before its last stage when the bootloader's checksum no longer
 * matches its data. A CNorsarioDevice is joined to a UsbHidPort by hand: its transmit callback
 * forwards packets to SendData, and reports come back on the port's reader thread. Those reports
 * are queued and fed to on_rxProcess on the test thread. The DFU command byte of each 0x1D packet
 * and every event code are recorded for the asserts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UsbLibrary;
using Xunit;

namespace FirmwareUpdateApp.Tests
{
    // CNorsarioDevice joined to a UsbHidPort as CUsbEvents joins it, without the window's state machine
    public class DfuErrorTests
    {
        [Fact]
        public void FailedBootloaderFinishRaisesEvent17AndTheUpdateGoesNoFurther()
        {
            // The device is looked up during CheckDevicePresentVIDPID, so the variable is only
            // needed until that call and is cleared straight after.
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", "1915:0726");
            UsbHidPort port = new UsbHidPort();
            port.VendorId = 0x1915;
            port.ProductId = 0x726;
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            port.OnDataRecieved += delegate (object sender, DataRecievedEventArgs args) { received.Add(args.data); };
            port.CheckDevicePresentVIDPID();
            Environment.SetEnvironmentVariable("USB_STANDIN_DEVICES", null);

            CNorsarioDevice device = new CNorsarioDevice();
            List<byte> dfuCommands = new List<byte>();
            List<int> codes = new List<int>();
            device.usbAppTxDataCallback += delegate (byte[] data, int size)
            {
                // Only 0x1D packets are logged, with byte 3 taken as the command, but every packet
                // still goes to the device.
                if (data[0] == 0x1D)
                {
                    dfuCommands.Add(data[3]);
                }
                port.SpecifiedDevice.SendData(data);
            };
            device.eventsCallBack += delegate (int code, int type, string text) { codes.Add(code); };
            device.OnConnected(false);
            // readHexFromRc needs the pid that the device reports, so the exchange is pumped until
            // mcu1Info.pid is set.
            Pump(received, device, () => device.mcu1Info.pid != 0);

            CNorsarioHex hex = new CNorsarioHex();
            Assert.True(hex.readHexFromRc(device.mcu1Info.pid));
            hex.hexfileData[60] ^= 0xFF;   // the bootloader's CRC no longer matches its data
            Assert.True(device.start_mcu1DFU(ref hex));
            Pump(received, device, () => codes.Contains((int)jalroRio.wanidef.EVENTCODE.DFU_FAIL_EVENT));
            // A short wait and a drain handle reports still in flight, so a late 0x06 command or
            // code 16 still reaches the asserts.
            Thread.Sleep(100);
            while (received.Count > 0)
            {
                device.on_rxProcess(Packet(received.Take()), 64);
            }

            Assert.Contains((byte)0x05, dfuCommands);
            Assert.DoesNotContain((byte)0x06, dfuCommands);
            Assert.DoesNotContain(16, codes);
        }

        /// <summary>
        /// SendData puts each answer at index 1 of a 65-byte report; this copies it back to the
        /// 64-byte packet that on_rxProcess takes.
        /// </summary>
        private static byte[] Packet(byte[] report)
        {
            byte[] packet = new byte[64];
            Array.Copy(report, 1, packet, 0, 64);
            return packet;
        }

        /// <summary>
        /// The 100 ms TryTake timeout lets done be checked again when no report is waiting; the
        /// loop fails after 10 s.
        /// </summary>
        private static void Pump(BlockingCollection<byte[]> received, CNorsarioDevice device, Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            byte[] report;
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
                if (received.TryTake(out report, 100))
                {
                    device.on_rxProcess(Packet(report), 64);
                }
            }
        }
    }
}
