/*
 * Runs a device firmware update as a step-by-step state machine over a frame-based link. The owner
 * assigns usbTxDataCallback and onEventsCallBack, starts a session with dfu_Start, passes every
 * received frame to rx_Process, and calls onTimerEvnet periodically. tx_Process sends the frame
 * that belongs to the current dfu_step. rx_Process decodes replies, moves the step forward only
 * when the reply matches what is awaited, and then calls tx_Process again. Because of this, an
 * unanswered or unmatched frame is simply sent again by the next reply or timer tick. The image is
 * cut into an app block and a softdevice-plus-bootloader block, and each block is streamed in
 * fixed-size chunks while progress and results are reported through onEventsCallBack.
 */
using System;
using System.Windows.Forms;
using jalroRio;
using FirmwareUpdateApp;
namespace cyvoVik
{
    public class wDFU
    {
        /// <summary>
        /// Command codes. The sub-command bytes that rx_Process and the pelbenix_senddfu_* senders
        /// write as literals (0x01 to 0x07) have the same values as these members.
        /// </summary>
        enum dfuCmdType_t
        {
            CMD_DFU_NONE = 0x00,
            CMD_DFU_START = 0x01,
            CMD_DFU_HEX_INFO = 0x02,
            CMD_DFU_SOFTDEVICE_START = 0x03,
            CMD_DFU_BOOTLOADER_START = 0x04,
            CMD_DFU_BOOTLOADER_FINISH = 0x05,
            CMD_DFU_APP_START = 0x06,
            CMD_DFU_APP_FINISH = 0x07,
            CMD_DFU_RESET_CMPA = 0xFF
        }

        /// <summary>
        /// Session steps. tx_Process picks the frame to send from this value, and rx_Process
        /// changes it when a matching reply arrives. Possible paths are START, HEX_INFO,
        /// SOFTDEVICE_START/UPDATING, BOOTLOADER_START/UPDATING/FINISH, back to START, then
        /// APP_START/UPDATING/FINISH, ending at NONE. The planning reply may skip the softdevice
        /// and bootloader stages.
        /// </summary>
        enum dfu_step_t
        {
            DFU_NONE = 0,
            DFU_START,
            DFU_HEX_INFO,
            DFU_APP_START,
            DFU_APP_UPDATING,
            DFU_APP_FINISH,            
            DFU_SOFTDEVICE_START,            
            DFU_SOFTDEVICE_UPDATING,
            DFU_BOOTLOADER_START,
            DFU_BOOTLOADER_UPDATING,
            DFU_BOOTLOADER_FINISH,
        }

        /// <summary>
        /// Every outgoing frame goes through this delegate, which must be assigned before a session
        /// starts. norsarioDfu_Send calls it with no null check.
        /// </summary>
        public delegate void usbTxDataCallback_T(byte[] data, int size);
        public usbTxDataCallback_T usbTxDataCallback;

        /// <summary>
        /// Receives every progress, start, end and failure report. It is invoked with no null
        /// check, so it must be assigned before dfu_Start or rx_Process is called.
        /// </summary>
        public delegate void onEventsCallBack_T(int code, int type, string objString);
        public onEventsCallBack_T onEventsCallBack;

        public delegate void onDfuStartCallBack_T(int type, uint pid);
        public onDfuStartCallBack_T onDfuStartCallBack;

        /// <summary>
        /// Target type passed in by dfu_Start. It is echoed as the type argument of every event.
        /// </summary>
        wanidef.target_type_t dfu_type;

        /// <summary>
        /// Current position in the dfu_step_t sequence. It is the only input tx_Process uses to
        /// decide what to send.
        /// </summary>
        dfu_step_t dfu_step;

        /// <summary>
        /// tx_Process does nothing while this is false. dfuStart sets it and dfu_Stop clears it;
        /// finishing the app update leaves it set.
        /// </summary>
        bool dfu_startflag;
        bool dfu_doneflag;
        /// <summary>
        /// Set while tx_Process is sending, so that rx_Process, dfuStart and onTimerEvnet do not
        /// start a second send in the middle of one.
        /// </summary>
        bool tx_Process_flag;

        /// <summary>
        /// Chunk size in bytes. The constructor sets 28 and dfu_Start replaces it with packet_size.
        /// A chunk frame has a 4-byte header in a 64-byte buffer, so this must not exceed 60.
        /// </summary>
        uint flash_update_bagMaxSize; //猜藩萄濛絳

        bool flash_update_headFlag;
        uint flash_update_pageStart; // 籵蜷

        /// <summary>
        /// Five address bytes appended to the start request frame. They are filled only by
        /// wirelessdfu_Start.
        /// </summary>
        byte[] wirelessAddress;
        /// <summary>
        /// Sent as the flag byte of the start request frame.
        /// </summary>
        byte wirelessStepFlag;

        byte flash_update_bagsize;

        /// <summary>
        /// dfu_rng is replaced by the result of wanisharetoall.getRNG(5) at each start.
        /// </summary>
        byte[] dfu_mac = new byte[8];
        byte[] dfu_rng = new byte[5];
        /// <summary>
        /// Four derived bytes each, computed from the app-start and bootloader-start replies and
        /// echoed back in the matching finish frames.
        /// </summary>
        byte[] flash_dfu_appRngCheck = new byte[5];
        byte[] flash_dfu_bootRngCheck = new byte[5];
        /// <summary>
        /// Five bytes taken from the first start reply and sent back unchanged in the hex-info
        /// frame.
        /// </summary>
        byte[] flash_dfu_mac = new byte[5];

