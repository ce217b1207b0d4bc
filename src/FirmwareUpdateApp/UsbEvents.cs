/*
 * Connects six USB HID ports to three protocol objects and runs a firmware update sequence across
 * them. Each unit (a wired device, a 4K dongle and a 1K dongle) has an app port and a DFU port.
 * Library callbacks only copy packets into 64-byte slots and set flags or plug codes. A
 * caller-driven usbProcess then sends pending Tx slots, feeds received slots to the protocol
 * objects, handles the latest stored event and turns plug codes into OnConnected or onRemoved
 * calls. FirmwareUpdateProcess picks the next unit whose version differs from its image, and
 * finishOneUpdate marks that unit current, so each DFU_END event moves the chain forward. Status
 * text and progress are published in public fields for a UI to poll.
 */
using nRFReadyDongleLibrary;
using System;
using UsbLibrary;
using jalroRio;

namespace FirmwareUpdateApp
{
    /// <summary>
    /// One instance owns all six ports and the three protocol objects, and the constructor wires
    /// them together. The host must then call RegisterHandle, pass every window message to
    /// ParseMessages, and call usbProcess and OnTimerEvent repeatedly. Without those calls no data,
    /// event or plug change is ever acted on.
    /// </summary>
    class CUsbEvents
    {
        /// <summary>
        /// There is one 64-byte slot per port and direction. Tx slots are filled by the protocol
        /// objects' Tx callbacks and sent whole by usbProcess. Rx slots are filled by the library
        /// receive events and handed to on_rxProcess. Each slot holds a single packet, so a second
        /// packet arriving before usbProcess runs replaces the first.
        /// </summary>
        private byte[] usbDeviceAppTxFifo = new byte[64];
        private byte[] usbDeviceAppRxFifo = new byte[64];
        private byte[] usbDeviceDfuTxFifo = new byte[64];
        private byte[] usbDeviceDfuRxFifo = new byte[64];
        private byte[] usbDongleAppTxFifo = new byte[64];
        private byte[] usbDongleAppRxFifo = new byte[64];
        private byte[] usbDongleDfuTxFifo = new byte[64];
        private byte[] usbDongleDfuRxFifo = new byte[64];

        /// <summary>
        /// Plug state per port: 0 means nothing pending, 1 a Connected event and 2 a Disconnected
        /// event. A library callback sets the code and usbProcess resets it to 0 once acted on.
        /// Each Tx/Rx flag marks a filled slot, and the matching length records how many bytes were
        /// copied into it.
        /// </summary>
        private int usbDeviceAppConnectedState = 0;
        private bool usbDeviceAppTxFlag = false;
        private int usbDeviceAppTxLength = 0;
        private bool usbDeviceAppRxFlag = false;
        private int usbDeviceAppRxLength = 0;

        /// <summary>
        /// Same roles as the group above, for the wired device's DFU port; state 1 here ends in
        /// OnConnected(true) rather than OnConnected(false).
        /// </summary>
        private int usbDeviceDfuConnectedState = 0;
        private bool usbDeviceDfuTxFlag = false;
        private int usbDeviceDfuTxLength = 0;
        private bool usbDeviceDfuRxFlag = false;
        private int usbDeviceDfuRxLength = 0;

        /// <summary>
        /// 4K dongle app port; its state 1 becomes norsarioDongle.OnConnected(false) in usbProcess.
        /// </summary>
        private int usbDongleAppConnectedState = 0;
        private bool usbDongleAppTxFlag = false;
        private int usbDongleAppTxLength = 0;
        private bool usbDongleAppRxFlag = false;
        private int usbDongleAppRxLength = 0;

        /// <summary>
        /// 4K dongle DFU port; state 1 becomes OnConnected(true), so the boolean tells the protocol
        /// object which of its two ports came up.
        /// </summary>
        private int usbDongleDfuConnectedState = 0;
        private bool usbDongleDfuTxFlag = false;
        private int usbDongleDfuTxLength = 0;
        private bool usbDongleDfuRxFlag = false;
        private int usbDongleDfuRxLength = 0;


        /// <summary>
        /// The same slots, flags, lengths and plug codes for the 1K dongle's two ports, filled by
        /// its callbacks and drained by usbProcess in the same way.
        /// </summary>
        public byte[] norDongleAppTxFifo = new byte[64];
        public byte[] norDongleAppRxFifo = new byte[64];
        public byte[] norDongleDfuTxFifo = new byte[64];
        public byte[] norDongleDfuRxFifo = new byte[64];
        public int norDongleAppConnectedState = 0;
        public bool norDongleAppTxFlag = false;
        public int norDongleAppTxLength = 0;
        public bool norDongleAppRxFlag = false;
        public int norDongleAppRxLength = 0;

        public int norDongleDfuConnectedState = 0;
        public bool norDongleDfuTxFlag = false;
        public int norDongleDfuTxLength = 0;
        public bool norDongleDfuRxFlag = false;
        public int norDongleDfuRxLength = 0;






        /// <summary>
        /// A single-slot event mailbox filled by OnEventsCallBack from any of the three protocol
        /// objects. eventsCodeProcess reads it once per usbProcess pass and then zeroes eventsCode.
        /// If several events are stored between two passes, only the last one is handled.
        /// </summary>
        public int eventsCode = 0;
        public int eventsType = 0;
        public string eventsMessage;




        /// <summary>
        /// Raised every time print_log rewrites msgInfo, so a poller can tell when the status text
        /// must be redrawn.
        /// </summary>
        public bool msgUpdateFlag = false;
        public string msgInfo;


        /// <summary>
        /// barStep is the progress value shown to the user, and barUpdateFlag is raised each time
        /// setBarPos writes it.
        /// </summary>
        public bool barUpdateFlag = false;
        public int barStep = 0;

        /// <summary>
        /// finishFlag is recomputed by every print_log call: it is true unless some listed unit's
        /// version differs from its image. foundUsbFlag becomes true once print_log sees at least
        /// one unit.
        /// </summary>
        public bool finishFlag = false;
        public bool foundUsbFlag = false;

        /// <summary>
        /// Parsed firmware images. norsarioMcu1Hex serves every MCU1 update (device, 4K dongle and
        /// 1K dongle) and is reloaded for each target. norsarioMcu2Hex is only used for the 4K
        /// dongle's second MCU.
        /// </summary>
        CNorsarioHex norsarioMcu1Hex = new CNorsarioHex();
        CNorsarioHex norsarioMcu2Hex = new CNorsarioHex();




        /// <summary>
        /// Header info of the bundled images, read in the constructor by product ID. Their
        /// app_version fields are the target versions that print_log, FirmwareUpdateProcess and
        /// finishOneUpdate compare units against or copy into them.
        /// </summary>
        public wanidef.dfu_file_head_t dongleMcu1HexInfo;//hex文件的固件信息
        public wanidef.dfu_file_head_t dongleMcu2HexInfo;//hex文件的固件信息
        public wanidef.dfu_file_head_t norDongleMcu1HexInfo;//hex文件的固件信息

        public wanidef.dfu_file_head_t deviceMcu1HexInfo;//hex文件的固件信息
        public wanidef.dfu_file_head_t deviceMcu2HexInfo;//hex文件的固件信息
        
        /// <summary>
        /// Protocol handler for the wired device. It sends through the device Tx callbacks and
        /// reports through OnEventsCallBack.
        /// </summary>
        CNorsarioDevice norsarioDevice = new CNorsarioDevice();


        /// <summary>
        /// Wired device ports: each UsbHidPort is wrapped by an nRFReadyDongle, whose Connected,
        /// Disconnected and receive events fill the device fields above.
        /// </summary>
        public UsbHidPort deviceUsbPort_App = new UsbHidPort();
        public UsbHidPort deviceUsbPort_Dfu = new UsbHidPort();
        nRFReadyDongle deviceLib_App;
        nRFReadyDongle deviceLib_Dfu;

