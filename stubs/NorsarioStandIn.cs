// Stand-in for the mouse, the 4K dongle (with its second MCU) and the 1K dongle, which don't exist
// here (see StandInDevice.cs for the setting that plugs them in). It answers the info request and
// the wDFU commands of CNorsarioDevice / CNorsarioDongle / CNorDongle: it starts at version 1.00,
// stores each section the update sends, acks a finish only when the check bytes match its own random
// bytes and the CRC-32 of the stored section matches the one announced, and then keeps the new version.
using System;
using System.Collections.Generic;
using jalroRio;

namespace UsbLibrary
{
    internal class NorsarioStandIn : StandInDevice
    {
        private class Section
        {
            public byte sub;
            public uint crc;
            public byte[] data;
            public int packetSize;
            public bool finished;

            public bool Valid()
            {
                return Crc32(data, 0, data.Length) == crc;
            }
        }

        private class Mcu
        {
            public uint pid;
            public byte[] mac;
            public ushort appVersion = 0x0100;
            public ushort blVersion = 0x0100;
            public uint sdVersion = 0x0100;
            public byte[] rng = new byte[5];
            public Section section;
            public Section softdevice;
        }

        private static readonly Random random = new Random();
        private readonly Mcu[] mcus;
        private bool dfuMode;

        public NorsarioStandIn(uint pid, uint mcu2Pid, bool dfuMode)
        {
            this.dfuMode = dfuMode;
            mcus = new Mcu[mcu2Pid != 0 ? 2 : 1];
            for (int i = 0; i < mcus.Length; i++)
            {
                mcus[i] = new Mcu();
                mcus[i].pid = i == 0 ? pid : mcu2Pid;
                mcus[i].mac = new byte[] { 0xC1, 0x5A, 0x19, (byte)i, (byte)mcus[i].pid };
            }
        }

        public override List<byte[]> Receive(byte[] packet)
        {
            List<byte[]> answers = new List<byte[]>();
            int logical = (packet[0] >> 5) & 0x03;
            int command = packet[0] & 0x1F;
            if (packet[63] != wanisharetoall.getPacketCrc(packet, 64) || logical >= mcus.Length)
            {
                return answers;
            }
            Mcu mcu = mcus[logical];
            byte[] answer = new byte[64];
            if (command == 0x00 && logical == 0 && packet[3] == 0)
            {
                answer[2] = 0x80 | 26;
                WriteInfo(mcus[0], dfuMode, answer, 4);
                if (mcus.Length > 1)
                {
                    WriteInfo(mcus[1], false, answer, 16);
                }
            }
            else if (command == 0x1D)
            {
                byte[] data = Control(mcu, packet);
                answer[0] = (byte)(0x1D | (logical << 5));
                answer[2] = (byte)(0x80 | data.Length);
                Array.Copy(data, 0, answer, 3, data.Length);
            }
            else if (command == 0x1E && (packet[0] & 0x80) != 0 && mcu.section != null)
            {
                Write(mcu.section, packet);
                answer[0] = (byte)(0x9E | (logical << 5));
                answer[1] = packet[1];
                answer[2] = packet[2];
                answer[3] = 0x80;
            }
            else
            {
                return answers;
            }
            answer[63] = wanisharetoall.getPacketCrc(answer, 64);
            answers.Add(answer);
            return answers;
        }

        private static void WriteInfo(Mcu mcu, bool dfu, byte[] answer, int pos)
        {
            BitConverter.GetBytes(mcu.pid).CopyTo(answer, pos);
            BitConverter.GetBytes(dfu ? mcu.blVersion : mcu.appVersion).CopyTo(answer, pos + 4);
            mcu.mac.CopyTo(answer, pos + 6);
            answer[pos + 11] = (byte)(dfu ? 1 : 0);
        }

        private byte[] Control(Mcu mcu, byte[] packet)
        {
            byte sub = packet[3];
            switch (sub)
            {
                case 0x01:
                    byte[] request = new byte[13];
                    request[0] = sub;
                    request[1] = (byte)((ToUInt32(packet, 4) == (mcu.pid & 0xFFFFFFF0)) ? 1 : 0);
                    mcu.mac.CopyTo(request, 2);
                    BitConverter.GetBytes(mcu.sdVersion).CopyTo(request, 7);
                    BitConverter.GetBytes(mcu.blVersion).CopyTo(request, 11);
                    return request;
                case 0x03:
                case 0x04:
                case 0x06:
                    // the same info again (a retransmission, or a retry) keeps the section and its random bytes
                    if (mcu.section == null || mcu.section.sub != sub || mcu.section.data.Length != ToUInt32(packet, 8) || mcu.section.crc != ToUInt32(packet, 12))
                    {
                        mcu.softdevice = (sub == 0x04 && mcu.section != null && mcu.section.sub == 0x03) ? mcu.section : null;
                        mcu.section = new Section();
                        mcu.section.sub = sub;
                        mcu.section.data = new byte[ToUInt32(packet, 8)];
                        mcu.section.crc = ToUInt32(packet, 12);
                        random.NextBytes(mcu.rng);
                    }
                    byte[] info = new byte[6];
                    info[0] = sub;
                    mcu.rng.CopyTo(info, 1);
                    return sub == 0x03 ? new byte[] { sub } : info;
                case 0x05:
                case 0x07:
                    bool ok = mcu.section != null && mcu.section.Valid() && ChecksMatch(mcu.rng, packet, 5)
                        && (sub == 0x07 || mcu.softdevice == null || mcu.softdevice.Valid());
                    if (ok && sub == 0x05)
                    {
                        mcu.blVersion = BitConverter.ToUInt16(packet, 9);
                        if (mcu.softdevice != null)
                        {
                            mcu.sdVersion = ToUInt32(packet, 11);
                        }
                    }
                    else if (ok)
                    {
                        mcu.appVersion = BitConverter.ToUInt16(packet, 9);
                        dfuMode = false;
                    }
                    // the section stays, so that a finish sent again is answered again
                    if (mcu.section != null && !mcu.section.finished)
                    {
                        mcu.section.finished = true;
                        Console.WriteLine("stand-in PID {0}: {1} finish {2}", mcu.pid, sub == 0x05 ? "bootloader" : "application", ok ? "acked" : "refused");
                    }
                    if (sub == 0x05)
                    {
                        return new byte[] { sub, (byte)(ok ? 0x00 : 0x04) };
                    }
                    return new byte[] { (byte)(ok ? sub : 0x00) };
            }
            return new byte[] { sub };
        }

        private static bool ChecksMatch(byte[] rng, byte[] packet, int pos)
        {
            byte[] check = new byte[] {
                (byte)((rng[0] + rng[1]) ^ rng[4]),
                (byte)((rng[1] + rng[2]) ^ rng[3]),
                (byte)((rng[4] + rng[3]) ^ rng[1]),
                (byte)((rng[3] + rng[4]) ^ rng[0]),
            };
            for (int i = 0; i < check.Length; i++)
            {
                if (packet[pos + i] != check[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void Write(Section section, byte[] packet)
        {
            int index = packet[1] | (packet[2] << 8);
            int length = packet[3] & 0x7F;
            if ((packet[3] & 0x80) == 0)
            {
                section.packetSize = length;
            }
            int offset = index * section.packetSize;
            if (length <= 60 && offset + length <= section.data.Length)
            {
                Array.Copy(packet, 4, section.data, offset, length);
            }
        }
    }
}
