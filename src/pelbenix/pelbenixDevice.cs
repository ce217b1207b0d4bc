/*
 * Talks to a device connected straight over USB. on_usb_data_receive masks the high bit of the
 * first byte: commands 0x40 to 0x5F go whole to the norsarioDevice driver, device-command acks go
 * by their length byte, DFU acks go to a single norsarioDFU, and info acks go to get_Info. Helpers
 * send through usbDeviceDFU_Tx, usbDevice_Tx or usbDevice_Driver_Tx, and all of them end in
 * usb_send. pelbenixCMD_init must run first, and timer_handler must be called periodically to send
 * info requests and tick both helpers.
 */
using System;
using System.Text;

using UsbLibrary;

namespace pelbenix
{
    class pelbenixDevice
    {
        /// <summary>
        /// Besides 0x01 to 0x09 and 0xF0/0xF1, the block 0x40 to 0x5F forms the range that
        /// on_usb_data_receive hands to the driver as whole reports.
        /// </summary>
        public enum PELBENIXCMD
        {
            AG_USB_CLEAR = 0x01,
            AG_USB_INFO_READ = 0x02,
            AG_USB_INFO_READ_ACK = 0x03,
            AG_USB_MODE = 0x04,
            AG_USB_MODE_ACK = 0x05,
            AG_USB_DFUCOMMADS = 0x06,
            AG_USB_DFUCOMMADS_ACK = 0x07,
            AG_DEVICE_COMMADS = 0x08,
            AG_DEVICE_COMMADS_ACK = 0x09,
            AG_USB_DEBUG = 0xF0,
            AG_USB_DEBUG_ACK = 0xF1,
            FIND_DEVICES_CMD = 0x40,
            FIND_DEVICES_CMD_ACK = 0x41,
            DRIVER_OPEN_DEVICE = 0x42,
            DRIVER_OPEN_DEVICE_ACK = 0x43,
            SYSTEM_USB_CMD = 0x44,
            DEVICE_STATE_NOTIFY = 0x45,
            BUTTONS_DATA_ACK = 0x46,
            PERFORMANCE_DATA_ACK = 0x47,
            LIGHTING_DATA_ACK = 0x48,
            MACROS_DATA_ACK = 0x49,
            PROFILES_NAME_ACK = 0x4A,
            BUTTON_DATA_UPDATE = 0x4B,
            BUTTONS_DATA_UPDATE = 0x4C,
            PERFORMANCE_DATA_UPDATE = 0x4D,
            LIGHTING_DATA_UPDATE = 0x4E,
            MACROS_DATA_UPDATE = 0x4F,
            MACROS_NAME_UPDATE = 0x50,
            PROFILES_NAME_UPDATE = 0x51,
            DATA_CLEAR_CMD = 0x52,
            DATA_RESET_CMD = 0x53,
            SURFACE_TUNING_CMD = 0x54,
            SURFACE_TUNING_ACK = 0x55,
            USB_ACK_CMD = 0x5F,
        };
        public enum EVENTCODE
        {
            ERROR_EVENT = 100,
            GET_USB_INFO_EVENT = 101,
        };

        public enum ag_usb_mode_t
        {
            AG_USB_MODE_NONE = 0x00,
            AG_USB_MODE_DFU_START = 0x01,
        };
        /// <summary>
        /// Filled by get_Info; pelbenixCMD_init sets deviceType to 2.
        /// </summary>
        public jalroRio.wanisharetoall.this_info_t Info;
        byte[] usbDataRevceiveBuffer = new byte[64];
        /// <summary>
        /// Info chunks of 30 bytes land at index*30, so indices 0 to 7 fit.
        /// </summary>
        byte[] usbDataRxFifo = new byte[256];//保存64个包数据，

        /// <summary>
        /// Packet size passed to dfu_Start; get_Info sets it back to 59.
        /// </summary>
        uint PACKKET_MAXSIZE = 59; //USB传输包大小

