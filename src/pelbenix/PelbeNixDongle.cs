/*
 * Bridges the host and a USB dongle that has a wireless device behind it. Each incoming report
 * goes to on_usb_data_receive, which masks off the high bit of the first byte to find the packet
 * kind. It then routes the payload to the info reader, to one of two norsarioDFU helpers, or to
 * the norsarioDevice driver. Outgoing packets from those helpers come back through the *_Tx
 * methods, which add a command byte (plus a length byte for device commands) and leave through
 * usb_send. pelbenixCMD_init must run first, and the caller must call timer_handler periodically,
 * because that sends info requests and ticks the helpers.
 */
using System;
using System.Threading;
using UsbLibrary;

namespace pelbenix
{
    class PelbeNixDongle
    {
        /// <summary>
        /// First byte of each report; most requests are answered with their value plus one, e.g.
        /// AG_USB_INFO_READ 0x02 is acknowledged with 0x03.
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
            AG_DEVICEDFU_COMMADS = 0x0A,
            AG_DEVICEDFU_COMMADS_ACK = 0x0B,
            AG_USB_DEBUG = 0xF0,
            AG_USB_DEBUG_ACK = 0xF1,
            AG_USB_ERROR_ACK = 0xFF

        };

        public enum ag_usb_mode_t
        {
            AG_USB_MODE_NONE = 0x00,
            AG_USB_MODE_PAIR_START = 0x01,//设备配对启动
            AG_USB_MODE_DEVICE_DFU_START = 0x02,//设备升级启动
            AG_USB_MODE_DEVICE_DFU_STOP = 0x03,
            AG_USB_MODE_TEST_START = 0xA0,//进入机械寿命测试模式
            AG_USB_MODE_TEST_STOP = 0xA1,//退出机械寿命测试模式
        };

        /// <summary>
        /// Codes handed to delegate_cmd_event; usb_Event also watches for DISCONNECT_USERREQUEST
        /// beside these.
        /// </summary>
        public enum EVENTCODE
        {
            ERROR_EVENT = 200,
            GET_USB_INFO_EVENT = 201,
            SET_USB_INTO_DFU_EVNET = 202,
        };

        const int DISCONNECT_USERREQUEST = 1005;
        const byte AG_WIRELESS_DFU_REQ_TYPE_GOTO_BLE_DFU = 0x02;
        const int DFU_UPDATE_REQ_LEN = 5;

        public jalroRio.wanisharetoall.this_info_t Info;
        /// <summary>
        /// Working copy of the latest report; get_Info reads straight from it, so it is only
        /// meaningful right after on_usb_data_receive has copied a report in.
        /// </summary>
        byte[] usbDataRevceiveBuffer = new byte[64];
        /// <summary>
        /// Reassembles info replies in 30-byte chunks stored at index*30, so chunk indices 0 to 7
        /// fit (chunk 7 ends at byte 239).
        /// </summary>
        byte[] usbDataRxFifo = new byte[256];//保存64个包数据，

        /// <summary>
        /// Passed to the DFU helpers as their per-packet payload size.
        /// </summary>
        UInt32 USBDONGLEPACKKET_MAXSIZE = 59; //USB传输包大小

        UInt32 WIRELESSPACKKET_MAXSIZE = 59; //无线传输包大小


        public cyvoVik.norsarioDFU usbDongleDfu;
        public cyvoVik.norsarioDFU wirelessDeviceDfu;
        public norsarioDevice wirelessDevice;
        /// <summary>
        /// While true, every timer_handler tick sends another info request; stop_ReadInfo clears
        /// it, including on the first info reply.
        /// </summary>
        bool readInfoTimer_flag;
        /// <summary>
        /// Keeps a multi-chunk read open so get_Info asks for the next chunk itself; cleared when
        /// the chunk flagged 0x80 is parsed.
        /// </summary>
        bool readInfoFlag;
        /// <summary>
        /// Index of the next chunk to request; reset to 0 when a read starts and when it completes.
        /// </summary>
        byte getInfoIndex;

        /// <summary>
        /// Five fresh random bytes go into each info request.
        /// </summary>
        public byte[] ag_usb_rng = new byte[5];
        /// <summary>
        /// Filled from bytes 5 to 9 of a device-command ack and summed into the checksum built by
        /// start_to_requestDFU.
        /// </summary>
        public byte[] wireless_dfu_mac = new byte[5];

