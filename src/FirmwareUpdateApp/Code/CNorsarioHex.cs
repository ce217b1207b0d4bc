/*
 * Loads a firmware image from wanidef or from caller bytes and reads its header to compute the
 * expected length. The image is accepted only if the header pid matches the target pid with its
 * low four bits ignored, and a trailing 4-byte checksum matches. After any failed load,
 * hexfileData is null and hexfileSize is 0.
 */
using System;

using jalroRio;


namespace FirmwareUpdateApp
{
    class CNorsarioHex
    {
        public byte[] hexfileData;
        public int hexfileSize;
        public wanidef.dfu_file_head_t hexInfo;

        public CNorsarioHex()
        {
            hexfileData = null;
            hexfileSize = 0;
        }

        public bool getHexInfo(UInt32 pid)
        {
            hexInfo.getDfuHexFileHeadInfo(hexfileData);

            // The expected length is the header plus the four section sizes plus the 4-byte
            // checksum; bytes beyond it are not checked.
            hexfileSize = wanidef.HEX_HEAD_SIZE + (int)hexInfo.app_size + (int)hexInfo.table_size + (int)hexInfo.bl_size + (int)hexInfo.sd_size + 4;

            // Masking drops the low 4 bits of pid, so 0x1234567A and 0x12345671 both match a
            // hexPID of 0x12345670.
            if ( ((pid & 0xFFFFFFF0)== hexInfo.hexPID) && check_hexFile(hexfileData, hexfileSize))
            {
                return true;
            }

            clearHexInfo();
            return false;
        }

        public void clearHexInfo()
        {
            hexfileData = null;
            hexfileSize = 0;
        }

        /// <summary>
        /// The checksum is the sum of all bytes before the last four, plus the header bytes summed
        /// again, XORed with the sum of (index &amp; 0xFF) ^ byte over the same range. It is
        /// compared with the last four bytes, read by BitConverter in machine byte order. For
        /// example, byte 0x03 at index 1 adds 0x02 to the XOR sum. uint sums wrap modulo 2^32.
        /// </summary>
        public bool check_hexFile(byte[] hexdata, int fileSize)
        {
            if (hexdata == null || fileSize <= wanidef.HEX_HEAD_SIZE || fileSize > hexdata.Length)
            {
                return false;
            }

            uint total_check = 0;
            uint total_sum = 0;
            uint total_xor = 0;
            uint hex_check;

            for (int i = 0; i < (fileSize - 4); i++)
            {
                total_check += hexdata[i];
            }
            total_check &= 0xFFFFFFFF;

            int j = 0;
            for (j = 0; j < wanidef.HEX_HEAD_SIZE; j++)
            {
                total_sum += hexdata[j];
            }

            total_sum &= 0xFFFFFFFF;

            for (int k = 0; k < (fileSize - 4); k++)
            {
                total_xor = (uint) (((k & 0xFF) ^ hexdata[k]) & 0xFF) + total_xor;
            }
            total_xor &= 0xFFFFFFFF;

            total_check += total_sum;
            total_check &= 0xFFFFFFFF;
            total_check ^= total_xor;
            total_check &= 0xFFFFFFFF;

            hex_check = BitConverter.ToUInt32(hexdata, (fileSize - 4));

            return (total_check == hex_check);
        }

        public bool readHexFromRc(UInt32 pid)
        {
            clearHexInfo();

            hexfileData = wanidef.get_hexBinData(pid);
            hexfileSize = hexfileData.Length;

            return getHexInfo(pid);
        }

        /// <summary>
        /// Validates the caller's array in place and copies only the first hexfileSize bytes, so
        /// trailing data in pHexData is dropped.
        /// </summary>
        public bool readHexFromData(UInt32 pid, byte[] pHexData)
        {
            clearHexInfo();

            hexInfo.getDfuHexFileHeadInfo(pHexData);
            hexfileSize = wanidef.HEX_HEAD_SIZE + (int)hexInfo.app_size + (int)hexInfo.table_size + (int)hexInfo.bl_size + (int)hexInfo.sd_size + 4;
            if ( ((pid & 0xFFFFFFF0) == hexInfo.hexPID) && check_hexFile(pHexData, hexfileSize))
            {
                hexfileData = new byte[hexfileSize];
                Array.Copy(pHexData, 0, hexfileData, 0, hexfileSize);
                return true;
            }

            clearHexInfo();
            return false;
        }

        /// <summary>
        /// Parses only the header, with no pid or checksum check, and returns true when the data is
        /// longer than the header.
        /// </summary>
        public bool loadHexFileInfo(UInt32 pid, ref wanidef.dfu_file_head_t info)
        {
            byte[] headInf;

            headInf = wanidef.get_hexBinData(pid & 0xFFFFFFF0);
            if(headInf.Length > wanidef.HEX_HEAD_SIZE)
            {
                info.getDfuHexFileHeadInfo(headInf);
                return true;
            }

            return false;
        }
    }
}