        /// <summary>
        /// 4K dongle protocol handler and its app and DFU ports; it is selected when
        /// currentDfuDongleFLag is true.
        /// </summary>
        CNorsarioDongle norsarioDongle = new CNorsarioDongle();
        public UsbHidPort dongle4KUsbPort_App = new UsbHidPort();
        public UsbHidPort dongle4KUSBPort_Dfu = new UsbHidPort();
        nRFReadyDongle dongle4KLib_App;
        nRFReadyDongle dongle4KLib_DFU;//dongle 4K DFU

        /// <summary>
        /// 1K dongle protocol handler and its ports; it is selected when currentDfuDongleFLag is
        /// false.
        /// </summary>
        CNorDongle norsarioNorDongle = new CNorDongle();
        public UsbHidPort dongle1KUsbPort_App = new UsbHidPort();
        public UsbHidPort dongle1KUSBPort_Dfu = new UsbHidPort();
        nRFReadyDongle dongle1KLib_App;
        nRFReadyDongle dongle1KLib_DFU;//dongle 1K DFU


        /// <summary>
        /// updateSelectType is the requested mode (auto, dongle or device), or NONE when idle.
        /// updateDeviceType is the unit being flashed right now. The three start...With methods
        /// return BUSY while updateDeviceType is not NONE.
        /// </summary>
        wanidef.update_type_t updateSelectType;//固件升级类型
        wanidef.update_device_t updateDeviceType;//固件升级类型
        /// <summary>
        /// Holds the leading number of the last DFU_UPDATING message; it is reset to 0 on DFU_END.
        /// </summary>
        int dfu_updating_Codetype = 0;

        /// <summary>
        /// dfuStartFlag is true while an auto chain is running, which lets a dongle info event
        /// resume it; print_log clears it once everything is current. currentDfuDongleFLag chooses
        /// the dongle family: true for the 4K dongle, false for the 1K dongle.
        /// </summary>
        bool dfuStartFlag = false;
        bool currentDfuDongleFLag = false;

        /// <summary>
        /// Set when a DFU_END whose first field is not 1 arrives in auto or device mode. While it
        /// is set, a DFU_START in auto mode leaves the bar alone unless its message is 4.
        /// </summary>
        bool bootloaderUpdateFinishFlag = false;
        string newbootloaderVersion;

        /// <summary>
        /// barMaxNumber is the byte total of the images to send (app plus bootloader size), and
        /// barIndex counts step events; setBarPos divides one by the other in dongle and device
        /// modes. The two start flags make the bootloader size be subtracted only on the first
        /// DFU_START for each MCU.
        /// </summary>
        uint barMaxNumber = 0;
        int barIndex = 0;
        bool mcu1UpdateStartFlag = false;
        bool mcu2UpdateStartFlag = false;









        public CUsbEvents()
        {
            // The message text set here is replaced by the print_log call further down, before the
            // constructor returns.
            msgUpdateFlag = true;
            msgInfo = "Alex";
            barUpdateFlag = true;
            barStep = 0;
            // The bundled versions are loaded first so the print_log call below can already list
            // them. All four header reads go through norsarioMcu1Hex; only the product ID and the
            // ref target differ.
            norsarioMcu1Hex.loadHexFileInfo(wanidef.DEVICE_MCU1_PID, ref deviceMcu1HexInfo);
            norsarioMcu1Hex.loadHexFileInfo(wanidef.DONGLE_MCU1_PID, ref dongleMcu1HexInfo);
            norsarioMcu1Hex.loadHexFileInfo(wanidef.DONGLE_MCU2_PID, ref dongleMcu2HexInfo);
            norsarioMcu1Hex.loadHexFileInfo(wanidef.NORDONGLE_PID, ref norDongleMcu1HexInfo);


            // Starts idle: no mode, no unit, no running chain.
            updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_NONE;
            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_NONE;
            dfuStartFlag = false;
            finishFlag = false;
            foundUsbFlag = false;

            // Publishes the first status text before any port is wired. With no unit reporting a
            // nonzero pid, this is the list of latest versions followed by the plug-in prompt.
            print_log("");

            // Every port is set up the same way: VID/PID, the two flags and the preferred
            // interface, then a library wrapper and its Connected, Disconnected and receive
            // handlers. Those handlers only record state for usbProcess to act on.
            deviceUsbPort_App.VendorId = wanidef.DEVICE_MCU1_USB_VID;
            deviceUsbPort_App.ProductId = wanidef.DEVICE_MCU1_USB_PID;
            deviceUsbPort_App.DFU_Flag = true;
            deviceUsbPort_App.isDongle_Flag = false;
            deviceUsbPort_App.PreferredInterface = wanidef.USB_DATA_INTERFACE;
            deviceLib_App = new nRFReadyDongle(deviceUsbPort_App);
            deviceLib_App.Connected += new EventHandler(OnDeviceAppConnectedCallback);
            deviceLib_App.Disconnected += new EventHandler(OnDeviceAppRemovedCallback);
            deviceLib_App.On_usbDataReceive += new EventHandler(OnDeviceRxDataCallback);


            deviceUsbPort_Dfu.VendorId = wanidef.DEVICE_MCU1_DFUUSB_VID;
            deviceUsbPort_Dfu.ProductId = wanidef.DEVICE_MCU1_DFUUSB_PID;
            deviceUsbPort_Dfu.DFU_Flag = true;
            deviceUsbPort_Dfu.isDongle_Flag = false;
            deviceUsbPort_Dfu.PreferredInterface = wanidef.USB_DATA_INTERFACE;
            deviceLib_Dfu = new nRFReadyDongle(deviceUsbPort_Dfu);
            deviceLib_Dfu.Connected += new EventHandler(OnDeviceDfuConnectedCallback);
            deviceLib_Dfu.Disconnected += new EventHandler(OnDeviceDfuRemovedCallback);
            deviceLib_Dfu.On_usbDataReceive += new EventHandler(OnDeviceDfuRxDataCallback);

            
            // Protocol objects send by raising these Tx callbacks, which only copy into a slot;
            // the actual USB write happens in usbProcess. All three protocol objects share
            // OnEventsCallBack and therefore the single event slot.
            norsarioDevice.usbAppTxDataCallback += new CNorsarioDevice.usbTxDataCallback_T(OnDeviceAppTxDataCallback);
            norsarioDevice.usbDfuTxDataCallback += new CNorsarioDevice.usbTxDataCallback_T(OnDeviceDfuTxDataCallback);
            norsarioDevice.eventsCallBack += new CNorsarioDevice.onEventsCallBack_T(OnEventsCallBack);

            /////////////////4K模式DONGLE////////////////
            dongle4KUsbPort_App.VendorId = wanidef.DONGLE_MCU1_USB_VID;
            dongle4KUsbPort_App.ProductId = wanidef.DONGLE_MCU1_USB_PID;
            dongle4KUsbPort_App.DFU_Flag = true;
            dongle4KUsbPort_App.isDongle_Flag = true;
            dongle4KUsbPort_App.PreferredInterface = wanidef.USB_DATA_INTERFACE;
            dongle4KLib_App = new nRFReadyDongle(dongle4KUsbPort_App);
            dongle4KLib_App.Connected += new EventHandler(OnDongle4KConnectedCallback);
            dongle4KLib_App.Disconnected += new EventHandler(OnDongle4KRemovedCallback);
            dongle4KLib_App.On_usbDataReceive += new EventHandler(OnDongle4KRxDataCallback);


            // The 4K dongle DFU port has its own VID/PID and its own set of handlers, separate
            // from the app port.
            dongle4KUSBPort_Dfu.VendorId = wanidef.DONGLE_MCU1_DFUUSB_VID;
            dongle4KUSBPort_Dfu.ProductId = wanidef.DONGLE_MCU1_DFUUSB_PID;
            dongle4KUSBPort_Dfu.DFU_Flag = true;
            dongle4KUSBPort_Dfu.isDongle_Flag = true;
            dongle4KUSBPort_Dfu.PreferredInterface = wanidef.USB_DATA_INTERFACE;
            dongle4KLib_DFU = new nRFReadyDongle(dongle4KUSBPort_Dfu);
            dongle4KLib_DFU.Connected += new EventHandler(OnDongle4KDfuConnectedCallback);
            dongle4KLib_DFU.Disconnected += new EventHandler(OnDongle4KDfuRemovedCallback);
            dongle4KLib_DFU.On_usbDataReceive += new EventHandler(OnDongle4KDfuRxDataCallback);


            norsarioDongle.usbAppTxDataCallback += new CNorsarioDongle.usbTxDataCallback_T(OnDongle4KTxDataCallback);
            norsarioDongle.usbDfuTxDataCallback += new CNorsarioDongle.usbTxDataCallback_T(OnDongle4KDfuTxDataCallback);
            norsarioDongle.eventsCallBack += new CNorsarioDongle.onEventsCallBack_T(OnEventsCallBack);

            /////////////1K模式DONGLE////////////////
            dongle1KUsbPort_App.VendorId = wanidef.NORDONGLE_MCU1_USB_VID;
            dongle1KUsbPort_App.ProductId = wanidef.NORDONGLE_MCU1_USB_PID;
            dongle1KUsbPort_App.DFU_Flag = true;
            dongle1KUsbPort_App.isDongle_Flag = true;
            dongle1KUsbPort_App.PreferredInterface = wanidef.USB_DATA_INTERFACE;
            dongle1KLib_App = new nRFReadyDongle(dongle1KUsbPort_App);
            dongle1KLib_App.Connected += new EventHandler(OnNorDongle1KConnectedCallback);
            dongle1KLib_App.Disconnected += new EventHandler(OnNorDongle1KRemovedCallback);
            dongle1KLib_App.On_usbDataReceive += new EventHandler(OnNorDongle1KRxDataCallback);


            // The 1K dongle DFU port is wired the same way; its events fill the public
            // norDongleDfu fields.
            dongle1KUSBPort_Dfu.VendorId = wanidef.NORDONGLE_MCU1_DFUUSB_VID;
            dongle1KUSBPort_Dfu.ProductId = wanidef.NORDONGLE_MCU1_DFUUSB_PID;
            dongle1KUSBPort_Dfu.DFU_Flag = true;
            dongle1KUSBPort_Dfu.isDongle_Flag = true;
            dongle1KUSBPort_Dfu.PreferredInterface = wanidef.USB_DATA_INTERFACE;
            dongle1KLib_DFU = new nRFReadyDongle(dongle1KUSBPort_Dfu);
            dongle1KLib_DFU.Connected += new EventHandler(OnNorDongle1KDfuConnectedCallback);
            dongle1KLib_DFU.Disconnected += new EventHandler(OnNorDongle1KDfuRemovedCallback);
            dongle1KLib_DFU.On_usbDataReceive += new EventHandler(OnNorDongle1KDfuRxDataCallback);


            norsarioNorDongle.usbAppTxDataCallback += new CNorDongle.usbTxDataCallback_T(OnNorDongle1KTxDataCallback);
            norsarioNorDongle.usbDfuTxDataCallback += new CNorDongle.usbTxDataCallback_T(OnNorDongle1KDfuTxDataCallback);
            norsarioNorDongle.eventsCallBack += new CNorDongle.onEventsCallBack_T(OnEventsCallBack);






            // Probes for units already plugged in at startup. Any Connected event this raises only
            // sets a plug code, which the next usbProcess turns into OnConnected.
            deviceUsbPort_App.CheckDevicePresentVIDPID();
            deviceUsbPort_Dfu.CheckDevicePresentVIDPID();

            dongle4KUsbPort_App.CheckDevicePresentVIDPID();
            dongle4KUSBPort_Dfu.CheckDevicePresentVIDPID();

            dongle1KUsbPort_App.CheckDevicePresentVIDPID();
            dongle1KUSBPort_Dfu.CheckDevicePresentVIDPID();

        }


