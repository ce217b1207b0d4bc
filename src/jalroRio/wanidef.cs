/*
 * Collects definitions shared by the firmware updater: status, command, event, device and target
 * enumerations, USB vendor and product ids, packet size limits, and header structures with app,
 * table, sd and bl start/size/crc/version fields. get_hexBinData maps a product id to one of the
 * firmware byte arrays in Resources. dfu_file_head_t.getDfuHexFileHeadInfo decodes a header from
 * raw bytes into its fields. Everything here is a constant, an enum, a plain value type or a
 * static method without shared mutable state.
 */
namespace jalroRio
{
    using System;
    using System.Runtime.InteropServices;
    using FirmwareUpdateApp.Properties;

    internal class wanidef
    {
        /// <summary>
        /// Members take implicit values 0 through 11 in declaration order. CMD_STATUS_OK is 0 and
        /// is also the enum's default value, and inserting a member shifts every later value.
        /// </summary>
        public enum CMD_STATUS_T
        {
            CMD_STATUS_OK,
            DRIVER_ERROR_CHECKSUM,
            DRIVER_ERROR_DEVICETYPE,
            CMD_STATUS_BUSY,
            CMD_STATUS_ERROR,
            CMD_STATUS_NOTSURPORT,
            CMD_STATUS_DEVICEISOFFLINE,
            CMD_STATUS_BADDEVICE,
            CMD_STATUS_BADDATA,
            CMD_STATUS_DEVICEISNOTEXITED,
            CMD_STATUS_NOMOREDATA,
            CMD_STATUS_NOFLASH
        }

        public enum DRIVER_CMD_T
        {
            DRIVER_SYSTEM_CMD,
            DRIVER_NOTIFY_CMD,
            DRIVER_PROFILE_CMD,
            DRIVER_BUTTONS_CMD,
            DRIVER_PERFORMANCE_CMD,
            DRIVER_LIGHTING_CMD,
            DRIVER_LIGHTING_SYNC_CMD,
            DRIVER_MACROS_CMD,
            DRIVER_SURFACE_TUNING_CMD,
            DRIVER_RESET_CMD,
            DRIVER_FLASH_CMD,
            /// <summary>
            /// The value jumps from 10 to 28 here. The next two members continue implicitly as 29
            /// and 30, and DRIVER_CMD_ERROR is pinned at 31. Inserting a member between 28 and 31
            /// would shift DRIVER_DFU_DATA_CMD to 31.
            /// </summary>
            DRIVER_SET_SN_CMD = 28,
            DRIVER_DFU_CONTROL_CMD,
            DRIVER_DFU_DATA_CMD,
            DRIVER_CMD_ERROR = 31
        }

        /// <summary>
        /// Values run 0 through 21 in declaration order, so EVENTCODE_BANK is 0 and is also the
        /// default value.
        /// </summary>
        public enum EVENTCODE
        {
            EVENTCODE_BANK,
            ERROR_EVENT,
            GET_USB_DEVICE_INFO_EVENT,
            GET_USB_DONGLE_INFO_EVENT,
            GET_WIRELESS_INFO_EVENT,
            SET_USB_INTO_DFU_EVNET,
            DEVICE_ERROR_EVENT,
            DEVICE_GET_FIND_EVENT,
            DEVICE_GET_NAME_EVENT,
            DEVICE_GET_SN_EVENT,
            DFU_ERROR_EVENT,
            DFU_HEXERROR_EVENT,
            DFU_SENDERROR_EVENT,
            DFU_START_EVENT,
            DFU_UPDATING_EVENT,
            DFU_STEP_EVENT,
            DFU_END_EVENT,
            DFU_FAIL_EVENT,
            DFU_TIMEOUT,
            DFU_APPVERSION,
            DFU_WIRELESS_INTO_DFU,
            DFU_RESET_CMPA_OK
        }

        public enum LOG_DEVICE_t
        {
            USB_SELF_DEVICE,
            MCU2_DEVICE,
            WIRELESS_DEVICE,
            WIRELESS_DEVICE_MCU2
        }

        /// <summary>
        /// Has the same field order as dfu_file_head_t, but its 16-bit version fields are typed
        /// ushort and it has an extra nc byte. It has no parsing method of its own.
        /// </summary>
        public struct hex_file_head_t
        {
            public uint hexPID;

