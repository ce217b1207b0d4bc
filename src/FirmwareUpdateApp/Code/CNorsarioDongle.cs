/*
 * Drives a dongle that serves four firmware targets through four wDFU engine fields over 64-byte
 * packets. These are two local units, logical devices 0 and 1, and a wireless device, device 2,
 * with device 3 routed to wirelessMcu2Dfu. on_rxProcess decodes bits 5-6 of byte 0 to send each
 * reply to getsystemInfo or to the matching engine. Each engine's outgoing packets have their
 * device bits ORed in by that engine's own callback before the CRC is set. Info polling starts in
 * OnConnected and a reply stops it; only then does onTimerEvnet tick the engines.
 */
using System;

using jalroRio;
using cyvoVik;
using System.CodeDom;

namespace FirmwareUpdateApp
{
    class CNorsarioDongle
    {
        public delegate void usbTxDataCallback_T(byte[] data, int size);
        public delegate void onDfuStartCallBack_T(int type ,UInt32 pid);
        public delegate void onEventsCallBack_T(int code, int type, string objString);

        public usbTxDataCallback_T usbAppTxDataCallback;
        public usbTxDataCallback_T usbDfuTxDataCallback;
        public onEventsCallBack_T eventsCallBack;

        public bool usbIsDfuModeNow;
        public wanidef.this_info_t mcu1Info;
        public wanidef.this_info_t mcu2Info;
        /// <summary>
        /// Filled from device 2 info replies, with the wireless unit's second target landing in
        /// wirelessDeviceMcu2Info.
        /// </summary>
        public wanidef.this_info_t wirelessDeviceMcu1Info;
        public wanidef.this_info_t wirelessDeviceMcu2Info;

        public wDFU mcu1Dfu;
        public wDFU mcu2Dfu;
        /// <summary>
        /// The constructor does not create wirelessMcu2Dfu, so every use of it is null-checked.
        /// </summary>
        public wDFU wirelessDeviceDfu;
        public wDFU wirelessMcu2Dfu;

        private bool readInfoFlag;
        private bool readWirelessInfoFlag;
        private bool readInfoTimer_Enable;
        private byte wireless_dfu_type;

        private byte[] ag_usb_rng = new byte[5];

        private byte[] usbDataRevceiveBuffer = new byte[64];
        private byte[] wireless_dfu_mac = new byte[5];

        public CNorsarioDongle()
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

            // Each engine gets its own send callback, which ORs that engine's device number into
            // byte 0 (0x00, 0x20, 0x40) so its replies come back through on_rxProcess. All three
            // engines share onEvnetCallback for events.
            mcu1Dfu = new wDFU();
            mcu1Dfu.usbTxDataCallback += new wDFU.usbTxDataCallback_T(onMcu1DfuTxDataCallback);
            mcu1Dfu.onEventsCallBack += new wDFU.onEventsCallBack_T(onEvnetCallback);

            mcu2Dfu = new wDFU();
            mcu2Dfu.usbTxDataCallback += new wDFU.usbTxDataCallback_T(onMcu2DfuTxDataCallback);
            mcu2Dfu.onEventsCallBack += new wDFU.onEventsCallBack_T(onEvnetCallback);

            wirelessDeviceDfu = new wDFU();
            wirelessDeviceDfu.usbTxDataCallback += new wDFU.usbTxDataCallback_T(onWirelessMcu1DfuTxDataCallback);
            wirelessDeviceDfu.onEventsCallBack += new wDFU.onEventsCallBack_T(onEvnetCallback);

            readInfoFlag = false;
            readWirelessInfoFlag = false;
            readInfoTimer_Enable = false;
            Array.Clear(ag_usb_rng, 0, ag_usb_rng.Length);
            Array.Clear(usbDataRevceiveBuffer, 0, usbDataRevceiveBuffer.Length);
        }