        public cyvoVik.norsarioDFU usbDeviceDfu;
        public norsarioDevice usbDevice;
        /// <summary>
        /// While true, each timer_handler tick sends an info request.
        /// </summary>
        bool readInfoTimer_flag;
        /// <summary>
        /// Keeps a multi-chunk read requesting further chunks; cleared when a chunk flagged 0x80
        /// arrives.
        /// </summary>
        bool readInfoFlag;
        byte getInfoIndex;

        public byte[] ag_usb_rng = new byte[5];

        public pelbenixDevice()
        {

        }

        public delegate void cmd_event(int event_code,int type,string objString);
        public delegate bool dfu_start_event(int type, uint pid);//用来告诉上层，TYPE是那个设备更新请求，PID是PID。
        public delegate bool usbData_send_t(byte[] txData);

        public event cmd_event delegate_cmd_event;
        public event dfu_start_event delegate_Dfu_startEvent;

        /// <summary>
        /// Must run before receive, timer_handler or stop, all of which use the helpers created
        /// here.
        /// </summary>
        public void pelbenixCMD_init()
        {
            Info.deviceType = 2; //usb
            Info.mac = "";
            Info.md5actvie = false;
            Info.dfumode = false;
            Info.name = "";
            Info.sn = "";
            Info.pid = 0;
            Info.version = "";
            usbDeviceDfu = new cyvoVik.norsarioDFU();
            usbDeviceDfu.delegate_cmd_event += usb_Event;
            // The driver gets two send hooks: usbDevice_Tx wraps a payload as a device command,
            // usbDevice_Driver_Tx sends it unwrapped.
            usbDeviceDfu.norsarioDfu_SendData += usbDeviceDFU_Tx;
            usbDeviceDfu.delegateDfuStart_Event += dfu_startEvent;

            usbDevice = new norsarioDevice();
            usbDevice.Device_Init(2);
            usbDevice.delegate_cmd_event += usb_Event;
            usbDevice.delegateDevice_SendData += usbDevice_Tx;
            usbDevice.delegateDevice_DriverSendData += usbDevice_Driver_Tx;

        }

        public event usbData_send_t delegate_usbData_send;//USB传输数据函数

        public void stop()
        {
            stop_ReadInfo();//停止用户通知数据上报
            stop_usbDeviceDfu();
            // No clear command is sent here.
            usbDevice.stop_FindDevices();
        }

