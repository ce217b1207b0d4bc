/*
 * Drives a USB dongle's info polling and firmware update traffic. It frames 64-byte packets with a
 * command byte, an index, a length and a trailing checksum, and sends them through the tx callback
 * that matches the current mode. Received packets are routed by the two target bits of byte 0,
 * either to the info parser or to one of the wDFU engines. Connecting starts repeated info
 * requests driven by onTimerEvnet; the first valid info reply stops polling and fills the info
 * fields, and after that timer ticks go to the DFU engines instead. Starting an update stops
 * polling first for the same reason.
 */
using System;
using jalroRio;

namespace FirmwareUpdateApp
{
    class CNorDongle
    {
        public delegate void usbTxDataCallback_T(byte[] data, int size);
        public delegate void onDfuStartCallBack_T(int type, uint pid);
        public delegate void onEventsCallBack_T(int code, int type, string objString);

        /// <summary>
        /// The host supplies these callbacks. The two tx delegates carry finished 64-byte packets
        /// to the USB layer, and eventsCallBack receives events from the info parser and, through
        /// onEvnetCallback, from the DFU engines.
        /// </summary>
        public usbTxDataCallback_T usbAppTxDataCallback;
        public usbTxDataCallback_T usbDfuTxDataCallback;
        public onEventsCallBack_T eventsCallBack;

        /// <summary>
        /// Chooses the tx path in usbTxData and onMcu1DfuTxDataCallback: true sends through
        /// usbDfuTxDataCallback and false through usbAppTxDataCallback. OnConnected sets it.
        /// </summary>
        public bool usbIsDfuModeNow;

        public wanidef.this_info_t mcu1Info;//设备连接上来的设备信息，但当前设备是有线设备时，就是当前设备的信息
        public wanidef.this_info_t mcu2Info;

        public wanidef.this_info_t wirelessDeviceMcu1Info;//无线设备连接上来后，获取的设备信息
        public wanidef.this_info_t wirelessDeviceMcu2Info;

        /// <summary>
        /// The constructor creates only mcu1Dfu and wirelessDeviceDfu and wires their tx and event
        /// callbacks. The other two stay null unless assigned from outside, so every use of them
        /// checks for null.
        /// </summary>
        public cyvoVik.wDFU mcu1Dfu;
        public cyvoVik.wDFU mcu2Dfu;
        public cyvoVik.wDFU wirelessDeviceDfu;
        public cyvoVik.wDFU wirelessMcu2Dfu;

        byte[] ag_usb_rng = new byte[5];

        /// <summary>
        /// Fixed 64-byte copy of the latest received packet. on_rxProcess overwrites only the first
        /// size bytes, and the info parser reads bytes 3 to 62 from it.
        /// </summary>
        byte[] usbDataRevceiveBuffer = new byte[64];

        /// <summary>
        /// Polling state: readInfoTimer_Enable makes onTimerEvnet resend requests instead of
        /// ticking the DFU engines, and these two flags pick which request it resends.
        /// </summary>
        bool readInfoFlag;
        bool readWirelessInfoFlag;

        bool readInfoTimer_Enable;

        byte[] wireless_dfu_mac = new byte[5];

        byte wireless_dfu_type;//1wirelessDevice mcu1, 2wirelessDevice mcu2

        public CNorDongle()
        {
            usbIsDfuModeNow = false;

            mcu1Info.dfumode = false;
            mcu1Info.pid = 0;

            mcu2Info.dfumode = false;
            mcu2Info.pid = 0;

            wirelessDeviceMcu1Info.dfumode = false;
            wirelessDeviceMcu1Info.pid = 0;

            wirelessDeviceMcu2Info.dfumode = false;
            wirelessDeviceMcu2Info.pid = 0;


            mcu1Dfu = new cyvoVik.wDFU();
            mcu1Dfu.usbTxDataCallback += onMcu1DfuTxDataCallback;
            mcu1Dfu.onEventsCallBack += onEvnetCallback;

            wirelessDeviceDfu = new cyvoVik.wDFU();
            wirelessDeviceDfu.usbTxDataCallback += onWirelessMcu1DfuTxDataCallback;
            wirelessDeviceDfu.onEventsCallBack += onEvnetCallback;

            readInfoFlag = false;
            readWirelessInfoFlag = false;
            readInfoTimer_Enable = false;

            Array.Clear(ag_usb_rng, 0, ag_usb_rng.Length);

            Array.Clear(usbDataRevceiveBuffer, 0, usbDataRevceiveBuffer.Length);
        }