        /// <summary>
        /// Becomes 0x01 after a report whose command byte is 0x47 and 0x00 after an info-read ack;
        /// start_to_requestDFU branches on it.
        /// </summary>
        byte wireless_dfu_type;

        public PelbeNixDongle()
        {

        }

        public delegate void cmd_event(int event_code, int type, string objString);
        public delegate bool dfu_start_event(int type, UInt32 pid);//用来告诉上层，TYPE是那个设备更新请求，PID是PID。
        public delegate bool usbData_send_t(byte[] txData);

        /*——————————————————————————————————事件BEGIN——————————————————————————————————*/
        /*向上层回传不同设备接收的数据*/

        public event usbData_send_t delegate_usbData_send;//USB发送给用户数据函数
        /// <summary>
        /// usb_Event, dfu_startEvent and usb_send invoke their delegates without a null check, so
        /// each needs a subscriber before it fires.
        /// </summary>
        public event dfu_start_event delegate_Dfu_startEvent;
        public event cmd_event delegate_cmd_event;

        /*——————————————————————————————————事件END——————————————————————————————————*/

        /*——————————————————————————————————初始化、退出——————————————————————————————————*/
        //初始化USB触屏兼容方法
        public void pelbenixCMD_init()
        {
            // Resets identity fields; pid stays 0 until get_Info parses a complete reply, and the
            // DFU starts pass that pid on.
            Info.mac = "";
            Info.md5actvie = false;
            Info.dfumode = false;
            Info.name = "";
            Info.sn = "";

            Info.pid = 0;//初始化PID为0；
            Info.version = "";

            //USB DFU初始化
            usbDongleDfu = new cyvoVik.norsarioDFU();
            // Both DFU helpers report through usb_Event and dfu_startEvent; only their send hooks
            // differ, choosing the command byte that wraps their packets.
            usbDongleDfu.delegate_cmd_event += usb_Event;
            usbDongleDfu.delegateDfuStart_Event += dfu_startEvent;
            usbDongleDfu.norsarioDfu_SendData += usbDongleDfu_Tx;//绑定发送USB数据函数

            //无线设备DFU初始化
            wirelessDeviceDfu = new cyvoVik.norsarioDFU();
            wirelessDeviceDfu.delegate_cmd_event += usb_Event;
            wirelessDeviceDfu.delegateDfuStart_Event += dfu_startEvent;
            wirelessDeviceDfu.norsarioDfu_SendData += wirelessDeviceDfu_Tx;//绑定发送USB数据函数

            //初始化支持鼠标驱动的相关设备初始化
            wirelessDevice = new norsarioDevice();
            wirelessDevice.Device_Init(3);//类型3为无线
            wirelessDevice.delegate_cmd_event += usb_Event;
            wirelessDevice.delegateDevice_SendData += usbDevice_Tx;


        }

        //停止向无线设备请求读信息命令
        public void stop()
        {
            // Both DFU stops also send a clear command, so a full stop puts two clears on the bus.
            stop_ReadInfo();//停止读无线设备命令
            stop_usbDongleDfu(); //停止usbdongle DFU
            stop_wirelessDeviceDfu();//停止生产工具向用户请求Dfu
        }