            public uint pagesize;

            public uint app_start;

            public uint app_size;

            public uint app_crc;

            public ushort app_version;

            public uint table_start;

            public uint table_size;

            public uint table_crc;

            public ushort table_version;

            public uint sd_start;

            public uint sd_size;

            public uint sd_crc;

            public uint sd_version;

            public uint bl_start;

            public uint bl_size;

            public uint bl_crc;

            public ushort bl_version;

            public byte[] aesKeys;

            public byte nc;
        }

        /// <summary>
        /// Numbering starts at 1, so the members are 1 through 6. A zero-initialised target_type_t
        /// holds a value that matches none of them.
        /// </summary>
        public enum target_type_t
        {
            IS_USB_DONGLE_MCU1 = 1,
            IS_USB_DONGLE_MCU2,
            IS_USB_DEVICE_MCU1,
            IS_USB_DEVICE_MCU2,
            IS_WIRELESS_HID_DEVICE,
            IS_WIRELESS_HID_DEVICE_MCU2
        }

        public struct this_info_t
        {
            public uint pid;

            public uint version;

            public uint dfuVersion;

            public uint sdVersion;

            public string mac;

            public string name;

            public byte snlen;

            public string sn;

            public byte batteryState;

            public byte batteryLevel;

            public bool dfumode;

            public bool wilressConnected;
        }

        /// <summary>
        /// UPDATE_DEVICE_IS_NONE is 0, so a default-initialised value names no target. The same
        /// holds for update_type_t and UPDATE_TYPE_IS_NONE.
        /// </summary>
        public enum update_device_t
        {
            UPDATE_DEVICE_IS_NONE,
            UPDATE_DEVICE_IS_DONGLE_MCU1,
            UPDATE_DEVICE_IS_DONGLE_MCU2,
            UPDATE_DEVICE_IS_WIRELESS_MCU1,
            UPDATE_DEVICE_IS_WIRELESS_MCU2,
            UPDATE_DEVICE_IS_DEVICE_MCU1,
            UPDATE_DEVICE_IS_DEVICE_MCU2
        }

        public enum update_type_t
        {
            UPDATE_TYPE_IS_NONE,
            UPDATE_TYPE_IS_AUTO,
            UPDATE_TYPE_IS_DONGLE,
            UPDATE_TYPE_IS_DEVICE
        }

        //是否强制升级bootloader
        public const bool ENABLE_FORCE_BOOTLOADER_UPDATE = false;

        public const string DEVICE_TYPE_STR = "Mouse";

        public const bool WIRELESS_UPDATE_ENABLE = false;

        /// <summary>
        /// These are product-id bases that get_hexBinData compares after masking off the low four
        /// bits. Each is a multiple of 16 (2000 = 0x7D0, 2016 = 0x7E0, 1968 = 0x7B0, 1984 = 0x7C0),
        /// so any PID from a base to base+15 selects the same image.
        /// </summary>
        public const uint DONGLE_MCU1_PID = 2000U;

        public const uint DONGLE_MCU2_PID = 2016U;

        public const uint DEVICE_MCU1_PID = 1968U;

        public const uint NORDONGLE_PID = 1984U;

        /// <summary>
        /// USB vendor/product id pairs. Each DFU product id equals the normal one plus 0x100 (0x728
        /// becomes 0x828), and all of them share one vendor id. As const values they are copied
        /// into calling code at compile time, so a change needs every user rebuilt.
        /// </summary>
        public const ushort DONGLE_MCU1_USB_VID = 0x1915;

        public const ushort DONGLE_MCU1_USB_PID = 0X728;

        public const ushort DONGLE_MCU1_DFUUSB_VID = 0x1915;

        public const ushort DONGLE_MCU1_DFUUSB_PID = 0X828;

        public const ushort NORDONGLE_MCU1_USB_VID = 0x1915;

        public const ushort NORDONGLE_MCU1_USB_PID = 0X727;

        public const ushort NORDONGLE_MCU1_DFUUSB_VID = 0x1915;

        public const ushort NORDONGLE_MCU1_DFUUSB_PID = 0X827;


        public const ushort DEVICE_MCU1_USB_VID = 0x1915;

        public const ushort DEVICE_MCU1_USB_PID = 0X726;

        public const ushort DEVICE_MCU1_DFUUSB_VID = 0x1915;

