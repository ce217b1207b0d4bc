// Stand-in devices: no mouse or dongle exists on this machine. A UsbHidPort (stubs/UsbHidPort.cs)
// finds one only when the setting USB_STANDIN_DEVICES lists its VID:PID (hex, comma separated):
//   1915:0726 / 1915:0826  the mouse, on its application / DFU port       (NorsarioStandIn.cs)
//   1915:0728 / 1915:0828  the 4K dongle with its second MCU              (NorsarioStandIn.cs)
//   1915:0727 / 1915:0827  the 1K dongle                                  (NorsarioStandIn.cs)
//   1915:8901              the older wired mouse                          (PelbenixStandIn.cs)
//   1915:8902              the older dongle with its paired wireless mouse (PelbenixStandIn.cs)
// Each port found gets its own device, which answers every packet from what it holds.
using System;
using System.Collections.Generic;

namespace UsbLibrary
{
    internal abstract class StandInDevice
    {
        public const string SETTING = "USB_STANDIN_DEVICES";

        // Takes one 64-byte packet from the host; gives the 64-byte packets the device sends back.
        public abstract List<byte[]> Receive(byte[] packet);

        public static StandInDevice Find(int vendorId, int productId)
        {
            string setting = Environment.GetEnvironmentVariable(SETTING) ?? "";
            foreach (string entry in setting.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ids = entry.Split(':');
                if (ids.Length == 2 && Convert.ToInt32(ids[0], 16) == vendorId && Convert.ToInt32(ids[1], 16) == productId)
                {
                    return Create(productId);
                }
            }
            return null;
        }

        private static StandInDevice Create(int productId)
        {
            switch (productId)
            {
                case 0x726: return new NorsarioStandIn(1969, 0, false);
                case 0x826: return new NorsarioStandIn(1969, 0, true);
                case 0x728: return new NorsarioStandIn(2001, 2017, false);
                case 0x828: return new NorsarioStandIn(2001, 0, true);
                case 0x727: return new NorsarioStandIn(1985, 0, false);
                case 0x827: return new NorsarioStandIn(1985, 0, true);
                case 0x8901: return new PelbenixStandIn(false);
                case 0x8902: return new PelbenixStandIn(true);
            }
            return null;
        }

        public static uint Crc32(byte[] data, int offset, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }

        public static uint ToUInt32(byte[] data, int offset)
        {
            return BitConverter.ToUInt32(data, offset);
        }
    }
}