        /// <summary>
        /// While polling, each tick resends the info request. Otherwise every engine that exists
        /// receives the tick. No engine is ticked during polling, which is why the start methods
        /// stop polling first.
        /// </summary>
        public void onTimerEvnet()
        {
            if(readInfoTimer_Enable)
            {
                if(readInfoFlag)
                {
                    this.getInfoRequest();
                }
                else if (readWirelessInfoFlag)
                {
                    this.get_wirelessInfo_request();
                }
            }
            else
            {
                if(mcu1Dfu != null)
                {
                    this.mcu1Dfu.onTimerEvnet();
                }

                if (mcu2Dfu != null)
                {
                    this.mcu2Dfu.onTimerEvnet();
                }

                if(wirelessDeviceDfu != null)
                {
                    this.wirelessDeviceDfu.onTimerEvnet();
                }
                if(wirelessMcu2Dfu != null)
                {
                    this.wirelessMcu2Dfu.onTimerEvnet();
                }
            }
        }

        /// <summary>
        /// size must be at most 64 or Array.Copy throws. Packets failing isPacketRight are dropped,
        /// and bytes past a short packet keep earlier values.
        /// </summary>
        public void on_rxProcess(byte[] usbData, int size)
        {
            byte[] pData = new byte[(64 - 5)];
            Array.Copy(usbData, 0, usbDataRevceiveBuffer, 0, size);

            if (!wanisharetoall.isPacketRight(ref usbDataRevceiveBuffer, size))
            {
                return;
            }

            // devID takes two bits, so it is 0-3. Devices 0 and 2 carry info replies on channel 0
            // and engine traffic on other channels, device 1 goes only to mcu2Dfu, and device 3 to
            // wirelessMcu2Dfu. For example, byte 0x60 gives devID 3.
            byte devID = (byte)((usbDataRevceiveBuffer[0] >> 5) & 0x03);
            byte ch = (byte)(usbDataRevceiveBuffer[0] & 0x1F);
            if (devID == 0)
            {
                if (ch == 0)
                {
                    if (usbDataRevceiveBuffer[3] == 0)
                    {
                        Array.Copy(usbDataRevceiveBuffer, 4, pData, 0, pData.Length);
                        getsystemInfo(ref pData, devID);
                    }
                }
                else
                {
                    this.mcu1Dfu.rx_Process(usbDataRevceiveBuffer, size);
                }
            }
            else if(devID == 1)
            {
                if (mcu2Dfu != null)
                {
                    this.mcu2Dfu.rx_Process(usbDataRevceiveBuffer, size);
                }
            }
            else if(devID == 2)
            {
                if(ch == 0)
                {
                    // A wireless info reply also needs byte 3 equal to 0. Its 59-byte body from
                    // byte 4 goes to the devID 2 branch of getsystemInfo.
                    if (usbDataRevceiveBuffer[3] == 0)
                    {
                        Array.Copy(usbDataRevceiveBuffer, 4, pData, 0, pData.Length);
                        this.getsystemInfo(ref pData, devID);

                        this.startReadWirelessInfo();
                    }
                }
                else
                {
                    this.wirelessDeviceDfu.rx_Process(usbDataRevceiveBuffer, size);
                }
            }
            else if (wirelessMcu2Dfu != null)
            {
                this.wirelessMcu2Dfu.rx_Process(usbDataRevceiveBuffer, size);
            }
        }

        /// <summary>
        /// Sends payload 1 on device 0, command 0, the address getInfoRequest uses with payload 0.
        /// Returns true regardless of the reply.
        /// </summary>
        public bool clearAllRequest()
        {
            byte[] buffer = new byte[1];

            buffer[0] = 1;
            usbTxData(0x00, 0x00, 0x00, buffer, buffer.Length);

            return true;
        }

        public void start_ReadInfo()
        {
            readInfoFlag = true;
            readWirelessInfoFlag = false;
            readInfoTimer_Enable = true;

            getInfoRequest();
        }
        //停止系统信息读取
        public void stop_ReadInfo()
        {
            readInfoTimer_Enable = false;
            readInfoFlag = false;
            readWirelessInfoFlag = false;
        }

