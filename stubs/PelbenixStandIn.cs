// Stand-in for the older wired mouse and the older dongle with its paired wireless mouse, which don't
// exist here (see StandInDevice.cs for the setting that plugs them in). They answer the info read, the
// norsarioDFU protocol (each section is stored, the OPEN's random bytes echoed, the CRC checks answered
// with the CRC-32 of what was stored), the device find command and, on the wired mouse, the driver
// commands: settings are read in 62-byte packets, written and acked packet by packet, kept and read back
// (macro names and surface tuning are acked only).
using System;
using System.Collections.Generic;
using System.Text;

namespace UsbLibrary
{
    internal class PelbenixStandIn : StandInDevice
    {
        private class DfuTarget
        {
            public uint pid;
            public byte[] mac;
            public uint appVersion = 1000000;
            public uint blVersion = 1000000;
            public uint sdVersion = 1000000;
            public byte[] rng = new byte[5];
            public uint pageStart;
            public uint bagMax;
            public Dictionary<uint, byte> flash = new Dictionary<uint, byte>();

            public DfuTarget(uint pid)
            {
                this.pid = pid;
                mac = new byte[] { 0xE4, 0x7A, 0x2C, 0x01, (byte)pid };
            }

            public byte[] Answer(byte[] dfu)
            {
                byte cmd = (byte)(dfu[0] & 0x7F);
                List<byte> reply = new List<byte> { 0x11, cmd };
                if (cmd == 0x00)
                {
                    reply.AddRange(mac);
                    reply.AddRange(new byte[3]);
                    reply.AddRange(BitConverter.GetBytes(pid));
                    reply.AddRange(BitConverter.GetBytes(blVersion));
                    return reply.ToArray();
                }
                if (cmd != 0x08)
                {
                    for (int i = 0; i < mac.Length; i++)
                    {
                        if (dfu[1 + i] != mac[i])
                        {
                            return null;
                        }
                    }
                }
                if (cmd == 0x01)
                {
                    Array.Copy(dfu, 6, rng, 0, rng.Length);
                }
                reply.AddRange(rng);
                switch (cmd)
                {
                    case 0x01:
                        reply.AddRange(BitConverter.GetBytes(sdVersion));
                        reply.AddRange(BitConverter.GetBytes(appVersion));
                        break;
                    case 0x07:
                        pageStart = ToUInt32(dfu, 6);
                        bagMax = dfu[11];
                        reply.AddRange(BitConverter.GetBytes(pageStart));
                        break;
                    case 0x08:
                        uint address = pageStart + (uint)(dfu[1] | (dfu[2] << 8)) * bagMax;
                        for (int i = 0; i < dfu[3] && 4 + i < dfu.Length; i++)
                        {
                            flash[address + (uint)i] = dfu[4 + i];
                        }
                        reply.Add(dfu[1]);
                        reply.Add(dfu[2]);
                        reply.Add(dfu[3]);
                        break;
                    case 0x09:
                    case 0x0A:
                    case 0x0B:
                    case 0x0C:
                        byte[] stored = new byte[ToUInt32(dfu, 10)];
                        for (uint i = 0; i < stored.Length; i++)
                        {
                            byte value;
                            stored[i] = flash.TryGetValue(ToUInt32(dfu, 6) + i, out value) ? value : (byte)0xFF;
                        }
                        reply.AddRange(BitConverter.GetBytes(Crc32(stored, 0, stored.Length)));
                        break;
                    case 0x0D:
                        sdVersion = ToUInt32(dfu, 6);
                        break;
                    case 0x0E:
                        blVersion = ToUInt32(dfu, 6);
                        break;
                    case 0x0F:
                        appVersion = ToUInt32(dfu, 6);
                        break;
                }
                return reply.ToArray();
            }
        }

        private static readonly int[] settingSizes = { 20, 0, 130, 41, 28, 646, 36 };
        private readonly bool dongle;
        private readonly DfuTarget self;
        private readonly DfuTarget paired;
        private readonly Dictionary<int, byte[]> settings = new Dictionary<int, byte[]>();
        private byte[] lastFindRng = new byte[5];
        private byte[] update;

        public PelbenixStandIn(bool dongle)
        {
            this.dongle = dongle;
            self = new DfuTarget(dongle ? 0x1A61u : 0x1A51u);
            if (dongle)
            {
                paired = new DfuTarget(0x1A71);
            }
        }

        public override List<byte[]> Receive(byte[] packet)
        {
            List<byte[]> answers = new List<byte[]>();
            byte cmd = packet[0];
            byte[] payload = new byte[63];
            Array.Copy(packet, 1, payload, 0, payload.Length);
            if (cmd == 0x02)
            {
                byte[] info = Info();
                int chunk = packet[1];
                bool last = (chunk + 1) * 30 >= info.Length;
                byte[] answer = new byte[64];
                answer[0] = (byte)(0x03 | (last ? 0x80 : 0));
                answer[1] = (byte)chunk;
                Array.Copy(info, Math.Min(chunk * 30, info.Length), answer, 2, Math.Max(0, Math.Min(30, info.Length - chunk * 30)));
                answers.Add(answer);
            }
            else if (cmd == 0x06 || (cmd == 0x0A && dongle))
            {
                byte[] reply = (cmd == 0x06 ? self : paired).Answer(payload);
                if (reply != null)
                {
                    answers.Add(Packet((byte)(cmd + 1), reply));
                }
            }
            else if (cmd == 0x08 && packet[2] == 0x04 && NewFind(packet, 3))
            {
                byte[] found = Found(dongle ? paired : self);
                byte[] reply = new byte[found.Length + 2];
                reply[0] = (byte)(found.Length + 1);
                reply[1] = 0x05;
                found.CopyTo(reply, 2);
                answers.Add(Packet(0x09, reply));
            }
            else if (!dongle && cmd >= 0x40 && cmd <= 0x5F)
            {
                Driver(packet, answers);
            }
            return answers;
        }

