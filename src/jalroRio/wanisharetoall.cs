/*
 * Static helpers shared across the program: hex and byte conversion, salted MD5 digests, block AES
 * text encoding through pelbenix.aes, reading keyed values from init.cfg, and file integrity
 * checks against an MD5 marker at the end of the text. It also builds version and week strings,
 * gives random bytes and computes the one-byte packet checksum. The config getters go through
 * open_strfile, get_fileline and get_infostr in that order, and the integrity checks build on
 * get_md5. isPacketRight and getPacketCrc share the same checksum arithmetic, so a frame stamped
 * by one passes the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;
namespace jalroRio
{
    class wanisharetoall
    {
        public struct this_info_t
        {
            public int deviceType;
            public Byte hostIndex;
            public bool md5actvie;
            public bool dfumode;
            public string mac;
            public uint pid;
            public string name;
            public string sn;
            public string version;
            public byte batteryValue;

            public uint device_pid;

            public uint usbVersion;
        }
        /// <summary>
        /// Process-wide language index, set by set_newLanguage and passed to languageTable by
        /// get_language.
        /// </summary>
        public static int language;
        public static void set_newLanguage(int lan)
        {
            language = lan;
            Console.WriteLine(language);
        }
        public static int get_languageIndex()
        {
            return language;
        }
        public static string ToHexString(byte[] bytes) // 0xae00cf => "AE00CF"
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }
        /// <summary>
        /// Reads two hex digits per byte, in either case. An odd final character is ignored, so
        /// "ABC" gives one byte 0xAB, and a pair that is not hex throws FormatException.
        /// </summary>
        public static byte[] hexStringToBytes(string hexString)
        {
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hexString.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of srcStr followed by salt. The result is 32 uppercase hex digits
        /// from ToHexString, and the integrity checks compare it case-sensitively.
        /// </summary>
        public static string get_md5(string srcStr, string salt)
        {
            return ToHexString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(srcStr + salt)));
        }
        public static byte[] get_md5byte(string srcStr, string salt)
        {
            return MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(srcStr + salt));
        }
        /// <summary>
        /// Gives the string a one-byte length prefix, then encrypts it in 16-byte blocks and
        /// zero-pads the last one. Before each block, key[10] is set to that block's byte offset,
        /// so key needs at least 11 bytes and the caller's array is left changed. Example: a
        /// 20-byte string becomes 21 bytes, encrypted as blocks at offsets 0 and 16 (5 bytes plus
        /// 11 zeros), giving 64 hex characters. The prefix keeps only the low 8 bits of the length.
        /// </summary>
        public static string get_aesencodeStr(string srcStr, byte[] key)
        {
            string hexString = "";
            byte[] srcBytes = Encoding.Default.GetBytes(srcStr);
            byte[] bytes = new byte[srcBytes.Length + 1];
            bytes[0] = (byte)srcBytes.Length;

            Array.Copy(srcBytes, 0, bytes, 1, srcBytes.Length);//把要加密的内容拷贝到需要发送的数组中

            for (int i = 0; i < bytes.Length;)
            {
                key[10] = (byte)(i & 0xFF);
                byte[] src = new Byte[16];//存储一份数据

                if (bytes.Length - i >= 16)//数据大于16，一份加密
                {
                    Array.Copy(bytes, i, src, 0, 16);
                    i += 16;
                }
                else//数据小于16，单独加密其中的十六个
                {
                    Array.Copy(bytes, i, src, 0, bytes.Length - i);
                    i = bytes.Length;
                }

                pelbenix.aes aesCipher = new pelbenix.aes();
                src = aesCipher.AES_Encrypt(src, key);
                hexString += ToHexString(src);
            }
            return hexString;
        }
        /// <summary>
        /// Reverses get_aesencodeStr: hex pairs become bytes, and each 16-byte block is decrypted
        /// with key[10] set to the offset used when encrypting. The first decrypted byte gives how
        /// many of the following bytes form the text. An empty string, or one whose length is not a
        /// multiple of 16, returns an empty string. key is changed just as in encoding.
        /// </summary>
        public static string get_aesdecodeStr(string srcStr, byte[] key)
        {
            string retstring = "";
            if (srcStr != "" && srcStr.Length % 16 == 0)
            {
                byte[] origBytes = new byte[srcStr.Length / 2];
                for (int i = 0; i < origBytes.Length; i++)
                {
                    string tempStr = srcStr.Substring(i * 2, 2);
                    origBytes[i] = byte.Parse(tempStr, System.Globalization.NumberStyles.HexNumber);
                }
                for (int i = 0; i < origBytes.Length; i += 16)//必须是16byte进行加密
                {
                    byte[] src = new Byte[16];//存储一份数据
                    if (origBytes.Length - i >= 16)
                    {
                        Array.Copy(origBytes, i, src, 0, 16);//第一个16byte数据存到src中
                    }
                    key[10] = (byte)(i & 0xFF);
                    pelbenix.aes aesCipher = new pelbenix.aes();
                    src = aesCipher.AES_Decrypt(src, key);
                    Array.Copy(src, 0, origBytes, i, 16);//这个16byte的数据解密后存储到原有数据的buff里面
                }

                byte[] dedata = new byte[origBytes[0]];
                // When the stored length is larger than the buffer, only the bytes after the
                // prefix are copied.
                Array.Copy(origBytes, 1, dedata, 0, origBytes.Length < dedata.Length ? origBytes.Length - 1 : dedata.Length);
                retstring = Encoding.Default.GetString(dedata);//获取加密的字符
            }

            return retstring;
        }
        /// <summary>
        /// Returns the first file, in GetFiles order, whose name contains partfileName. The path is
        /// built by plain concatenation, so directoryPath needs its trailing separator. No match
        /// gives an empty string, and a missing directory throws.
        /// </summary>
        public static string get_wholdfilenameinDirectory(string directoryPath, string partfileName)
        {
            string name = "";
            DirectoryInfo TheFolder = new DirectoryInfo(directoryPath);
            TheFolder.GetDirectories();
            foreach (var item in TheFolder.GetFiles())
            {
                if (item.Name.IndexOf(partfileName) >= 0)
                {
                    name = directoryPath + item.Name;
                    break;
                }
            }
            return name;
        }
        /// <summary>
        /// Reads init.cfg from the application folder on every call. A missing file or key keeps
        /// the built-in default, while a value that is not hex throws. The other three USB id
        /// getters follow the same pattern with their own keys.
        /// </summary>
        public static int get_usbDeviceVID()
        {
            int VID = 0x1915;
            string fileString = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            string getString = get_fileline("@USBVID", fileString);
            if (getString != "")
            {
                VID = int.Parse(getString, System.Globalization.NumberStyles.HexNumber);
            }

            return VID;
        }
        public static int get_usbDevicePID()
        {
            int PID = 0x8901;

            string fileString = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            string getString = get_fileline("@USBPID", fileString);
            if (getString != "")
            {
                PID = int.Parse(getString, System.Globalization.NumberStyles.HexNumber);
            }

            return PID;
        }
        public static int get_usbDongleVID()
        {
            int VID = 0x1915;
            string fileString = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            string getString = get_fileline("@USBDFUVID", fileString);
            if (getString != "")
            {
                VID = int.Parse(getString, System.Globalization.NumberStyles.HexNumber);
            }

            return VID;
        }
        public static int get_usbDonglePID()
        {
            int PID = 0x8901;

            string fileString = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            string getString = get_fileline("@USBDFUPID", fileString);
            if (getString != "")
            {
                PID = int.Parse(getString, System.Globalization.NumberStyles.HexNumber);
            }

            return PID;
        }
        public static string[] get_nonetwork(int lan)
        {
            string[] ret = new string[2] { "", "" };
            string fileString = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            string getString = get_fileline("@nonetwork" + lan, fileString);

            if (getString == "")
            {
                ret[0] = "Please check your network!";
                ret[1] = "Retry";
            }
            else
            {
                ret = getString.Split('#');
            }

            return ret;
        }
        public static string get_infostr(string str, string head)
        {
            str = str.Replace("@enter", "\r\n");
            str = str.Replace(head, "");
            str = str.Remove(str.IndexOf(';'));
            return str;
        }
        /// <summary>
        /// head is used as a regex pattern, case-insensitively. '.' stops at a line break, so the
        /// match runs to the last ';' on the key's line, and get_infostr then trims it to the first
        /// ';'. Only the first match is used, and no match gives an empty string.
        /// </summary>
        public static string get_fileline(string head, string filestring)
        {
            string tempstr = "";
            Regex re = new Regex(head + "(.+);", RegexOptions.IgnoreCase);
            MatchCollection mc = re.Matches(filestring);
            if (mc.Count > 0)
            {
                tempstr = get_infostr(mc[0].Value, head);
            }

            return tempstr;
        }

        /// <summary>
        /// Returns an empty string for a missing file, otherwise the whole text in the system
        /// default encoding. The reader is closed even if reading fails.
        /// </summary>
        public static string open_strfile(string filepath)
        {
            string text = "";
            if (!File.Exists(filepath))
            {
                return text;
            }

            StreamReader reader = new StreamReader(filepath, Encoding.Default);
            try
            {
                text = reader.ReadToEnd();
            }
            finally
            {
                reader.Close();
            }

            return text;
        }
        /// <summary>
        /// Returns the first 8 hex digits of a salted MD5 of the given string.
        /// </summary>
        public static string get_wchfilenameMD5(string str)
        {
            return get_md5(str, "<FILENAME_MD5_SALT>").Substring(0, 8);
        }
        /// <summary>
        /// A file passes when its text ends with '%' and 32 hex digits equal to the salted MD5 of
        /// the file name, without folder or extension, followed by the text before that '%'. The
        /// folder is stripped only at the last backslash. A missing '%' or a short tail gives
        /// false. A name without '.' or an unreadable file throws, because those steps run before
        /// the try.
        /// </summary>
        public static bool check_fileMD5(string filepath)
        {
            bool ret = false;
            string strFname = filepath.Substring(filepath.LastIndexOf('\\') + 1);//MD5后面要加上名字进行MD5加密
            strFname = strFname.Remove(strFname.LastIndexOf('.'));

            StreamReader reader = new StreamReader(filepath, Encoding.Default);
            string text = "";
            try
            {
                text = reader.ReadToEnd();
            }
            finally
            {
                reader.Close();
            }

            string md5text = "";
            try
            {
                md5text = text.Substring(text.LastIndexOf('%'), 33);
                text = text.Remove(text.LastIndexOf('%'));
                if ("%" + get_md5(strFname + text, "<FILE_MD5_SALT>") == md5text)
                    ret = true;
            }
            catch
            {
            }

            return ret;
        }
        /// <summary>
        /// Works like check_fileMD5 on a given string, with these differences: the name keeps its
        /// extension, and folders are stripped at both '\\' and '/'. The 32 digits after the last
        /// '%' are compared without the '%', and a different salt is used. Null or empty text
        /// returns false.
        /// </summary>
        public static bool check_hexFileMD5(string filepath, string fileStr)
        {
            bool ret = false;

            string strFname = filepath.Substring(filepath.LastIndexOf('\\') + 1);//MD5后面要加上名字进行MD5加密
            strFname = strFname.Substring(strFname.LastIndexOf('/') + 1);

            if (fileStr == null || fileStr == "")
            {
                return false;
            }

            string md5Text = "";
            try
            {
                md5Text = fileStr.Substring(fileStr.LastIndexOf('%') + 1, 32);
                fileStr = fileStr.Remove(fileStr.LastIndexOf('%'));
                if (wanisharetoall.get_md5(strFname + fileStr, "<HEX_FILE_MD5_SALT>") == md5Text)
                    ret = true;
            }
            catch
            {
            }

            return ret;
        }
        /// <summary>
        /// String form of check_fileMD5(filepath): the caller supplies the text and folders are
        /// stripped at both separators. The extension is removed before the try, so a name without
        /// '.' throws.
        /// </summary>
        public static bool check_fileMD5(string filepath, string fileStr)
        {
            bool ret = false;
            string strFname = filepath.Substring(filepath.LastIndexOf('\\') + 1);//MD5后面要加上名字进行MD5加密
            strFname = strFname.Substring(strFname.LastIndexOf('/') + 1);
            strFname = strFname.Remove(strFname.LastIndexOf('.'));


            if (fileStr == null || fileStr == "")
            {
                return false;
            }

            string md5Text = "";
            try
            {
                md5Text = fileStr.Substring(fileStr.LastIndexOf('%'), 33);
                fileStr = fileStr.Remove(fileStr.LastIndexOf('%'));
                if ("%" + wanisharetoall.get_md5(strFname + fileStr, "<FILE_MD5_SALT>") == md5Text)
                    ret = true;
            }
            catch
            {
            }

            return ret;
        }
        /// <summary>
        /// Returns the two-digit year plus the zero-padded week number. Week 1 runs from 1 January
        /// to the first Sunday, and later weeks run Monday to Sunday. Example: if 1 January is a
        /// Wednesday, spanDays is 5, so day 5 is week 1 and day 6 gives ceil(1/7)+1 = week 2.
        /// </summary>
        public static string get_currentWeek()
        {
            string result;  //获取当前周数
            DateTime dt = DateTime.Now;
            DateTime dtFirst = new DateTime(dt.Year, 1, 1);  //第一天
            int weekNum = Convert.ToInt32(DateTime.Parse(dtFirst.Year.ToString() + "-1-1").DayOfWeek);
            int spanDays = weekNum == 0 ? 1 : 7 - weekNum + 1;
            int dayOfYear = dt.DayOfYear;
            decimal weekindex = Math.Ceiling((Convert.ToDecimal(dayOfYear) - spanDays) / 7);
            int weekOfYear = Convert.ToInt32(weekindex) + 1;  //周数
            result = dt.Year.ToString().Substring(2) + weekOfYear.ToString().PadLeft(2, '0');
            return result;
        }

        /// <summary>
        /// Splits a decimal-packed version, so 1002003 gives "1.2.3".
        /// </summary>
        public static string get_versionString(uint version)
        {
            return (version / 1000000).ToString() + "." + (version % 1000000 / 1000).ToString() + "." + (version % 1000000 % 1000).ToString();
        }

        /// <summary>
        /// The high byte is the major part, and the low byte's two nibbles follow the dot as digits
        /// with no separator, so 0x0123 gives "1.23".
        /// </summary>
        public static string get_bcmVersionString(ushort version)
        {
            return (version / 256).ToString() + "." + (version % 256 / 16).ToString() + (version % 16).ToString();
        }
        public static string get_language(string str)
        {
            return languageTable.get_languageText(str, language);
        }
        /// <summary>
        /// Returns num bytes from the system cryptographic random generator.
        /// </summary>
        public static Byte[] getRNG(int num)
        {
            byte[] RngBytes = new byte[num];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(RngBytes);
            }
            return RngBytes;
        }
        /// <summary>
        /// Sums bytes 0 to size-2 and expects the last byte to equal (0x161 - low byte of the sum)
        /// &amp; 0xFF. Example: a sum of 0x1F5 has low byte 0xF5, so the expected byte is 0x6C.
        /// size must be at least 1 and within pData.
        /// </summary>
        public static bool isPacketRight(ref byte[] pData, int size)
        {
            uint uiTemp = 0;
            byte ucTemp;
            for (int i = 0; i < size - 1; i++)
                uiTemp = uiTemp + pData[i];
            ucTemp = (byte)(uiTemp & 0xff);
            ucTemp = (byte)(((0x100 + 0x61) - ucTemp) & 0xff);

            return (pData[size - 1] == ucTemp ? true : false);
        }
        /// <summary>
        /// Returns the byte that isPacketRight expects at position size-1. CNorDongle writes it
        /// into byte 63 after filling the rest of the frame.
        /// </summary>
        public static byte getPacketCrc(byte[] pData, int size)
        {
            uint uiTemp = 0;
            byte ucTemp;
            for (int i = 0; i < size - 1; i++)
                uiTemp = uiTemp + pData[i];
            ucTemp = (byte)(uiTemp & 0xff);
            ucTemp = (byte)(((0x100 + 0x61) - ucTemp) & 0xff);

            return ucTemp;
        }
    }
}