        public void on_usb_data_receive(byte[] usbData,int size)
        {
            // size - 1 must be 0 to 64; the final received byte is not copied.
            System.Array.Copy(usbData, usbDataRevceiveBuffer, size - 1);
            byte cmd = (byte)(usbDataRevceiveBuffer[0] & 0x7f); //拿掉最高位
            // E.g. a report starting 0xC6 masks to 0x46 and goes to the driver with its command
            // byte, size - 1 bytes in all.
            if (cmd >= (byte)PELBENIXCMD.FIND_DEVICES_CMD && cmd <= (byte)PELBENIXCMD.USB_ACK_CMD)
            {
                byte[] pdata = new byte[size-1];
                Array.Copy(usbDataRevceiveBuffer, 0, pdata, 0, pdata.Length);
                usbDevice.rx_Process(pdata);
            }
            else
            {
                switch (cmd)
                {
                    case (byte)PELBENIXCMD.AG_USB_INFO_READ_ACK://USB获取物理设备信息
                        {
                            get_Info();
                        }
                        break;
                    case (byte)PELBENIXCMD.AG_USB_DFUCOMMADS_ACK: //USB更新设备命令反馈
                        {
                            // Payload is bytes 1 to size - 2, dropping the command byte; size must
                            // be at least 2.
                            byte[] pdata = new byte[size-2];
                            Array.Copy(usbDataRevceiveBuffer, 1, pdata, 0, size-2);
                            usbDeviceDfu.rx_Process(pdata);
                        }
                        break;
                    case (byte)PELBENIXCMD.AG_DEVICE_COMMADS_ACK:
                        {
                            // Needs a non-zero length no greater than size - 3, or the payload is
                            // dropped silently; size 8 allows up to 5 bytes.
                            if (usbDataRevceiveBuffer[1] > 0 && usbDataRevceiveBuffer[1] <= size - 3)
                            {
                                byte[] pdata = new byte[usbDataRevceiveBuffer[1]];
                                Array.Copy(usbDataRevceiveBuffer, 2, pdata, 0, pdata.Length);
                                usbDevice.rx_Process(pdata);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            // Runs after every report, including dropped ones.
            usbDevice.tx_Process();
        }
                
        //发送USB数据包
        public bool usb_send(byte[] cmd_data)
        {
            // Invoked without a null check, so a sender must be attached before any traffic.
            return delegate_usbData_send(cmd_data);
        }


        /* clear cmd execute status */
        public bool clear_usbCMD_Request()
        {
            byte[] cmd_data = {
                            (byte)PELBENIXCMD.AG_USB_CLEAR,
                            0x01,
                            0x02,
                            00
                        };
            return usb_send(cmd_data);
        }
        /*——————————————————————————————————start读取USB设备信息——————————————————————————————————*/
        public void start_ReadInfo()
        {
            // Restarts at chunk 0; the next timer tick sends the request.
            getInfoIndex = 0;
            usbDevice_readTimer_start(2000);
            readInfoFlag = true;
        }
        /// <summary>
        /// Only sets the flag; the interval argument is not used.
        /// </summary>
        void usbDevice_readTimer_start(int timems)
        {
            readInfoTimer_flag = true;
        }
        void stop_ReadInfo()
        {
            readInfoTimer_flag = false;
        }
        void get_Info_request()
        {

            // No clear precedes the request here; it carries the command, chunk index and five
            // random bytes, each 0 to 254.
            var ran = new Random();

            for (int i = 0; i < 5; i++)
            {
                ag_usb_rng[i] = (byte)((ran.Next(0, 255)) & 0xff);
            }
            byte[] cmd_data = {
					(byte)PELBENIXCMD.AG_USB_INFO_READ,
					getInfoIndex,//请求index
					ag_usb_rng[0],
					ag_usb_rng[1],
					ag_usb_rng[2],
					ag_usb_rng[3],
					ag_usb_rng[4]
			};
            usb_send(cmd_data);
        }
        /// <summary>
        /// Order per tick: optional info request, then the driver and the DFU helper.
        /// </summary>
        public void timer_handler()  //定时器函数,需要定时任务
        {
            if (readInfoTimer_flag)
            {
                get_Info_request();
            }

            usbDevice.timer_handler();
            usbDeviceDfu.timer_handler();
        }
        /// <summary>
        /// Byte 1 is the chunk index and bytes 2 to 31 are stored at index*30. The first reply
        /// stops timer polling, and each later reply requests index + 1 until the chunk flagged
        /// 0x80 arrives.
        /// </summary>
        void get_Info()
        {
            stop_ReadInfo();
            getInfoIndex = (byte)(usbDataRevceiveBuffer[1] + 1);
            Array.Copy(usbDataRevceiveBuffer, 2, usbDataRxFifo, (usbDataRevceiveBuffer[1] * 30), 30);
            Console.WriteLine("usbdata:{0}", jalroRio.wanisharetoall.ToHexString(usbDataRevceiveBuffer));
            // A flagged chunk is parsed whether or not a read is open.
            if ((usbDataRevceiveBuffer[0] & 0x80) == 0x80)
            {
                readInfoFlag = false;
                getInfoIndex = 0;

                // Little-endian: bytes 0x34, 0x12, 0x00, 0x00 give 0x00001234.
                Info.pid = (uint)(usbDataRxFifo[0] | (usbDataRxFifo[1]<<8) | (usbDataRxFifo[2]<<16) | (usbDataRxFifo[3]<<24));

                uint version= (uint)(usbDataRxFifo[4] | (usbDataRxFifo[5] << 8) | (usbDataRxFifo[6] << 16) | (usbDataRxFifo[7] << 24));
                PACKKET_MAXSIZE = 59;
                Info.usbVersion = version;
                Info.version = jalroRio.wanisharetoall.get_versionString(version);
                // Bit 0 of byte 8 gives md5actvie and bit 1 gives dfumode.
                Info.md5actvie = (usbDataRxFifo[8] & 0x01) != 0;
                Info.dfumode = (usbDataRxFifo[8] & 0x02) != 0;
                byte[] mac = new byte[5];
                Array.Copy(usbDataRxFifo, 9, mac, 0, 5);
                Info.mac = jalroRio.wanisharetoall.ToHexString(mac);
                Info.batteryValue = usbDataRxFifo[14];//GM001此字段为0
                // Byte 15 holds the name length, and the name follows from byte 16 as UTF-8, so
                // length 4 takes bytes 16 to 19 and the length can be at most 240.
                int i = 15;//GM001 开始
                byte[] name = new byte[usbDataRxFifo[i]];
                Array.Copy(usbDataRxFifo, i + 1, name, 0, usbDataRxFifo[i]);
                Info.name = System.Text.Encoding.UTF8.GetString(name);

                Console.WriteLine("usb_name:{0}", Info.name);

                //事件码、USB、路径 type 1:无线 2:USB
                usb_Event((int)EVENTCODE.GET_USB_INFO_EVENT,2,"0");//通知update列表

                //设备LOGO
                int type_count = i+20;
                // Read from fifo byte 52 (15 + 20 + 17) whatever the name length. It is set after
                // the event, so GET_USB_INFO_EVENT handlers still see the previous value.
                Info.hostIndex = usbDataRxFifo[type_count+17];//GM825 +17位置是设备编号，A、B两个
            }
            if (readInfoFlag)
            {
                // Asks for the next chunk while the read is open.
                get_Info_request();
            }
        }

        //——————————————————————————————————end 读取USB设备信息——————————————————————————————————

        public bool start_usbDeviceUpdate(string filename,string filedata)
        {
            // Uses Info.pid (0 until an info read completes), PACKKET_MAXSIZE and type 2.
            return usbDeviceDfu.dfu_Start(Info.pid,filename, filedata, PACKKET_MAXSIZE,2);
        }
        public void stop_usbDeviceDfu()
        {
            // Stops only the helper; nothing is sent.
            usbDeviceDfu.dfu_Stop();
        }

        bool usbDeviceDFU_Tx(byte[] dfuAckData)
        {
            // Wraps as [0x06, payload...].
            byte[] usbPacket = new byte[dfuAckData.Length + 1];
            usbPacket[0] = (byte)PELBENIXCMD.AG_USB_DFUCOMMADS; //0X06 为DF类型命令
            Array.Copy(dfuAckData, 0, usbPacket, 1, dfuAckData.Length);
            return usb_send(usbPacket);
        }


        void usb_Event(int event_code, int type,string objString)
        {
            // Forwards every event without a null check; no code gets extra handling here.
            delegate_cmd_event(event_code,type,objString);
        }
        //处理上传USB连接状态
        bool dfu_startEvent(int type, uint pid)
        {
            return delegate_Dfu_startEvent(type, pid);
        }
        bool usbDevice_Tx(byte[] txData)
        {
            // Wraps as [0x08, length, payload...]; lengths over 255 wrap in the byte cast.
            byte[] usbPacket = new byte[txData.Length + 2];
            usbPacket[0] = (byte)PELBENIXCMD.AG_DEVICE_COMMADS;
            usbPacket[1] = (byte)txData.Length;
            Array.Copy(txData, 0, usbPacket, 2, txData.Length);
            return usb_send(usbPacket);
        }

        bool usbDevice_Driver_Tx(byte[] txData)
        {
            // Sends a copy with no prefix, so the first payload byte is the first byte on the
            // wire.
            byte[] usbPacket = new byte[txData.Length];
            Array.Copy(txData, 0, usbPacket, 0, txData.Length);
            return usb_send(usbPacket);
        }

    }
}
