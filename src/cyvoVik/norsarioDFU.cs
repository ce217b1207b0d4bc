/*
 * Runs a firmware update of a device over a transport the caller supplies. It parses an update
 * text into application, table, softdevice and bootloader images, then walks the device through a
 * step machine of command packets and replies. dfu_Start or wirelessdfu_Start loads the file and
 * calls dfuStart, which sends the first packet through tx_Process. After that, tx_Process picks
 * each packet from dfu_step, while rx_Process takes each reply from the caller, checks the echoed
 * nonce, advances dfu_step and flash_update_step, and calls tx_Process again. The caller must tick
 * timer_handler so a packet is resent when no reply moves the machine on, and must attach handlers
 * to all three delegate events before starting.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

using jalroRio;

namespace cyvoVik
{
    public class norsarioDFU
    {

        /// <summary>
        /// Set while tx_Process builds and sends a packet. timer_handler, dfuStart and the end of
        /// rx_Process call tx_Process only when it is false, so one send is never started from
        /// inside another.
        /// </summary>
        bool tx_Process_flag;

        /// <summary>
        /// Path and raw text of the file last accepted by load_hexfile; dfu_Stop blanks both.
        /// </summary>
        public string hexfilename;
        public string hexfile;
        /// <summary>
        /// Product id from the '$' header line, stored as parsed. wirelessdfu_Start compares it
        /// with the masked caller PID to detect a session already running, and the BANK reply
        /// handler compares it with the device PID with the low four bits cleared on both sides.
        /// </summary>
        public uint hexPID;
        /// <summary>
        /// Flash page size from header field 1. It sets the page index in the page-clear packet,
        /// and for dfu_type 1 it is the size of the first page that is held back and sent last.
        /// </summary>
        public ushort pagesize;
        /// <summary>
        /// Segment descriptors parsed as hex from header fields 2 to 5: start address in device
        /// flash, byte length, expected CRC and version. The table, softdevice and bootloader
        /// groups use the same order in fields 6 to 9, 10 to 13 and 14 to 17.
        /// </summary>
        public uint app_start;
        public uint app_size;
        public uint app_crc;
        public uint app_version;

        public uint table_start;
        public uint table_size;
        public uint table_crc;
        public uint table_version;

        public uint sd_start;
        public uint sd_size;
        public uint sd_crc;
        public uint sd_version;

        public uint bl_start;
        public uint bl_size;
        public uint bl_crc;
        public uint bl_version;

        /// <summary>
        /// Application image followed directly by the table image, app_size + table_size bytes
        /// prefilled with 0xFF, so table bytes sit at offset app_size. boothexData holds the
        /// softdevice followed by the bootloader in the same way, with bootloader bytes at offset
        /// sd_size, and is allocated only when one of those two sizes is non-zero.
        /// </summary>
        public byte[] apphexData;
        public byte[] boothexData;

        /// <summary>
        /// Eleven bytes from header field 18, sent unchanged in the HEX_INFO packet. A shorter
        /// field fills only the leading bytes and leaves the rest as they were.
        /// </summary>
        public byte[] aesKeys = new byte[11];

        /// <summary>
        /// Mode given by the caller. A value of 1 holds back the first page of the app or
        /// bootloader and writes it last. After a softdevice or bootloader pass, values above 2
        /// make the session restart itself.
        /// </summary>
        private int dfu_type;

        /// <summary>
        /// Holds the last reply, at most 64 bytes. Byte 0 is the ACK command and byte 1 the command
        /// being acknowledged. For most replies bytes 2 to 6 carry the nonce, and later bytes carry
        /// the reply fields.
        /// </summary>
        private byte[] DfuRevceiveBuffer = new byte[64];
        /// <summary>
        /// Five address bytes sent in every BANK packet; only wirelessdfu_Start sets them.
        /// </summary>
        private byte[] wirelessAddress = new byte[5];
        /// <summary>
        /// Eight bytes taken from the BANK reply; only the first five are copied into later
        /// packets.
        /// </summary>
        private byte[] dfu_mac = new byte[8];
        /// <summary>
        /// Five random bytes drawn on each start and sent in the OPEN packet; dfu_rng_cmp expects
        /// every later checked reply to echo them in bytes 2 to 6.
        /// </summary>
        private byte[] dfu_rng = new byte[5];
        /// <summary>
        /// Bit set chosen on the OPEN reply. 1 means the softdevice must be written and 2 the
        /// bootloader. 4 is used only when neither is set and means an app-only pass. For example,
        /// a file whose softdevice and bootloader versions both differ from the device's gives 3.
        /// </summary>
        private byte hexfileType = 0x00;

        /// <summary>
        /// Current protocol step. tx_Process sends its packet and rx_Process moves it on only after
        /// a matching reply, so a lost or mismatched reply leaves it unchanged and the retransmit
        /// timer sends it again.
        /// </summary>
        private dfu_step_t dfu_step = dfu_step_t.DFU_NONE;
        /// <summary>
        /// dfu_startflag gates both tx_Process and rx_Process. dfu_doneflag is raised when the
        /// closing packet of an app-only pass is sent. dfu_waitforAppStartFlag is raised when a
        /// softdevice or bootloader pass closes with dfu_type 2 or below.
        /// </summary>
        private bool dfu_startflag = false;
        private bool dfu_doneflag = false;
        private bool dfu_waitforAppStartFlag = false;

        /// <summary>
        /// Versions the device reports. The bootloader version comes from the BANK reply, and the
        /// softdevice and app versions from the OPEN reply. They are compared with the file's
        /// versions to decide what gets written.
        /// </summary>
        struct fw_versions_t
        {
            public uint appVersion;
            public uint tableVersion;
            public uint sdVersion;
            public uint blVersion;
        };
        private fw_versions_t old_version;
        /// <summary>
        /// Image segment being streamed while dfu_step is DFU_HEXFILE_SAVE. NONE makes
        /// pelbenix_senddfu_hexsave choose the first segment on its next call.
        /// </summary>
        private flash_update_step_t flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_NONE;
        /// <summary>
        /// False until the device acknowledges the head packet of the current segment with the same
        /// page start. While it is false, every send repeats the head instead of sending data.
        /// </summary>
        private bool flash_update_headFlag;
        /// <summary>
        /// Device address of the first streamed byte of the segment. The USB variants start one
        /// page in, at app_start + pagesize or bl_start + pagesize, and the first-page steps reset
        /// it to the segment start.
        /// </summary>
        private uint flash_update_pageStart = 0;
        /// <summary>
        /// Payload bytes per data packet, replaced by packet_size on each start. Only its low byte
        /// goes into the head packet and packet sizes are cast to a byte, so values up to 255 pass
        /// through unchanged.
        /// </summary>
        private UInt32 flash_update_bagMaxSize = 28;
        /// <summary>
        /// Number of the next data packet within the current segment. It counts from 0 and is sent
        /// little-endian in packet bytes 1 and 2.
        /// </summary>
        private UInt16 flash_update_bagIndex;
        /// <summary>
        /// Payload length of the data packet last sent; the data reply must echo it in byte 9.
        /// </summary>
        private byte flash_update_bagsize;

        /// <summary>
        /// Progress bar state: bar_max is the expected number of data packets and bar_index the
        /// number acknowledged so far.
        /// </summary>
        public int bar_max;
        public int bar_index;

        /// <summary>
        /// readInfoTimer_flag enables timer_handler. reTxProcessTimerCnt counts ticks since the
        /// last send. dfuTimeOutCnt grows by 1000 per tick and is zeroed by dfu_rng_cmp on any
        /// nonce-checked reply.
        /// </summary>
        bool readInfoTimer_flag;
        int reTxProcessTimerCnt;
        int dfuTimeOutCnt;

        /// <summary>
        /// Arms tick counting with both counters at zero; dfuStart calls it after the first packet
        /// has gone out.
        /// </summary>
        void reTxProcessTimer_Start()
        {
            readInfoTimer_flag = true;
            reTxProcessTimerCnt = 0;
            dfuTimeOutCnt = 0;
        }
        /// <summary>
        /// Called by tx_Process on every send, so a resend happens only after five ticks in which
        /// nothing was sent.
        /// </summary>
        void reTxProcessTimer_Reset()
        {
            reTxProcessTimerCnt = 0;
        }

        /// <summary>
        /// Disarms tick counting. dfu_Stop calls it first, so timer_handler cannot resend while the
        /// session is being torn down.
        /// </summary>
        public void reTxProcessTimer_Stop()
        {
            dfuTimeOutCnt = 0;
            reTxProcessTimerCnt = 0;
            readInfoTimer_flag = false;
        }

        /// <summary>
        /// False until a BL_SETTING reply is accepted. While it is false, the OPEN reply treats the
        /// device's softdevice and bootloader versions as 0, so each segment with data and a
        /// non-zero file version is written. dfu_Stop does not clear it.
        /// </summary>
        bool firstlyUpdateFlag;
        /// <summary>
        /// The caller calls this periodically. Example: after a send the count is 0, and ticks
        /// raise it to 1, 2, 3 and 4. The fifth tick reaches 5, zeroes it and resends the packet
        /// for the current dfu_step unless a send is already in progress. dfuTimeOutCnt is set back
        /// to 0 once it passes 30000, which is the 31st tick after its last reset.
        /// </summary>
        public void timer_handler()
        {

            if (readInfoTimer_flag)
            {
                reTxProcessTimerCnt++;
                if (reTxProcessTimerCnt >= 5)
                {
                    reTxProcessTimerCnt = 0;
                    if (!tx_Process_flag)
                    {
                        tx_Process();
                    }            
                }
                dfuTimeOutCnt += 1000;
                if (dfuTimeOutCnt > 30000)
                {
                    dfuTimeOutCnt = 0;
                }
            }
        }

        /// <summary>
        /// Reads two characters per byte as hex. An odd final character is ignored, and a non-hex
        /// pair throws FormatException. Example: "0AFF" gives {0x0A, 0xFF}.
        /// </summary>
        public byte[] hexStringToBytes(string hexString)
        {
            byte[] data = new byte[hexString.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = byte.Parse(hexString.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return data;
        }

        /// <summary>
        /// Expects fileStr to be the content, then '%', then a 32-character digest. The file name,
        /// without directories or extension, is prefixed to the content and passed with a fixed key
        /// string to wanisharetoall.get_md5, and the result is compared with the digest. Empty
        /// input returns false, and any exception thrown on the way is swallowed, which also
        /// returns false.
        /// </summary>
        public bool check_fileMD5(string filepath, string fileStr)
        {
            bool retdata = false;

            // Strips directories written with either backslash or slash, then drops everything
            // from the last dot.
            string filename = filepath.Substring(filepath.LastIndexOf('\\') + 1);
            filename = filename.Substring(filename.LastIndexOf('/') + 1);
            filename = filename.Remove(filename.LastIndexOf('.'));
            if (fileStr == "")
            {
                return false;
            }

            string md5str = "";
            try
            {
                // Takes the 32 characters after the last '%' and cuts fileStr at that '%', so the
                // digest is checked against the content before it only.
                md5str = fileStr.Substring(fileStr.LastIndexOf('%') + 1, 32);
                fileStr = fileStr.Remove(fileStr.LastIndexOf('%'));

                if (wanisharetoall.get_md5(filename + fileStr, "MD5_KEY_PLACEHOLDER") == md5str)
                {
                    retdata = true;
                }
            }
            catch
            {

            }

            return retdata;
        }

        /// <summary>
        /// Accepts a file only when its bare name, extension included, is exactly 32 characters
        /// long. Characters 16 to 23 must equal the PID, with its low four bits cleared, as eight
        /// uppercase hex digits, and wanisharetoall.check_hexFileMD5 must also accept the path and
        /// text. Example: PID 0x1234ABCD becomes 0x1234ABC0, so that part of the name must read
        /// "1234ABC0".
        /// </summary>
        private bool check_updatefilesname(uint PID, string filefullname, string hex)
        {
            bool retdata = false;
            uint PIDnew = PID & 0xFFFFFFF0;
            string filename = filefullname.Substring(filefullname.LastIndexOf('\\') + 1);
            filename = filename.Substring(filename.LastIndexOf('/') + 1);

            if (filename.Length != 32)
            {
                return false;
            }

            string pidString = PIDnew.ToString("X8");

            if (filename.Substring(16, 8) == pidString)
            {
                if (wanisharetoall.check_hexFileMD5(filefullname, hex))
                {
                    retdata = true;
                }
            }

            return retdata;
        }

        /// <summary>
        /// Parses the update text line by line, with the first character choosing the record type:
        /// '$' header, '#' app image or '&amp;' boot image; other lines are skipped. PID 0xFFFFFFF0
        /// is a wildcard, and the name check then runs against the PID found in the header instead
        /// of up front. Fields are assigned as they are parsed, so a call that returns false can
        /// leave earlier values in place.
        /// </summary>
        public bool load_hexfile(uint PID,string filefullname, string hex)
        {
            if (PID == 0xFFFFFFF0 || check_updatefilesname(PID, filefullname, hex))
            {
                string[] lines;
                System.Byte[] lineBytes;
                hexfile = hex;
                hexfilename = filefullname;

                // Carriage returns are removed, so CRLF and LF files split into the same lines.
                lines = hex.Replace("\r", "").Split('\n');

                foreach (string line in lines)
                {
                    if (line.Substring(0,1) == "$")
                    {
                        app_size = 0;
                        table_size = 0;
                        string[] infodata = line.Split(';');

                        // Field 0 starts with the '$' marker, which is dropped before hex parsing.
                        // Fields 1 to 18 are read by fixed position, so a header with fewer than
                        // 19 fields throws IndexOutOfRangeException.
                        hexPID = UInt32.Parse(infodata[0].Substring(1), System.Globalization.NumberStyles.HexNumber);

                        // In wildcard mode the file name must match the PID taken from the header.
                        // Otherwise the header PID must equal PID exactly, and because both start
                        // methods pass a masked PID, a header PID with any of its low four bits
                        // set is refused on those paths.
                        if (PID == 0xFFFFFFF0)
                        {
                            if (!check_updatefilesname(hexPID, filefullname, hex))
                            {
                                return false;
                            }
                        }
                        else if (hexPID != PID)
                        {
                            return false;
                        }

                        pagesize = UInt16.Parse(infodata[1], System.Globalization.NumberStyles.HexNumber);

                        app_start = UInt32.Parse(infodata[2], System.Globalization.NumberStyles.HexNumber);
                        app_size = UInt32.Parse(infodata[3], System.Globalization.NumberStyles.HexNumber);
                        app_crc = UInt32.Parse(infodata[4], System.Globalization.NumberStyles.HexNumber);
                        app_version = UInt32.Parse(infodata[5], System.Globalization.NumberStyles.HexNumber);

                        table_start = UInt32.Parse(infodata[6], System.Globalization.NumberStyles.HexNumber);
                        table_size = UInt32.Parse(infodata[7], System.Globalization.NumberStyles.HexNumber);
                        table_crc = UInt32.Parse(infodata[8], System.Globalization.NumberStyles.HexNumber);
                        table_version = UInt32.Parse(infodata[9], System.Globalization.NumberStyles.HexNumber);

                        sd_start = UInt32.Parse(infodata[10], System.Globalization.NumberStyles.HexNumber);
                        sd_size = UInt32.Parse(infodata[11], System.Globalization.NumberStyles.HexNumber);
                        sd_crc = UInt32.Parse(infodata[12], System.Globalization.NumberStyles.HexNumber);
                        sd_version = UInt32.Parse(infodata[13], System.Globalization.NumberStyles.HexNumber);

                        bl_start = UInt32.Parse(infodata[14], System.Globalization.NumberStyles.HexNumber);
                        bl_size = UInt32.Parse(infodata[15], System.Globalization.NumberStyles.HexNumber);
                        bl_crc = UInt32.Parse(infodata[16], System.Globalization.NumberStyles.HexNumber);
                        bl_version = UInt32.Parse(infodata[17], System.Globalization.NumberStyles.HexNumber);

                        lineBytes = hexStringToBytes(infodata[18]);

                        if (lineBytes.Length > aesKeys.Length)
                        {
                            return false;
                        }
                        Array.Copy(lineBytes, aesKeys, lineBytes.Length);

                        // Bytes that no image line covers stay 0xFF. Example: app_size 0x100 and
                        // table_size 0x40 give a 0x140-byte buffer with the table starting at
                        // offset 0x100.
                        apphexData = new byte[app_size + table_size];
                        for (int i = 0; i < apphexData.Length; i ++)
                        {
                            apphexData[i] = 0xff;
                        }
                        if (sd_size > 0 || bl_size > 0)
                        {
                            boothexData = new byte[sd_size + bl_size];
                            for (int i = 0; i < boothexData.Length; i++)
                            {
                                boothexData[i] = 0xff;
                            }
                        }
                    }
                    else if (line.Substring(0, 1) == "#")
                    {
                        // Each '#' line is copied from offset 0, so a later line overwrites an
                        // earlier one instead of appending to it. A header must come first to
                        // allocate the buffer.
                        lineBytes = hexStringToBytes(line.Substring(1));
                        if (apphexData == null || lineBytes.Length > apphexData.Length)
                        {
                            return false;
                        }
                        Array.Copy(lineBytes, 0, apphexData, 0, lineBytes.Length);
                    }
                    else if (line.Substring(0, 1) == "&")
                    {
                        // Same rule for '&' lines, which need a header with a non-zero softdevice
                        // or bootloader size.
                        lineBytes = hexStringToBytes(line.Substring(1));
                        if (boothexData == null || lineBytes.Length > boothexData.Length)
                        {
                            return false;
                        }
                        Array.Copy(lineBytes, 0, boothexData, 0, lineBytes.Length);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets any running session, clears the low four bits of PID and loads the file. If the
        /// file is accepted, it draws a new five-byte nonce, stores the mode and packet size, and
        /// starts the step machine at DFU_READY. On rejection it raises DFU_HEXERROR_EVENT with the
        /// previous session's dfu_type, because the new one is stored only on success.
        /// </summary>
        public bool dfu_Start(uint PID, string filename, string filedata, UInt32 packet_size, int dfuType)
        {
            dfu_Stop();
            PID = PID & 0xFFFFFFF0;

            if (load_hexfile(PID, filename, filedata))
            {
                System.Random random = new System.Random();

                for (int i = 0; i < 5; i++)
                {
                    dfu_rng[i] = (byte)(random.Next(0, 255) & 0xff);
                }
                dfu_type = dfuType;
                flash_update_bagMaxSize = packet_size;

                dfuStart();
                return true;
            }
            else
            {
                dfu_event((int)EVENTCODE.DFU_HEXERROR_EVENT, dfu_type, "0");
                return false;
            }
        }

        /// <summary>
        /// Unlike dfu_Start, it does not call dfu_Stop first. While a session is running and hexPID
        /// equals the masked PID, the call returns true and changes nothing. The five address bytes
        /// are copied before loading, so they are kept even when the file is rejected, and a
        /// dfu_address shorter than five bytes makes Array.Copy throw.
        /// </summary>
        public bool wirelessdfu_Start(uint PID, string filename, string filedata, UInt32 packet_size, int dfuType, byte[] dfu_address)
        {
            System.Console.WriteLine("wirelessdfu_Start");

            PID = PID & 0xFFFFFFF0;
            if (dfu_startflag && PID == hexPID)
            {
                return true;
            }
            Array.Copy(dfu_address, wirelessAddress, 5);

            if (load_hexfile(PID, filename, filedata))
            {
                System.Random random = new System.Random();

                for (int i = 0; i < 5; i++)
                {
                    dfu_rng[i] = (byte)(random.Next(0, 255) & 0xff);
                }
                dfu_type = dfuType;
                flash_update_bagMaxSize = packet_size;

                dfuStart();
                System.Console.WriteLine("wirelessdfu_Start Start");
                return true;
            }
            else
            {
                System.Console.WriteLine("wirelessdfu_Start DFU_HEXERROR_EVENT");
                dfu_event((int)EVENTCODE.DFU_HEXERROR_EVENT, dfu_type, "0");
                return false;
            }
        }

        /// <summary>
        /// Puts the machine back at DFU_READY with the segment choice reset and the completion
        /// flags cleared. The loaded images, nonce and device versions are kept, which is why the
        /// CLOSE handler can reuse it to begin a second pass. It sends the BANK packet at once and
        /// arms the timer afterwards, so both counters start from zero.
        /// </summary>
        public void dfuStart()
        {
            flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_NONE;
            dfu_step = dfu_step_t.DFU_READY;
            dfu_startflag = true;
            dfu_doneflag = false;
            dfu_waitforAppStartFlag = false;

            if (!tx_Process_flag)
            {
                tx_Process();
            }
            else
            {
                System.Console.WriteLine("tx_Process_flag error");
            }
            reTxProcessTimer_Start();           
        }

        /// <summary>
        /// Clears the step state and drops the file text and both image buffers. tx_Process_flag is
        /// cleared last, after a 5 ms sleep on the calling thread; dfuStart sends immediately only
        /// when that flag is false. hexfileType, old_version, firstlyUpdateFlag and
        /// dfu_waitforAppStartFlag keep their values.
        /// </summary>
        public void dfu_Stop()
        {
            reTxProcessTimer_Stop();
            flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_NONE;
            dfu_step = dfu_step_t.DFU_NONE;
            dfu_startflag = false;
            dfu_doneflag = false;
            hexfilename = "";
            hexfile = "";
            apphexData = null;
            boothexData = null;
            Thread.Sleep(5);
            tx_Process_flag = false;
        }

        /// <summary>
        /// Passes the packet to the norsarioDfu_SendData handler. A false return is only logged,
        /// and the retransmit timer is what sends the step again.
        /// </summary>
        private void norsarioDfu_Send(byte[] data)
        {
            if (!norsarioDfu_SendData(data))
            {
                System.Console.WriteLine("DFU_SEND_TX_ERROR_EVENT");
            }
        }

        /// <summary>
        /// BANK packet, 7 bytes: command, dfu_type, then the five address bytes. It carries no
        /// nonce, and its reply is handled without dfu_rng_cmp.
        /// </summary>
        private void pelbenix_senddfu_bank()
        {
            byte[] senddata;
            senddata = new byte[7] { (byte)wanidfu_cmd_t.WANIDFU_BANK_CMD, (byte)dfu_type, wirelessAddress[0], wirelessAddress[1], wirelessAddress[2], wirelessAddress[3], wirelessAddress[4] };
            norsarioDfu_Send(senddata);
        }

        /// <summary>
        /// OPEN packet, 11 bytes: command, the first five bytes of dfu_mac, then the five nonce
        /// bytes that every later checked reply must echo.
        /// </summary>
        private void pelbenix_senddfu_open()
        {
            byte[] senddata;
            senddata = new byte[11] { (byte)wanidfu_cmd_t.WANIDFU_OPEN_CMD, dfu_mac[0], dfu_mac[1], dfu_mac[2], dfu_mac[3], dfu_mac[4], dfu_rng[0], dfu_rng[1], dfu_rng[2], dfu_rng[3], dfu_rng[4] };
            norsarioDfu_Send(senddata);
        }

        /// <summary>
        /// Page-clear packet: command, five mac bytes, a 16-bit little-endian page index, then
        /// bytes 1 and 0. The index is app_start / pagesize, plus one for dfu_type 1. Example:
        /// app_start 0x1C000 with pagesize 0x1000 gives 0x1C, or 0x1D for dfu_type 1, sent as 0x1D,
        /// 0x00.
        /// </summary>
        private void pelbenix_senddfu_clearFisrtpage()
        {
            byte[] data = new byte[10];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASHPAGE_CLR;
            Array.Copy(dfu_mac, 0, data, 1, 5);

            uint pageIndex = app_start / pagesize;
            if (dfu_type == 1)
            {
                pageIndex = pageIndex + 1;
            }
            data[6] = (byte)(pageIndex & 0xff);
            data[7] = (byte)(pageIndex >> 8 & 0xff);
            data[8] = 1;
            data[9] = 0;
            norsarioDfu_Send(data);
        }


        /// <summary>
        /// HEX_INFO packet, 17 bytes: command, five mac bytes and the eleven key bytes taken from
        /// the header.
        /// </summary>
        private void pelbenix_senddfu_hexinfo()
        {
            byte[] data = new byte[17];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_HEX_INFO;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            Array.Copy(aesKeys, 0, data, 6, 11);
            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Head packet that opens a segment. It holds the command and five mac bytes, then
        /// flash_update_pageStart little-endian in bytes 6 to 9. Byte 10 is a flag, 0 for the
        /// softdevice and 1 otherwise, and byte 11 is the low byte of the packet size. The segment
        /// base address goes in bytes 12 to 15: table_start, bl_start or sd_start for those three
        /// steps, and app_start for any other step.
        /// </summary>
        private void pelbenix_senddfu_savehead()
        {
            byte[] data = new byte[16];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASHHEAD_WRITE;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(flash_update_pageStart & 0xff);
            data[7] = (byte)(flash_update_pageStart >> 8 & 0xff);
            data[8] = (byte)(flash_update_pageStart >> 16 & 0xff);
            data[9] = (byte)(flash_update_pageStart >> 24 & 0xff);
            data[11] = (byte)(flash_update_bagMaxSize & 0xff);
            data[10] = 1;
            if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_TABLE)
            {
                data[12] = (byte)(table_start & 0xff);
                data[13] = (byte)(table_start >> 8 & 0xff);
                data[14] = (byte)(table_start >> 16 & 0xff);
                data[15] = (byte)(table_start >> 24 & 0xff);
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_BOOTLOADER)
            {
                data[12] = (byte)(bl_start & 0xff);
                data[13] = (byte)(bl_start >> 8 & 0xff);
                data[14] = (byte)(bl_start >> 16 & 0xff);
                data[15] = (byte)(bl_start >> 24 & 0xff);
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE)
            {
                data[10] = 0;
                data[12] = (byte)(sd_start & 0xff);
                data[13] = (byte)(sd_start >> 8 & 0xff);
                data[14] = (byte)(sd_start >> 16 & 0xff);
                data[15] = (byte)(sd_start >> 24 & 0xff);
            }
            else
            {
                data[12] = (byte)(app_start & 0xff);
                data[13] = (byte)(app_start >> 8 & 0xff);
                data[14] = (byte)(app_start >> 16 & 0xff);
                data[15] = (byte)(app_start >> 24 & 0xff);
            }
            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Data packet: the command with endMsk OR'd in, so the last packet of a segment starts
        /// with 0x88, then the 16-bit packet index, the payload length and size image bytes.
        /// startaddress is an offset within the segment, so the bootloader steps add sd_size and
        /// the table step adds app_size to reach their place in the shared buffers. Unlike the
        /// other packets it carries no mac bytes.
        /// </summary>
        private void pelbenix_senddfu_savedata(uint startaddress, uint size, byte endMsk)
        {
            byte[] data = new byte[size + 4];
            data[0] = (byte)((int)wanidfu_cmd_t.WANIDFU_FLASHDATA_WRITE | endMsk);
            data[1] = (byte)(flash_update_bagIndex & 0xff);
            data[2] = (byte)(flash_update_bagIndex >> 8 & 0xff);
            data[3] = (byte)size;
            if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE)
            {
                Array.Copy(boothexData, startaddress, data, 4, size);
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_BOOTLOADER)
            {
                Array.Copy(boothexData, startaddress + sd_size, data, 4, size);
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLFIRSTPAGE || flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLOTHER)
            {
                Array.Copy(boothexData, startaddress + sd_size, data, 4, size);
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_TABLE)
            {
                Array.Copy(apphexData, startaddress + app_size, data, 4, size);
            }
            else
            {
                Array.Copy(apphexData, startaddress, data, 4, size);
            }
            norsarioDfu_Send(data);
        }

        private void pelbenix_senddfu_hexsave()
        {
            // With no segment chosen, picks the first one. That is the bootloader if bit 2 of
            // hexfileType is set, otherwise the softdevice if bit 1 is set, otherwise the table
            // when present with a version different from old_version, otherwise the app. For
            // dfu_type 1 the app and bootloader start one page in, and their first page follows
            // later as its own segment.
            if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_NONE)
            {
                if ((hexfileType & 0x03) > 0)
                {
                    if ((hexfileType & 0x02) > 0)
                    {
                        if (dfu_type == 1)
                        {
                            flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_USBBLOTHER;
                            flash_update_pageStart = bl_start + pagesize;
                        }
                        else
                        {
                            flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_BOOTLOADER;
                            flash_update_pageStart = bl_start;
                        }
                    }
                    else
                    {
                        flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE;
                        flash_update_pageStart = sd_start;
                    }
                }
                else if (table_size > 0 && old_version.tableVersion != table_version)
                {
                    flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_TABLE;
                    flash_update_pageStart = table_start;
                }
                else if(app_size > 0)
                {
                    if(dfu_type == 1)
                    {
                        flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_USBAPPOTHER;
                        flash_update_pageStart = app_start + pagesize;
                    }
                    else
                    {
                        flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_APP;
                        flash_update_pageStart = app_start;
                    }
                }

                flash_update_headFlag = false;
            }

            // Until the head is acknowledged, every call, timer resends included, repeats the head
            // packet and keeps bagIndex at 0.
            if (!flash_update_headFlag)
            {
                pelbenix_senddfu_savehead();
                flash_update_bagIndex = 0;
                return;
            }

            // Sets the base address, end address and byte count of the segment. The USB 'other'
            // steps keep the segment start as base but send one page less, and the first-page
            // steps cover exactly one page, so the buffer offset computed below begins at pagesize
            // for the 'other' steps.
            uint startAddress = 0;
            uint endAddress = 0;
            uint totalsize = 0;
            if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE)
            {
                startAddress = sd_start;
                endAddress = sd_start + sd_size;
                totalsize = sd_size;
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_BOOTLOADER)
            {
                startAddress = bl_start;
                endAddress = bl_start + bl_size;
                totalsize = bl_size;
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_TABLE)
            {
                startAddress = table_start;
                endAddress = table_start + table_size;
                totalsize = table_size;
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_APP)
            {
                startAddress = app_start;
                endAddress = app_start + app_size;
                totalsize = app_size;
            }
            else if(flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBAPPOTHER)
            {
                startAddress = app_start;
                endAddress = app_start + app_size;
                totalsize = app_size - pagesize;
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBAPPFIRSTPAGE)
            {
                startAddress = app_start;
                endAddress = app_start + pagesize;
                totalsize = pagesize;
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLOTHER)
            {
                startAddress = bl_start;
                endAddress = bl_start + bl_size;
                totalsize = bl_size - pagesize;
            }
            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLFIRSTPAGE)
            {
                startAddress = bl_start;
                endAddress = bl_start + pagesize;
                totalsize = pagesize;
            }
            // Example for the app step with app_start 0x1000, app_size 100 and packet size 28:
            // indexes 0 to 3 give addresses 0x1000, 0x101C, 0x1038 and 0x1054 and sizes 28, 28, 28
            // and 16. At index 3, 0x1054 + 16 = 0x1064 reaches the end, so that packet carries
            // 0x80.
            uint freaddr = flash_update_pageStart + flash_update_bagIndex * flash_update_bagMaxSize;
            uint bagsize = totalsize - flash_update_bagIndex * flash_update_bagMaxSize;
            if (bagsize > flash_update_bagMaxSize)
            {
                bagsize = flash_update_bagMaxSize;
            }
            flash_update_bagsize = (byte)(bagsize & 0xff);

            // A freaddr past endAddress sends nothing. The buffer offset is freaddr minus the
            // segment base; with USB app 'other' and pagesize 0x1000, the first packet reads from
            // offset 0x1000.
            if (freaddr <= endAddress)
            {
                UInt32 arrayIndex = freaddr - startAddress;
                byte endMs = 0x00;
                if (freaddr + bagsize >= endAddress)
                {
                    endMs = 0x80;
                }
                pelbenix_senddfu_savedata(arrayIndex, flash_update_bagsize, endMs);
            }
        }
        
        /// <summary>
        /// CRC check packet, 18 bytes: command, five mac bytes, then app_start, app_size and
        /// app_crc, each little-endian. Only a reply whose bytes 7 to 10 equal app_crc moves the
        /// step on; otherwise the timer resends this check.
        /// </summary>
        private void pelbenix_senddfu_appCrcCheck()
        {
            byte[] data = new byte[18];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_APPCRCCHECK;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(app_start & 0xff);
            data[7] = (byte)(app_start >> 8  & 0xff);
            data[8] = (byte)(app_start >> 16 & 0xff);
            data[9] = (byte)(app_start >> 24 & 0xff);

            data[10] = (byte)(app_size & 0xff);
            data[11] = (byte)(app_size >> 8 & 0xff);
            data[12] = (byte)(app_size >> 16 & 0xff);
            data[13] = (byte)(app_size >> 24 & 0xff);

            data[14] = (byte)(app_crc & 0xff);
            data[15] = (byte)(app_crc >> 8 & 0xff);
            data[16] = (byte)(app_crc >> 16 & 0xff);
            data[17] = (byte)(app_crc >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Same layout as the app check, filled with the table start, size and CRC.
        /// </summary>
        private void pelbenix_senddfu_tableCrcCheck()
        {
            byte[] data = new byte[18];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_TABLECRCCHECK;
            Array.Copy(dfu_mac, 0, data, 1, 5);

            data[6] = (byte)(table_start & 0xff);
            data[7] = (byte)(table_start >> 8 & 0xff);
            data[8] = (byte)(table_start >> 16 & 0xff);
            data[9] = (byte)(table_start >> 24 & 0xff);
            data[10] = (byte)(table_size & 0xff);
            data[11] = (byte)(table_size >> 8 & 0xff);
            data[12] = (byte)(table_size >> 16 & 0xff);
            data[13] = (byte)(table_size >> 24 & 0xff);

            data[14] = (byte)(table_crc & 0xff);
            data[15] = (byte)(table_crc >> 8 & 0xff);
            data[16] = (byte)(table_crc >> 16 & 0xff);
            data[17] = (byte)(table_crc >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Same layout as the app check, filled with the softdevice start, size and CRC.
        /// </summary>
        private void pelbenix_senddfu_sdCrcCheck()
        {
            byte[] data = new byte[18];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_SDRCCHECK;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(sd_start & 0xff);
            data[7] = (byte)(sd_start >> 8 & 0xff);
            data[8] = (byte)(sd_start >> 16 & 0xff);
            data[9] = (byte)(sd_start >> 24 & 0xff);

            data[10] = (byte)(sd_size & 0xff);
            data[11] = (byte)(sd_size >> 8 & 0xff);
            data[12] = (byte)(sd_size >> 16 & 0xff);
            data[13] = (byte)(sd_size >> 24 & 0xff);

            data[14] = (byte)(sd_crc & 0xff);
            data[15] = (byte)(sd_crc >> 8 & 0xff);
            data[16] = (byte)(sd_crc >> 16 & 0xff);
            data[17] = (byte)(sd_crc >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Same layout as the app check, filled with the bootloader start, size and CRC.
        /// </summary>
        private void pelbenix_senddfu_blCrcCheck()
        {
            byte[] data = new byte[18];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_BLCRCCHECK;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(bl_start & 0xff);
            data[7] = (byte)(bl_start >> 8 & 0xff);
            data[8] = (byte)(bl_start >> 16 & 0xff);
            data[9] = (byte)(bl_start >> 24 & 0xff);

            data[10] = (byte)(bl_size & 0xff);
            data[11] = (byte)(bl_size >> 8 & 0xff);
            data[12] = (byte)(bl_size >> 16 & 0xff);
            data[13] = (byte)(bl_size >> 24 & 0xff);

            data[14] = (byte)(bl_crc & 0xff);
            data[15] = (byte)(bl_crc >> 8 & 0xff);
            data[16] = (byte)(bl_crc >> 16 & 0xff);
            data[17] = (byte)(bl_crc >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Softdevice settings packet, 10 bytes: command, five mac bytes and sd_version
        /// little-endian.
        /// </summary>
        private void pelbenix_senddfu_sdSet()
        {
            byte[] data = new byte[10];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_SD_SETTING;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(sd_version & 0xff);
            data[7] = (byte)(sd_version >> 8 & 0xff);
            data[8] = (byte)(sd_version >> 16 & 0xff);
            data[9] = (byte)(sd_version >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Bootloader settings packet with the same layout, carrying bl_version.
        /// </summary>
        private void pelbenix_senddfu_blSet()
        {
            byte[] data = new byte[10];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_BL_SETTING;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(bl_version & 0xff);
            data[7] = (byte)(bl_version >> 8 & 0xff);
            data[8] = (byte)(bl_version >> 16 & 0xff);
            data[9] = (byte)(bl_version >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// App settings packet, 14 bytes: command, five mac bytes, then app_version and
        /// table_version, each little-endian.
        /// </summary>
        private void pelbenix_senddfu_appSet()
        {
            byte[] data = new byte[14];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_FLASH_APP_SETTING;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = (byte)(app_version & 0xff);
            data[7] = (byte)(app_version >> 8 & 0xff);
            data[8] = (byte)(app_version >> 16 & 0xff);
            data[9] = (byte)(app_version >> 24 & 0xff);

            data[10] = (byte)(table_version & 0xff);
            data[11] = (byte)(table_version >> 8 & 0xff);
            data[12] = (byte)(table_version >> 16 & 0xff);
            data[13] = (byte)(table_version >> 24 & 0xff);

            norsarioDfu_Send(data);
        }

        /// <summary>
        /// CLOSE packet, 14 bytes: command and five mac bytes, with bytes 6 to 13 left at zero.
        /// </summary>
        private void pelbenix_senddfu_end()
        {
            byte[] data = new byte[14];
            data[0] = (byte)wanidfu_cmd_t.WANIDFU_CLOSE;
            Array.Copy(dfu_mac, 0, data, 1, 5);
            data[6] = 0;
            data[7] = 0;
            norsarioDfu_Send(data);
        }

        /// <summary>
        /// Reads four reply bytes from index as a little-endian value. Example: bytes 78 56 34 12
        /// at index 7 give 0x12345678. The reply handlers read echoed page starts and CRCs at index
        /// 7.
        /// </summary>
        private UInt32 get_uint32Data(UInt32 index)
        {
            return (uint)((DfuRevceiveBuffer[index] | (DfuRevceiveBuffer[index + 1] << 8) | (DfuRevceiveBuffer[index + 2] << 16) | (DfuRevceiveBuffer[index + 3] << 24)) & 0xffffffff);
        }

        /// <summary>
        /// Sends the one packet that matches dfu_step. Nothing is sent when no session is active or
        /// when the step has no case here (DFU_NONE, DFU_CODE_PROTECT, DFU_DONE_OUT, DFU_FAIL_OUT).
        /// Resetting the tick counter on every call means a resend happens only after five ticks
        /// with no send at all.
        /// </summary>
        public void tx_Process()
        {
            if (dfu_startflag == false)
            {
                return;
            }
            tx_Process_flag = true;
            reTxProcessTimer_Reset();
            switch (dfu_step)
            {
                case dfu_step_t.DFU_READY:
                    System.Console.WriteLine("dfu_step_t.DFU_READY");
                    pelbenix_senddfu_bank();
                    break;
                case dfu_step_t.DFU_START:
                    System.Console.WriteLine("dfu_step_t.DFU_START");
                    pelbenix_senddfu_open();
                    break;
                case dfu_step_t.DFU_FIRSTPAGECLR:
                    System.Console.WriteLine("dfu_step_t.DFU_FIRSTPAGECLR");
                    pelbenix_senddfu_clearFisrtpage();
                    break;
                case dfu_step_t.DFU_HEXFILE_INFO:
                    System.Console.WriteLine("dfu_step_t.DFU_HEXFILE_INFO");
                    pelbenix_senddfu_hexinfo();
                    break;
                case dfu_step_t.DFU_HEXFILE_SAVE:
                    pelbenix_senddfu_hexsave();
                    break;
                case dfu_step_t.DFU_TABLECRC_CHECK:
                    System.Console.WriteLine("dfu_step_t.DFU_TABLECRC_CHECK");
                    pelbenix_senddfu_tableCrcCheck();
                    break;
                case dfu_step_t.DFU_APPCRC_CHECK:
                    pelbenix_senddfu_appCrcCheck();
                    break;
                case dfu_step_t.DFU_SDCRC_CHECK:
                    pelbenix_senddfu_sdCrcCheck();
                    break;
                case dfu_step_t.DFU_BLCRC_CHECK:
                    pelbenix_senddfu_blCrcCheck();
                    break;
                case dfu_step_t.DFU_SETTING_SD:
                    pelbenix_senddfu_sdSet();
                    break;
                case dfu_step_t.DFU_SETTING_BL:
                    pelbenix_senddfu_blSet();
                    break;
                case dfu_step_t.DFU_SETTING_APP:
                    pelbenix_senddfu_appSet();
                    break;
                // The closing packet is resent like any other until its reply arrives. For an
                // app-only pass (hexfileType 4), sending it also marks the session finished.
                case dfu_step_t.DFU_DONE:
                    pelbenix_senddfu_end();
                    if((hexfileType & 4) == 4)
                    {
                        dfu_doneflag = true;
                    }
                    break;
                // DFU_FAIL sends no packet; each call raises DFU_FAIL_EVENT instead.
                case dfu_step_t.DFU_FAIL:
                    dfu_event((int)EVENTCODE.DFU_FAIL_EVENT, dfu_type, "DFU FAIL");
                    break;
            }
            tx_Process_flag = false;
        }

        /*
        WANIDFU_BANK_CMD	0	
        WANIDFU_OPEN_CMD	1	
        WANIDFU_FLASHREAD_CMD	2	
        WANIDFU_FLASHREAD_ACK	3	
        WANIDFU_FLASHREAD_ACKEND	4	
        WANIDFU_FLASHPAGE_CLR	5	
        WANIDFU_HEX_INFO	6	
        WANIDFU_FLASHHEAD_WRITE	7	
        WANIDFU_FLASHDATA_WRITE	8	
        WANIDFU_FLASH_APPCRCCHECK	9	
        WANIDFU_FLASH_TABLECRCCHECK	10	
        WANIDFU_FLASH_SDRCCHECK	11	
        WANIDFU_FLASH_BLCRCCHECK	12	
        WANIDFU_FLASH_SD_SETTING	13	
        WANIDFU_FLASH_BL_SETTING	14	
        WANIDFU_FLASH_APP_SETTING	15	
        WANIDFU_CLOSE	16	
        WANIDFU_ACK_CMD	17	
        WANIDFU_ERROR_CMD	18
        */

        public void rx_Process(byte[] ackdata)
        {
            // Takes one reply from the caller. The reply is copied in before the session check and
            // cut to 64 bytes, and a shorter reply leaves the tail of the previous one in place.
            // Only replies with ACK_CMD in byte 0 are handled, dispatched on the command in byte
            // 1. During a session every reply ends with a call to tx_Process, so the packet for a
            // new step goes out at once.
            Array.Copy(ackdata, DfuRevceiveBuffer, Math.Min(ackdata.Length, DfuRevceiveBuffer.Length));
            if (dfu_startflag == false)
            {
                return;
            }
            if (DfuRevceiveBuffer[0] == (byte)wanidfu_cmd_t.WANIDFU_ACK_CMD)
            {
                wanidfu_cmd_t cmd = (wanidfu_cmd_t)DfuRevceiveBuffer[1];
                if (cmd == wanidfu_cmd_t.WANIDFU_BANK_CMD)
                {
                    // BANK reply: bytes 2 to 9 become dfu_mac, bytes 10 to 13 are the device PID
                    // and bytes 14 to 17 its bootloader version. The step moves to DFU_START only
                    // when the PIDs match with the low four bits cleared and the
                    // delegateDfuStart_Event handler returns true; otherwise BANK is sent again.
                    // hexfileType is cleared, so the first OPEN reply after this one raises
                    // DFU_START_EVENT.
                    Array.Copy(DfuRevceiveBuffer, 2, dfu_mac, 0, 8);

                    UInt32 tempFwPid = (uint)((DfuRevceiveBuffer[10] | (DfuRevceiveBuffer[11] << 8) | (DfuRevceiveBuffer[12] << 16) | (DfuRevceiveBuffer[13] << 24)) & 0xffffffff);
                    old_version.blVersion = (uint)(DfuRevceiveBuffer[14] | (DfuRevceiveBuffer[15] << 8) | (DfuRevceiveBuffer[16] << 16) | (DfuRevceiveBuffer[17] << 24));

                    if ((tempFwPid & 0xFFFFFFF0) == (hexPID & 0xFFFFFFF0) && delegateDfuStart_Event(dfu_type, tempFwPid))
                    {
                        dfu_step = dfu_step_t.DFU_START;
                    }

                    hexfileType = 0;
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_OPEN_CMD)
                {//open 回复
                    // OPEN reply: after the nonce check, bytes 7 to 10 give the device's
                    // softdevice version and bytes 11 to 14 its app version, and the step goes
                    // straight to DFU_HEXFILE_INFO. The app version is reported through
                    // DFU_APPVERSION, as an empty string when it is 0 or 0xFFFFFFFF.
                    if (dfu_rng_cmp())
                    {
                        byte newHexfileType = 0;
                        dfu_step = dfu_step_t.DFU_HEXFILE_INFO;

                        old_version.sdVersion = (uint)(DfuRevceiveBuffer[7] | (DfuRevceiveBuffer[8] << 8) | (DfuRevceiveBuffer[9] << 16) | (DfuRevceiveBuffer[10] << 24));
                        old_version.appVersion = (uint)(DfuRevceiveBuffer[11] | (DfuRevceiveBuffer[12] << 8) | (DfuRevceiveBuffer[13] << 16) | (DfuRevceiveBuffer[14] << 24));
                        
                        string appVersionString = "";
                        if (old_version.appVersion > 0 && old_version.appVersion < UInt32.MaxValue)
                        {
                            appVersionString = wanisharetoall.get_versionString(old_version.appVersion);
                        }

                        dfu_event((int)EVENTCODE.DFU_APPVERSION, dfu_type, appVersionString);

                        // On a first pass the device's softdevice and bootloader versions are
                        // replaced by 0. Once a BL_SETTING reply has been seen, the real versions
                        // are compared and segments whose version matches are skipped.
                        if (firstlyUpdateFlag == false)
                        {
                            old_version.sdVersion = 0;
                            old_version.blVersion = 0;
                        }

                        // Example: with non-zero sd_size and bl_size and file versions that differ
                        // from the device's, the result is 1 + 2 = 3. The bootloader and then the
                        // softdevice are written, and the app waits for a later pass.
                        if (sd_size > 0 && old_version.sdVersion != sd_version)
                        {
                            newHexfileType += 1;
                        }
                        if (bl_size > 0 && old_version.blVersion != bl_version)
                        {
                            newHexfileType += 2;
                        }
                        string estr = "";
                        {
                            // With nothing to write for the boot image, the pass is app-only (4),
                            // the text is "1#" plus the app version, and the bar counts app and
                            // table packets. Otherwise the text is "2#" plus the bootloader
                            // version for either dfu_type, and the bar counts boot packets.
                            // Example: app_size 32768, table_size 0 and packet size 28 give a bar
                            // maximum of 1170.
                            if (newHexfileType == 0)
                            {
                                newHexfileType = 4;
                                estr = "1#" + wanisharetoall.get_versionString(app_version);
                                loadingBar_init((int)((app_size + table_size) / flash_update_bagMaxSize));
                            }
                            else
                            {
                                if (dfu_type == 1)
                                {
                                    estr = "2#" + wanisharetoall.get_versionString(bl_version);
                                }
                                else
                                {
                                    estr = "2#" + wanisharetoall.get_versionString(bl_version);
                                }
                                loadingBar_init((int)((sd_size + bl_size) / flash_update_bagMaxSize));
                            }
                        }
                        // The event text is estr, '#' and then the type, such as "2#" + bootloader
                        // version + "#3". It is raised only when the type changes, so a repeated
                        // OPEN reply does not raise it again.
                        if (newHexfileType != hexfileType)
                        {
                            hexfileType = newHexfileType;
                            dfu_event((int)EVENTCODE.DFU_START_EVENT, dfu_type, estr + "#" + hexfileType.ToString());
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASHPAGE_CLR)
                {
                    // Moves on only while the step is still DFU_FIRSTPAGECLR, so a late duplicate
                    // cannot pull a later step back.
                    if (dfu_rng_cmp())
                    {
                        if (dfu_step == dfu_step_t.DFU_FIRSTPAGECLR)
                        {
                            dfu_step = dfu_step_t.DFU_HEXFILE_INFO;
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_HEX_INFO)
                {
                    // Clears the segment choice, so the next send picks the first segment and
                    // opens it with a head.
                    if (dfu_rng_cmp())
                    {
                        dfu_step = dfu_step_t.DFU_HEXFILE_SAVE;
                        flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_NONE;
                    }                    
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASHHEAD_WRITE)
                {
                    // Accepted only when bytes 7 to 10 echo the page start of the head just sent,
                    // so a stale reply for an earlier segment is ignored.
                    if (dfu_rng_cmp())
                    {
                        if (get_uint32Data(7) == flash_update_pageStart)
                        {
                            flash_update_headFlag = true;
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASHDATA_WRITE)
                {
                    if (dfu_rng_cmp())
                    {
                        // A data reply counts only when it echoes the current packet index in
                        // bytes 7 and 8 and its size in byte 9. A duplicate for a packet already
                        // counted no longer matches, so the index cannot advance twice for one
                        // packet.
                        if (((DfuRevceiveBuffer[7] | (DfuRevceiveBuffer[8] << 8)) == flash_update_bagIndex) && DfuRevceiveBuffer[9] == flash_update_bagsize)
                        {
                            UInt32 totalsize = 0;

                            if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_TABLE)
                            {
                                totalsize = table_size;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_APP)
                            {
                                totalsize = app_size;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE)
                            {
                                totalsize = sd_size;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_BOOTLOADER)
                            {
                                totalsize = bl_size;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBAPPOTHER)
                            {
                                totalsize = app_size - pagesize;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBAPPFIRSTPAGE)
                            {
                                totalsize = pagesize;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLOTHER)
                            {
                                totalsize = bl_size - pagesize;
                            }
                            else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLFIRSTPAGE)
                            {
                                totalsize = pagesize;
                            }
                            // After the index moves on, the segment is complete once index times
                            // packet size reaches its byte count. Example: 100 bytes in 28-byte
                            // packets finish after the fourth reply, because 4 × 28 = 112 ≥ 100.
                            flash_update_bagIndex += 1;
                            if (flash_update_bagIndex * flash_update_bagMaxSize >= totalsize)
                            {
                                // Order of segments: the table is followed by the app, and the app
                                // by the table CRC check if the table was written, otherwise the
                                // app CRC check. The bootloader is followed by the softdevice if
                                // present, and the softdevice by the bootloader CRC check if a
                                // bootloader exists, otherwise its own check. USB variants send
                                // all but the first page, then the first page, then the check.
                                if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_TABLE)
                                {
                                    flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_APP;
                                    flash_update_pageStart = app_start;
                                }
                                else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_APP)
                                {
                                    if (table_size > 0 && old_version.tableVersion != table_version)
                                    {
                                        dfu_step = dfu_step_t.DFU_TABLECRC_CHECK;
                                    }
                                    else
                                    {
                                        dfu_step = dfu_step_t.DFU_APPCRC_CHECK;
                                    }
                                }
                                else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_BOOTLOADER)
                                {
                                    if (sd_size > 0)
                                    {
                                        flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE;
                                        flash_update_pageStart = sd_start;
                                    }
                                    else
                                    {
                                        dfu_step = dfu_step_t.DFU_BLCRC_CHECK;
                                    }
                                }
                                else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_SOFTDEVICE)
                                {
                                    if (bl_size > 0)
                                    {
                                        dfu_step = dfu_step_t.DFU_BLCRC_CHECK;
                                    }
                                    else
                                    {
                                        dfu_step = dfu_step_t.DFU_SDCRC_CHECK;
                                    }
                                }
                                else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBAPPOTHER)
                                {
                                    flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_USBAPPFIRSTPAGE;
                                    flash_update_pageStart = app_start;
                                }
                                else if(flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBAPPFIRSTPAGE)
                                {
                                    dfu_step = dfu_step_t.DFU_APPCRC_CHECK;
                                }
                                else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLOTHER)
                                {
                                    flash_update_step = flash_update_step_t.FLASH_UPDATE_STEP_USBBLFIRSTPAGE;
                                    flash_update_pageStart = bl_start;
                                }
                                else if (flash_update_step == flash_update_step_t.FLASH_UPDATE_STEP_USBBLFIRSTPAGE)
                                {
                                    dfu_step = dfu_step_t.DFU_BLCRC_CHECK;
                                }
                                // Clearing the head flag means a change of segment within the save
                                // step starts with a head packet for the new segment.
                                flash_update_headFlag = false;
                                flash_update_bagIndex = 0;
                                flash_update_bagsize = 0;
                            }
                            // Each accepted data packet steps the bar; head packets do not.
                            loadingBar_Step();
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_TABLECRCCHECK)
                {
                    // Each CRC reply compares bytes 7 to 10 with the expected value, and a
                    // mismatch leaves the step in place so the check is resent. After the table
                    // comes the app check when an app exists, otherwise the app settings.
                    if (dfu_rng_cmp())
                    {
                        if (get_uint32Data(7) == table_crc)
                        {
                            if (app_size > 0)
                            {
                                dfu_step = dfu_step_t.DFU_APPCRC_CHECK;
                            }
                            else
                            {
                                dfu_step = dfu_step_t.DFU_SETTING_APP;
                            }
                        }                        
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_APPCRCCHECK)
                {
                    if (dfu_rng_cmp())
                    {
                        if (get_uint32Data(7) == app_crc)
                        {
                            dfu_step = dfu_step_t.DFU_SETTING_APP;
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_BLCRCCHECK)
                {
                    // After the bootloader comes the softdevice check when sd_size is non-zero,
                    // otherwise the bootloader settings.
                    if (dfu_rng_cmp())
                    {
                        if (get_uint32Data(7) == bl_crc)
                        {
                            if (sd_size > 0)
                            {
                                dfu_step = dfu_step_t.DFU_SDCRC_CHECK;
                            }
                            else
                            {
                                dfu_step = dfu_step_t.DFU_SETTING_BL;
                                System.Console.WriteLine("DFU_SETTING_BL");
                            }
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_SDRCCHECK)
                {
                    // A matching softdevice CRC leads to the softdevice settings.
                    if (dfu_rng_cmp())
                    {
                        if (get_uint32Data(7) == sd_crc)
                        {
                            dfu_step = dfu_step_t.DFU_SETTING_SD;
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_SD_SETTING)
                {
                    // The bootloader settings follow when bit 2 of hexfileType is set; otherwise
                    // the pass goes to its closing packet.
                    if (dfu_rng_cmp())
                    {
                        if ((hexfileType & 0x02) == 0x02)
                        {
                            dfu_step = dfu_step_t.DFU_SETTING_BL;
                        }
                        else
                        {
                            dfu_step = dfu_step_t.DFU_DONE;
                        }
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_BL_SETTING)
                {
                    // Setting firstlyUpdateFlag makes the next OPEN reply compare the device's
                    // real softdevice and bootloader versions.
                    if (dfu_rng_cmp())
                    {
                        dfu_step = dfu_step_t.DFU_DONE;
                        firstlyUpdateFlag = true;
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_FLASH_APP_SETTING)
                {
                    // App settings end the pass with the closing step.
                    if (dfu_rng_cmp())
                    {
                        dfu_step = dfu_step_t.DFU_DONE;
                    }
                }
                else if (cmd == wanidfu_cmd_t.WANIDFU_CLOSE)
                {
                    // end
                    if (dfu_rng_cmp())
                    {
                        // After a softdevice or bootloader pass, dfu_type above 2 starts a new
                        // pass at once with the same file, and the device's new versions decide
                        // whether the boot image is skipped. dfu_type 2 or below only raises the
                        // wait flag. An app-only pass ends the session through dfu_Stop, which
                        // also drops the images. DFU_END_EVENT then carries hexfileType as text.
                        System.Console.WriteLine("WANIDFU_CLOSE");
                        if ((hexfileType & 3) != 0)
                        {
                            if (dfu_type > 2)
                            {
                                dfuStart();
                            }
                            else
                            {
                                dfu_waitforAppStartFlag = true;
                            }
                        }
                        else
                        {
                            dfu_Stop();
                        }
                        dfu_event((int)EVENTCODE.DFU_END_EVENT, dfu_type, "" + hexfileType);
                    }
                }
            }
            // After dfu_Stop the session flag is false, so this call sends nothing.
            if (!tx_Process_flag)
            {
                tx_Process();
            }
        }  

        /// <summary>
        /// Returns true when reply bytes 2 to 6 equal the session nonce. It zeroes dfuTimeOutCnt
        /// whether or not they match, so any nonce-checked reply counts as activity.
        /// </summary>
        private bool dfu_rng_cmp()
        {
            bool retdata = true;
            for (int i = 0; i < 5; i++)
            {
                if (dfu_rng[i] != DfuRevceiveBuffer[i + 2])
                {
                    retdata = false;
                    break;
                }
            }
            dfuTimeOutCnt = 0; 
            return retdata;
        }

        public bool dfu_ison()
        {
            return dfu_startflag;
        }

        /// <summary>
        /// True only after the closing packet of an app-only pass has been sent; dfuStart and
        /// dfu_Stop clear it.
        /// </summary>
        public bool dfu_isFinished()
        {
            return dfu_doneflag;
        }

        /// <summary>
        /// Set when a softdevice or bootloader pass closes with dfu_type 2 or below; in this class
        /// only dfuStart clears it.
        /// </summary>
        public bool dfu_waitforApp()
        {
            return dfu_waitforAppStartFlag;
        }

        /// <summary>
        /// Codes passed to delegate_cmd_event, numbered from 1000. DFU_HEXERROR_EVENT is 1001,
        /// DFU_START_EVENT 1003, DFU_STEP_EVENT 1004, DFU_END_EVENT 1005, DFU_FAIL_EVENT 1006 and
        /// DFU_APPVERSION 1008.
        /// </summary>
        public enum EVENTCODE
        {
            DFU_ERROR_EVENT = 1000,
            DFU_HEXERROR_EVENT,
            DFU_SENDERROR_EVENT,
            DFU_START_EVENT,
            DFU_STEP_EVENT,
            DFU_END_EVENT,
            DFU_FAIL_EVENT,
            DFU_TIMEOUT,
            DFU_APPVERSION, 
        }

        /// <summary>
        /// The handler receives the code, dfu_type and a text whose meaning depends on the code: a
        /// percentage for steps, "2#version#type" style text for start, and the type number for
        /// end.
        /// </summary>
        public delegate void cmd_event(int event_code, int type, string objString);
        public event cmd_event delegate_cmd_event;

        /// <summary>
        /// Transport handler: receives each packet and returns whether it was sent.
        /// </summary>
        public delegate bool norsarioDfu_Send_t(byte[] dfuAckData);
        public event norsarioDfu_Send_t norsarioDfu_SendData;

        /// <summary>
        /// Consulted when the BANK reply's PID matches; returning false keeps the session at
        /// DFU_READY, so BANK keeps being resent.
        /// </summary>
        public delegate bool dfu_start_event(int type, uint pid);
        public event dfu_start_event delegateDfuStart_Event;

        /// <summary>
        /// Invokes delegate_cmd_event directly, so a handler must be attached before any path that
        /// raises an event, or the call throws NullReferenceException.
        /// </summary>
        public void dfu_event(int event_code, int type, string objString)
        {
            delegate_cmd_event(event_code, type, objString);
        }

        /// <summary>
        /// Sets the expected packet count and restarts the count of acknowledged packets.
        /// </summary>
        public void loadingBar_init(int maxValue)
        {
            bar_max = maxValue;
            bar_index = 0;
        }

        /// <summary>
        /// Adds to the maximum without resetting the index.
        /// </summary>
        public void loadingBar_maxAdd(int offsetValue)
        {
            bar_max += offsetValue;
        }
        /// <summary>
        /// The percentage is bar_index × 100 / bar_max in integer arithmetic. Example: with bar_max
        /// 1170, the 585th step reports 50.
        /// </summary>
        public void loadingBar_Step()
        {
            int index;
            bar_index += 1;
            index = (bar_index * 100) / bar_max;
            dfu_event((int)EVENTCODE.DFU_STEP_EVENT, dfu_type, index.ToString());
        }

        /// <summary>
        /// Command byte at offset 0 of each packet. Replies start with WANIDFU_ACK_CMD followed by
        /// the command being acknowledged, and the data write command is OR'd with 0x80 on the last
        /// packet of a segment.
        /// </summary>
        public enum wanidfu_cmd_t
        {
            WANIDFU_BANK_CMD = 0x00,
            WANIDFU_OPEN_CMD = 0x01,
            WANIDFU_FLASHREAD_CMD = 0x02,
            WANIDFU_FLASHREAD_ACK = 0x03,
            WANIDFU_FLASHREAD_ACKEND = 0x04,
            WANIDFU_FLASHPAGE_CLR = 0x05,
            WANIDFU_HEX_INFO = 0x06,
            WANIDFU_FLASHHEAD_WRITE = 0x07,
            WANIDFU_FLASHDATA_WRITE = 0x08,
            WANIDFU_FLASH_APPCRCCHECK = 0x09,
            WANIDFU_FLASH_TABLECRCCHECK = 0x0A,
            WANIDFU_FLASH_SDRCCHECK = 0x0B,
            WANIDFU_FLASH_BLCRCCHECK = 0x0C,
            WANIDFU_FLASH_SD_SETTING = 0x0D,
            WANIDFU_FLASH_BL_SETTING = 0x0E,
            WANIDFU_FLASH_APP_SETTING = 0x0F,
            WANIDFU_CLOSE = 0x10,
            WANIDFU_ACK_CMD = 0x11,
            WANIDFU_ERROR_CMD = 0x12,
        };
        
        /// <summary>
        /// Protocol steps in the order of a pass: READY sends BANK, START sends OPEN, then come hex
        /// info, saving, CRC checks, settings and DONE, which sends CLOSE.
        /// </summary>
        private enum dfu_step_t
        {
            DFU_NONE = 0,
            DFU_READY,
            DFU_START,
            DFU_FIRSTPAGECLR,
            DFU_HEXFILE_INFO,
            DFU_HEXFILE_SAVE,
            DFU_TABLECRC_CHECK,
            DFU_APPCRC_CHECK,
            DFU_SDCRC_CHECK,
            DFU_BLCRC_CHECK,
            DFU_SETTING_SD,
            DFU_SETTING_BL,
            DFU_SETTING_APP,
            DFU_CODE_PROTECT,
            DFU_DONE,
            DFU_DONE_OUT,
            DFU_FAIL,
            DFU_FAIL_OUT,
        }

        /// <summary>
        /// Segments streamed during DFU_HEXFILE_SAVE. Each USB pair splits one image into
        /// everything after its first page, then the first page alone.
        /// </summary>
        public enum flash_update_step_t
        {
            FLASH_UPDATE_STEP_NONE = 0,
            FLASH_UPDATE_STEP_TABLE,
            FLASH_UPDATE_STEP_APP,
            FLASH_UPDATE_STEP_SOFTDEVICE,
            FLASH_UPDATE_STEP_BOOTLOADER,
            FLASH_UPDATE_STEP_USBAPPOTHER,
            FLASH_UPDATE_STEP_USBAPPFIRSTPAGE,
            FLASH_UPDATE_STEP_USBBLOTHER,
            FLASH_UPDATE_STEP_USBBLFIRSTPAGE,
        }
    }
}