        public const ushort DEVICE_MCU1_DFUUSB_PID = 0X826;

        public const int USB_DATA_INTERFACE = 3;

        public const int USBDONGLEPACKKET_MAXSIZE = 59;

        public const int WIRELESSPACKKET_MAXSIZE = 59;

        public const int USBDEVICEPACKKET_MAXSIZE = 59;

        public const byte DFU_CLEAR_FLAG = 0;

        /// <summary>
        /// hex_file_head_t_size and HEX_HEAD_SIZE both hold 74. Only HEX_HEAD_SIZE feeds
        /// dfu_file_head_t.header_size.
        /// </summary>
        public const int hex_file_head_t_size = 74;

        public const int HEX_HEAD_SIZE = 74;

        public static string get_hexdata(uint PID)
        {
            return "";
        }
        /// <summary>
        /// Clears the low four bits of PID and checks the four base constants in turn. For example,
        /// PID 1973 (0x7B5) masks to 1968 and returns Resources.mouseMcu1, while 1990 masks to 1984
        /// and returns Resources.norDongMcu1. A PID whose base matches none of them returns null.
        /// </summary>
        static public byte[] get_hexBinData(uint PID)
        {
            uint DEVPID = PID & 0xfffffff0;
            byte[] hexBinData=null;
            if (DEVPID == DEVICE_MCU1_PID)
            {
                hexBinData = Resources.mouseMcu1;
            }
            else if (DEVPID == NORDONGLE_PID)
            {
                hexBinData = Resources.norDongMcu1;
            }
            else if (DEVPID == DONGLE_MCU1_PID)
            {
                hexBinData = Resources.dongMcu1;
            }
            else if (DEVPID == DONGLE_MCU2_PID)
            {
                hexBinData = Resources.dongleMcu2;
            }
            return hexBinData;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct dfu_file_head_t
        {
            public uint hexPID;
            public uint pagesize;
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
            public byte[] aesKeys;
            /// <summary>
            /// Evaluates to 72, which is HEX_HEAD_SIZE (74) minus 2.
            /// </summary>
            public int header_size
            {
                get { return HEX_HEAD_SIZE - 2; }
            }
            /// <summary>
            /// Reads the fields in order from offset 0 with BitConverter, which uses the machine's
            /// byte order (little-endian on x86 and x64). The offsets are app_version at 20,
            /// table_start at 22, sd_version at 48, bl_start at 52 and bl_version at 64, then seven
            /// bytes at 66, for 73 bytes in all. A shorter array throws partway through, after some
            /// fields have already been assigned. Because this is a struct, calling the method on a
            /// copy leaves the original unchanged.
            /// </summary>
            public void getDfuHexFileHeadInfo(byte[] info)
            {
                aesKeys = new byte[7];
                int j = 0;
                hexPID = BitConverter.ToUInt32(info, j); j += 4;
                pagesize = BitConverter.ToUInt32(info, j); j += 4;
                app_start = BitConverter.ToUInt32(info, j); j += 4;
                app_size = BitConverter.ToUInt32(info, j); j += 4;
                app_crc = BitConverter.ToUInt32(info, j); j += 4;
                // Only 2 bytes are read here and widened into the uint field. table_version and
                // bl_version are read the same way, while sd_version is read as 4 bytes.
                app_version = BitConverter.ToUInt16(info, j); j += 2;
                table_start = BitConverter.ToUInt32(info, j); j += 4;
                table_size = BitConverter.ToUInt32(info, j); j += 4;
                table_crc = BitConverter.ToUInt32(info, j); j += 4;
                table_version = BitConverter.ToUInt16(info, j); j += 2;
                sd_start = BitConverter.ToUInt32(info, j); j += 4;
                sd_size = BitConverter.ToUInt32(info, j); j += 4;
                sd_crc = BitConverter.ToUInt32(info, j); j += 4;
                sd_version = BitConverter.ToUInt32(info, j); j += 4;
                bl_start = BitConverter.ToUInt32(info, j); j += 4;
                bl_size = BitConverter.ToUInt32(info, j); j += 4;
                bl_crc = BitConverter.ToUInt32(info, j); j += 4;
                bl_version = BitConverter.ToUInt16(info, j); j += 2;
                Array.Copy(info, j, aesKeys, 0, aesKeys.Length);
            }
        }
    }
}