        private byte[] Info()
        {
            byte[] info = new byte[dongle ? 20 : 53];
            InfoFields(self).CopyTo(info, 0);
            if (dongle)
            {
                BitConverter.GetBytes(paired.pid).CopyTo(info, 16);
            }
            else
            {
                byte[] name = Encoding.UTF8.GetBytes("Wired Mouse");
                info[15] = (byte)name.Length;
                name.CopyTo(info, 16);
            }
            return info;
        }

        private static byte[] InfoFields(DfuTarget target)
        {
            byte[] fields = new byte[15];
            BitConverter.GetBytes(target.pid).CopyTo(fields, 0);
            BitConverter.GetBytes(target.appVersion).CopyTo(fields, 4);
            fields[8] = 0x01;
            target.mac.CopyTo(fields, 9);
            fields[14] = 90;
            return fields;
        }

        private static byte[] Found(DfuTarget target)
        {
            byte[] found = new byte[16];
            InfoFields(target).CopyTo(found, 0);
            return found;
        }

        private bool NewFind(byte[] packet, int pos)
        {
            byte[] rng = new byte[5];
            Array.Copy(packet, pos, rng, 0, rng.Length);
            bool isNew = Convert.ToBase64String(rng) != Convert.ToBase64String(lastFindRng);
            lastFindRng = rng;
            return isNew;
        }

        private static byte[] Packet(byte cmd, byte[] reply)
        {
            byte[] answer = new byte[64];
            answer[0] = cmd;
            Array.Copy(reply, 0, answer, 1, Math.Min(reply.Length, 63));
            return answer;
        }

        private byte[] Setting(int type, int profile)
        {
            byte[] data;
            if (!settings.TryGetValue(type * 256 + profile, out data))
            {
                data = new byte[settingSizes[type]];
                data[0] = (byte)profile;
                settings[type * 256 + profile] = data;
            }
            return data;
        }

        private void Driver(byte[] packet, List<byte[]> answers)
        {
            byte cmd = packet[0];
            byte[] answer = new byte[64];
            if (cmd == 0x40 && NewFind(packet, 1))
            {
                answer[0] = 0x41;
                answer[1] = 0x81;
                Found(self).CopyTo(answer, 2);
            }
            else if (cmd == 0x42 && Convert.ToBase64String(packet, 2, 5) == Convert.ToBase64String(self.mac))
            {
                answer[0] = 0x43;
                answer[1] = 0x81;
                Array.Copy(packet, 2, answer, 2, 6);
            }
            else if (cmd == 0x44 && packet[2] < settingSizes.Length && packet[2] != 1)
            {
                byte[] data = Setting(packet[2], packet[3]);
                int count = (data.Length + 61) / 62;
                int index = packet[5];
                if (index >= count)
                {
                    return;
                }
                answer[0] = (byte)(0x45 + (packet[2] == 0 ? 0 : packet[2] - 1));
                answer[1] = (byte)(index == 0 ? 0x80 | count : index);
                Array.Copy(data, index * 62, answer, 2, Math.Min(62, data.Length - index * 62));
            }
            else if (cmd >= 0x4B && cmd <= 0x54)
            {
                int index = (packet[1] & 0x80) != 0 ? 0 : packet[1];
                if ((packet[1] & 0x80) != 0)
                {
                    update = new byte[(packet[1] & 0x7F) * 62];
                }
                if (update == null || (index + 1) * 62 > update.Length)
                {
                    return;
                }
                Array.Copy(packet, 2, update, index * 62, 62);
                if ((index + 1) * 62 == update.Length)
                {
                    Apply(cmd, update);
                }
                answer[0] = 0x5F;
                answer[1] = 0x81;
                answer[2] = cmd;
                answer[3] = packet[1];
                answer[4] = 0;
            }
            else
            {
                return;
            }
            answers.Add(answer);
        }

        private void Apply(byte cmd, byte[] data)
        {
            int profile = data[0];
            switch (cmd)
            {
                case 0x4B:
                    if (data[1] < 16)
                    {
                        Array.Copy(data, 2, Setting(2, profile), 2 + data[1] * 8, 8);
                    }
                    break;
                case 0x4C:
                case 0x4D:
                case 0x4E:
                case 0x4F:
                    byte[] setting = Setting(cmd - 0x4A, profile);
                    Array.Copy(data, setting, setting.Length);
                    break;
                case 0x51:
                    Array.Copy(data, Setting(6, profile), 36);
                    break;
                case 0x52:
                case 0x53:
                    if (data[0] < settingSizes.Length && data[0] != 1)
                    {
                        settings.Remove(data[0] * 256 + data[1]);
                    }
                    break;
            }
        }
    }
}
