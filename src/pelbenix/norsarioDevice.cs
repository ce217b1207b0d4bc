/*
 * Runs a request and reply protocol with a wireless device through two send callbacks, one for
 * device frames and one for driver frames. A single current step in device_step decides what
 * tx_Process builds and which replies rx_Process acts on. The start and driver_* methods set up a
 * step and arm retransmission. The host then calls tx_Process to send, passes every received frame
 * to rx_Process, and calls timer_handler on a timer, so the current request is sent again until a
 * matching reply ends the step. Only one frame waits in tx_pengding at a time, and it stays there
 * until its callback returns true. Replies with commands 0x40 to 0x5F are reassembled and cached
 * by driver_data_rx_process, lower commands are handled inline for find, name and serial reads,
 * and results go out through delegate_cmd_event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using jalroRio;

namespace pelbenix
{
    class norsarioDevice
    {
        /// <summary>
        /// Device description from the latest find reply, or the one passed to driver_open_Device;
        /// its deviceType goes with every event raised here.
        /// </summary>
        public wanisharetoall.this_info_t Info;
        private byte[] Rx_Buffer = new byte[64];
        /// <summary>
        /// 64-byte reassembly buffer for name and serial replies: the payload of packet n lands at
        /// n * open_deviceinfo.maxSize, and byte 0 of the result holds the string length.
        /// </summary>
        private byte[] Rx_FIFO = new byte[64];
        /// <summary>
        /// Five random bytes picked per search and carried in every find request; both find start
        /// methods regenerate them.
        /// </summary>
        private byte[] find_rng = new byte[5];
        /// <summary>
        /// Devices seen during the current search, matched by mac string; cleared when a search
        /// starts or a device is opened.
        /// </summary>
        private List<wanisharetoall.this_info_t> find_list = new List<wanisharetoall.this_info_t>();
        /// <summary>
        /// Queue of frames built by add_TxData. Only the head is resent while the step is
        /// DEVICE_STEP_NONE, and it leaves the queue only when rx_Process sees its matching reply.
        /// </summary>
        private List<byte[]> txPendingDatas = new List<byte[]>();
        /// <summary>
        /// Single outgoing slot: at most one frame waits for a send callback. Type 0 picks
        /// delegateDevice_SendData and any other value picks delegateDevice_DriverSendData.
        /// </summary>
        public struct tx_pengding_t
        {
            public bool txpengdingFlag;
            public int length;
            public byte[] txData;
            public int type;
        };
        private tx_pengding_t tx_pengding;
        private byte macro_update_index;
        private byte[] macro_update_data;

        /// <summary>
        /// Command codes are the first byte of each frame. Each unassigned member is the previous
        /// value plus one, so DEVICE_FIND_CMD is 0x04 and its ack 0x05, FIND_DEVICES_CMD_ACK is
        /// 0x41 and SURFACE_TUNING_ACK is 0x55. Inserting a member shifts every later wire value.
        /// The queue matching in rx_Process relies on each device ack being its request plus one.
        /// </summary>
        public enum DEVICE_CMD_T
        {
            DEVICE_CMD_CLEAR = 0x01,
            DEVICE_ERROR_ACK = 0x02,
            DEVICE_ERROR_INDEX_ACK,
            DEVICE_FIND_CMD,
            DEVICE_FIND_CMD_ACK,
            DEVICE_INFO_NAME_CMD,
            DEVICE_INFO_NAME_CMD_ACK,
            DEVICE_INFO_SN_CMD,
            DEVICE_INFO_SN_CMD_ACK,
            DEVICE_WIRELESS_DFUSTART,
            DEVICE_WIRELESS_DFUSTART_ACK,

            /// <summary>
            /// Values from here through USB_ACK_CMD, 0x40 to 0x5F, are routed by rx_Process to
            /// driver_data_rx_process.
            /// </summary>
            FIND_DEVICES_CMD = 0x40,
            FIND_DEVICES_CMD_ACK,
            OPEN_DEVICE_DRIVER_PIPE,
            OPEN_DEVICE_DRIVER_PIPE_ACK,
            SYSTEM_USB_CMD,
            DEVICE_STATE_NOTIFY,
            BUTTONS_DATA_ACK,
            PERFORMANCE_DATA_ACK,
            LIGHTING_DATA_ACK,
            MACROS_DATA_ACK,
            PROFILES_NAME_ACK,
            BUTTON_DATA_UPDATE,
            BUTTONS_DATA_UPDATE,
            PERFORMANCE_DATA_UPDATE,
            LIGHTING_DATA_UPDATE,
            MACROS_DATA_UPDATE,
            MACROS_NAME_UPDATE,
            PROFILES_NAME_UPDATE,
            DATA_CLEAR_CMD,
            DATA_RESET_CMD,
            SURFACE_TUNING_CMD,
            SURFACE_TUNING_ACK,

            USB_ACK_CMD = 0x5F,
        };
        /// <summary>
        /// Sub-command placed in byte 2 of the SYSTEM_USB_CMD read requests built by
        /// driver_data_tx_process.
        /// </summary>
        public enum SYSTEM_USB_CMD_TYPE
        {
            READ_DEVICE_STATE_NOTIFY = 0,
            SWITCH_NEW_PROFILE,
            READ_BUTTONS_DATA,
            READ_PERFORMANCE_DATA,
            READ_LIGHTING_DATA,
            READ_MACROS_DATA,
            READ_PROFILES_NAME,
        }

        /// <summary>
        /// The current step decides what is sent and which replies are acted on. tx_Process builds
        /// frames for NONE, FIND, NAME_READ and SN_READ, and driver_data_tx_process builds them for
        /// the DRIVER_* steps.
        /// </summary>
        public enum DEVICE_STEP_T
        {
            DEVICE_STEP_NONE = 0,

            //设备操作步骤
            DEVICE_STEP_FIND,
            DEVICE_STEP_NAME_READ,  //读取设备名称
            DEVICE_STEP_SN_READ,    //读取SN
            DEVICE_STEP_HOST_CONFIG_READ, //读取主机配置信息
            DEVICE_STEP_FLASH_CONFIG_READ_MACRO,    //读取设备码表宏数据
            DEVICE_STEP_FLASH_CONFIG_READ_MAP2,    //读取设备码表数据2
            DEVICE_STEP_FLASH_CONFIG_READ_MAP1, //读取设备码表数据1
            DEVICE_STEP_FLASH_CONFIG_READ_MAP0, //读取设备码表数据0
            DEVICE_STEP_NAME_UPDATE,
            DEVICE_STEP_SN_UPDATE,  //写设备SN
            DEVICE_STEP_HOST_CONFIG_UPDATE,
            DEVICE_STEP_FLASH_CONFIG_UPDATE,
            DEVICE_STEP_FLASH_CONFIG_MACRO_UPDATE,

            //驱动操作步骤
            DRIVER_FIND_DEVICES,                //驱动搜索设备
            DRIVER_OPEN_DEVICE_DRIVER_PIPE,     //驱动打开无线设备通道
            DRIVER_GET_DEVICE_STATE_NOTIFY,     //驱动读取设备状态
            DRIVER_GET_BUTTONS_DATA,            //驱动读取设备按键数据
            DRIVER_GET_PERFORMANCE_DATA,        //驱动读取设备性能数据
            DRIVER_GET_LIGHTING_DATA,           //驱动读取设备指示灯数据
            DRIVER_GET_MACROS_DATA,             //驱动读取设备宏数据
            DRIVER_GET_PROFILES_NAME,           //驱动读取设备配置名
            DRIVER_UPDATE_BUTTON_DATA,          //驱动更新单个按键数据
            DRIVER_UPDATE_BUTTONS_DATA,         //驱动更新多个按键数据
            DRIVER_UPDATE_PERFORMANCE_DATA,     //驱动更新性能数据
            DRIVER_UPDATE_LIGHTING_DATA,        //驱动更新指示灯数据
            DRIVER_UPDATE_MACRO_DATA,           //驱动更新宏数据
            DRIVER_UPDATE_MACRO_NAME,           //驱动更新宏名
            DRIVER_UPDATE_PROFILES_NAME,        //驱动更新配置名
            DRIVER_CLEAR_DATA,                  //清除指定配置数据
            DRIVER_RESET_DATA,                  //重置指定配置数据
            DRIVER_SURFACE_TUNING,              //移动板完整性识别
        };

        public enum HOST_CONFIG_RELOAD_T
        {
            HOST_CONFIG_RELOAD_NC = 0x00,
            HOST_CONFIG_RELOAD_KEYMAP = 0x01,
            HOST_CONFIG_RELOAD_BACKLIGHT = 0x02,
            HOST_CONFIG_RELOAD_REPORTRATE = 0x03,
        };

        /// <summary>
        /// Codes passed as the first argument of delegate_cmd_event, numbered upward from 300 in
        /// declaration order, so DEVICE_GET_FIND_EVENT is 301 and DEVICE_BAR_STEP_EVENT is 307.
        /// </summary>
        public enum EVENTCODE
        {
            DEVICE_ERROR_EVENT = 300,
            DEVICE_GET_FIND_EVENT,
            DEVICE_GET_NAME_EVENT,
            DEVICE_GET_SN_EVENT,
            DEVICE_GET_HOSTCONFIG_EVENT,
            DEVICE_GET_FLASHCONFIG_EVENT,
            DEVICE_UPDATE_FINISH_EVENT,
            DEVICE_BAR_STEP_EVENT,
            DEVICE_READ_INFO_FINISH,
        };
        //设备函数回调
        public delegate bool Device_Send_t(byte[] txData);
        /// <summary>
        /// A send callback returns true when it took the frame. False leaves the frame in
        /// tx_pengding, so the next tx_Process call offers it again. Each event needs a subscriber
        /// before tx_Process sends through it, because invoking an event with no subscriber throws
        /// NullReferenceException.
        /// </summary>
        public event Device_Send_t delegateDevice_SendData;
        public event Device_Send_t delegateDevice_DriverSendData;

        /// <summary>
        /// State for the opened device. maxSize is written into request frames and is also the
        /// Rx_FIFO stride per packet. txIndex is the next packet index expected in name and serial
        /// replies. error_flag together with error_mode makes tx_Process send an index error frame
        /// instead of the normal request.
        /// </summary>
        public struct open_device_t
        {
            public int maxSize;
            public byte timeInterval;
            public uint flashPagesize;
            public wanisharetoall.this_info_t Info;
            public byte[] hostCfg;
            public uint table_Start;
            public uint table_Size;
            public int map_keys_num;
            public int map_bl_leds_num;
            public uint map_size;
            public byte[] tableData;
            public bool openFlag;

            public DEVICE_MODE_T mode;
            public int bar_max;
            public int bar_index;
            public ushort txIndex;
            public ushort rxIndex;
            public uint txPageStart;
            public DEVICE_CMD_T error_mode;
            public bool error_flag;
        };
        public open_device_t open_deviceinfo;
        public enum DEVICE_MODE_T
        {
            DEVICE_MODE_NONE = 0,
            DEVICE_MODE_READ,
            DEVICE_MODE_READTABLES,
        }
        /// <summary>
        /// Receives event code, Info.deviceType and a text payload; device_Event invokes it without
        /// a null check, so a subscriber must exist before any event is raised.
        /// </summary>
        public event cmd_event delegate_cmd_event;
        public delegate void cmd_event(int event_code, int type, string objString);

        /// <summary>
        /// Change this only through set_newDeviceStep, so the per-step indices and the
        /// retransmission flag are reset together.
        /// </summary>
        private DEVICE_STEP_T device_step;
        /// <summary>
        /// Prepares a new session: stores the device type, empties the pending slot and the queue,
        /// returns to DEVICE_STEP_NONE and disarms retransmission. find_list, open_deviceinfo and
        /// driver_data keep their contents.
        /// </summary>
        public void Device_Init(int type)
        {
            Info.deviceType = type;
            tx_pengding.txpengdingFlag = false;
            txPendingDatas.Clear();
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
            readInfoTimer_flag = false;
        }
        /// <summary>
        /// Drops any pending frame and returns to DEVICE_STEP_NONE, which also disarms
        /// retransmission; frames queued by add_TxData stay in txPendingDatas.
        /// </summary>
        public void Device_Close()
        {
            tx_pengding.txpengdingFlag = false;
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
        }

        /// <summary>
        /// When true, timer_handler resends. The start and driver_* methods set it, and entering
        /// DEVICE_STEP_NONE clears it.
        /// </summary>
        private bool readInfoTimer_flag;
        private int reTxProcessTimerCnt;
        /// <summary>
        /// The counter is zeroed by Start, by every tx_Process call and by every received frame.
        /// </summary>
        private void reTxProcessTimer_Start()
        {
            readInfoTimer_flag = true;
            reTxProcessTimerCnt = 0;
        }
        private void reTxProcessTimer_Reset()
        {
            reTxProcessTimerCnt = 0;
        }
        private void reTxProcessTimer_Stop()
        {
            reTxProcessTimerCnt = 0;
            readInfoTimer_flag = false;
        }
        /// <summary>
        /// Called periodically by the host. While retransmission is armed, each tick calls
        /// tx_Process. That call resends a frame the callback refused, or rebuilds the current
        /// step's request when the slot is empty.
        /// </summary>
        public void timer_handler()
        {
            if (readInfoTimer_flag == true)
            {
                reTxProcessTimerCnt++;
                reTxProcessTimerCnt = 0;
                Console.WriteLine("timeout");
                tx_Process();
            }
        }

        /// <summary>
        /// Entry point for every received frame, which must hold at least one byte. The low seven
        /// bits of byte 0 are the command, and bit 7 marks the last packet of a name or serial
        /// reply. Any frame empties the pending slot, so a frame the callback refused is discarded
        /// and the next tx_Process builds a fresh request.
        /// </summary>
        public void rx_Process(byte[] rxData)
        {
            reTxProcessTimerCnt = 0;
            tx_pengding.txpengdingFlag = false;
            DEVICE_CMD_T cmd = (DEVICE_CMD_T)(rxData[0] & 0x7F);
            // The driver path gets the unmasked frame, for example 0x41 (FIND_DEVICES_CMD_ACK).
            if (cmd >= DEVICE_CMD_T.FIND_DEVICES_CMD && cmd <= DEVICE_CMD_T.USB_ACK_CMD)
            {
                driver_data_rx_process(rxData);
                return;
            }

            // With no active step, a reply can only confirm the head of txPendingDatas.
            if (device_step == DEVICE_STEP_T.DEVICE_STEP_NONE)
            {
                if (txPendingDatas.Count > 0)
                {
                    var pendingData = txPendingDatas[0];
                    // A reply matches when its command is the request's plus one and its two index
                    // bytes equal bytes 7 and 8 of the request. For example, a queued
                    // DEVICE_INFO_NAME_CMD (0x06) with index 2 is confirmed by 0x07 or 0x87
                    // followed by 02 00. The head then leaves the queue so tx_Process moves on to
                    // the next one.
                    if ((rxData[0] & 0x7F) == pendingData[0] + 1 && pendingData[7] == rxData[1] && pendingData[8] == rxData[2])
                    {
                        txPendingDatas.Remove(txPendingDatas[0]);
                    }
                }
                return;
            }

            switch (cmd)
            {
                case DEVICE_CMD_T.DEVICE_FIND_CMD_ACK:
                    // Find replies are ignored unless a device-protocol search is running.
                    if (device_step != DEVICE_STEP_T.DEVICE_STEP_FIND)
                        break;
                    // The payload starts at byte 1 and at most 64 bytes are copied. A reply
                    // shorter than 16 payload bytes leaves older Rx_FIFO contents in the fields
                    // read below.
                    Array.Copy(rxData, 1, Rx_FIFO, 0, Math.Min(rxData.Length - 1, Rx_FIFO.Length));
                    // Fields are little-endian: payload bytes 01 02 03 04 give pid 0x04030201.
                    // Bytes 4 to 7 are the version code, bits 0 and 1 of byte 8 are flags, bytes 9
                    // to 13 the mac, byte 14 the battery and byte 15 the host index.
                    Info.pid = (UInt32)(Rx_FIFO[0] | (Rx_FIFO[1] << 8) | (Rx_FIFO[2] << 16) | (Rx_FIFO[3] << 24));
                    UInt32 versionCode = (UInt32)(Rx_FIFO[4] | (Rx_FIFO[5] << 8) | (Rx_FIFO[6] << 16) | (Rx_FIFO[7] << 24));
                    Info.version = wanisharetoall.get_versionString(versionCode);
                    Info.md5actvie = ((Rx_FIFO[8] & 0x01) != 0) ? true : false;
                    Info.dfumode = ((Rx_FIFO[8] & 0x02) != 0) ? true : false;
                    byte[] macBuffer = new byte[5];
                    Array.Copy(Rx_FIFO, 9, macBuffer, 0, 5);
                    Info.mac = wanisharetoall.ToHexString(macBuffer);
                    Info.batteryValue = Rx_FIFO[14];
                    Info.hostIndex = Rx_FIFO[15];
                    // A device already listed by mac is not added again. Each reply still raises a
                    // find event, so one device can be reported several times in a search.
                    bool foundExist = false;
                    for (int i = 0; i < find_list.Count; i++)
                    {
                        var f = find_list[i];
                        if (f.mac == Info.mac)
                        {
                            foundExist = true;
                            f.batteryValue = Info.batteryValue;
                            break;
                        }
                    }
                    if (foundExist == false)
                    {
                        find_list.Add(Info);
                    }
                    device_Event((int)EVENTCODE.DEVICE_GET_FIND_EVENT, Info.deviceType, get_device_info(Info));
                    Console.WriteLine($"MAC:{Info.mac}");

                    break;
                case DEVICE_CMD_T.DEVICE_INFO_NAME_CMD_ACK:
                    if (device_step != DEVICE_STEP_T.DEVICE_STEP_NAME_READ)
                        break;
                    if (rxData.Length < 4)
                        break;
                    // Name replies carry a little-endian packet index in bytes 1 and 2, the
                    // payload length in byte 3 and the payload from byte 4 on.
                    UInt16 index = (UInt16)(rxData[1] | (rxData[2] << 8));
                    // Only the packet that was requested is stored. Accepting it advances txIndex,
                    // so the next request asks for the following packet; with maxSize 20, packet 1
                    // fills Rx_FIFO from offset 20.
                    if (open_deviceinfo.txIndex == index)
                    {
                        // A packet whose declared length overruns the frame or Rx_FIFO is dropped
                        // without advancing, so the same index is requested again.
                        if (!rx_fifo_fits(rxData, index * open_deviceinfo.maxSize))
                            break;
                        open_deviceinfo.txIndex++;
                        open_deviceinfo.error_flag = false;
                        Array.Copy(rxData, 4, Rx_FIFO, index * open_deviceinfo.maxSize, rxData[3]);
                        if ((rxData[0] & 0x80) == 0x80)
                        {
                            // Rx_FIFO[0] is the name length, capped at 63 so the copy stays inside
                            // the 64-byte buffer; the bytes are decoded as UTF-8.
                            int nameLength = Math.Min(Rx_FIFO[0], Rx_FIFO.Length - 1);
                            byte[] nameData = new byte[nameLength];
                            Array.Copy(Rx_FIFO, 1, nameData, 0, nameLength);
                            Info.name = Encoding.UTF8.GetString(nameData);
                            //查询设备并获取名称，填充到相应的设备中
                            for (int i = 0; i < find_list.Count; i++)
                            {
                                var f = find_list[i];
                                // The name is also copied into the find_list entry whose mac
                                // matches the opened device.
                                if (f.mac == open_deviceinfo.Info.mac)
                                {
                                    f.name = Info.name;
                                    break;
                                }
                            }
                            open_deviceinfo.Info.name = Info.name;
                            device_Event((int)EVENTCODE.DEVICE_GET_NAME_EVENT, Info.deviceType, Info.name);
                            // In DEVICE_MODE_READ the name read chains into the serial read;
                            // otherwise the sequence ends here.
                            if (open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                            {
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_SN_READ);
                            }
                            else
                            {
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            Console.WriteLine(Info.name);
                        }
                    }
                    else if (open_deviceinfo.rxIndex != index)
                    {
                        // Reached when the index differs from txIndex. tx_Process then sends
                        // DEVICE_ERROR_INDEX_ACK with the expected txIndex. set_newDeviceStep
                        // leaves rxIndex at 0xFFFF, so any stray index other than 0xFFFF raises
                        // the flag.
                        open_deviceinfo.error_mode = cmd;
                        open_deviceinfo.error_flag = true;
                    }
                    break;
                case DEVICE_CMD_T.DEVICE_INFO_SN_CMD_ACK:
                    if (device_step != DEVICE_STEP_T.DEVICE_STEP_SN_READ)
                        break;
                    if (rxData.Length < 4)
                        break;
                    // Serial replies use the same packet layout and index handshake as name
                    // replies.
                    index = (UInt16)(rxData[1] | (rxData[2] << 8));
                    if (open_deviceinfo.txIndex == index)
                    {
                        if (!rx_fifo_fits(rxData, index * open_deviceinfo.maxSize))
                            break;
                        open_deviceinfo.txIndex++;
                        open_deviceinfo.error_flag = false;
                        Array.Copy(rxData, 4, Rx_FIFO, index * open_deviceinfo.maxSize, rxData[3]);
                        if ((rxData[0] & 0x80) == 0x80)
                        {
                            // Lengths of 1 to 16 bytes are decoded as UTF-8. A zero length or a
                            // longer one skips the serial update and its event, but the step still
                            // advances below.
                            if (Rx_FIFO[0] > 0 && Rx_FIFO[0] <= 16)
                            {
                                byte[] sn_data = new byte[Rx_FIFO[0]];
                                Array.Copy(Rx_FIFO, 1, sn_data, 0, Rx_FIFO[0]);
                                Info.sn = Encoding.UTF8.GetString(sn_data);
                                //查询设备并获取序列号，填充到相应的设备中
                                for (int i = 0; i < find_list.Count; i++)
                                {
                                    var f = find_list[i];
                                    if (f.mac == open_deviceinfo.Info.mac)
                                    {
                                        f.sn = Info.sn;
                                        break;
                                    }
                                }
                                open_deviceinfo.Info.sn = Info.sn;
                                device_Event((int)EVENTCODE.DEVICE_GET_SN_EVENT, Info.deviceType, Info.sn);
                            }

                            // In DEVICE_MODE_READ the chain continues to
                            // DEVICE_STEP_HOST_CONFIG_READ; otherwise it returns to
                            // DEVICE_STEP_NONE.
                            if (open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                            {
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_HOST_CONFIG_READ);
                            }
                            else
                            {
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Checks a name or serial packet before it is copied. The length in byte 3 must fit in the
        /// frame after the 4-byte header, and the target range must lie inside the 64-byte Rx_FIFO.
        /// For example, maxSize 20, index 3 and length 5 give 60 + 5 = 65, which is rejected.
        /// Callers make sure rxData has at least 4 bytes.
        /// </summary>
        private bool rx_fifo_fits(byte[] rxData, int offset)
        {
            return rxData[3] <= rxData.Length - 4 && offset >= 0 && offset + rxData[3] <= Rx_FIFO.Length;
        }

        /// <summary>
        /// Fills the single slot only when it is empty and reports whether it did; a refused frame
        /// is dropped, not queued. Type 0 selects delegateDevice_SendData and any other value
        /// delegateDevice_DriverSendData.
        /// </summary>
        private bool dataSend(byte[] txdata, int type)
        {
            if (tx_pengding.txpengdingFlag == false)
            {
                tx_pengding.type = type;
                tx_pengding.txData = txdata;
                tx_pengding.length = txdata.Length;
                tx_pengding.txpengdingFlag = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same single-slot rule as dataSend, but the type is always 0, so the frame goes through
        /// delegateDevice_SendData.
        /// </summary>
        private bool dataSendWithOpen(byte[] txdata)
        {
            if (tx_pengding.txpengdingFlag == false)
            {
                tx_pengding.type = 0;
                tx_pengding.txpengdingFlag = true;
                tx_pengding.txData = txdata;
                tx_pengding.length = txdata.Length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a queued device request as: command, five mac bytes (zeros when no device is
        /// open), maxSize, index low and high byte, payload length, payload. Three payload bytes
        /// make a 13-byte frame. The length byte keeps only the low eight bits of data.Length.
        /// </summary>
        public void add_TxData(DEVICE_CMD_T cmd, UInt16 index, byte[] data)
        {
            byte[] mac = new byte[5];
            if (open_deviceinfo.Info.mac != null)
            {
                mac = wanisharetoall.hexStringToBytes(open_deviceinfo.Info.mac);
            }
            byte[] sndBuffer = new byte[]
            {
                (byte)cmd,
                mac[0],
                mac[1],
                mac[2],
                mac[3],
                mac[4],
                (byte)(open_deviceinfo.maxSize),
                (byte)(index & 0xff),
                (byte)((index >> 8) & 0xff),
            };
            var tempBuffer = new byte[sndBuffer.Length + 1 + data.Length];
            Array.Copy(sndBuffer, tempBuffer, sndBuffer.Length);
            tempBuffer[sndBuffer.Length] = (byte)data.Length;
            Array.Copy(data, 0, tempBuffer, sndBuffer.Length + 1, data.Length);
            txPendingDatas.Add(tempBuffer);
            // If the slot is empty the new frame goes in and is sent at once. Otherwise it waits
            // in txPendingDatas for tx_Process in DEVICE_STEP_NONE.
            if (tx_pengding.txpengdingFlag == false)
            {
                dataSendWithOpen(tempBuffer);
                tx_Process();
            }
        }

        /// <summary>
        /// Sends at most one frame per call. If the slot is empty it first fills it: with an index
        /// error frame if rx_Process flagged one, or else with the current device step's request,
        /// and then driver_data_tx_process fills it for driver steps. Whatever sits in the slot is
        /// offered to the callback chosen by its type and cleared only if that callback returns
        /// true.
        /// </summary>
        public void tx_Process()
        {
            reTxProcessTimerCnt = 0;
            byte[] sndBuffer;
            byte[] mac = new byte[5];
            // With no device opened, the mac bytes stay zero.
            if (open_deviceinfo.Info.mac != null)
            {
                mac = wanisharetoall.hexStringToBytes(open_deviceinfo.Info.mac);
            }
            if (tx_pengding.txpengdingFlag == false)
            {
                // The error frame replaces the normal request once and clears the flag, so the
                // next call resumes normal requests at the expected txIndex.
                if (open_deviceinfo.error_flag)
                {
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.DEVICE_ERROR_INDEX_ACK,
                        mac[0],
                        mac[1],
                        mac[2],
                        mac[3],
                        mac[4],
                        (byte)(open_deviceinfo.maxSize),
                        (byte)(open_deviceinfo.txIndex & 0xff),
                        (byte)((open_deviceinfo.txIndex >> 8) & 0xff),
                        (byte)open_deviceinfo.error_mode,
                    };
                    dataSendWithOpen(sndBuffer);
                    open_deviceinfo.error_flag = false;
                }
                else
                {
                    switch (device_step)
                    {
                        case DEVICE_STEP_T.DEVICE_STEP_NONE:
                            // With no step running, only the head of the add_TxData queue is sent;
                            // rx_Process removes it from the queue, not this method.
                            if (txPendingDatas.Count > 0)
                            {
                                dataSend(txPendingDatas[0], 0);
                            }
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_FIND:
                            // Search request: the command plus the five random bytes of this
                            // search.
                            sndBuffer = new byte[]
                            {
                                (byte)DEVICE_CMD_T.DEVICE_FIND_CMD,
                                find_rng[0],
                                find_rng[1],
                                find_rng[2],
                                find_rng[3],
                                find_rng[4],
                            };
                            dataSend(sndBuffer, 0);
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_NAME_READ:
                            // Name and serial requests identify the device by mac and ask for
                            // packet txIndex, which rx_Process advances after each accepted reply.
                            sndBuffer = new byte[]
                            {
                                (byte)DEVICE_CMD_T.DEVICE_INFO_NAME_CMD,
                                mac[0],
                                mac[1],
                                mac[2],
                                mac[3],
                                mac[4],
                                (byte)(open_deviceinfo.maxSize),
                                (byte)(open_deviceinfo.txIndex & 0xff),
                                (byte)((open_deviceinfo.txIndex >> 8) & 0xff),
                            };
                            dataSendWithOpen(sndBuffer);
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_SN_READ:
                            sndBuffer = new byte[]
                            {
                                (byte)DEVICE_CMD_T.DEVICE_INFO_SN_CMD,
                                mac[0],
                                mac[1],
                                mac[2],
                                mac[3],
                                mac[4],
                                (byte)(open_deviceinfo.maxSize),
                                (byte)(open_deviceinfo.txIndex & 0xff),
                                (byte)((open_deviceinfo.txIndex >> 8) & 0xff),
                            };
                            dataSendWithOpen(sndBuffer);
                            break;
                    }
                    // Runs for every step but builds frames only for DRIVER_* steps. Its dataSend
                    // calls change nothing if a device frame was just placed in the slot.
                    driver_data_tx_process();
                }
            }
            // A false return keeps the frame pending, so the next tx_Process call, from the host
            // or from timer_handler, offers it again before building anything new.
            if (tx_pengding.txpengdingFlag)
            {
                if (tx_pengding.type == 0)
                {
                    if (delegateDevice_SendData(tx_pengding.txData) == true)
                    {
                        tx_pengding.txpengdingFlag = false;
                    }
                }
                else
                {
                    if (delegateDevice_DriverSendData(tx_pengding.txData) == true)
                    {
                        tx_pengding.txpengdingFlag = false;
                    }
                }
            }
        }
        /// <summary>
        /// Forwards to delegate_cmd_event without a null check.
        /// </summary>
        private void device_Event(int event_code, int type, string objstring)
        {
            delegate_cmd_event(event_code, type, objstring);
        }
        /// <summary>
        /// Every step change restarts packet counting: txIndex 0, rxIndex 0xFFFF and txPageStart 0.
        /// Entering DEVICE_STEP_NONE also disarms retransmission, and this is how each finished
        /// operation stops resending. driver_data counters are left alone; driver_open resets them.
        /// </summary>
        private void set_newDeviceStep(DEVICE_STEP_T newStep)
        {
            device_step = newStep;
            open_deviceinfo.txIndex = 0;
            open_deviceinfo.rxIndex = 0xffff;
            open_deviceinfo.txPageStart = 0;
            if (device_step == DEVICE_STEP_T.DEVICE_STEP_NONE)
            {
                reTxProcessTimer_Stop();
            }
        }
        /// <summary>
        /// Starts a device-protocol search with new random bytes and an empty result list.
        /// Random.Next(0, 255) excludes 255, so each byte is 0 to 254.
        /// </summary>
        public void start_FindDevices()
        {
            Random rand = new Random();
            //产生5个随机数
            for (int i = 0; i < 5; i++)
            {
                find_rng[i] = (byte)(rand.Next(0, 255) & 0xff);
            }
            find_list.Clear();
            // The retransmission counter is restarted only when a search was not already running.
            if (device_step != DEVICE_STEP_T.DEVICE_STEP_FIND)
            {
                reTxProcessTimer_Start();
            }
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_FIND);
        }
        /// <summary>
        /// Ends a search. The driver operation methods also call it to end whatever step was active
        /// before setting their own.
        /// </summary>
        public void stop_FindDevices()
        {
            reTxProcessTimer_Stop();
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
        }
        /// <summary>
        /// Builds the '#'-separated text sent with find events: a fixed prefix, pid as eight
        /// upper-case hex digits, mac, version and battery. For example, pid 0x1A2B gives
        /// "2#5#00001A2B#" followed by the rest.
        /// </summary>
        private string get_device_info(wanisharetoall.this_info_t deviceinfo)
        {
            return "2#5#" + deviceinfo.pid.ToString("X8") + "#" + deviceinfo.mac + "#" + deviceinfo.version + "#" + deviceinfo.batteryValue.ToString();
        }

        /// <summary>
        /// bar_max is the total step count and bar_index the number of steps done.
        /// </summary>
        public void loadingBar_init(int maxValue)
        {
            open_deviceinfo.bar_max = maxValue;
            open_deviceinfo.bar_index = 0;
        }
        public void loadingBar_maxAdd(int offsetValue)
        {
            open_deviceinfo.bar_max += offsetValue;
        }
        /// <summary>
        /// Reports progress as a whole-number percentage, rounded down: 3 of 12 gives 25 and 1 of 3
        /// gives 33. bar_max must not be zero, or the division throws DivideByZeroException.
        /// </summary>
        public void loadingBar_Step()
        {
            open_deviceinfo.bar_index++;
            int i = open_deviceinfo.bar_index * 100 / open_deviceinfo.bar_max;
            device_Event((int)EVENTCODE.DEVICE_BAR_STEP_EVENT, Info.deviceType, i.ToString());
        }
        /// <summary>
        /// Sets an absolute step instead of advancing by one; the same percentage and zero rule
        /// apply.
        /// </summary>
        public void loadingBar_setStep(int step)
        {
            open_deviceinfo.bar_index = step;
            int i = open_deviceinfo.bar_index * 100 / open_deviceinfo.bar_max;
            device_Event((int)EVENTCODE.DEVICE_BAR_STEP_EVENT, Info.deviceType, i.ToString());
        }

        /***************************  驱动程序  *******************************/
        private struct driver_data_t
        {
            /// <summary>
            /// Sent in open-pipe requests and echoed in byte 5 of the open-pipe reply.
            /// driver_open_Device increments it (255 wraps to 0), so the reply can be matched to
            /// the latest open.
            /// </summary>
            public byte wireless_driverID;
            /// <summary>
            /// Payload bytes per driver packet, used both to split outgoing data and to place
            /// incoming packets.
            /// </summary>
            public byte max_packet_size;
            /// <summary>
            /// Index of the next outgoing packet; in read steps it is the index placed in the
            /// request. Acknowledgements in driver_data_rx_process advance it.
            /// </summary>
            public byte tx_index;
            public byte tx_index_max;
            public byte tx_cmd;
            public byte tx_cmd_ack;
            public byte tx_profile;
            public byte tx_type_index;
            /// <summary>
            /// Payload of the current update-type command, split into max_packet_size chunks by
            /// driver_data_tx_process.
            /// </summary>
            public byte[] tx_data;
            public DEVICE_STEP_T tx_last_step;
            /// <summary>
            /// rx_cmd, rx_index and rx_max_packetNum track the reply being reassembled into
            /// rx_data.
            /// </summary>
            public byte rx_cmd;
            public byte rx_index;
            public byte rx_max_packetNum;
            public byte[] rx_data;
        }
        private driver_data_t driver_data;
        /// <summary>
        /// Caches for the latest driver read results. Each reply copies exactly this many bytes
        /// from the reassembled payload, so the payload must be at least that long or Array.Copy
        /// throws.
        /// </summary>
        private byte[] driver_device_state_data = new byte[20];
        private byte[] driver_buttons_data = new byte[130];
        private byte[] driver_performance_data = new byte[41];
        private byte[] driver_lighting_data = new byte[28];
        private byte[] driver_macros_data = new byte[646];
        private byte[] driver_profile_name = new byte[36];

        /// <summary>
        /// Resets driver transfer counters before each driver operation and sets the packet size:
        /// 62 for type 2, 25 otherwise. wireless_driverID and tx_data are kept.
        /// </summary>
        public void driver_open(int type, byte profile)
        {
            driver_data.max_packet_size = 25;
            if (type == 2)
            {
                driver_data.max_packet_size = 62;
            }
            else if (type == 3)
            {
                driver_data.max_packet_size = 25;
            }

            driver_data.tx_profile = profile;
            driver_data.rx_max_packetNum = 0;
            driver_data.rx_cmd = 0;
            driver_data.rx_index = 0;
            driver_data.tx_cmd = 0;
            driver_data.tx_type_index = 0;
            driver_data.tx_index = 0;
            driver_data.tx_cmd_ack = 0;
        }
        /// <summary>
        /// Driver-protocol search: the same random bytes and list reset as start_FindDevices, but
        /// the request goes through delegateDevice_DriverSendData and replies arrive as reassembled
        /// driver packets.
        /// </summary>
        public void driver_start_FindDevices()
        {
            driver_open(2, 0);
            Random rand = new Random();
            //产生5个随机数
            for (int i = 0; i < 5; i++)
            {
                find_rng[i] = (byte)(rand.Next(0, 255) & 0xff);
            }
            find_list.Clear();
            if (device_step != DEVICE_STEP_T.DRIVER_FIND_DEVICES)
            {
                reTxProcessTimer_Start();
            }
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_FIND_DEVICES);
        }
        /// <summary>
        /// Selects the device for later driver calls. stop_FindDevices runs first because it
        /// disarms retransmission, which is armed again once the new device, packet size and
        /// interval are stored. find_list then holds only this device, and the incremented
        /// wireless_driverID lets the open-pipe reply be matched to this request.
        /// </summary>
        public void driver_open_Device(wanisharetoall.this_info_t usbinfo, byte maxpacketSize, byte timeInterval, int type)
        {
            driver_open(2, 0);
            stop_FindDevices();
            Info = usbinfo;
            Info.deviceType = type;
            open_deviceinfo.Info = Info;
            find_list.Clear();
            find_list.Add(usbinfo);
            open_deviceinfo.maxSize = maxpacketSize;
            open_deviceinfo.timeInterval = timeInterval;

            reTxProcessTimer_Start();
            driver_data.wireless_driverID++;
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_OPEN_DEVICE_DRIVER_PIPE);
        }
        /// <summary>
        /// Each read starts the same way: counters reset for profile 0, the previous step ended,
        /// retransmission armed again after stop_FindDevices disarmed it, then the step set so the
        /// next tx_Process sends the request. The result lands in the matching cache when the reply
        /// is complete.
        /// </summary>
        public void driver_get_device_state()
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_DEVICE_STATE_NOTIFY);
        }
        /// <summary>
        /// The button reply is accepted only if its byte 0 equals tx_profile, which driver_open set
        /// to 0.
        /// </summary>
        public void driver_get_device_buttons()
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_BUTTONS_DATA);
        }
        /// <summary>
        /// Performance data is read under the same profile check.
        /// </summary>
        public void driver_get_device_performace()
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_PERFORMANCE_DATA);
        }
        /// <summary>
        /// Lighting data is read under the same profile check.
        /// </summary>
        public void driver_get_device_lighting()
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_LIGHTING_DATA);
        }
        /// <summary>
        /// The macro cache is 646 bytes, so the reply needs at least 11 packets of 62 bytes.
        /// </summary>
        public void driver_get_device_macros()
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_MACROS_DATA);
        }
        /// <summary>
        /// The request carries zeros in place of profile, type index and packet index.
        /// </summary>
        public void driver_get_device_profilename()
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_PROFILES_NAME);
        }

        /// <summary>
        /// flag chooses one of two fixed two-byte payloads, sent in the chunked format shared with
        /// the update commands.
        /// </summary>
        public void driver_turning_surface(bool flag)
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            string strData = "";
            if (flag)
            {
                strData = "0100";
            }
            else
            {
                strData = "0200";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.SURFACE_TUNING_CMD;
            driver_data.tx_data = wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_SURFACE_TUNING);
            // Set after set_newDeviceStep, so tx_last_step holds the step just entered.
            driver_data.tx_last_step = device_step;
        }

        public void driver_update_device_button(byte profile, byte but_index, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            // Only the empty string selects the built-in default; null is passed on unchanged.
            if (strData == "")
            {
                strData = "00010100040000000000";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.BUTTON_DATA_UPDATE;
            driver_data.tx_data = wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_BUTTON_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same pattern as the single-button update, with BUTTONS_DATA_UPDATE and a longer default
        /// payload.
        /// </summary>
        public void driver_update_device_buttons(byte profile, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "0001060000000000000002020000000000000204000000000000020800000000000002100000000000000A08000000000000060000000000000003FF000000000000020100000000000002020000000000000204000000000000020800000000000002100000000000000A08000000000000030100000000000003FF000000000000";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.BUTTONS_DATA_UPDATE;
            driver_data.tx_data = wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_BUTTONS_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same pattern for performance data, with its own default payload.
        /// </summary>
        public void driver_update_device_performance(byte profile, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "0002FFFF9001900120032003B004B0044006" +
                            "4006800C800C401F401F384A384A" +
                            "000606010400000000";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.PERFORMANCE_DATA_UPDATE;
            driver_data.tx_data = wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_PERFORMANCE_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same pattern for lighting data, with its own default payload.
        /// </summary>
        public void driver_update_device_lighting(byte profile, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "000206FF0200FFFF0000FF8000FFFF0000FF" +
                            "0000FFFF0000FFFF00FF";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.LIGHTING_DATA_UPDATE;
            driver_data.tx_data = wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_LIGHTING_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same pattern for macro data. The default payload is long enough to need many 62-byte
        /// packets.
        /// </summary>
        public void driver_update_device_macro(byte profile, byte macro_index, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "000000646162000000000000000000000000000000000000000000000000000000000000000884040A0004040A0002FE0A0005CE0A0084050A0004050A0087020A0007020A00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.MACROS_DATA_UPDATE;
            driver_data.tx_data = wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_MACRO_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Builds a name payload of profile, index and the UTF-8 name, so a two-byte name becomes
        /// four bytes. An empty string takes the default name, and null makes Encoding.GetBytes
        /// throw ArgumentNullException.
        /// </summary>
        public void driver_update_device_macroname(byte profile, byte index, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "宏定义1";
            }
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strData);

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.MACROS_NAME_UPDATE;
            driver_data.tx_data = new byte[buffer.Length + 2];
            driver_data.tx_data[0] = profile;
            driver_data.tx_data[1] = index;
            Array.Copy(buffer, 0, driver_data.tx_data, 2, buffer.Length);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_MACRO_NAME);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same layout as the macro name, with enable in byte 1.
        /// </summary>
        public void driver_update_device_profilename(byte profile, byte enable, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "配置1";
            }
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strData);

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.PROFILES_NAME_UPDATE;
            driver_data.tx_data = new byte[buffer.Length + 2];
            driver_data.tx_data[0] = profile;
            driver_data.tx_data[1] = enable;
            Array.Copy(buffer, 0, driver_data.tx_data, 2, buffer.Length);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_PROFILES_NAME);
            driver_data.tx_last_step = device_step;
        }

        /// <summary>
        /// Sends type, profile and index as a three-byte payload in the chunked format, so it fits
        /// in one packet.
        /// </summary>
        public void driver_clear_data(byte type, byte profile, byte index)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.DATA_CLEAR_CMD;
            driver_data.tx_data = new byte[3];
            driver_data.tx_data[0] = type;
            driver_data.tx_data[1] = profile;
            driver_data.tx_data[2] = index;
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_CLEAR_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same three-byte payload as driver_clear_data, under DATA_RESET_CMD.
        /// </summary>
        public void driver_reset_data(byte type, byte profile, byte index)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.DATA_RESET_CMD;
            driver_data.tx_data = new byte[3];
            driver_data.tx_data[0] = type;
            driver_data.tx_data[1] = profile;
            driver_data.tx_data[2] = index;
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_RESET_DATA);
            driver_data.tx_last_step = device_step;
        }

        /// <summary>
        /// Builds the driver frame for the current step into the slot through dataSend with type 1,
        /// so delegateDevice_DriverSendData sends it. For most steps it also records in tx_cmd_ack
        /// the reply command that confirms the request.
        /// </summary>
        private void driver_data_tx_process()
        {
            byte[] sndBuffer;
            switch (device_step)
            {
                case DEVICE_STEP_T.DRIVER_FIND_DEVICES:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.FIND_DEVICES_CMD,
                        find_rng[0],
                        find_rng[1],
                        find_rng[2],
                        find_rng[3],
                        find_rng[4],
                        driver_data.max_packet_size,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.FIND_DEVICES_CMD_ACK;
                    break;
                // Open-pipe request: command, a fixed byte, the device mac, the current
                // wireless_driverID and the packet size. open_deviceinfo.Info.mac must already be
                // set, as driver_open_Device does.
                case DEVICE_STEP_T.DRIVER_OPEN_DEVICE_DRIVER_PIPE:
                    byte[] mac = wanisharetoall.hexStringToBytes(open_deviceinfo.Info.mac);
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE,
                        0x81,
                        mac[0],
                        mac[1],
                        mac[2],
                        mac[3],
                        mac[4],
                        driver_data.wireless_driverID,
                        driver_data.max_packet_size,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE_ACK;
                    break;
                // Read requests share one layout: SYSTEM_USB_CMD, a fixed byte, the sub-command,
                // profile, type index and tx_index.
                case DEVICE_STEP_T.DRIVER_GET_DEVICE_STATE_NOTIFY:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.SYSTEM_USB_CMD,
                        0x81,
                        (byte)SYSTEM_USB_CMD_TYPE.READ_DEVICE_STATE_NOTIFY,
                        driver_data.tx_profile,
                        driver_data.tx_type_index,
                        driver_data.tx_index,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.DEVICE_STATE_NOTIFY;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_BUTTONS_DATA:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.SYSTEM_USB_CMD,
                        0x81,
                        (byte)SYSTEM_USB_CMD_TYPE.READ_BUTTONS_DATA,
                        driver_data.tx_profile,
                        driver_data.tx_type_index,
                        driver_data.tx_index,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.BUTTONS_DATA_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_PERFORMANCE_DATA:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.SYSTEM_USB_CMD,
                        0x81,
                        (byte)SYSTEM_USB_CMD_TYPE.READ_PERFORMANCE_DATA,
                        driver_data.tx_profile,
                        driver_data.tx_type_index,
                        driver_data.tx_index,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.PERFORMANCE_DATA_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_LIGHTING_DATA:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.SYSTEM_USB_CMD,
                        0x81,
                        (byte)SYSTEM_USB_CMD_TYPE.READ_LIGHTING_DATA,
                        driver_data.tx_profile,
                        driver_data.tx_type_index,
                        driver_data.tx_index,
                    };
                    dataSend(sndBuffer, 1);
                    break;
                case DEVICE_STEP_T.DRIVER_GET_MACROS_DATA:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.SYSTEM_USB_CMD,
                        0x81,
                        (byte)SYSTEM_USB_CMD_TYPE.READ_MACROS_DATA,
                        driver_data.tx_profile,
                        driver_data.tx_type_index,
                        driver_data.tx_index,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.MACROS_DATA_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_PROFILES_NAME:
                    sndBuffer = new byte[]
                    {
                        (byte)DEVICE_CMD_T.SYSTEM_USB_CMD,
                        0x81,
                        (byte)SYSTEM_USB_CMD_TYPE.READ_PROFILES_NAME,
                        0,
                        0,
                        0,
                    };
                    dataSend(sndBuffer, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.PROFILES_NAME_UPDATE;
                    break;
                case DEVICE_STEP_T.DRIVER_UPDATE_BUTTON_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_BUTTONS_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_PERFORMANCE_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_LIGHTING_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_MACRO_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_MACRO_NAME:
                case DEVICE_STEP_T.DRIVER_UPDATE_PROFILES_NAME:
                case DEVICE_STEP_T.DRIVER_CLEAR_DATA:
                case DEVICE_STEP_T.DRIVER_RESET_DATA:
                case DEVICE_STEP_T.DRIVER_SURFACE_TUNING:
                    // Chunked send shared by every update-type command. Byte 0 is the command,
                    // byte 1 the packet header, and the rest holds up to max_packet_size payload
                    // bytes, zero-padded. The first header is 0x80 plus the packet count; later
                    // packets carry their own index. With 130 bytes and size 62: count 3, packet 0
                    // has header 0x83 and bytes 0..61, packet 1 has 0x01 and 62..123, packet 2 has
                    // 0x02 and 124..129.
                    sndBuffer = new byte[driver_data.max_packet_size + 2];
                    sndBuffer[0] = driver_data.tx_cmd;
                    driver_data.tx_index_max = (byte)((driver_data.tx_data.Length + driver_data.max_packet_size - 1) / driver_data.max_packet_size);
                    if (driver_data.tx_index == 0)
                    {
                        sndBuffer[1] = (byte)(0x80 | driver_data.tx_index_max);
                    }
                    else
                    {
                        sndBuffer[1] = driver_data.tx_index;
                    }
                    int s = driver_data.tx_index * driver_data.max_packet_size;
                    int c = driver_data.tx_data.Length - s;
                    if (c > driver_data.max_packet_size)
                    {
                        c = driver_data.max_packet_size;
                    }
                    // Once tx_index is past the last packet no data is left and the step ends. A
                    // USB_ACK_CMD reply ends it earlier, when tx_index reaches tx_index_max.
                    if (c > 0)
                    {
                        Array.Copy(driver_data.tx_data, s, sndBuffer, 2, c);
                        dataSend(sndBuffer, 1);
                    }
                    else
                    {
                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                    }
                    break;
            }

        }
        /// <summary>
        /// Handles frames whose command is 0x40 to 0x5F. A frame with bit 7 set in byte 1 starts a
        /// new transfer, with the packet count in the low seven bits. Later packets must carry the
        /// same command and the next index. When the last packet is in, the reassembled rx_data is
        /// dispatched by command.
        /// </summary>
        private void driver_data_rx_process(byte[] data)
        {
            //检查是否匹配是上次传输的命令回应
            if (data[0] == driver_data.tx_cmd_ack)
            {
                // A reply to the last request moves tx_index on, so the next read request asks for
                // the following packet; a first-packet header counts as index 0.
                if (data[1] == driver_data.tx_index || ((data[1] & 0x80) > 0 && (driver_data.tx_index == 0)))
                {
                    driver_data.tx_index++;
                }
            }
            //检查是本次接收的正确数据
            if (((data[1] & 0x80) > 0) || ((data[0] == driver_data.rx_cmd) && ((data[1]) == (driver_data.rx_index + 1))))
            {
                // Header 0x83 restarts reassembly for three packets and allocates 3 * 62 = 186
                // bytes. Duplicate or out-of-order packets fail the test above and are ignored.
                if ((data[1] & 0x80) > 0)
                {
                    driver_data.rx_index = 0;
                    driver_data.rx_max_packetNum = (byte)((data[1]) & 0x7f);
                    driver_data.rx_data = new byte[driver_data.rx_max_packetNum * 62];
                    driver_data.rx_cmd = data[0];
                }
                else
                {
                    driver_data.rx_index = data[1];
                }
                // Each packet goes at rx_index * max_packet_size. A packet that would run past
                // rx_data, or one arriving before any first packet, is dropped and the transfer
                // does not complete.
                int rxOffset = driver_data.rx_index * driver_data.max_packet_size;
                if (driver_data.rx_data == null || rxOffset + data.Length - 2 > driver_data.rx_data.Length)
                {
                    return;
                }
                Array.Copy(data, 2, driver_data.rx_data, rxOffset, data.Length - 2);
                // The transfer completes on packet rx_max_packetNum - 1, so a single-packet reply
                // (header 0x81) is dispatched at once.
                if (driver_data.rx_index == (driver_data.rx_max_packetNum - 1))
                {
                    DEVICE_CMD_T rx_cmd = (DEVICE_CMD_T)driver_data.rx_cmd;
                    switch (rx_cmd)
                    {
                        case DEVICE_CMD_T.FIND_DEVICES_CMD_ACK:
                            // The payload layout matches the device-protocol find reply: pid,
                            // version, flags, mac, battery and host index, little-endian.
                            if (device_step != DEVICE_STEP_T.DRIVER_FIND_DEVICES)
                                break;
                            Info.pid = (UInt32)(driver_data.rx_data[0] | (driver_data.rx_data[1] << 8) | (driver_data.rx_data[2] << 16) | (driver_data.rx_data[3] << 24));
                            UInt32 versionCode = (UInt32)(driver_data.rx_data[4] | (driver_data.rx_data[5] << 8) | (driver_data.rx_data[6] << 16) | (driver_data.rx_data[7] << 24));
                            Info.version = wanisharetoall.get_versionString(versionCode);
                            Info.md5actvie = ((driver_data.rx_data[8] & 0x01) != 0) ? true : false;
                            Info.dfumode = ((driver_data.rx_data[8] & 0x02) != 0) ? true : false;
                            byte[] macBuffer = new byte[5];
                            Array.Copy(driver_data.rx_data, 9, macBuffer, 0, 5);
                            Info.mac = wanisharetoall.ToHexString(macBuffer);
                            Info.batteryValue = driver_data.rx_data[14];
                            Info.hostIndex = driver_data.rx_data[15];
                            bool foundExist = false;
                            for (int i = 0; i < find_list.Count; i++)
                            {
                                var f = find_list[i];
                                if (f.mac == Info.mac)
                                {
                                    foundExist = true;
                                    f.batteryValue = Info.batteryValue;
                                    break;
                                }
                            }
                            if (foundExist == false)
                            {
                                find_list.Add(Info);
                            }
                            // Only the first 16 payload bytes are logged.
                            byte[] d = new byte[16];
                            Array.Copy(driver_data.rx_data, d, d.Length);
                            device_Event((int)EVENTCODE.DEVICE_GET_FIND_EVENT, Info.deviceType, get_device_info(Info));
                            Console.WriteLine("FIND_DEVICES_CMD_ACK:{0}", wanisharetoall.ToHexString(d));
                            break;
                        case DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE_ACK:
                            // The open succeeds only if the reply names the opened device's mac
                            // and echoes the current wireless_driverID; otherwise the step stays
                            // and retransmission repeats the request.
                            if (device_step == DEVICE_STEP_T.DRIVER_OPEN_DEVICE_DRIVER_PIPE)
                            {
                                byte[] check_mac_buffer = new byte[5];
                                Array.Copy(driver_data.rx_data, 0, check_mac_buffer, 0, 5);
                                if ((wanisharetoall.ToHexString(check_mac_buffer) == open_deviceinfo.Info.mac) &&
                                    (driver_data.wireless_driverID == driver_data.rx_data[5]))
                                {
                                    set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                }
                            }
                            // The first six reply bytes are logged whatever the step.
                            d = new byte[6];
                            Array.Copy(driver_data.rx_data, d, d.Length);
                            Console.WriteLine("OPEN_DEVICE_DRIVER_PIPE:{0}", wanisharetoall.ToHexString(d));
                            break;
                        case DEVICE_CMD_T.DEVICE_STATE_NOTIFY:
                            // Each read reply ends its step after copying into its cache; replies
                            // that arrive during another step are ignored.
                            if (device_step != DEVICE_STEP_T.DRIVER_GET_DEVICE_STATE_NOTIFY)
                                break;
                            Array.Copy(driver_data.rx_data, 0, driver_device_state_data, 0, driver_device_state_data.Length);
                            Console.WriteLine("DRIVER_GET_DEVICE_STATE_NOTIFY:{0}", wanisharetoall.ToHexString(driver_device_state_data));
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.BUTTONS_DATA_ACK:
                            // Button, performance, lighting and macro replies must also name the
                            // requested profile in byte 0.
                            if ((device_step != DEVICE_STEP_T.DRIVER_GET_BUTTONS_DATA) ||
                                (driver_data.tx_profile != driver_data.rx_data[0]))
                                break;
                            Array.Copy(driver_data.rx_data, 0, driver_buttons_data, 0, driver_buttons_data.Length);
                            Console.WriteLine("DRIVER_GET_BUTTONS_DATA:{0}", wanisharetoall.ToHexString(driver_buttons_data));
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.PERFORMANCE_DATA_ACK:
                            if ((device_step != DEVICE_STEP_T.DRIVER_GET_PERFORMANCE_DATA) ||
                               (driver_data.tx_profile != driver_data.rx_data[0]))
                                break;
                            Array.Copy(driver_data.rx_data, 0, driver_performance_data, 0, driver_performance_data.Length);
                            Console.WriteLine("DRIVER_GET_PERFORMANCE_DATA:{0}", wanisharetoall.ToHexString(driver_performance_data));
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.LIGHTING_DATA_ACK:
                            if ((device_step != DEVICE_STEP_T.DRIVER_GET_LIGHTING_DATA) ||
                               (driver_data.tx_profile != driver_data.rx_data[0]))
                                break;
                            Array.Copy(driver_data.rx_data, 0, driver_lighting_data, 0, driver_lighting_data.Length);
                            Console.WriteLine("DRIVER_GET_LIGHTING_DATA:{0}", wanisharetoall.ToHexString(driver_lighting_data));
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.MACROS_DATA_ACK:
                            if ((device_step != DEVICE_STEP_T.DRIVER_GET_MACROS_DATA) ||
                               (driver_data.tx_profile != driver_data.rx_data[0]))
                                break;
                            Array.Copy(driver_data.rx_data, 0, driver_macros_data, 0, driver_macros_data.Length);
                            Console.WriteLine("DRIVER_GET_MACROS_DATA:{0}", wanisharetoall.ToHexString(driver_macros_data));
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.PROFILES_NAME_ACK:
                            if (device_step != DEVICE_STEP_T.DRIVER_GET_PROFILES_NAME)
                                break;
                            // Copies 36 bytes, so a single 62-byte packet is enough for this
                            // reply.
                            Array.Copy(driver_data.rx_data, 0, driver_profile_name, 0, driver_profile_name.Length);
                            byte[] profile_name_string_data = new byte[driver_profile_name.Length - 2];
                            Array.Copy(driver_profile_name, 2, profile_name_string_data, 0, profile_name_string_data.Length);

                            Console.WriteLine("DRIVER_GET_PROFILE_NAME:{0}", wanisharetoall.ToHexString(driver_profile_name));
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.SURFACE_TUNING_ACK:
                            if (driver_data.rx_data[0] == 0)
                            {
                                string sss = "@界面匹配成功，数据为：" + driver_data.rx_data[1].ToString() + "，" + driver_data.rx_data[2].ToString();
                            }
                            break;
                        case DEVICE_CMD_T.USB_ACK_CMD:
                            // Acknowledgement of one chunk of an update, read from the raw frame.
                            // Byte 2 is the acknowledged command, byte 3 its packet header and
                            // byte 4 a status where 0 means accepted. A first-packet header (bit 7
                            // set) counts as index 0, to match tx_index for packet 0.
                            if (data[4] == 0)
                            {
                                if ((data[3] & 0x80) > 0)
                                {
                                    data[3] = 0;
                                }
                                if (data[2] == driver_data.tx_cmd && data[3] == driver_data.tx_index)
                                {
                                    // When the acknowledged chunk is the one in flight, tx_index
                                    // advances, and after the last chunk the step ends.
                                    driver_data.tx_index++;
                                    if (driver_data.tx_index_max == driver_data.tx_index)
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                    }
                                }
                            }
                            else
                            {
                                // A non-zero status restarts the transfer from packet 0.
                                driver_data.tx_index = 0;
                            }
                            break;
                        // Any other completed command, including OPEN_DEVICE_DRIVER_PIPE and
                        // SYSTEM_USB_CMD, ends the current step.
                        case DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE:
                        case DEVICE_CMD_T.SYSTEM_USB_CMD:
                        default:
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                    }
                }
            }
        }
    }
}