        /// <summary>
        /// With wireless_dfu_type 0x01 it builds a five-byte request and sends it via usbDevice_Tx,
        /// so it leaves as [0x08, 0x05, 0x0A, type, r1, r2, sum]; otherwise it only raises
        /// SET_USB_INTO_DFU_EVNET upward.
        /// </summary>
        public void start_to_requestDFU(byte type)
        {
            if (wireless_dfu_type == 0x01)//产测的Dongle编译额DFU方式
            {
                byte[] usbDataToBle = new byte[DFU_UPDATE_REQ_LEN];
                usbDataToBle[0] = (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS;
                usbDataToBle[1] = type;
                var ran = new Random();
                // Random.Next(0, 255) yields 0 to 254, so the mask leaves the value unchanged.
                usbDataToBle[2] = (byte)((ran.Next(0, 255)) & 0xff);
                usbDataToBle[3] = (byte)((ran.Next(0, 255)) & 0xff);
                // Checksum is the low byte of both random bytes plus all five wireless_dfu_mac
                // bytes; e.g. 0x80 and 0x90 with MAC bytes of 0x01 give 0x115, stored as 0x15.
                usbDataToBle[4] = (byte)((usbDataToBle[2] + usbDataToBle[3] + wireless_dfu_mac[0] + wireless_dfu_mac[1] + wireless_dfu_mac[2] + wireless_dfu_mac[3] + wireless_dfu_mac[4]) & 0xff);
                usbDevice_Tx(usbDataToBle);
            }
            else//非产测
            {
                usb_Event((int)EVENTCODE.SET_USB_INTO_DFU_EVNET, 1, "0");
            }
        
       }
        /*——————————————————————————————————end——————————————————————————————————*/

        public void on_usb_data_receive(byte[] usbData, int size)
        {
            // Copies size - 1 bytes, so size must be 1 to 65; the final received byte is never
            // kept.
            Array.Copy(usbData, usbDataRevceiveBuffer, size - 1);//记录USB接到数据
            // Masking lets a chunk flagged as last (0x80, tested in get_Info) still match its
            // case.
            switch ((usbDataRevceiveBuffer[0] & 0x7f)) //拿掉最高位,接到数据包类型
            {
                /*接到USB Dongle数据，全部向上回复*/
                case (byte)PELBENIXCMD.AG_USB_INFO_READ_ACK:
                    {
                        get_Info();
                        wireless_dfu_type = 0x00;
                    }
                    break;

                case (byte)PELBENIXCMD.AG_USB_DFUCOMMADS_ACK://USB DONGLE DFU 命令反馈
                    {
                        // DFU payload is bytes 1 to size - 2, dropping the command byte; size must
                        // be at least 2.
                        byte[] pdata = new byte[size - 2];
                        Array.Copy(usbDataRevceiveBuffer, 1, pdata, 0, size - 2);

                        usbDongleDfu.rx_Process(pdata);

                    }
                    break;
                case (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS_ACK:
                    {
                        byte[] pdata = new byte[size - 2];
                        Array.Copy(usbDataRevceiveBuffer, 1, pdata, 0, size - 2);
                        wirelessDeviceDfu.rx_Process(pdata);

                    }
                    break;
                case (byte)PELBENIXCMD.AG_DEVICE_COMMADS_ACK://IND开发设备驱动响应
                    //此命令回来对无线DFU进行判断
                    if (usbDataRevceiveBuffer[3] == (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS_ACK)
                    {
                        Buffer.BlockCopy(usbDataRevceiveBuffer, 5, wireless_dfu_mac, 0, 5);
                        if (usbDataRevceiveBuffer[4] == 0x01)
                        {
                            start_to_requestDFU(AG_WIRELESS_DFU_REQ_TYPE_GOTO_BLE_DFU);//设备接收到此命令就，进入DFU，并使用获取到MAC使用BLE升级 
                        }
                        else if (usbDataRevceiveBuffer[4] == 0x02)
                        {
                            usb_Event((int)EVENTCODE.SET_USB_INTO_DFU_EVNET, 1, "0");
                        }
                    }
                    {
                        //获取剩余长度
                        if (usbDataRevceiveBuffer[1] > (size - 3))//数据长度不足
                        {
                            // Leaves the switch only; tx_Process below still runs.
                            break;
                        }

                        // This block runs for every device-command ack, the DFU-marker case
                        // included; e.g. size 10 with length byte 4 passes 4 <= 7 and bytes 2 to 5
                        // go to the driver.
                        byte[] pdata = new byte[usbDataRevceiveBuffer[1]];
                        Array.Copy(usbDataRevceiveBuffer, 2, pdata, 0, usbDataRevceiveBuffer[1]);

                        wirelessDevice.rx_Process(pdata);

                    }
                    break;
                // Only records the marker; nothing is sent or raised here.
                case 0x47:
                    {
                        wireless_dfu_type = 0x01;
                    }
                    break;
                default:
                    break;
            }

            // Runs after every report, including those the switch ignores or rejects for length.
            wirelessDevice.tx_Process();//无线设备驱动，色系、读剩余电量等  USBDongle读不能直接读。


        }

        /// <summary>
        /// Every outgoing packet in this class goes through here; the subscriber's result is
        /// returned unchanged.
        /// </summary>
        public bool usb_send(byte[] cmd_data)
        {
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
            bool result = usb_send(cmd_data);            
            // Blocks the calling thread 10 ms, also when called from info requests, DFU start and
            // stop, or usb_Event.
            Thread.Sleep(10);
            return result;
        }
        /*——————————————————————————————————start读取USB设备信息——————————————————————————————————*/
        public void start_ReadInfo()
        {
            // Restarts at chunk 0; the next timer_handler tick sends the first request.
            getInfoIndex = 0;
            usbDevice_readTimer_start(2000);
            readInfoFlag=true;
        }
        /// <summary>
        /// Only raises the polling flag; the interval argument is not used, so requests go out at
        /// whatever rate timer_handler is called.
        /// </summary>
        void usbDevice_readTimer_start(int timems)
        {
            readInfoTimer_flag=true;
        }
        void stop_ReadInfo()
        {
            readInfoTimer_flag = false;
        }
        void get_Info_request()
        {
            // Each request first sends a clear (with its 10 ms pause), so one info request costs
            // two sends.
            clear_usbCMD_Request();
            Console.WriteLine("get_Info_request");
            var ran = new Random();

            for (int i = 0; i < 5; i++)
            {
                ag_usb_rng[i] = (byte)((ran.Next(0, 255)) & 0xff);
            }
            // Seven bytes: command, chunk index, then the five random bytes.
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
        /// Order per tick: an info request if polling is on, then the driver and both DFU helpers;
        /// all three objects must exist, so pelbenixCMD_init has to have run.
        /// </summary>
        public void timer_handler()  //定时器函数,需要定时任务
        {
            if (readInfoTimer_flag)
            {
                get_Info_request();
            }
            wirelessDevice.timer_handler();
            usbDongleDfu.timer_handler();//usbDongle Dfu
            wirelessDeviceDfu.timer_handler();
        }

        public void get_device_notify_request()
        {
            byte[] cmd_data = {
					0x46,
					0x81,
					0x01,
				};
            // The send result is discarded.
            usb_send(cmd_data);
        }


        public void get_cmd_dongle_state()
        {
            byte[] cmd_data = {
					0x58,
					0x81,
					0x01,
				};
            usb_send(cmd_data);
        }
        /// <summary>
        /// Byte 1 is the chunk index and bytes 2 to 31 its data. The first reply stops timer
        /// polling, and each later reply requests index + 1 directly until a chunk flagged 0x80
        /// arrives. E.g. chunks 0 and 1 fill fifo bytes 0 to 59.
        /// </summary>
        void get_Info()
        {
            stop_ReadInfo();
            getInfoIndex = (byte)(usbDataRevceiveBuffer[1] + 1);
            Array.Copy(usbDataRevceiveBuffer, 2, usbDataRxFifo, (usbDataRevceiveBuffer[1] * 30), 30);
            Console.WriteLine("usbdata:{0}", jalroRio.wanisharetoall.ToHexString(usbDataRevceiveBuffer));
            // Fields are parsed only if a read is still open; a flagged chunk arriving after that
            // only stores its bytes.
            if ((usbDataRevceiveBuffer[0] & 0x80) == 0x80 && readInfoFlag)
            {
                readInfoFlag = false;
                getInfoIndex = 0;

                // Little-endian: fifo bytes 0x34, 0x12, 0x00, 0x00 give pid 0x00001234.
                Info.pid = (UInt32)(usbDataRxFifo[0] | (usbDataRxFifo[1] << 8) | (usbDataRxFifo[2] << 16) | (usbDataRxFifo[3] << 24));
                Info.usbVersion = (UInt32)(usbDataRxFifo[4] | (usbDataRxFifo[5] << 8) | (usbDataRxFifo[6] << 16) | (usbDataRxFifo[7] << 24));
                Info.version = jalroRio.wanisharetoall.get_versionString(Info.usbVersion);

                // Bit 0 of byte 8 gives md5actvie and bit 1 gives dfumode; 0x03 sets both.
                Info.md5actvie = (usbDataRxFifo[8] & 0x01) != 0;
                Info.dfumode = (usbDataRxFifo[8] & 0x02) != 0;
                byte[] mac = new byte[5];
                // Bytes 9 to 13 form the MAC, stored as hex text; byte 14 is the battery value and
                // byte 15 is skipped.
                Array.Copy(usbDataRxFifo, 9, mac, 0, 5);
                Info.mac = jalroRio.wanisharetoall.ToHexString(mac);

                Info.batteryValue = usbDataRxFifo[14];

                int i = 16;//GM820处于波动状态兼容处理；
                // device_pid is read little-endian from bytes 16 to 19.
                Info.device_pid = (UInt32)(usbDataRxFifo[i] | (usbDataRxFifo[i + 1] << 8) | (usbDataRxFifo[i + 2] << 16) | (usbDataRxFifo[i + 3] << 24));

                if (Info.device_pid == 0xFFFFFFFF)//没有驱动时11111111判断处理，防止不更新PID
                {
                    Info.device_pid = 0;
                }

                // Clears the low four bits, so 0x12345678 becomes 0x12345670.
                Info.device_pid &= 0xFFFFFFF0;//链接时FFFFFFFF设备PID要修正
                // Raised after every field is set, so the handler sees a complete Info.
                usb_Event((int)EVENTCODE.GET_USB_INFO_EVENT, 1, "0");
                Console.WriteLine("usb_name:{0}", Info.name);

            }
            // Asks for the next chunk while the read is open; once the last chunk is parsed,
            // requests stop.
            if (readInfoFlag)
            {
                get_Info_request();
            }
        }

        //——————————————————————————————————end 读取USB设备信息——————————————————————————————————
        //启动自带的USB更新列表的方法
        public bool start_usbDongleUpdate(String filename, String filedata)
        {
            clear_usbCMD_Request();
            // Clears first, then starts with Info.pid, packet size 59 and type 1.
            return usbDongleDfu.dfu_Start(Info.pid,filename, filedata, USBDONGLEPACKKET_MAXSIZE,1);
        }
        public void stop_usbDongleDfu()
        {
            // Stops the helper before sending the clear.
            usbDongleDfu.dfu_Stop();
            clear_usbCMD_Request();
        }

        //USB DFU无线更新过程中使用的USB发送数据函数
        bool usbDongleDfu_Tx(byte[] dfuAckData)
        {
            // Wraps the helper's packet as [0x06, payload...], one byte longer than the payload.
            byte[] usbPacket = new byte[dfuAckData.Length + 1];
            usbPacket[0] = (byte)PELBENIXCMD.AG_USB_DFUCOMMADS; //0x06 为DFU类型命令
            Array.Copy(dfuAckData, 0, usbPacket, 1, dfuAckData.Length);
            if (usb_send(usbPacket))
            {
                return true;
            }
            else
            {
                // A failed send is reported as ERROR_EVENT with type 1 before false returns to the
                // helper.
                usb_Event((int)EVENTCODE.ERROR_EVENT, 1, "0");
                return false;
            }
        }

        //启动无线设备提供图片更新的方法
        public bool start_wirelessDeviceUpdate(UInt32 pid, String filename, String filedata, byte[] dfu_address)
        {
            clear_usbCMD_Request();
            // Passes the caller's pid and dfu_address with packet size 59 and type 3.
            return wirelessDeviceDfu.wirelessdfu_Start(pid,filename, filedata, WIRELESSPACKKET_MAXSIZE, 3, dfu_address);
        }
        public void stop_wirelessDeviceDfu()
        {
            wirelessDeviceDfu.dfu_Stop();
            clear_usbCMD_Request();
        }
        //wireless DFU通过USB发送数据的函数
        bool wirelessDeviceDfu_Tx(byte[] txData)
        {

            byte[] usbPacket = new byte[txData.Length + 1];
            // Same command byte that start_to_requestDFU puts first in its request.
            usbPacket[0] = (byte)PELBENIXCMD.AG_DEVICEDFU_COMMADS;
            Array.Copy(txData, 0, usbPacket, 1, txData.Length);
            if (usb_send(usbPacket))
            {
                return true;
            }
            else
            {
                // Failure is reported with type 3, telling it apart from the dongle helper's type
                // 1.
                usb_Event((int)EVENTCODE.ERROR_EVENT, 3, "0");
                return false;
            }
        }

        /// <summary>
        /// Shared sink for every helper's events: it forwards first, then for code 1005 also sends
        /// a clear, which pauses 10 ms.
        /// </summary>
        void usb_Event(int event_code, int type, string objString)
        {
            delegate_cmd_event(event_code, type, objString);
            if (event_code == DISCONNECT_USERREQUEST)
            {
                clear_usbCMD_Request();//通知清除状态
            }
        }
        //处理上传USB连接状态
        bool dfu_startEvent(int type, UInt32 pid)
        {
            // Returns the upper layer's answer to the DFU helper.
            return delegate_Dfu_startEvent(type, pid);
        }
        bool usbDevice_Tx(byte[] txData)
        {
            // Wraps as [0x08, length, payload...]; the length is cast to byte, so a 5-byte payload
            // becomes a 7-byte packet and lengths over 255 wrap.
            byte[] usbPacket = new byte[txData.Length + 2];
            usbPacket[0] = (byte)PELBENIXCMD.AG_DEVICE_COMMADS;
            usbPacket[1] = (byte)txData.Length;
            Array.Copy(txData, 0, usbPacket, 2, txData.Length);
            return usb_send(usbPacket);
        }
    }
}