        /// <summary>
        /// Polling is stopped so that onTimerEvnet ticks the engine. The pid comes from the last
        /// info reply, and the engine is given the dongle packet size limit and the MCU1 target
        /// type.
        /// </summary>
        public bool start_mcu1DFU(ref CNorsarioHex norsarioHex)
        {
            this.stop_ReadInfo();

            return mcu1Dfu.dfu_Start(mcu1Info.pid, norsarioHex, wanidef.USBDONGLEPACKKET_MAXSIZE, (int)wanidef.target_type_t.IS_USB_DONGLE_MCU1);
        }

        /// <summary>
        /// mcu2Info.pid is set only when a reply reports a nonzero second pid, so it stays 0 until
        /// then.
        /// </summary>
        public bool start_mcu2DFU(ref CNorsarioHex norsarioHex)
        {
            this.stop_ReadInfo();

            return mcu2Dfu.dfu_Start(mcu2Info.pid, norsarioHex, wanidef.USBDONGLEPACKKET_MAXSIZE, (int)wanidef.target_type_t.IS_USB_DONGLE_MCU2);
        }

        public void stop_mcu1Dfu()
        {
            mcu1Dfu.dfu_Stop();
        }
        public void stop_mcu2Dfu()
        {
            if(mcu2Dfu != null)
            {
                mcu2Dfu.dfu_Stop();
            }
        }

        public void startReadWirelessInfo()
        {
        }
        /// <summary>
        /// Clears only the wireless flag; the timer gate and readInfoFlag are left unchanged.
        /// </summary>
        public void stop_ReadWirelessInfo()
        {
            this.readWirelessInfoFlag = false;
        }

        public void startWirelesssDfuRequest(byte type)
        {
        }