        /// <summary>
        /// Called periodically by the host. While polling is off, each existing DFU engine gets the
        /// tick for its own timing. While polling is on, the tick only repeats the pending info
        /// request, and the wired request takes priority over the wireless one.
        /// </summary>
        public void onTimerEvnet()
        {
            if (readInfoTimer_Enable == false)
            {
                if (mcu1Dfu != null)
                {
                    mcu1Dfu.onTimerEvnet();
                }

                if (mcu2Dfu != null)
                {
                    mcu2Dfu.onTimerEvnet();
                }

                if (wirelessDeviceDfu != null)
                {
                    wirelessDeviceDfu.onTimerEvnet();
                }

                if (wirelessMcu2Dfu != null)
                {
                    wirelessMcu2Dfu.onTimerEvnet();
                }
                return;
            }

            if (readInfoFlag == true)
            {
                getInfoRequest();
                return;
            }

            if (readWirelessInfoFlag == true)
            {
                get_wirelessInfo_request();
                return;
            }
        }

        /// <summary>
        /// Entry point for every received packet. size must not exceed 64, or the copy throws;
        /// packets that fail the checksum are dropped without notice.
        /// </summary>
        public void on_rxProcess(byte[] usbData, int size)
        {
            Array.Copy(usbData, 0, usbDataRevceiveBuffer, 0, size);

            byte[] recvEx = new byte[59];

            if (jalroRio.wanisharetoall.isPacketRight(ref usbDataRevceiveBuffer, size) == false)
            {
                return;
            }

            // Byte 0 packs the target in bits 5-6 and the command in bits 0-4, mirroring
            // usbTxData. For example 0x41 gives socType 2 and cmdId 1, which goes to
            // wirelessDeviceDfu.
            byte socType = (byte)((usbDataRevceiveBuffer[0] >> 5) & 0x3);
            byte cmdId = (byte)(usbDataRevceiveBuffer[0] & 0x1F);

            switch (socType)
            {
                case 0://device mcu1 info
                    {
                        switch (cmdId)
                        {
                            case 0://get info
                                {
                                    // Byte 3 must be zero for the reply to be parsed. The 59
                                    // payload bytes are bytes 4 to 62, just before the checksum in
                                    // byte 63.
                                    if (usbDataRevceiveBuffer[3] == 0)
                                    {
                                        Array.Copy(usbDataRevceiveBuffer, 4, recvEx, 0, recvEx.Length);

                                        getsystemInfo(ref recvEx, socType);
                                    }

                                }
                                break;
                            // Any other command on target 0 is DFU traffic for mcu1Dfu, which gets
                            // the whole packet including its header.
                            default:
                                {
                                    mcu1Dfu.rx_Process(usbDataRevceiveBuffer, size);
                                }
                                break;
                        }
                    }
                    break;
                case 1://device mcu2 info
                    {
                        if (mcu2Dfu != null)
                        {
                            mcu2Dfu.rx_Process(usbDataRevceiveBuffer, size);
                        }
                    }
                    break;
                case 2://wireless device mcu1 info
                    {
                        switch (cmdId)
                        {
                            case 0://get info
                                {
                                    if (usbDataRevceiveBuffer[3] == 0)
                                    {
                                        Array.Copy(usbDataRevceiveBuffer, 4, recvEx, 0, recvEx.Length);

                                        getsystemInfo(ref recvEx, socType);

                                        startReadWirelessInfo();//主机端获取到有线设备信息后 ，获取无线设备信息
                                    }
                                }
                                break;
                            default:
                                {
                                    wirelessDeviceDfu.rx_Process(usbDataRevceiveBuffer, size);
                                }
                                break;
                        }
                    }
                    break;
                case 3://wireless device mcu2 info
                    {
                        if (wirelessMcu2Dfu != null)
                        {
                            wirelessMcu2Dfu.rx_Process(usbDataRevceiveBuffer, size);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the info command with payload 1 to target 0. The frame matches getInfoRequest
        /// except for that byte, and the result is always true whatever happens to the packet.
        /// </summary>
        public bool clearAllRequest()
        {
            byte[] data = new byte[1] { 1 };


            usbTxData(0x00, 0x00, 0, data, data.Length);
            return true;
        }

        /// <summary>
        /// Sends the first info request at once and leaves polling on, so onTimerEvnet repeats it
        /// until getsystemInfo receives a reply and calls stop_ReadInfo.
        /// </summary>
        public void start_ReadInfo()//设备启动后开始获取设备接收到的设备信息
        {
            readInfoFlag = true;
            readWirelessInfoFlag = false;
            readInfoTimer_Enable = true;

            getInfoRequest();
        }

        public void stop_ReadInfo()
        {
            readInfoTimer_Enable = false;
            readInfoFlag = false;
            readWirelessInfoFlag = false;
        }

        /// <summary>
        /// Polling must stop first, because onTimerEvnet only passes ticks to the DFU engines while
        /// readInfoTimer_Enable is false. The pid comes from the last parsed info reply, so it is 0
        /// if none has arrived.
        /// </summary>
        public bool start_mcu1DFU(ref CNorsarioHex norsarioHex)
        {
            stop_ReadInfo();

            return mcu1Dfu.dfu_Start(mcu1Info.pid, norsarioHex, wanidef.USBDONGLEPACKKET_MAXSIZE, (int)wanidef.target_type_t.IS_USB_DONGLE_MCU1);
        }

        public bool start_mcu2DFU(ref CNorsarioHex norsarioHex)
        {
            return false;
        }

        public void stop_mcu1Dfu()
        {
            mcu1Dfu.dfu_Stop();
        }

        public void stop_mcu2Dfu()
        {
            if (mcu2Dfu != null)
            {
                mcu2Dfu.dfu_Stop();
            }
        }

        public void startReadWirelessInfo()
        {
            return;
        }

        public void stop_ReadWirelessInfo()
        {
            readWirelessInfoFlag = false;
        }


        public void startWirelesssDfuRequest(byte type)
        {
            return;
        }

        public bool start_wirelessDeviceUpdate(uint pid, ref CNorsarioHex norsarioHex, byte[] dfu_address)
        {
            stop_ReadInfo();

            return false;
        }

        public void stop_wirelessDeviceMcu1Dfu()
        {
            if (wirelessDeviceDfu != null)
            {
                wirelessDeviceDfu.dfu_Stop();
            }
        }

        public void stop_wirelessDeviceMcu2Dfu()
        {
            if (wirelessMcu2Dfu != null)
            {
                wirelessMcu2Dfu.dfu_Stop();
            }
        }

        /// <summary>
        /// Stops polling and every DFU engine that exists; onRemoved uses it when the device goes
        /// away.
        /// </summary>
        public void stopALL()
        {
            stop_ReadInfo();

            stop_mcu1Dfu();
            stop_mcu2Dfu();
            stop_wirelessDeviceMcu1Dfu();
            stop_wirelessDeviceMcu2Dfu();
        }

        public void onRemoved()
        {
            stopALL();
        }


        /// <summary>
        /// dfuMode must be set before polling starts, because start_ReadInfo sends the first info
        /// request and its path depends on usbIsDfuModeNow.
        /// </summary>
        public void OnConnected(bool dfuMode)
        {
            usbIsDfuModeNow = dfuMode;
            start_ReadInfo();
        }

        /// <summary>
        /// Frame for target 0, command 0, index 0, with a payload of one zero byte.
        /// </summary>
        public void getInfoRequest()
        {
            byte[] data = new byte[1] { 0 };

            usbTxData(0x00, 0x00, 0, data, data.Length);
        }

        public void get_wirelessInfo_request()
        {
            return;
        }

        /// <summary>
        /// Parses a 59-byte info payload. devID 0 fills mcu1Info and mcu2Info, devID 2 fills the
        /// wireless pair, and any other value is ignored. Each block is 12 bytes: pid little-endian
        /// in bytes 0-3, version in 4-5, a 5-byte MAC in 6-10 and a mode byte in 11; the second
        /// MCU's block starts at byte 12. eventsCallBack must be set, because it is invoked without
        /// a null check.
        /// </summary>
        public void getsystemInfo(ref byte[] pData, byte devID)
        {
            stop_ReadInfo();

            int startPid;

            byte[] macBytes = new byte[5];

            if (devID == 0)
            {
                stop_ReadInfo();

                mcu1Info.wilressConnected = false;
                // Little-endian: bytes 34 12 00 00 give pid 0x1234.
                mcu1Info.pid = (uint)pData[0] | ((uint)pData[1] << 8) | ((uint)pData[2] << 16) | ((uint)pData[3] << 24);
                Array.Copy(pData, 6, macBytes, 0, macBytes.Length);
                mcu1Info.mac = wanisharetoall.ToHexString(macBytes);
                // For the wired dongle any nonzero mode byte means DFU mode. The same two version
                // bytes go to dfuVersion or to version accordingly; for example 05 01 gives
                // 0x0105.
                mcu1Info.dfumode = pData[11] > 0;

                if (mcu1Info.dfumode == true)
                {
                    mcu1Info.dfuVersion = (ushort)(((pData[5] << 8)) + pData[4]);
                }
                else
                {
                    mcu1Info.version = (ushort)(((pData[5] << 8)) + pData[4]);
                }

                startPid = 12;

                uint mcu2Pid = (uint)pData[startPid] | ((uint)pData[startPid + 1] << 8) | ((uint)pData[startPid + 2] << 16) | ((uint)pData[startPid + 3] << 24);


                // A zero pid means there is no second MCU, and mcu2Info keeps its older pid,
                // version and MAC. Byte 24 sets the wireless link flag only when a second MCU is
                // present; otherwise the flag stays false.
                if (mcu2Pid == 0)
                {
                    mcu2Info.dfumode = false;
                }
                else
                {
                    mcu2Info.pid = mcu2Pid;
                    mcu2Info.dfumode = pData[startPid + 11] > 0;

                    if (mcu2Info.dfumode == false)
                    {
                        mcu2Info.version = (ushort)(((pData[startPid + 5] << 8)) + pData[startPid + 4]);
                    }

                    Array.Copy(pData, startPid + 6, macBytes, 0, macBytes.Length);
                    mcu2Info.mac = wanisharetoall.ToHexString(macBytes);

                    mcu1Info.wilressConnected = (pData[startPid + 12]) > 0;

                }

                wireless_dfu_type = 0;

                // stop_ReadInfo above has already disabled the timer, so onTimerEvnet does not
                // repeat the wireless request. It is called once below, and only when mcu1 is not
                // in DFU mode.
                if (mcu1Info.dfumode == false)
                {
                    readWirelessInfoFlag = true;
                }

                eventsCallBack.Invoke((int)wanidef.EVENTCODE.GET_USB_DONGLE_INFO_EVENT, 0x01, "0");

                if (readWirelessInfoFlag == true)
                {
                    get_wirelessInfo_request();
                }

            }
            else//无线设备信息（如无线鼠标，无线接受器，无线触摸板）
            {
                if (devID == 2)
                {
                    stop_ReadWirelessInfo();
                    wirelessDeviceMcu1Info.pid = (uint)pData[0] | ((uint)pData[1] << 8) | ((uint)pData[2] << 16) | ((uint)pData[3] << 24);

                    Array.Copy(pData, 6, macBytes, 0, macBytes.Length);
                    wirelessDeviceMcu1Info.mac = wanisharetoall.ToHexString(macBytes);

                    // Wireless devices flag DFU mode in bit 1 (0x2) of the mode byte, not in the
                    // whole byte as the wired dongle does.
                    wirelessDeviceMcu1Info.dfumode = (pData[11] & 0x2) > 0;

                    if (wirelessDeviceMcu1Info.dfumode == true)
                    {
                        wirelessDeviceMcu1Info.dfuVersion = (ushort)(((pData[5] << 8)) + pData[4]);
                    }
                    else
                    {
                        wirelessDeviceMcu1Info.version = (ushort)(((pData[5] << 8)) + pData[4]);
                    }

                    startPid = 12;

                    wirelessDeviceMcu2Info.pid = (uint)pData[startPid] | ((uint)pData[startPid + 1] << 8) | ((uint)pData[startPid + 2] << 16) | ((uint)pData[startPid + 3] << 24);

                    // Unlike the wired case, a zero second pid also resets version to 0. When a
                    // second MCU is present, its version is stored even in DFU mode, whereas the
                    // wired mcu2 skips it then.
                    if (wirelessDeviceMcu2Info.pid == 0)
                    {
                        wirelessDeviceMcu2Info.version = 0;
                        wirelessDeviceMcu2Info.dfumode = false;
                    }
                    else
                    {
                        wirelessDeviceMcu2Info.version = (ushort)(((pData[startPid + 5] << 8)) + pData[startPid + 4]);

                        Array.Copy(pData, startPid + 6, macBytes, 0, macBytes.Length);
                        wirelessDeviceMcu2Info.mac = wanisharetoall.ToHexString(macBytes);

                        wirelessDeviceMcu2Info.dfumode = (pData[startPid + 11] & 0x2) > 0;
                    }

                    wireless_dfu_type = 0;

                    eventsCallBack.Invoke((int)wanidef.EVENTCODE.GET_WIRELESS_INFO_EVENT, 0x01, "0");
                }
            }

        }

        /// <summary>
        /// Builds one 64-byte frame: byte 0 = cmdID | logDevice &lt;&lt; 5, byte 1 = low byte of
        /// bagIndex, byte 2 = 0x80 | length, payload from byte 3, zeros after it, and the checksum
        /// over bytes 0-62 in byte 63. length should be at most 60 and cmdID should fit in 5 bits,
        /// or they spill into neighbouring fields or the copy throws. Example: logDevice 0, cmdID 0
        /// and one payload byte give the header 00 00 81.
        /// </summary>
        public void usbTxData(byte logDevice, byte cmdID, ushort bagIndex, byte[] pData, int length)
        {
            byte[] txbuffer = new byte[64];
            txbuffer[0] = (byte)(cmdID | (logDevice << 5));
            txbuffer[1] = (byte)(bagIndex & 0xFF);
            txbuffer[2] = (byte)(0x80 | length);
            Array.Copy(pData, 0, txbuffer, 3, length);

            txbuffer[0] |= 0x00;

            txbuffer[63] = wanisharetoall.getPacketCrc(txbuffer, txbuffer.Length);

            if (usbIsDfuModeNow == true)
            {
                usbDfuTxDataCallback(txbuffer, txbuffer.Length);
            }
            else
            {
                usbAppTxDataCallback(txbuffer, txbuffer.Length);
            }
        }

        /// <summary>
        /// Passes mcu1Dfu's outgoing packets through. It copies up to 64 bytes, leaves target 0 in
        /// byte 0, recomputes the checksum over bytes 0-62 and sends by the current mode, as
        /// usbTxData does. A size above 64 throws.
        /// </summary>
        void onMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] txbuffer = new byte[64];
            Array.Copy(data, 0, txbuffer, 0, size);

            txbuffer[0] |= 0x00;

            txbuffer[63] = wanisharetoall.getPacketCrc(txbuffer, txbuffer.Length);

            if (usbIsDfuModeNow == true)
            {
                usbDfuTxDataCallback(txbuffer, txbuffer.Length);
            }
            else
            {
                usbAppTxDataCallback(txbuffer, txbuffer.Length);
            }
        }

        /// <summary>
        /// Forwards DFU engine events unchanged and drops them when no host callback is set.
        /// </summary>
        void onEvnetCallback(int code, int type, string objString)
        {
            if (eventsCallBack != null)
            {
                eventsCallBack(code, type, objString);
            }
        }

        /// <summary>
        /// Sets bit 6 of byte 0 so the packet targets device 2, which the receive side treats as
        /// wireless MCU1, then recomputes the checksum. It always uses the app channel, whatever
        /// usbIsDfuModeNow says.
        /// </summary>
        void onWirelessMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] txbuffer = new byte[64];
            Array.Copy(data, 0, txbuffer, 0, size);

            txbuffer[0] |= 0x40;

            txbuffer[63] = wanisharetoall.getPacketCrc(txbuffer, txbuffer.Length);

            usbAppTxDataCallback(txbuffer, txbuffer.Length);
        }


    }
}