        /// <summary>
        /// Gives all six ports the same window handle; that window's messages must then be passed
        /// to ParseMessages.
        /// </summary>
        public void RegisterHandle(IntPtr handle)
        {
            deviceUsbPort_App.RegisterHandle(handle);
            deviceUsbPort_Dfu.RegisterHandle(handle);

            dongle4KUsbPort_App.RegisterHandle(handle);
            dongle4KUSBPort_Dfu.RegisterHandle(handle);

            dongle1KUsbPort_App.RegisterHandle(handle);
            dongle1KUSBPort_Dfu.RegisterHandle(handle);
        }


        /// <summary>
        /// Offers each window message to all six ports in turn, so each port can detect its own
        /// arrival or removal. It must be called for every message the registered window receives.
        /// </summary>
        public void ParseMessages(ref System.Windows.Forms.Message m)
        {
            deviceUsbPort_App.ParseMessages(ref m);
            deviceUsbPort_Dfu.ParseMessages(ref m);

            dongle4KUsbPort_App.ParseMessages(ref m);
            dongle4KUSBPort_Dfu.ParseMessages(ref m);

            dongle1KUsbPort_App.ParseMessages(ref m);
            dongle1KUSBPort_Dfu.ParseMessages(ref m);
        }

        /// <summary>
        /// Rebuilds the status text and recomputes finishFlag from every unit that reports a
        /// nonzero pid. Each listed unit adds a numbered line with its version and the matching
        /// image version, and any mismatch clears finishFlag. When updates remain, an empty msg
        /// lets updateDeviceType choose the closing line, while a nonempty msg is appended instead.
        /// </summary>
        public void print_log(string msg)
        {
            string showMsg = "";
            int showIndex = 1;

            // Starts true and is cleared by any mismatch below. For example, a device at one
            // version whose image is at another leaves it false, so the update prompt is shown
            // instead of the exit text.
            finishFlag = true;
            if (norsarioDevice.mcu1Info.pid != 0)
            {
                // The versions are cast to ushort only for display; the comparison below uses the
                // full values.
                showMsg += showIndex++ + ". Mouse's version:" + wanisharetoall.get_bcmVersionString((ushort)norsarioDevice.mcu1Info.version) + ",";
                showMsg += "The latest version: " + wanisharetoall.get_bcmVersionString((ushort)deviceMcu1HexInfo.app_version) + "\n\r";
                if (norsarioDevice.mcu1Info.version != deviceMcu1HexInfo.app_version)
                {
                    finishFlag = false;
                }
            }
            // The 4K dongle's MCU1 and MCU2 are listed and compared separately, each against its
            // own image.
            if (norsarioDongle.mcu1Info.pid != 0)
            {
                showMsg += showIndex++ + ". Dongle's version:" + wanisharetoall.get_bcmVersionString((ushort)norsarioDongle.mcu1Info.version) + ",";
                showMsg += "The latest version: " + wanisharetoall.get_bcmVersionString((ushort)dongleMcu1HexInfo.app_version) + "\n\r";
                if (norsarioDongle.mcu1Info.version != dongleMcu1HexInfo.app_version)
                {
                    finishFlag = false;
                }
            }
            if(norsarioDongle.mcu2Info.pid != 0)
            {
                showMsg += showIndex++ + ". Dongle Mcu2's version:" + wanisharetoall.get_bcmVersionString((ushort)norsarioDongle.mcu2Info.version) + ",";
                showMsg += "The latest version: " + wanisharetoall.get_bcmVersionString((ushort)dongleMcu2HexInfo.app_version) + "\n\r";
                if (norsarioDongle.mcu2Info.version != dongleMcu2HexInfo.app_version)
                {
                    finishFlag = false;
                }
            }

            // A mouse seen through the 4K dongle is compared with the wired device image. It only
            // blocks finishFlag when WIRELESS_UPDATE_ENABLE is set.
            if (norsarioDongle.wirelessDeviceMcu1Info.pid != 0)
            {
                showMsg += showIndex++ + ". Mouse's version:" + wanisharetoall.get_bcmVersionString((ushort)norsarioDongle.wirelessDeviceMcu1Info.version) + ",";
                showMsg += "The latest version: " + wanisharetoall.get_bcmVersionString((ushort)deviceMcu1HexInfo.app_version) + "\n\r";
                if (wanidef.WIRELESS_UPDATE_ENABLE && norsarioDongle.wirelessDeviceMcu1Info.version != deviceMcu1HexInfo.app_version)
                {
                    finishFlag = false;
                }
            }


            // The 1K dongle and a mouse seen through it follow the same pattern as the 4K dongle
            // checks above.
            if (norsarioNorDongle.mcu1Info.pid != 0)
            {
                showMsg += showIndex++ + ". Dongle's version:" + wanisharetoall.get_bcmVersionString((ushort)norsarioNorDongle.mcu1Info.version) + ",";
                showMsg += "The latest version: " + wanisharetoall.get_bcmVersionString((ushort)norDongleMcu1HexInfo.app_version) + "\n\r";
                if (norsarioNorDongle.mcu1Info.version != norDongleMcu1HexInfo.app_version)
                {
                    finishFlag = false;
                }
            }
            if (norsarioNorDongle.wirelessDeviceMcu1Info.pid != 0)
            {
                showMsg += showIndex++ + ". Mouse's version:" + wanisharetoall.get_bcmVersionString((ushort)norsarioNorDongle.wirelessDeviceMcu1Info.version) + ",";
                showMsg += "The latest version: " + wanisharetoall.get_bcmVersionString((ushort)deviceMcu1HexInfo.app_version) + "\n\r";
                if (wanidef.WIRELESS_UPDATE_ENABLE && norsarioNorDongle.wirelessDeviceMcu1Info.version != deviceMcu1HexInfo.app_version)
                {
                    finishFlag = false;
                }
            }


            // showIndex still at 1 means no unit was listed, so the latest image versions and a
            // plug-in prompt are shown instead.
            if (showIndex == 1)
            {
                int n = 1;
                showMsg = "The latest firmware version are below:\n\r";
                showMsg += (n++) + ". Mouse:" + wanisharetoall.get_bcmVersionString((ushort)deviceMcu1HexInfo.app_version) + "\n\r";
                showMsg += (n++) + ". 4K Dongle:" + wanisharetoall.get_bcmVersionString((ushort)dongleMcu1HexInfo.app_version) + "\n\r";
                showMsg += (n++) + ". 4K Dongle Mcu2:" + wanisharetoall.get_bcmVersionString((ushort)dongleMcu2HexInfo.app_version) + "\n\r";
                showMsg += (n++) + ". Dongle:" + wanisharetoall.get_bcmVersionString((ushort)norDongleMcu1HexInfo.app_version) + "\n\r";
                showMsg += "\n\r";
                showMsg += "\n\r";
                showMsg += "\n\r";
                showMsg += "\n\r";
                showMsg += "Please plug in the device or dongle into the USB port of this PC";
            }
            else
            {
                // Set once any unit is found; nothing in this method clears it.
                foundUsbFlag = true;

                showMsg += "\n\r";
                showMsg += "\n\r";
                if (finishFlag)
                {
                    showMsg += "Firmware all are the latest version.\n\r1 Press [OK] to exit";
                }
                else
                {
                    // The per-unit lines only appear while updates remain, because the finishFlag
                    // branch above replaces them with the exit prompt.
                    if (msg == "")
                    {
                        switch (updateDeviceType)
                        {
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_NONE:
                                showMsg += "Please press [OK] to start firmware update or press [Abort] to exit";
                                break;
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1:
                                showMsg += "Updating the dongle's firmware,Please don't remove the dongle";
                                break;
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2:
                                showMsg += "Updating the dongle's MCU2 firmware,Please don't remove the dongle";
                                break;
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU1:
                                showMsg += "Updating the wireless device's firmware,Please don't remove the dongle";
                                break;
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU2:
                                showMsg += "Updating the wireless device's MCU2 firmware,Please don't remove the dongle";
                                break;
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1:
                                showMsg += "Updating the device's firmware,Please don't remove the device";
                                break;
                            case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU2:
                                showMsg += "Updating the device's MCU2 firmware,Please don't remove the device";
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        showMsg += msg;
                    }
                }
            }

            msgInfo = showMsg;
            msgUpdateFlag = true;
            // A fully current set ends the auto chain, so later dongle info events no longer
            // resume FirmwareUpdateProcess.
            if (finishFlag)
            {
                dfuStartFlag = false;
            }

        }

        /// <summary>
        /// Acts on the single stored event and then zeroes eventsCode, so the same event is not
        /// handled again on the next usbProcess pass.
        /// </summary>
        private void eventsCodeProcess()
        {
            switch (eventsCode)
            {
                // Dongle info arrived. If the 4K dongle MCU1 is in DFU mode, or an auto chain is
                // already running, the update continues with whatever unit comes next. The status
                // text is refreshed in every case.
                case (int)wanidef.EVENTCODE.GET_USB_DONGLE_INFO_EVENT:
                    if (norsarioDongle.mcu1Info.dfumode)
                    {
                        FirmwareUpdateProcess();
                    }
                    else if (dfuStartFlag)
                    {
                        FirmwareUpdateProcess();
                    }
                    print_log("");
                    break;

                case (int)wanidef.EVENTCODE.DFU_START_EVENT:
                    // In auto mode the bar restarts at 0 when the message is 4, or when no
                    // bootloader stage has just ended.
                    if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO)
                    {
                        if (eventsMessage == "4")
                        {
                            setBarPos(0);
                        }
                        else if (!bootloaderUpdateFinishFlag)
                        {
                            setBarPos(0);
                        }
                    }
                    else if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE)
                    {
                        // In dongle mode, the first start for each MCU subtracts that image's
                        // bl_size from barMaxNumber unless the message is 4, so the total covers
                        // only what is sent. barMaxNumber is unsigned, so a bl_size larger than
                        // the remaining total wraps around instead of going negative.
                        if ((updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1) && (!mcu1UpdateStartFlag))
                        {
                            mcu1UpdateStartFlag = true;
                            if(eventsMessage!="4")
                            {
                                barMaxNumber -= norsarioMcu1Hex.hexInfo.bl_size;
                            }
                        }
                        if ((updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2) && (!mcu2UpdateStartFlag))
                        {
                            mcu2UpdateStartFlag = true;
                            if (eventsMessage != "4")
                            {
                                barMaxNumber -= norsarioMcu2Hex.hexInfo.bl_size;
                            }
                        }
                    }
                    print_log("");
                    break;
                case (int)wanidef.EVENTCODE.DFU_UPDATING_EVENT:
                    // The message is #-separated, and only its first field is kept; that field
                    // must parse as an int.
                    string[] codetype = eventsMessage.Split(new char[] { '#' });
                    dfu_updating_Codetype = int.Parse(codetype[0]);
                    print_log("");
                    break;
                case (int)wanidef.EVENTCODE.DFU_STEP_EVENT:
                    // The message is the step value. In auto mode it becomes barStep directly; in
                    // dongle and device modes only the number of calls matters (see setBarPos).
                    setBarPos(int.Parse(eventsMessage));
                    break;
                case (int)wanidef.EVENTCODE.DFU_END_EVENT:
                    dfu_updating_Codetype = 0;
                    // The message is #-separated; a first field of 1 means the current unit has
                    // finished.
                    string[] strArray = eventsMessage.Split(new char[] { '#' });
                    if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO || updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DEVICE)
                    {
                        // Finished: the bar is pinned to 100, finishOneUpdate marks the unit
                        // current, and FirmwareUpdateProcess starts the next unit or, if none is
                        // left, ends the chain.
                        if (strArray[0] == "1")
                        {
                            bootloaderUpdateFinishFlag = false;
                            setBarPos(100);

                            finishOneUpdate();
                            FirmwareUpdateProcess();
                        }
                        else
                        {
                            // Any other first field keeps the same unit and only records that a
                            // stage ended. The following DFU_START in auto mode then leaves the
                            // bar alone unless its message is 4.
                            bootloaderUpdateFinishFlag = true;
                        }
                        print_log("");
                    }
                    else if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE)
                    {
                        // Dongle mode moves on at every DFU_END, whatever its first field.
                        finishOneUpdate();
                        FirmwareUpdateProcess();
                        // FirmwareUpdateProcess sets the mode back to NONE when no further dongle
                        // unit needs flashing, and only then is the bar pinned to 100.
                        if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_NONE)
                        {
                            setBarPos(100);
                        }
                    }
                    break;
                // These codes are accepted and do nothing beyond the reset of eventsCode below.
                case (int)wanidef.EVENTCODE.GET_USB_DEVICE_INFO_EVENT:
                    break;
                case (int)wanidef.EVENTCODE.DFU_FAIL_EVENT:
                    break;
                case (int)wanidef.EVENTCODE.DFU_TIMEOUT:
                    break;
                case (int)wanidef.EVENTCODE.DFU_APPVERSION:
                    break;
                case (int)wanidef.EVENTCODE.DFU_WIRELESS_INTO_DFU:
                    break;
                default:
                    break;
            }

            eventsCode = 0;
        }



        /// <summary>
        /// One polling pass, in this order: send pending Tx slots, hand filled Rx slots to the
        /// protocol objects, handle the stored event, then apply plug codes. Plug changes come
        /// last, so OnConnected or onRemoved runs after any data already queued for that port has
        /// been parsed.
        /// </summary>
        public void usbProcess()
        {
            if (deviceLib_App != null)
            {
                // Each Tx slot is sent as a whole 64-byte buffer. Its flag is cleared only when
                // usbSendData returns false; while it returns true, the flag stays set and the
                // slot is offered again on the next pass.
                if (usbDeviceAppTxFlag)
                {
                    if (!deviceLib_App.usbSendData(usbDeviceAppTxFifo))
                    {
                        usbDeviceAppTxFlag = false;
                    }
                }
            }
            if (deviceLib_Dfu != null)
            {
                if (usbDeviceDfuTxFlag)
                {
                    if (!deviceLib_Dfu.usbSendData(usbDeviceDfuTxFifo))
                    {
                        usbDeviceDfuTxFlag = false;
                    }
                }
            }



            // The 4K dongle's app and DFU slots follow the same send rule as the device's.
            if (dongle4KLib_App != null)
            {
                if (usbDongleAppTxFlag)
                {
                    if (!dongle4KLib_App.usbSendData(usbDongleAppTxFifo))
                    {
                        usbDongleAppTxFlag = false;
                    }
                }
            }
            if (dongle4KLib_DFU != null)
            {
                if (usbDongleDfuTxFlag)
                {
                    if (!dongle4KLib_DFU.usbSendData(usbDongleDfuTxFifo))
                    {
                        usbDongleDfuTxFlag = false;
                    }
                }
            }

            // The 1K dongle's app and DFU slots follow the same send rule.
            if (dongle1KLib_App != null)
            {
                if (norDongleAppTxFlag)
                {
                    if (!dongle1KLib_App.usbSendData(norDongleAppTxFifo))
                    {
                        norDongleAppTxFlag = false;
                    }
                }
            }
            if (dongle1KLib_DFU != null)
            {
                if (norDongleDfuTxFlag)
                {
                    if (!dongle1KLib_DFU.usbSendData(norDongleDfuTxFifo))
                    {
                        norDongleDfuTxFlag = false;
                    }
                }
            }



            //处理设备数据
            if (usbDeviceAppRxFlag)
            {
                // The app and DFU slots of one unit both go to that unit's protocol object,
                // together with the length recorded by the receive callback.
                norsarioDevice.on_rxProcess(usbDeviceAppRxFifo, usbDeviceAppRxLength);
                usbDeviceAppRxFlag = false;
            }

            //处理设备dfu数据
            if (usbDeviceDfuRxFlag)
            {
                norsarioDevice.on_rxProcess(usbDeviceDfuRxFifo, usbDeviceDfuRxLength);
                usbDeviceDfuRxFlag = false;
            }

            //处理dongle数据
            if (usbDongleAppRxFlag)
            {
                // Both 4K dongle ports feed norsarioDongle; which port a packet came from is not
                // passed on.
                norsarioDongle.on_rxProcess(usbDongleAppRxFifo, usbDongleAppRxLength);
                usbDongleAppRxFlag = false;
            }

            //处理dongledfu数据
            if (usbDongleDfuRxFlag)
            {
                norsarioDongle.on_rxProcess(usbDongleDfuRxFifo, usbDongleDfuRxLength);
                usbDongleDfuRxFlag = false;
            }


            //处理dongle数据
            if (norDongleAppRxFlag)
            {
                // Both 1K dongle ports feed norsarioNorDongle in the same way.
                norsarioNorDongle.on_rxProcess(norDongleAppRxFifo, norDongleAppRxLength);
                norDongleAppRxFlag = false;
            }

            //处理dongledfu数据
            if (norDongleDfuRxFlag)
            {
                norsarioNorDongle.on_rxProcess(norDongleDfuRxFifo, norDongleDfuRxLength);
                norDongleDfuRxFlag = false;
            }

            // Runs after the receive slots are parsed, so an event stored during that parsing is
            // handled in this same pass.
            eventsCodeProcess();

            //////////处理拔插///////////////
            if (usbDongleAppConnectedState == 1)
            {
                usbDongleAppConnectedState = 0;
                norsarioDongle.OnConnected(false);
            }
            else if (usbDongleAppConnectedState == 2)
            {
                usbDongleAppConnectedState = 0;
                norsarioDongle.onRemoved();
            }

            if (usbDongleDfuConnectedState == 1)
            {
                usbDongleDfuConnectedState = 0;
                norsarioDongle.OnConnected(true);
            }
            else if (usbDongleDfuConnectedState == 2)
            {
                usbDongleDfuConnectedState = 0;
                norsarioDongle.onRemoved();
            }


            //////////处理拔插///////////////
            if (norDongleAppConnectedState == 1)
            {
                norDongleAppConnectedState = 0;
                norsarioNorDongle.OnConnected(false);
            }
            else if (norDongleAppConnectedState == 2)
            {
                norDongleAppConnectedState = 0;
                norsarioNorDongle.onRemoved();
            }

            if (norDongleDfuConnectedState == 1)
            {
                norDongleDfuConnectedState = 0;
                norsarioNorDongle.OnConnected(true);
            }
            else if (norDongleDfuConnectedState == 2)
            {
                norDongleDfuConnectedState = 0;
                norsarioNorDongle.onRemoved();
            }

            /////////处理拔插////////////
            if (usbDeviceAppConnectedState == 1)
            {
                usbDeviceAppConnectedState = 0;
                norsarioDevice.OnConnected(false);
            }
            else if (usbDeviceAppConnectedState == 2)
            {
                usbDeviceAppConnectedState = 0;
                norsarioDevice.onRemoved();
            }

            if (usbDeviceDfuConnectedState == 1)
            {
                usbDeviceDfuConnectedState = 0;
                norsarioDevice.OnConnected(true);
            }
            else if (usbDeviceDfuConnectedState == 2)
            {
                usbDeviceDfuConnectedState = 0;
                norsarioDevice.onRemoved();
            }

        }

        /// <summary>
        /// Forwards one timer tick to each protocol object; the caller decides how often this runs.
        /// </summary>
        public void OnTimerEvent()
        {
            if (norsarioDevice != null)
                norsarioDevice.onTimerEvnet();
            if (norsarioDongle != null)
                norsarioDongle.onTimerEvnet();
            if (norsarioNorDongle != null)
                norsarioNorDongle.onTimerEvnet();
        }

        /// <summary>
        /// Chooses the next unit to flash, starts it and stores the choice in updateDeviceType.
        /// Every candidate check also requires updateDeviceType to still be NONE, so the first
        /// match in source order wins and the later checks are skipped.
        /// </summary>
        private void FirmwareUpdateProcess()
        {
            // Cleared first so the choice is made from scratch. finishOneUpdate has already marked
            // the previous unit current, so that unit no longer matches.
            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_NONE;
            bootloaderUpdateFinishFlag = false;
            // Auto mode loads each image from built-in resources by the unit's pid. Priority:
            // device MCU1 in DFU mode or outdated, then 4K dongle MCU1 in DFU mode, 4K MCU2 in DFU
            // mode or outdated, 4K MCU1 outdated, then 1K dongle MCU1 in DFU mode or outdated. For
            // example, with a current device and a 4K dongle whose MCU1 and MCU2 are both
            // outdated, MCU2 is flashed first.
            if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO)
            {
                if (norsarioDevice.mcu1Info.dfumode)
                {
                    if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                    {
                        updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1;
                        norsarioMcu1Hex.readHexFromRc(norsarioDevice.mcu1Info.pid);
                        norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
                    }
                }
                if (norsarioDevice.mcu1Info.pid != 0)
                {
                    if (norsarioDevice.mcu1Info.version != deviceMcu1HexInfo.app_version)
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1;
                            norsarioMcu1Hex.readHexFromRc(norsarioDevice.mcu1Info.pid);
                            norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
                        }
                    }
                }

                if(norsarioDongle.mcu1Info.dfumode)
                {
                    if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                    {
                        updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                        // Records that the 4K family is active, so a later dongle-mode pass,
                        // restart or finish is routed to norsarioDongle.
                        currentDfuDongleFLag = true;
                        norsarioMcu1Hex.readHexFromRc(norsarioDongle.mcu1Info.pid);
                        norsarioDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                    }
                }

                if (norsarioDongle.mcu2Info.pid != 0)
                {
                    if (norsarioDongle.mcu2Info.dfumode || (norsarioDongle.mcu2Info.version != dongleMcu2HexInfo.app_version))
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2;
                            currentDfuDongleFLag = true;
                            norsarioMcu2Hex.readHexFromRc(norsarioDongle.mcu2Info.pid);
                            norsarioDongle.start_mcu2DFU(ref norsarioMcu2Hex);
                        }
                    }
                }

                if (norsarioDongle.mcu1Info.pid != 0)
                {
                    if (norsarioDongle.mcu1Info.version != dongleMcu1HexInfo.app_version)
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                            currentDfuDongleFLag = true;
                            norsarioMcu1Hex.readHexFromRc(norsarioDongle.mcu1Info.pid);
                            norsarioDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                        }
                    }
                }



                //////norDongle
                if (norsarioNorDongle.mcu1Info.dfumode)
                {
                    if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                    {
                        updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                        // Records that the 1K family is active for the same routing.
                        currentDfuDongleFLag = false;
                        norsarioMcu1Hex.readHexFromRc(norsarioNorDongle.mcu1Info.pid);
                        norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                    }
                }
                if (norsarioNorDongle.mcu1Info.pid != 0)
                {
                    if (norsarioNorDongle.mcu1Info.version != norDongleMcu1HexInfo.app_version)
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                            currentDfuDongleFLag = false;
                            norsarioMcu1Hex.readHexFromRc(norsarioNorDongle.mcu1Info.pid);
                            norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                        }
                    }
                }

                // If a unit was started, the chain is marked as running; otherwise auto mode ends
                // and the idle text is shown.
                if (updateDeviceType != wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                {
                    dfuStartFlag = true;
                    print_log("");
                }
                else
                {
                    dfuStartFlag = false;
                    updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_NONE;
                    print_log("");
                }
            }
            else if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE)
            {
                //dongle mcu1
                if (currentDfuDongleFLag && norsarioDongle.mcu1Info.dfumode)
                {
                    // Dongle mode uses the image already parsed by a start method, so each branch
                    // needs non-null data with a size above 0. currentDfuDongleFLag limits the
                    // choice to the 4K branches when true or the 1K branches when false. Order for
                    // the 4K dongle: MCU1 in DFU mode, MCU2 in DFU mode or outdated, then MCU1
                    // outdated.
                    if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                    {
                        if ((norsarioMcu1Hex.hexfileData != null) && (norsarioMcu1Hex.hexfileSize > 0))
                        {
                            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                            currentDfuDongleFLag = true;
                            norsarioDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                        }
                    }
                }

                if (currentDfuDongleFLag && norsarioDongle.mcu2Info.pid != 0)
                {
                    if (norsarioDongle.mcu2Info.dfumode || (norsarioDongle.mcu2Info.version != dongleMcu2HexInfo.app_version))
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            if ((norsarioMcu2Hex.hexfileData != null) && (norsarioMcu2Hex.hexfileSize > 0))
                            {
                                updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2;
                                currentDfuDongleFLag = true;
                                norsarioDongle.start_mcu2DFU(ref norsarioMcu2Hex);
                            }
                        }
                    }
                }
                if (currentDfuDongleFLag && norsarioDongle.mcu1Info.pid != 0)
                {
                    if (norsarioDongle.mcu1Info.version != dongleMcu1HexInfo.app_version)
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            if ((norsarioMcu1Hex.hexfileData != null) && (norsarioMcu1Hex.hexfileSize > 0))
                            {
                                updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                                currentDfuDongleFLag = true;
                                norsarioDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                            }
                        }
                    }
                }

                //norDongle
                if (!currentDfuDongleFLag && norsarioNorDongle.mcu1Info.dfumode)
                {
                    // For the 1K dongle: MCU1 in DFU mode first, then MCU1 at another version,
                    // both using the supplied image.
                    if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                    {
                        if ((norsarioMcu1Hex.hexfileData != null) && (norsarioMcu1Hex.hexfileSize > 0))
                        {
                            updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                            currentDfuDongleFLag = false;
                            norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                        }
                    }
                }
                if (!currentDfuDongleFLag && norsarioNorDongle.mcu1Info.pid != 0)
                {
                    if (norsarioNorDongle.mcu1Info.version != norDongleMcu1HexInfo.app_version)
                    {
                        if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
                        {
                            if ((norsarioMcu1Hex.hexfileData != null) && (norsarioMcu1Hex.hexfileSize > 0))
                            {
                                updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
                                currentDfuDongleFLag = false;
                                norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                            }
                                
                        }
                    }
                }
            }
            else if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DEVICE)
            {
                // Device mode flashes only the wired device MCU1. The device must be present and
                // either in DFU mode or at a version other than the bundled one.
                if (norsarioDevice.mcu1Info.pid != 0 && (norsarioDevice.mcu1Info.dfumode || (norsarioDevice.mcu1Info.version != deviceMcu1HexInfo.app_version)))
                {
                    if ((norsarioMcu1Hex.hexfileData != null) && (norsarioMcu1Hex.hexfileSize > 0))
                    {
                        updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1;
                        norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
                    }
                }
            }

            // A dongle or device request that found nothing to flash returns to idle here; auto
            // mode handles its own idle case above.
            if ((updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE || updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DEVICE) && (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE))
            {
                updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_NONE;
                print_log("");
            }
        }

        /// <summary>
        /// Starts the transfer again for the unit in updateDeviceType, using the image already held
        /// without re-reading it. NONE, and any type with no case below such as DEVICE_MCU2, does
        /// nothing.
        /// </summary>
        public void reStartFirmwareUpdate()
        {
            switch (updateDeviceType)
            {
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1:
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                    }
                    else
                    {
                        norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
                    }
                    
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2:
                    // A 4K dongle MCU2 restart only happens with the 4K family selected.
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.start_mcu2DFU(ref norsarioMcu2Hex);
                    }
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU1:
                    // Wireless mice are restarted by a request sent through the active dongle
                    // family, not by passing an image.
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.startWirelesssDfuRequest(1);
                    }
                    else
                    {
                        norsarioNorDongle.startWirelesssDfuRequest(1);
                    }
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1:
                    norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
                    break;
            }
        }

        /// <summary>
        /// Marks the unit just flashed as current by copying its image's app_version into its info
        /// and clearing dfumode, then calls stopALL on its protocol object. Without this, the next
        /// FirmwareUpdateProcess would pick the same unit again, because selection is driven by
        /// version and dfumode.
        /// </summary>
        private void finishOneUpdate()
        {
            switch (updateDeviceType)
            {
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1:
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.mcu1Info.version = dongleMcu1HexInfo.app_version;
                        norsarioDongle.mcu1Info.dfumode = false;
                        norsarioDongle.stopALL();
                    }
                    else
                    {
                        norsarioNorDongle.mcu1Info.version = norDongleMcu1HexInfo.app_version;
                        norsarioNorDongle.mcu1Info.dfumode = false;
                        norsarioNorDongle.stopALL();
                    }
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2:
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.mcu2Info.version = dongleMcu2HexInfo.app_version;
                        norsarioDongle.mcu2Info.dfumode = false;
                        norsarioDongle.stopALL();
                    }
                    else
                    {
                        norsarioNorDongle.mcu2Info.dfumode = false;
                        norsarioNorDongle.stopALL();
                    }
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU1:
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.wirelessDeviceMcu1Info.version = deviceMcu1HexInfo.app_version;
                        norsarioDongle.wirelessDeviceMcu1Info.dfumode = false;
                        norsarioDongle.stopALL();
                    }
                    else
                    {
                        norsarioNorDongle.wirelessDeviceMcu1Info.version = deviceMcu1HexInfo.app_version;
                        norsarioNorDongle.wirelessDeviceMcu1Info.dfumode = false;
                        norsarioNorDongle.stopALL();
                    }
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU2:
                    if (currentDfuDongleFLag)
                    {
                        norsarioDongle.wirelessDeviceMcu2Info.version = deviceMcu2HexInfo.app_version;
                        norsarioDongle.wirelessDeviceMcu2Info.dfumode = false;
                        norsarioDongle.stopALL();
                    }
                    else
                    {
                        norsarioNorDongle.wirelessDeviceMcu2Info.version = deviceMcu2HexInfo.app_version;
                        norsarioNorDongle.wirelessDeviceMcu2Info.dfumode = false;
                        norsarioNorDongle.stopALL();
                    }
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1:
                    norsarioDevice.mcu1Info.version = deviceMcu1HexInfo.app_version;
                    norsarioDevice.mcu1Info.dfumode = false;
                    norsarioDevice.stopALL();
                    break;
                case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU2:
                    norsarioDevice.mcu2Info.version = deviceMcu2HexInfo.app_version;
                    norsarioDevice.mcu2Info.dfumode = false;
                    norsarioDevice.stopALL();
                    break;
            }
        }

        /// <summary>
        /// In auto or idle mode, or when the total is smaller than one packet, the passed value is
        /// used as is. Otherwise the value is ignored: each call advances barIndex and the result
        /// is barIndex*100 divided by the packet count. For example, barMaxNumber 6400 and a packet
        /// size of 64 give 100 packets, so the 25th call gives 25. The size check keeps that
        /// divisor at least 1, and more calls than packets give values above 100.
        /// </summary>
        private void setBarPos(int value)
        {
            if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO || updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_NONE || barMaxNumber < wanidef.USBDONGLEPACKKET_MAXSIZE)
            {
                barStep = value;//设置升级进度条
            }
            else
            {
                barStep = (int)(++barIndex * 100L / (barMaxNumber / wanidef.USBDONGLEPACKKET_MAXSIZE));//设置升级进度条
            }
            barUpdateFlag = true;
        }


        /// <summary>
        /// Starts the auto chain with no supplied image, since images come from built-in resources
        /// for each unit. No busy check is made here; FirmwareUpdateProcess clears updateDeviceType
        /// and picks again from the first candidate.
        /// </summary>
        public void startAutoUpdate()
        {
            updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_AUTO;
            FirmwareUpdateProcess();
        }


        /// <summary>
        /// Prepares a 4K dongle update from a supplied file. It returns BUSY while a unit is being
        /// flashed, resets the progress counters, parses the MCU1 image and then starts the chain.
        /// When MCU2 is present at another version, it also parses the MCU2 image that follows MCU1
        /// in the file. A BADDATA return comes before FirmwareUpdateProcess, so no transfer starts,
        /// but updateSelectType is already in dongle mode.
        /// </summary>
        private wanidef.CMD_STATUS_T startUpdateDongleWith(byte[] pHexData)
        {
            if (updateDeviceType != wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
            {
                return wanidef.CMD_STATUS_T.CMD_STATUS_BUSY;
            }
            updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE;
            currentDfuDongleFLag = true;
            barMaxNumber = 0;
            barIndex = 0;
            mcu1UpdateStartFlag = false;
            mcu2UpdateStartFlag = false;

            if (!norsarioMcu1Hex.readHexFromData(wanidef.DONGLE_MCU1_PID, pHexData))
            {
                return wanidef.CMD_STATUS_T.CMD_STATUS_BADDATA;
            }

            // The bar total starts as the MCU1 app size plus bootloader size; DFU_START may later
            // take the bootloader part back out.
            barMaxNumber += (norsarioMcu1Hex.hexInfo.app_size + norsarioMcu1Hex.hexInfo.bl_size);
            if (currentDfuDongleFLag)//要升级DONGLE
            {
                if ((norsarioDongle.mcu2Info.pid != 0) && (dongleMcu2HexInfo.app_version != norsarioDongle.mcu2Info.version))
                {
                    // The MCU2 image is whatever follows the first hexfileSize bytes. For example,
                    // a 90000-byte file whose MCU1 part is 60000 bytes leaves a 30000-byte buffer
                    // copied from offset 60000.
                    byte[] pData = new byte[pHexData.Length - norsarioMcu1Hex.hexfileSize];//整个升级文件的数据减去app区的数据起码包含upgradeFor16位指针的IC的数据

                    Array.Copy(pHexData, norsarioMcu1Hex.hexfileSize, pData, 0, pData.Length);


                    if (!norsarioMcu2Hex.readHexFromData(wanidef.DONGLE_MCU2_PID, pData))
                    {
                        return wanidef.CMD_STATUS_T.CMD_STATUS_BADDATA;
                    }
                    // MCU2's sizes are added only when it will actually be flashed, so the bar
                    // spans both images.
                    barMaxNumber += (norsarioMcu2Hex.hexInfo.app_size + norsarioMcu2Hex.hexInfo.bl_size);
                }
            }

            FirmwareUpdateProcess();
            return wanidef.CMD_STATUS_T.CMD_STATUS_OK;
        }


        /// <summary>
        /// Same steps for the 1K dongle with a single image. currentDfuDongleFLag is set false,
        /// which points FirmwareUpdateProcess at the 1K branches.
        /// </summary>
        private wanidef.CMD_STATUS_T startUpdateNorDongleWith(byte[] pHexData)
        {
            if (updateDeviceType != wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
            {
                return wanidef.CMD_STATUS_T.CMD_STATUS_BUSY;
            }
            updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE;
            currentDfuDongleFLag = false;
            barMaxNumber = 0;
            barIndex = 0;
            mcu1UpdateStartFlag = false;
            mcu2UpdateStartFlag = false;

            if (!norsarioMcu1Hex.readHexFromData(wanidef.NORDONGLE_PID, pHexData))
            {
                return wanidef.CMD_STATUS_T.CMD_STATUS_BADDATA;
            }

            barMaxNumber += (norsarioMcu1Hex.hexInfo.app_size + norsarioMcu1Hex.hexInfo.bl_size);

            FirmwareUpdateProcess();
            return wanidef.CMD_STATUS_T.CMD_STATUS_OK;
        }

        /// <summary>
        /// Same steps for the wired device: updateSelectType becomes device mode and only MCU1 is
        /// parsed.
        /// </summary>
        private wanidef.CMD_STATUS_T startUpdateDeviceWith(byte[] pHexData)
        {
            if (updateDeviceType != wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
            {
                return wanidef.CMD_STATUS_T.CMD_STATUS_BUSY;
            }
            updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_DEVICE;
            barMaxNumber = 0;
            barIndex = 0;
            mcu1UpdateStartFlag = false;
            mcu2UpdateStartFlag = false;

            if (!norsarioMcu1Hex.readHexFromData(wanidef.DEVICE_MCU1_PID, pHexData))
            {
                return wanidef.CMD_STATUS_T.CMD_STATUS_BADDATA;
            }

            barMaxNumber += (norsarioMcu1Hex.hexInfo.app_size + norsarioMcu1Hex.hexInfo.bl_size);

            FirmwareUpdateProcess();
            return wanidef.CMD_STATUS_T.CMD_STATUS_OK;
        }


        /// <summary>
        /// Queues one packet from the device protocol object for the next usbProcess pass. length
        /// must be at most 64, because Array.Copy throws when it exceeds the slot.
        /// </summary>
        private void OnDeviceAppTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, usbDeviceAppTxFifo, length);
            usbDeviceAppTxLength = length;
            usbDeviceAppTxFlag = true;
        }

        /// <summary>
        /// Copies the library's receive buffer into the Rx slot and raises the flag. The same
        /// 64-byte limit applies to usbReceiveDatasize.
        /// </summary>
        public void OnDeviceRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(deviceLib_App.usbReceiveDatabuffer, usbDeviceAppRxFifo, deviceLib_App.usbReceiveDatasize);
            usbDeviceAppRxLength = deviceLib_App.usbReceiveDatasize;
            usbDeviceAppRxFlag = true;
        }

        /// <summary>
        /// Only records the change; usbProcess later calls OnConnected(false).
        /// </summary>
        public void OnDeviceAppConnectedCallback(object sender, EventArgs e)
        {
            usbDeviceAppConnectedState = 1;
        }

        /// <summary>
        /// Records state 2, which usbProcess turns into onRemoved.
        /// </summary>
        public void OnDeviceAppRemovedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onAppRemovedCallback \n\r");
            usbDeviceAppConnectedState = 2;
        }





        /// <summary>
        /// Queues a packet on the device DFU port; length is at most 64, as above.
        /// </summary>
        private void OnDeviceDfuTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, usbDeviceDfuTxFifo, length);
            usbDeviceDfuTxLength = length;
            usbDeviceDfuTxFlag = true;
        }

        /// <summary>
        /// Same copy-and-flag step as the app port, for data received on the device DFU port.
        /// </summary>
        public void OnDeviceDfuRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(deviceLib_Dfu.usbReceiveDatabuffer, usbDeviceDfuRxFifo, deviceLib_Dfu.usbReceiveDatasize);
            usbDeviceDfuRxLength = deviceLib_Dfu.usbReceiveDatasize;
            usbDeviceDfuRxFlag = true;
        }

        /// <summary>
        /// usbProcess later turns this into OnConnected(true).
        /// </summary>
        public void OnDeviceDfuConnectedCallback(object sender, EventArgs e)
        {
            usbDeviceDfuConnectedState = 1;
        }

        /// <summary>
        /// A DFU port removal calls the same onRemoved as an app port removal.
        /// </summary>
        public void OnDeviceDfuRemovedCallback(object sender, EventArgs e)
        {
            usbDeviceDfuConnectedState = 2;
        }


        /// <summary>
        /// Queues a 4K dongle app packet; length is at most 64.
        /// </summary>
        private void OnDongle4KTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, usbDongleAppTxFifo, length);
            usbDongleAppTxLength = length;
            usbDongleAppTxFlag = true;
        }

        /// <summary>
        /// Copies a 4K dongle app packet into its slot; it is parsed on the next usbProcess pass.
        /// </summary>
        public void OnDongle4KRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(dongle4KLib_App.usbReceiveDatabuffer, usbDongleAppRxFifo, dongle4KLib_App.usbReceiveDatasize);
            usbDongleAppRxLength = dongle4KLib_App.usbReceiveDatasize;
            usbDongleAppRxFlag = true;
        }

        public void OnDongle4KConnectedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onDongleConnectedCallback \n\r");
            // Becomes norsarioDongle.OnConnected(false) in usbProcess.
            usbDongleAppConnectedState = 1;
        }

        public void OnDongle4KRemovedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onDongleRemovedCallback \n\r");
            // Becomes norsarioDongle.onRemoved in usbProcess.
            usbDongleAppConnectedState = 2;
        }




        /// <summary>
        /// Queues a 4K dongle DFU packet; length is at most 64.
        /// </summary>
        private void OnDongle4KDfuTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, usbDongleDfuTxFifo, length);
            usbDongleDfuTxLength = length;
            usbDongleDfuTxFlag = true;
        }

        /// <summary>
        /// Copies a 4K dongle DFU packet into its slot for the next usbProcess pass.
        /// </summary>
        public void OnDongle4KDfuRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(dongle4KLib_DFU.usbReceiveDatabuffer, usbDongleDfuRxFifo, dongle4KLib_DFU.usbReceiveDatasize);
            usbDongleDfuRxLength = dongle4KLib_DFU.usbReceiveDatasize;
            usbDongleDfuRxFlag = true;
        }

        public void OnDongle4KDfuConnectedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onDongleDfuConnectedCallback \n\r");
            // Becomes norsarioDongle.OnConnected(true) in usbProcess.
            usbDongleDfuConnectedState = 1;
        }

        public void OnDongle4KDfuRemovedCallback(object sender, EventArgs e)
        {
            // Becomes norsarioDongle.onRemoved, like an app port removal.
            usbDongleDfuConnectedState = 2;
        }


        /// <summary>
        /// Queues a 1K dongle app packet into the public slot; length is at most 64.
        /// </summary>
        private void OnNorDongle1KTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, norDongleAppTxFifo, length);
            norDongleAppTxLength = length;
            norDongleAppTxFlag = true;
        }

        /// <summary>
        /// Copies a 1K dongle app packet into its slot for the next usbProcess pass.
        /// </summary>
        public void OnNorDongle1KRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(dongle1KLib_App.usbReceiveDatabuffer, norDongleAppRxFifo, dongle1KLib_App.usbReceiveDatasize);
            norDongleAppRxLength = dongle1KLib_App.usbReceiveDatasize;
            norDongleAppRxFlag = true;
        }

        public void OnNorDongle1KConnectedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onNorDongleConnectedCallback \n\r");
            // Becomes norsarioNorDongle.OnConnected(false) in usbProcess.
            norDongleAppConnectedState = 1;
        }

        public void OnNorDongle1KRemovedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onNorDongleRemovedCallback \n\r");
            // Becomes norsarioNorDongle.onRemoved in usbProcess.
            norDongleAppConnectedState = 2;
        }




        /// <summary>
        /// Queues a 1K dongle DFU packet; length is at most 64.
        /// </summary>
        private void OnNorDongle1KDfuTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, norDongleDfuTxFifo, length);
            norDongleDfuTxLength = length;
            norDongleDfuTxFlag = true;
        }

        /// <summary>
        /// Copies a 1K dongle DFU packet into its slot for the next usbProcess pass.
        /// </summary>
        public void OnNorDongle1KDfuRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(dongle1KLib_DFU.usbReceiveDatabuffer, norDongleDfuRxFifo, dongle1KLib_DFU.usbReceiveDatasize);
            norDongleDfuRxLength = dongle1KLib_DFU.usbReceiveDatasize;
            norDongleDfuRxFlag = true;
        }

        public void OnNorDongle1KDfuConnectedCallback(object sender, EventArgs e)
        {
            Console.WriteLine("onNorDongleDfuConnectedCallback \n\r");
            // Becomes norsarioNorDongle.OnConnected(true) in usbProcess.
            norDongleDfuConnectedState = 1;
        }

        public void OnNorDongle1KDfuRemovedCallback(object sender, EventArgs e)
        {
            // Becomes norsarioNorDongle.onRemoved, like an app port removal.
            norDongleDfuConnectedState = 2;
        }



        ///////////////////////////公共处理/////////////////////////////////
        private void OnEventsCallBack(int code, int type, string msg)
        {
            // Shared by all three protocol objects. Each call overwrites the previous event, which
            // eventsCodeProcess handles on the next usbProcess pass.
            eventsCode = code;
            eventsType = type;
            eventsMessage = msg;
        }

    }
}