        public bool start_wirelessDeviceUpdate(UInt32 pid, ref CNorsarioHex norsarioHex, byte[] dfu_address)
        {
            this.stop_ReadInfo();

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
        /// Stops polling and all four engines. The wireless stop methods skip an engine that is
        /// null.
        /// </summary>
        public void stopALL()
        {
            this.stop_ReadInfo();
            stop_mcu1Dfu();
            stop_mcu2Dfu();
            stop_wirelessDeviceMcu1Dfu();
            stop_wirelessDeviceMcu2Dfu();
        }

        public void onRemoved()
        {
            this.stopALL();
        }
        /// <summary>
        /// The mode must be set before start_ReadInfo, because the first request is sent at once
        /// through usbTxData's mode check.
        /// </summary>
        public void OnConnected(bool dfuMode)
        {
            usbIsDfuModeNow = dfuMode;
            this.start_ReadInfo();
        }

        public void getInfoRequest()
        {
            byte[] buffer = new byte[1];

            usbTxData(0x00, 0x00, 0x00, buffer, buffer.Length);
        }

        public void get_wirelessInfo_request()
        {
        }

        /// <summary>
        /// devID 0 body: bytes 0-3 are the first unit's pid, 4-5 its version, 6-10 its MAC and 11
        /// its DFU flag; the second unit's fields start at byte 12, and byte 24 is a connected
        /// flag. devID 2 uses the same positions for the wireless unit's two targets. Values are
        /// little-endian, so 78 56 34 12 gives pid 0x12345678.
        /// </summary>
        public void getsystemInfo(ref byte[] pData, byte devID)
        {
            stop_ReadInfo();

            byte[] mac = new byte[5];
            int pos;
            
            if (devID ==0)
            {
                stop_ReadInfo();
                mcu1Info.wilressConnected = false;
                mcu1Info.pid = pData[0];
                mcu1Info.pid += ((uint)pData[1] << 8);
                mcu1Info.pid += ((uint)pData[2] << 16);
                mcu1Info.pid += ((uint)pData[3] << 24);
                
                Array.Copy(pData, 6, mac, 0, mac.Length);
                mcu1Info.mac = wanisharetoall.ToHexString(mac);

                // Here any nonzero byte 11 means DFU mode, whereas devID 2 tests only bit 1. So a
                // flag of 0x01 means DFU mode for this unit but not for the wireless one.
                mcu1Info.dfumode = (pData[11] > 0);
                if (mcu1Info.dfumode)
                {
                    mcu1Info.dfuVersion = (UInt16)(pData[4] + (pData[5] << 8));
                }
                else
                {
                    mcu1Info.version = (UInt16)(pData[4] + (pData[5] << 8));
                }

                pos = 12;
                uint mcu2Pid = pData[pos];
                mcu2Pid += ((uint)pData[pos + 1] << 8);
                mcu2Pid += ((uint)pData[pos + 2] << 16);
                mcu2Pid += ((uint)pData[pos + 3] << 24);

                // Pid 0 clears only dfumode; the second unit's pid, version and MAC keep their
                // earlier values.
                if (mcu2Pid == 0)
                {
                    mcu2Info.dfumode = false;
                }
                else
                {
                    mcu2Info.pid = mcu2Pid;
                    mcu2Info.dfumode = (pData[pos + 11] > 0);

                    if (!mcu2Info.dfumode)
                    {
                        mcu2Info.version = (UInt16)(pData[pos + 4] + (pData[pos + 5] << 8));
                    }

                    Array.Copy(pData, pos+6, mac, 0, mac.Length);
                    mcu2Info.mac = wanisharetoall.ToHexString(mac);

                    // The connected flag is stored on mcu1Info but read from the second unit's
                    // block, and stays false when no second unit is reported.
                    mcu1Info.wilressConnected = (pData[pos + 12] > 0);
                }

                wireless_dfu_type = 0;
                // Polling was stopped at the top, so the timer ignores this flag; it only controls
                // the direct request sent just after the event.
                if(!mcu1Info.dfumode)
                {
                    readWirelessInfoFlag = true;
                }
                // eventsCallBack is invoked without a null check, as is the one in the devID 2
                // branch below, so it must be assigned before any reply arrives.
                eventsCallBack((int)wanidef.EVENTCODE.GET_USB_DONGLE_INFO_EVENT, 1, "0");
                if (readWirelessInfoFlag)
                {
                    this.get_wirelessInfo_request();
                }
            }
            else if(devID == 2)
            {
                stop_ReadWirelessInfo();
                wirelessDeviceMcu1Info.pid = pData[0];
                wirelessDeviceMcu1Info.pid += ((uint)pData[1] << 8);
                wirelessDeviceMcu1Info.pid += ((uint)pData[2] << 16);
                wirelessDeviceMcu1Info.pid += ((uint)pData[3] << 24);

                Array.Copy(pData, 6, mac, 0, mac.Length);
                wirelessDeviceMcu1Info.mac = wanisharetoall.ToHexString(mac);

                // DFU mode comes from bit 1 only: a flag of 0x02 or 0x03 sets it and 0x01 does
                // not.
                wirelessDeviceMcu1Info.dfumode = ((pData[11] & 0x02) > 0);
                if (wirelessDeviceMcu1Info.dfumode)
                {
                    wirelessDeviceMcu1Info.dfuVersion = (UInt16)(pData[4] + (pData[5] << 8));
                }
                else
                {
                    wirelessDeviceMcu1Info.version = (UInt16)(pData[4] + (pData[5] << 8));
                }


                pos = 12;
                wirelessDeviceMcu2Info.pid = pData[pos];
                wirelessDeviceMcu2Info.pid += ((uint)pData[pos + 1] << 8);
                wirelessDeviceMcu2Info.pid += ((uint)pData[pos + 2] << 16);
                wirelessDeviceMcu2Info.pid += ((uint)pData[pos + 3] << 24);

                // Pid 0 means no second wireless target, so its version is reset to 0 and dfumode
                // cleared while its MAC keeps its earlier value. Otherwise the version is stored
                // whatever the DFU flag says, unlike the devID 0 branch.
                if(wirelessDeviceMcu2Info.pid == 0)
                {
                    wirelessDeviceMcu2Info.version = 0;
                    wirelessDeviceMcu2Info.dfumode = false;
                }
                else
                {
                    wirelessDeviceMcu2Info.version = (UInt16)(pData[pos + 4] + (pData[pos + 5] << 8));
                    Array.Copy(pData, pos+6, mac, 0, mac.Length);
                    wirelessDeviceMcu2Info.mac = wanisharetoall.ToHexString(mac);
                    wirelessDeviceMcu2Info.dfumode = ((pData[pos + 11] & 0x02) > 0);
                }
                wireless_dfu_type = 0;
                eventsCallBack((int)wanidef.EVENTCODE.GET_WIRELESS_INFO_EVENT, 1, "0");
            }
        }

        /// <summary>
        /// Byte 0 is cmdID | logDevice &lt;&lt; 5, byte 1 the low byte of bagIndex, and byte 2 is
        /// 0x80 | length &amp; 0x7F. The payload starts at byte 3 and the CRC is in byte 63, so
        /// length must be at most 60. logDevice 2 with cmdID 0 gives byte 0 = 0x40. Which callback
        /// sends the packet follows usbIsDfuModeNow.
        /// </summary>
        public void usbTxData(byte logDevice, byte cmdID, UInt16 bagIndex, byte[] pData, int length)
        {
            byte[] bag = new byte[64];

            bag[0] = (byte)(cmdID | (logDevice << 5));
            bag[1] = (byte)(bagIndex & 0xFF);
            bag[2] = (byte)(0x80 | (byte)(length & 0x7F));
            Array.Copy(pData, 0, bag, 3, length);

            bag[0] = (byte)(bag[0] | 0x00);
            bag[63] = wanisharetoall.getPacketCrc(bag, 64);

            if (usbIsDfuModeNow)
            {
                usbDfuTxDataCallback.Invoke(bag, bag.Length);
            }
            else
            {
                usbAppTxDataCallback.Invoke(bag, bag.Length);
            }
        }

        /// <summary>
        /// mcu1Dfu packets keep the device 0 bits and follow the same usbIsDfuModeNow rule as
        /// usbTxData; size may not exceed 64.
        /// </summary>
        private void onMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] txdata = new byte[64];
            Array.Copy(data, 0, txdata, 0, size);