        byte[] hexfile;
        /// <summary>
        /// Set to 7, 6 or 4 when the update plan is chosen (softdevice, bootloader or app first).
        /// It is reported in the start and end events.
        /// </summary>
        int hexfileType = 0;
        ulong hexfileSize;

        /// <summary>
        /// Parsed image header. It supplies the sizes, start addresses, CRCs, versions and key
        /// bytes used in every frame.
        /// </summary>
        wanidef.dfu_file_head_t hexFileHeadInfo;

        /// <summary>
        /// App block: app_size + table_size bytes copied out of the image by load_hexfile. Chunks
        /// are read from its start.
        /// </summary>
        byte[] apphexData;
        uint apphexDataSize;

        /// <summary>
        /// Softdevice bytes followed by bootloader bytes. Softdevice chunks read from offset 0,
        /// bootloader chunks from offset sd_size.
        /// </summary>
        byte[] boothexData;
        uint boothexDataSize;

        /// <summary>
        /// Leaves the session stopped and the retry timer off. Nothing is sent until dfu_Start or
        /// dfuStart runs.
        /// </summary>
        public wDFU()
        {
            timer_enable = false;
            flash_update_bagMaxSize = 28;
            wirelessAddress = new byte[5];
            dfu_startflag = false;
            dfu_doneflag = false;
            tx_Process_flag = false;

            apphexData = null;
            boothexData = null;
        }

        //احユ惆ュ



        int bar_max;
        int bar_index;

        /// <summary>
        /// reTxProcessTimer_Start turns this on and reTxProcessTimer_Stop turns it off. While it is
        /// off, onTimerEvnet returns at once.
        /// </summary>
        bool timer_enable;
        /// <summary>
        /// Ticks since the last send. tx_Process sets it back to 0 through reTxProcessTimer_Reset.
        /// </summary>
        int reTxProcessTimerCnt;
        int dfuTimeOutCnt;

        /// <summary>
        /// Periodic retry driver, to be called by the owner on a timer. The counter is incremented
        /// before the &gt;= 1 test, so every enabled tick calls tx_Process and re-sends the current
        /// step's frame unless a send is already in progress.
        /// </summary>
        public void onTimerEvnet()
        {           
            if (!timer_enable)
                return;

            reTxProcessTimerCnt++;
            if (reTxProcessTimerCnt >= 1)    //لねねるình 濬庤ウ紐峰紖る job
            {
                reTxProcessTimerCnt = 0;
                if (!tx_Process_flag)
                {
                    tx_Process();
                }
            }


            // Grows by 1000 per enabled tick and returns to 0 once it passes 30000, which happens
            // on the 31st tick after a start.
            dfuTimeOutCnt+=1000;
            if(dfuTimeOutCnt>30000)
            {
                dfuTimeOutCnt=0;
            }
        }

        /// <summary>
        /// Chunk count for the block being streamed and the index of the chunk currently awaited.
        /// Both are set by the *info senders and advanced by 0x1E acknowledgements.
        /// </summary>
        uint flash_update_bagTotal;
        ushort flash_update_bagIndex;

        /// <summary>
        /// Versions the device reports in its first start reply. They are compared with the image
        /// header to decide which blocks to write.
        /// </summary>
        uint flash_softDeviceVertion;
        uint flash_bootloaderVertion;


        /// <summary>
        /// Set after a successful bootloader finish. The second start round then keeps the progress
        /// bar instead of starting it again.
        /// </summary>
        bool restartFromBootUpdate = false;
        bool dongle4KMcu1Flag = false;
        bool dongle4KMcu2Flag = false;
        bool dongle1KMcu1Flag = false;
        bool deviceMcu1Flag = false;