            txdata[0] = (byte)(txdata[0] | 0x00);
            txdata[63] = wanisharetoall.getPacketCrc(txdata, 64);

            if (usbIsDfuModeNow)
            {
                usbDfuTxDataCallback.Invoke(txdata, txdata.Length);
            }
            else
            {
                usbAppTxDataCallback.Invoke(txdata, txdata.Length);
            }
        }
        private void onEvnetCallback(int code, int type, string objString)
        {
            if(eventsCallBack != null)
            {
                eventsCallBack.Invoke(code, type, objString);
            }
        }

        /// <summary>
        /// ORing 0x20 sets bit 5, marking device 1, so on_rxProcess routes replies to mcu2Dfu. This
        /// path always sends through usbAppTxDataCallback, whatever usbIsDfuModeNow says.
        /// </summary>
        private void onMcu2DfuTxDataCallback(byte[] data, int size)
        {
            byte[] txdata = new byte[64];
            Array.Copy(data, 0, txdata, 0, size);

            txdata[0] = (byte)(txdata[0] | 0x20);
            txdata[63] = wanisharetoall.getPacketCrc(txdata, 64);

            usbAppTxDataCallback.Invoke(txdata, txdata.Length);
        }

        /// <summary>
        /// ORing 0x40 sets bit 6, marking device 2: a command byte 0x01 goes out as 0x41, which
        /// on_rxProcess decodes as devID 2, ch 1. Always sent through usbAppTxDataCallback.
        /// </summary>
        private void onWirelessMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] txdata = new byte[64];
            Array.Copy(data, 0, txdata, 0, size);

            txdata[0] = (byte)(txdata[0] | 0x40);
            txdata[63] = wanisharetoall.getPacketCrc(txdata, 64);

            usbAppTxDataCallback.Invoke(txdata, txdata.Length);
        }
    }
}