        /////////////////////////////////////////////////////        
        public void rx_Process(byte[] pData, int size)
        {
            // Data is a fixed 64-byte payload buffer, so later fixed-index reads such as Data[12]
            // stay in range even when the frame is short.
            byte CMD;
            byte[] Data = new byte[64];
            int sizeIndex = 3;
            byte longDataFlag;
            long dataLong;
            long source;
            int Len;

            // Bit 7 of byte 0 selects the long header and the low 5 bits hold the command. For
            // example, 0x9E gives the long header with command 0x1E.
            longDataFlag = (byte)(pData[0] & 0x80); //蜊輶麐圉懈苞發苈耽腀儼箑箚腀堙猬췸堂
            CMD = (byte)(pData[0] & 0x1F);     //蜊輶麐圉懈

            // Short header: byte 1 is the value and the low 7 bits of byte 2 are the payload
            // length, with the payload starting at byte 3. The frame must have at least 3 bytes,
            // or 4 with the long header, or the indexing throws.
            dataLong = pData[1];
            Len = pData[2] & 0x7F;
            source = pData[2];
            // Long header: bytes 1 and 2 form a little-endian 16-bit value (the chunk index in
            // acknowledgements), byte 3 holds the length, and the payload starts at byte 4.
            if (longDataFlag > 0)       //苈低腀竩煗LongData(腀堙猬췸堂苈쉊婎)
            {
                dataLong = pData[1] | (pData[2] << 8);
                Len = pData[3] & 0x7F;
                source = pData[3];
                sizeIndex = 4;
            }


            for (int i = 0; i < Data.Length; ++i)
                Data[i] = 0x00;

            // The copy length is limited by the buffer and by the bytes actually present. For a
            // 10-byte long frame that claims 28 bytes, min(28, min(64, 10-4)) = 6 bytes are
            // copied.
            Len = Math.Min(Len, Math.Min(Data.Length, pData.Length - sizeIndex));

            if (Len > 0)    //Data竩股紕礒갗轆偀滑꾍(GUI龘偂婎)
                Array.Copy(pData, sizeIndex, Data, 0, Len);           

            // Payload byte 0 of a 0x1D frame carries the same sub-command value that the matching
            // request sent.
            switch (CMD)    //Rx謜煕
            {
                case 0x1D:
                    if (Data[0] == 0x01)
                    {
                        // A zero status byte only reports the five address bytes as a hex string.
                        // It does not change the step.
                        if (Data[1] == 0)                   //藭葩B/L
                        {
                            byte[] txwirelessAddress = new byte[5];
                            Array.Copy(Data, 2, txwirelessAddress, 0, txwirelessAddress.Length);
                            onEventsCallBack((int)wanidef.EVENTCODE.DFU_WIRELESS_INTO_DFU, (int)dfu_type, wanisharetoall.ToHexString(txwirelessAddress));
                        }
                        else if(dfu_step == dfu_step_t.DFU_START)
                        {
                            // In the first start reply, bytes 2..6 are stored as the value echoed
                            // in the hex-info frame, bytes 7..10 are the little-endian softdevice
                            // version, and bytes 11..12 are the bootloader version.
                            Array.Copy(Data, 2, flash_dfu_mac, 0, flash_dfu_mac.Length);

                            flash_softDeviceVertion = (uint)((Data[10] << 24) | (Data[9] << 16) | (Data[8] << 8) | Data[7]);
                            flash_bootloaderVertion = (uint)((Data[12] << 8) | (Data[11]));

                            dfu_step = dfu_step_t.DFU_HEX_INFO;
                        }
                    }
                    else if (Data[0] == 0x02) //data欺 藭穎 碕堕 hex儀渾 欺法儼
                    {
                        // The plan is chosen once per start round. A changed softdevice leads to
                        // all three blocks being written, a changed bootloader leads to bootloader
                        // and app, and otherwise only the app is written. A block with zero size
                        // in the header is never picked.
                        if (dfu_step == dfu_step_t.DFU_HEX_INFO)
                        {
                            uint updateSize = 0;
                            hexfileType = 0;
                            if (flash_softDeviceVertion != hexFileHeadInfo.sd_version && hexFileHeadInfo.sd_size>0)
                            {
                                dfu_step = dfu_step_t.DFU_SOFTDEVICE_START;
                                updateSize = hexFileHeadInfo.sd_size + hexFileHeadInfo.bl_size + hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;

                                hexfileType = 7;
                            }
                            else if (flash_bootloaderVertion != hexFileHeadInfo.bl_version && hexFileHeadInfo.bl_size > 0)
                            {
                                dfu_step = dfu_step_t.DFU_BOOTLOADER_START;
                                updateSize = hexFileHeadInfo.bl_size + hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;

                                hexfileType = 6;
                            }
                            else
                            {
                                dfu_step = dfu_step_t.DFU_APP_START;
                                updateSize = hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;
                                hexfileType = 4;
                            }

                            if (restartFromBootUpdate == false)
                            {
                                // The bar is sized in chunks with integer division. For example,
                                // updateSize 10000 with 28-byte chunks gives 357 steps.
                                loadingBar_init((int)(updateSize / flash_update_bagMaxSize));
                            }

                            onEventsCallBack((int)wanidef.EVENTCODE.DFU_START_EVENT, (int)dfu_type, hexfileType.ToString() );                            
                        }
                    }
                    else if (Data[0] == 0x06)
                    {
                        if (dfu_step == dfu_step_t.DFU_APP_START)
                        {
                            // The four check bytes are derived from reply bytes 1..5. For example,
                            // 1,2,3,4,5 gives (3^5)=6, (5^4)=1, (9^2)=11 and (9^1)=8.
                            flash_dfu_appRngCheck[0] = (byte)((Data[1] + Data[2]) ^ Data[5]);
                            flash_dfu_appRngCheck[1] = (byte)((Data[2] + Data[3]) ^ Data[4]);
                            flash_dfu_appRngCheck[2] = (byte)((Data[5] + Data[4]) ^ Data[2]);
                            flash_dfu_appRngCheck[3] = (byte)((Data[4] + Data[5]) ^ Data[1]);
                            dfu_step = dfu_step_t.DFU_APP_UPDATING;
                            onEventsCallBack((int)wanidef.EVENTCODE.DFU_UPDATING_EVENT, (int)dfu_type, "1#" + wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.app_version));
                        }
                    }
                    else if (Data[0] == 0x07)
                    {
                        // Ends the session: the step returns to NONE and the done flag is set.
                        // dfu_startflag stays set, and tx_Process sends nothing for NONE.
                        if (dfu_step == dfu_step_t.DFU_APP_FINISH)
                        {
                            restartFromBootUpdate = false;
                            dfu_step = dfu_step_t.DFU_NONE;
                            dfu_doneflag = true;

                            string str1 = "1#" + wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.app_version);
                            onEventsCallBack((int)wanidef.EVENTCODE.DFU_END_EVENT, (int)dfu_type,str1+"#"+hexfileType.ToString());
                        }
                    }
                    else if (Data[0] == 0x03)
                    {
                        // The softdevice has no finish exchange. When its last chunk is
                        // acknowledged, the code goes straight to the bootloader stage.
                        if (dfu_step == dfu_step_t.DFU_SOFTDEVICE_START)
                        {
                            dfu_step = dfu_step_t.DFU_SOFTDEVICE_UPDATING;
                            onEventsCallBack((int)wanidef.EVENTCODE.DFU_UPDATING_EVENT, (int)dfu_type, "2#" + wanisharetoall.get_versionString((ushort)hexFileHeadInfo.sd_version));
                        }
                    }
                    else if (Data[0] == 0x04)
                    {
                        if (dfu_step == dfu_step_t.DFU_BOOTLOADER_START)
                        {
                            flash_dfu_bootRngCheck[0] = (byte)((Data[1] + Data[2]) ^ Data[5]);
                            flash_dfu_bootRngCheck[1] = (byte)((Data[2] + Data[3]) ^ Data[4]);
                            flash_dfu_bootRngCheck[2] = (byte)((Data[5] + Data[4]) ^ Data[2]);
                            flash_dfu_bootRngCheck[3] = (byte)((Data[4] + Data[5]) ^ Data[1]);
                            dfu_step = dfu_step_t.DFU_BOOTLOADER_UPDATING;

                            onEventsCallBack((int)wanidef.EVENTCODE.DFU_UPDATING_EVENT, (int)dfu_type, "3#" + wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.bl_version));
                        }
                    }
                    else if(Data[0] == 0x05)
                    {
                        if (dfu_step == dfu_step_t.DFU_BOOTLOADER_FINISH)
                        {
                            if (Data[1] == 0x00)    //DFU BL OK
                            {
                                // A successful bootloader finish restarts at the request step. The
                                // device's versions are read again and the plan is chosen again,
                                // usually ending with the app block.
                                restartFromBootUpdate = true;
                                dfu_step = dfu_step_t.DFU_START;

                                string str1 = "2#" + wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.bl_version);
                                onEventsCallBack((int)wanidef.EVENTCODE.DFU_END_EVENT, (int)dfu_type, str1+"#"+hexfileType.ToString());
                            }
                            else if (Data[1] == 0x04)     //DFU BL FAIL
                            {
                                // For status 0x04 the step stays at BOOTLOADER_FINISH, so the
                                // finish frame keeps being re-sent by later replies and timer
                                // ticks.
                                onEventsCallBack((int)wanidef.EVENTCODE.DFU_FAIL_EVENT, (int)dfu_type, "DFU_BOOTLOADER Faile");
                            }
                        }
                    }
                    break;

                // Chunk acknowledgement. dataLong carries the chunk index from the long header.
                case 0x1E:
                    if (dfu_step == dfu_step_t.DFU_APP_UPDATING)
                    {
                        // Only an acknowledgement of the awaited chunk moves things forward. Any
                        // other index leaves the state unchanged, so the same chunk is sent again
                        // below.
                        if (flash_update_bagIndex == dataLong)
                        {
                            // The last chunk moves to the next step without a progress-bar step.
                            // For example, with 36 chunks, the acknowledgement of index 35 ends
                            // the block.
                            if ((flash_update_bagIndex + 1) == flash_update_bagTotal)
                            {
                                dfu_step = dfu_step_t.DFU_APP_FINISH;
                            }
                            else
                            {
                                flash_update_bagIndex++;
                                loadingBar_Step();
                            }
                        }
                    }
                    else if (dfu_step == dfu_step_t.DFU_SOFTDEVICE_UPDATING)
                    {
           
                        if (flash_update_bagIndex == dataLong)
                        {
                            if ((flash_update_bagIndex + 1) == flash_update_bagTotal)
                            {
                                // A completed softdevice always leads into the bootloader stage.
                                dfu_step = dfu_step_t.DFU_BOOTLOADER_START;
                            }
                            else
                            {
                                flash_update_bagIndex++;
                                loadingBar_Step();
                            }
                        }
                    }
                    else if (dfu_step == dfu_step_t.DFU_BOOTLOADER_UPDATING)
                    {
                        if (flash_update_bagIndex == dataLong)
                        {
                            if ((flash_update_bagIndex + 1) == flash_update_bagTotal)
                            {
                                dfu_step = dfu_step_t.DFU_BOOTLOADER_FINISH;
                            }
                            else
                            {
                                flash_update_bagIndex++;
                                loadingBar_Step();
                            }
                        }
                    }

                    break;

                case (byte)dfuCmdType_t.CMD_DFU_START:
                    break;
            }

            // Every received frame triggers a send for the current step. The process is paced by
            // replies, with onTimerEvnet covering replies that are lost.
            if (!tx_Process_flag)
            {
                tx_Process();
            }

        }

        // DFU,tx
        public void tx_Process()
        {
            // No session is active, so nothing is sent.
            if (!dfu_startflag)
            {
                return;
            }
            tx_Process_flag = true;
            // A send that has just happened pushes the timer retry back by one tick.
            reTxProcessTimer_Reset();

            switch (dfu_step)
            {
                case dfu_step_t.DFU_START:
                    pelbenix_senddfu_request(wirelessStepFlag);
                    break;
                case dfu_step_t.DFU_HEX_INFO:
                    pelbenix_senddfu_hexinfo();
                    break;
                case dfu_step_t.DFU_APP_START:
                    pelbenix_senddfu_appinfo();
                    break;
                case dfu_step_t.DFU_APP_UPDATING:
                    pelbenix_senddfu_AppUpdate();
                    break;
                case dfu_step_t.DFU_APP_FINISH:
                    pelbenix_senddfu_appFinish();
                    break;
                case dfu_step_t.DFU_SOFTDEVICE_START:
                    pelbenix_senddfu_softdeviceinfo();
                    break;
                case dfu_step_t.DFU_SOFTDEVICE_UPDATING:
                    pelbenix_senddfu_softDeviceUpdate();
                    break;
                case dfu_step_t.DFU_BOOTLOADER_START:
                    pelbenix_senddfu_bootloaderinfo();
                    break;
                case dfu_step_t.DFU_BOOTLOADER_UPDATING:
                    pelbenix_senddfu_bootloaderUpdate();
                    break;
                case dfu_step_t.DFU_BOOTLOADER_FINISH:
                    pelbenix_senddfu_bootFinish();
                    break;
                // DFU_NONE and any step without a frame send nothing.
                default:
                    break;
            }
            tx_Process_flag = false;
        }

        /// <summary>
        /// Casts hexObj to CNorsarioHex, which throws InvalidCastException for any other type. It
        /// stops any running session first, then starts only when the masked PID matches the image.
        /// It returns false and raises the hex-error event otherwise.
        /// </summary>
        public bool dfu_Start(uint PID, object hexObj, uint packet_size, int dfuType)
        {
            CNorsarioHex norsarioHex = (CNorsarioHex)hexObj;
            dfu_Stop();
            // Clears the low 4 bits before comparing. For example, 0x12345678 becomes 0x12345670.
            PID = PID & 0xFFFFFFF0;
            if (norsarioHex.hexInfo.hexPID == PID)
            {
                if (load_hexfile(PID, norsarioHex.hexfileData, norsarioHex.hexfileSize))
                {
                    // Fresh random bytes are taken for each session.
                    dfu_rng = wanisharetoall.getRNG(5);


                    dfu_type = (wanidef.target_type_t)dfuType;
                    flash_update_bagMaxSize = packet_size;

                    dfuStart();
                    return true;
                }
            }
            // dfu_type is set only on success, so this event carries the type left from the
            // previous session.
            onEventsCallBack((int)wanidef.EVENTCODE.DFU_HEXERROR_EVENT, (int)dfu_type, "");
            return false;
        }

        /// <summary>
        /// Works like dfu_Start, but takes a typed target and copies the first 5 bytes of
        /// dfu_address into the address sent in the start request.
        /// </summary>
        private bool wirelessdfu_Start(uint PID, ref CNorsarioHex norsarioHex, uint packet_size, wanidef.target_type_t dfuType, byte[] dfu_address)
        {
            dfu_Stop();
            PID = PID & 0xFFFFFFF0;
            if (norsarioHex.hexInfo.hexPID == PID)
            {
                Array.Copy(dfu_address, wirelessAddress, 5);
                if (load_hexfile(PID, norsarioHex.hexfileData, norsarioHex.hexfileSize))
                {
                    dfu_rng = wanisharetoall.getRNG(5);

                    dfu_type = dfuType;
                    flash_update_bagMaxSize = packet_size;

                    dfuStart();
                    return true;
                }
            }
            onEventsCallBack((int)wanidef.EVENTCODE.DFU_HEXERROR_EVENT, (int)dfu_type, "");
            return false;
        }

        bool dfu_ison()
        {
            return dfu_startflag;
        }

        bool dfu_isFinished()
        {
            return dfu_doneflag;
        }

        // 儼箑脤腀竩煗

        private void reTxProcessTimer_Start()
        {
            // Enables onTimerEvnet retries and clears both tick counters.
            timer_enable = true;
            reTxProcessTimerCnt = 0;
            dfuTimeOutCnt = 0;
        }

        private void reTxProcessTimer_Reset()
        {
            reTxProcessTimerCnt = 0;
        }

        /// <summary>
        /// Disables retries and clears both tick counters.
        /// </summary>
        private void reTxProcessTimer_Stop()
        {
            dfuTimeOutCnt = 0;
            reTxProcessTimerCnt = 0;
            timer_enable = false;
        }

        /// <summary>
        /// Keeps a reference to hexdata, parses its header, and copies the blocks out. The layout
        /// read is: header_size + 2 bytes of header, then app + table, then softdevice, then
        /// bootloader. It always returns true; a shorter image makes Array.Copy throw instead.
        /// </summary>
        private bool load_hexfile(uint PID, byte[] hexdata, int hexfileSize)
        {

            hexfile = hexdata;
            hexFileHeadInfo.getDfuHexFileHeadInfo(hexfile);


            // The table bytes travel with the app block in memory, but the app chunk count is
            // based on app_size alone.
            apphexDataSize = hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;
            apphexData = new byte[apphexDataSize];
            for (uint i = 0; i < apphexDataSize; ++i)
                apphexData[i] = 0xFF;

            Array.Copy(hexfile, hexFileHeadInfo.header_size +  2, apphexData, 0, apphexDataSize);


            // The boot block exists only when the image contains a softdevice or a bootloader.
            // Otherwise boothexData keeps the null value set by dfu_Stop.
            if (hexFileHeadInfo.sd_size > 0 || hexFileHeadInfo.bl_size > 0)
            {
                boothexDataSize = hexFileHeadInfo.sd_size + hexFileHeadInfo.bl_size;
                boothexData = new byte[boothexDataSize];
                for (uint i = 0; i < boothexDataSize; ++i)
                    boothexData[i] = 0xFF;
                Array.Copy(hexfile, hexFileHeadInfo.header_size + 2 + apphexDataSize, boothexData, 0, boothexDataSize);
            }

            return true;
        }


        /// <summary>
        /// Order matters here. The step and flags are set so that the first request frame goes out
        /// at once, and only then is the retry timer enabled with cleared counters.
        /// </summary>
        public void dfuStart()
        {

            dfu_step = dfu_step_t.DFU_START;
            dfu_doneflag = false;
            dfu_startflag = true;
            if (!tx_Process_flag)
            {
                tx_Process();
            }
            reTxProcessTimer_Start();
        }

        /// <summary>
        /// Returns the object to the constructed state. Clearing dfu_startflag makes tx_Process a
        /// no-op, and turning the timer off stops retries. The image references are released.
        /// </summary>
        public void dfu_Stop()
        {
            dfu_step = dfu_step_t.DFU_NONE;
            reTxProcessTimer_Stop();

            hexfile = null;
            hexfileSize = 0;

            apphexData = null;
            apphexDataSize = 0;

            boothexData = null;
            boothexDataSize = 0;

            dfu_startflag = false;
            dfu_doneflag = false;
            tx_Process_flag = false;

        }
        public bool readBootloaderUpdateFlag(uint pid)
        {
            return false;
        }

        //侘曇腴蛱
        public void norsarioDfu_Send(byte[] pData, int size)
        {           
            // Passes the frame unchanged to the owner's transmit delegate.
            usbTxDataCallback(pData, size);                       
        }
              

        /// <summary>
        /// Start request: 14 bytes. The low 7 bits of byte 2 (0x8B gives 11) count the bytes after
        /// it: the sub-command, the little-endian PID, the flag and the 5 address bytes.
        /// </summary>
        public void pelbenix_senddfu_request(byte flag)//滳ヶ砦峪
        {
            byte[] txBuffer = new byte[] {
                0x1D,       //laserdisk獄
                0x00,       //籵橈data欺晞閛ODE
                0x8B,       //蜊婇撑（data欺撰鑲）
                0x01,       //謦桷脤誹釴謜煕爵

                (byte)((hexFileHeadInfo.hexPID) & 0xFF),           //data欺PID
                (byte)((hexFileHeadInfo.hexPID >> 8) & 0xFF),
                (byte)((hexFileHeadInfo.hexPID >> 16) & 0xFF),
                (byte)((hexFileHeadInfo.hexPID >> 24) & 0xFF),
                flag,
                wirelessAddress[0],
                wirelessAddress[1],
                wirelessAddress[2],
                wirelessAddress[3],
                wirelessAddress[4],
            };
            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }

        public void pelbenix_senddfu_hexinfo()
        {

            // Hex-info frame: 0x8D gives 13 bytes after byte 2, namely the sub-command, the 5
            // bytes stored from the start reply, and the first 7 key bytes of the header.
            byte[] txBuffer = new byte[] {
                0x1D,       //laserdisk獄
                0x00,
                0x8D,       //蜊婇撑（data欺撰鑲）腀苞data欺(吔)法儼 壼 睿昧
                0x02,       //謦桷脤誹釴謜煕爵

                flash_dfu_mac[0],//data欺晞Mac pre睿昧(龘iO鑒욢QP耜蟜祤좗箢蜆堙준甌)
                flash_dfu_mac[1],//data欺晞Mac pre睿昧(龘iO鑒욢QP耜蟜祤좗箢蜆堙준甌)
                flash_dfu_mac[2],//data欺晞Mac pre睿昧(龘iO鑒욢QP耜蟜祤좗箢蜆堙준甌)
                flash_dfu_mac[3],//data欺晞Mac pre睿昧(龘iO鑒욢QP耜蟜祤좗箢蜆堙준甌)
                flash_dfu_mac[4],//data欺晞Mac pre睿昧(龘iO鑒욢QP耜蟜祤좗箢蜆堙준甌)

                hexFileHeadInfo.aesKeys[0],
                hexFileHeadInfo.aesKeys[1],
                hexFileHeadInfo.aesKeys[2],
                hexFileHeadInfo.aesKeys[3],
                hexFileHeadInfo.aesKeys[4],
                hexFileHeadInfo.aesKeys[5],
                hexFileHeadInfo.aesKeys[6],
            };
            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }

        public void pelbenix_senddfu_appinfo()//滳ヶ砦峪
        {
            // Ceiling division. For example, app_size 1000 with 28-byte chunks gives 35 full
            // chunks plus one, so 36 chunks, and the last chunk carries 20 bytes.
            flash_update_bagTotal =( hexFileHeadInfo.app_size % flash_update_bagMaxSize )!=0 ? hexFileHeadInfo.app_size / flash_update_bagMaxSize + 1 : hexFileHeadInfo.app_size / flash_update_bagMaxSize;
            flash_update_bagIndex = 0;

            // Twelve header fields follow the sub-command, each a little-endian 32-bit value:
            // start address, size, CRC.
            byte[] txBuffer = new byte[] {

                0x1D,       //laserdisk獄
                0x00,
                0x8D,       //蜊婇撑（data欺撰鑲）
                0x06,       //謦桷脤誹釴謜煕爵

                (byte)( (hexFileHeadInfo.app_start) & 0xFF),           //data欺PID
                (byte)( (hexFileHeadInfo.app_start >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.app_start >> 16 )&0xFF),
                (byte)( (hexFileHeadInfo.app_start >> 24) & 0xFF),

                (byte)( (hexFileHeadInfo.app_size) & 0xFF),
                (byte)( (hexFileHeadInfo.app_size >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.app_size >> 16) & 0xFF),
                (byte)( (hexFileHeadInfo.app_size >> 24) & 0xFF),

                (byte)( (hexFileHeadInfo.app_crc) & 0xFF),
                (byte)( (hexFileHeadInfo.app_crc >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.app_crc >> 16) & 0xFF),
                (byte)( (hexFileHeadInfo.app_crc >> 24) & 0xFF),

            };
            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }

        public void pelbenix_senddfu_softdeviceinfo()//滳ヶ砦峪
        {
            // Same ceiling division over sd_size. Resetting the index starts the softdevice chunks
            // at 0.
            flash_update_bagTotal = (hexFileHeadInfo.sd_size % flash_update_bagMaxSize) != 0 ? hexFileHeadInfo.sd_size / flash_update_bagMaxSize + 1 : hexFileHeadInfo.sd_size / flash_update_bagMaxSize;
            flash_update_bagIndex = 0;

            byte[] txBuffer = new byte[] {

                0x1D,       //laserdisk獄
                0x00,
                0x8D,       //蜊婇撑（data欺撰鑲）
                0x03,       //謦桷脤誹釴謜煕爵

                (byte)( (hexFileHeadInfo.sd_start) & 0xFF),           //data欺PID
                (byte)( (hexFileHeadInfo.sd_start >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_start >> 16 )&0xFF),
                (byte)( (hexFileHeadInfo.sd_start >> 24) & 0xFF),

                (byte)( (hexFileHeadInfo.sd_size) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_size >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_size >> 16) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_size >> 24) & 0xFF),

                (byte)( (hexFileHeadInfo.sd_crc) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_crc >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_crc >> 16) & 0xFF),
                (byte)( (hexFileHeadInfo.sd_crc >> 24) & 0xFF),

            };
            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }

        public void pelbenix_senddfu_bootloaderinfo()//滳ヶ砦峪
        {
            // Same ceiling division over bl_size. Bootloader chunks are counted from 0 even though
            // they sit after the softdevice bytes in boothexData.
            flash_update_bagTotal = (hexFileHeadInfo.bl_size % flash_update_bagMaxSize) != 0 ? hexFileHeadInfo.bl_size / flash_update_bagMaxSize + 1 : hexFileHeadInfo.bl_size / flash_update_bagMaxSize;
            flash_update_bagIndex = 0;

            byte[] txBuffer = new byte[] {

                0x1D,       //laserdisk獄
                0x00,
                0x8D,       //蜊婇撑（data欺撰鑲）
                0x04,       //謦桷脤誹釴謜煕爵

                (byte)( (hexFileHeadInfo.bl_start) & 0xFF),           //data欺PID
                (byte)( (hexFileHeadInfo.bl_start >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_start >> 16 )&0xFF),
                (byte)( (hexFileHeadInfo.bl_start >> 24) & 0xFF),

                (byte)( (hexFileHeadInfo.bl_size) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_size >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_size >> 16) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_size >> 24) & 0xFF),

                (byte)( (hexFileHeadInfo.bl_crc) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_crc >> 8) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_crc >> 16) & 0xFF),
                (byte)( (hexFileHeadInfo.bl_crc >> 24) & 0xFF),

            };
            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }


        /// <summary>
        /// Sends the awaited app chunk. The frame is built the way rx_Process reads a long header:
        /// 0x9E is the long flag plus command 0x1E, bytes 1..2 hold the index, and byte 3 holds the
        /// length.
        /// </summary>
        public void pelbenix_senddfu_AppUpdate()
        {
            byte[] txBuffer;
            uint dataRemain;
            byte txBufferSize;

            txBuffer = new byte[64];
            txBuffer[0] = 0x9E;    //麐圉
            txBuffer[1] = (byte)(flash_update_bagIndex & 0x00FF); //籵橈亅1
            txBuffer[2] = (byte)((flash_update_bagIndex >> 8) & 0x00FF);  //籵橈亅2


            // The bytes left from this chunk onward decide whether this chunk is the last one.
            dataRemain = hexFileHeadInfo.app_size - (flash_update_bagIndex * flash_update_bagMaxSize);
            txBufferSize = (byte)flash_update_bagMaxSize;

            // The last chunk sets bit 7 of the length byte. For example, 20 remaining bytes give
            // 0x94 and a 24-byte frame.
            if (dataRemain <= flash_update_bagMaxSize)
            {
                txBufferSize = (byte)dataRemain;
                txBuffer[3] = (byte)(0x80 | txBufferSize);   //尨煗腀竩煗燴qPz箃餌絮薦逸
            }
            else
            {
                txBuffer[3] = txBufferSize;   //尨煗腀竩煗燴qPz箃餌絮薦逸
            }
            // The source offset is index × chunk size. txBufferSize is a byte, so chunk sizes
            // above 255 would be truncated here.
            Array.Copy(apphexData, flash_update_bagIndex * flash_update_bagMaxSize, txBuffer, 4, txBufferSize);
            norsarioDfu_Send(txBuffer, txBufferSize+4);

        }
        /// <summary>
        /// Same framing as the app chunk, reading softdevice bytes from the start of boothexData.
        /// </summary>
        public void pelbenix_senddfu_softDeviceUpdate()
        {

            byte[] txBuffer;
            uint dataRemain;
            byte txBufferSize;

            txBuffer = new byte[64];
            txBuffer[0] = 0x9E;    //麐圉
            txBuffer[1] = (byte)(flash_update_bagIndex & 0x00FF); //籵橈亅1
            txBuffer[2] = (byte)((flash_update_bagIndex >> 8) & 0x00FF);  //籵橈亅2

            dataRemain = hexFileHeadInfo.sd_size - (flash_update_bagIndex * flash_update_bagMaxSize);
            txBufferSize = (byte)flash_update_bagMaxSize;

            if (dataRemain <= flash_update_bagMaxSize)
            {
                txBufferSize = (byte)dataRemain;
                txBuffer[3] = (byte)(0x80 | txBufferSize);   //尨煗腀竩煗燴qPz箃餌絮薦逸
            }
            else
            {
                txBuffer[3] = txBufferSize;   //尨煗腀竩煗燴qPz箃餌絮薦逸
            }
            Array.Copy(boothexData, flash_update_bagIndex * flash_update_bagMaxSize , txBuffer, 4, txBufferSize);
            norsarioDfu_Send(txBuffer, txBufferSize+4);

        }
        /// <summary>
        /// Same framing as the other chunk senders. The buffer is cleared, though a new byte array
        /// already starts zeroed.
        /// </summary>
        public void pelbenix_senddfu_bootloaderUpdate()
        {

            byte[] txBuffer;
            uint dataRemain;
            byte txBufferSize;

            txBuffer = new byte[64];
            Array.Clear(txBuffer,0 ,txBuffer.Length);
            txBuffer[0] = 0x9E;    //麐圉
            txBuffer[1] = (byte)(flash_update_bagIndex & 0x00FF); //籵橈亅1
            txBuffer[2] = (byte)((flash_update_bagIndex >> 8) & 0x00FF);  //籵橈亅2

            dataRemain = hexFileHeadInfo.bl_size - (flash_update_bagIndex * flash_update_bagMaxSize);
            txBufferSize = (byte)flash_update_bagMaxSize;

            if (dataRemain <= flash_update_bagMaxSize)
            {
                txBufferSize = (byte)dataRemain;
                txBuffer[3] = (byte)(0x80 | txBufferSize);   //尨煗腀竩煗燴qPz箃餌絮薦逸
            }
            else
            {
                txBuffer[3] = txBufferSize;   //尨煗腀竩煗燴qPz箃餌絮薦逸
            }
            // Bootloader bytes start sd_size bytes into boothexData, after the softdevice.
            Array.Copy(boothexData, (flash_update_bagIndex * flash_update_bagMaxSize) + hexFileHeadInfo.sd_size, txBuffer, 4, txBufferSize);
            norsarioDfu_Send(txBuffer, txBufferSize+4);

        }

        /// <summary>
        /// App finish frame: 0x88 gives 8 bytes after byte 2, namely the sub-command, a zero byte,
        /// the 4 check bytes from the app-start reply, and the little-endian 16-bit app version.
        /// </summary>
        public void pelbenix_senddfu_appFinish()
        {
            byte[] txBuffer;

            txBuffer = new byte[11];
            txBuffer[0] = 0x1D;    //麐圉
            txBuffer[1] = 0x00;
            txBuffer[2] = 0x88;
            txBuffer[3] = 0x07;
            txBuffer[4] = 0x00;   //queue,屶屶舣艄厚噿蜟極

            Array.Copy(flash_dfu_appRngCheck, 0, txBuffer, 5, 4);
            txBuffer[9] = (byte)( (hexFileHeadInfo.app_version) & 0x00FF);
            txBuffer[10] = (byte)( (hexFileHeadInfo.app_version >> 8) & 0x00FF);
            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }

        /// <summary>
        /// Bootloader finish frame: 0x8C gives 12 bytes after byte 2. These are the sub-command, a
        /// zero byte, the 4 bootloader check bytes, the 16-bit bootloader version and the 32-bit
        /// softdevice version. The last byte of the 16-byte buffer stays 0.
        /// </summary>
        public void pelbenix_senddfu_bootFinish()
        {
            byte[] txBuffer;

            txBuffer = new byte[16];
            txBuffer[0] = 0x1D;    //麐圉
            txBuffer[1] = 0x00;
            txBuffer[2] = 0x8C;
            txBuffer[3] = 0x05;
            txBuffer[4] = 0x00;   //queue,屶屶舣艄厚噿蜟極

            Array.Copy(flash_dfu_bootRngCheck, 0, txBuffer, 5, 4);
            txBuffer[9] = (byte)( (hexFileHeadInfo.bl_version) & 0x00FF);
            txBuffer[10] = (byte)( (hexFileHeadInfo.bl_version >> 8) & 0x00FF);
            txBuffer[11] = (byte)( (hexFileHeadInfo.sd_version) & 0x00FF);
            txBuffer[12] = (byte)( (hexFileHeadInfo.sd_version >> 8) & 0x00FF);
            txBuffer[13] = (byte)( (hexFileHeadInfo.sd_version >> 16) & 0x00FF);
            txBuffer[14] = (byte)( (hexFileHeadInfo.sd_version >> 24) & 0x00FF);

            norsarioDfu_Send(txBuffer, txBuffer.Length);
        }



        /// <summary>
        /// Sets the step count that loadingBar_Step divides by. This is only done when the plan is
        /// chosen and no bootloader restart is in progress.
        /// </summary>
        public void loadingBar_init(int maxValue)
        {
            bar_max = maxValue;
            bar_index = 0;
        }

        public void loadingBar_maxAdd(int offsetValue)
        {
            bar_max += offsetValue;
        }
        public void loadingBar_Step()
        {
            bar_index++;

            // Integer percentage. For example, step 100 of 357 gives 10000/357 = 28, sent both as
            // the type argument and as text. A bar_max of 0, from an update smaller than one
            // chunk, makes this division throw DivideByZeroException.
            int value = (bar_index * 100) / bar_max;
            onEventsCallBack((int)wanidef.EVENTCODE.DFU_STEP_EVENT, value, value.ToString() );

        }



    }
}
