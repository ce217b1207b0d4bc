using System;
using UsbLibrary;

namespace nRFReadyDongleLibrary
{
    public class nRFReadyDongle
    {
        //PC->Dongle 甘汒才揶筆
        public enum Commands
        {
            /// <summary>
            /// Each member has an explicit number, so reordering members does not change any value.
            /// </summary>
            HostAddressExchanged = 0,   //磤瑤侃橛靚
            HostIDRequestReceived = 1,  //硉極簞壽
            HostIDRequestGrant = 2,     //硉極簞壽恅璃
            HostIDRequestReject = 3,    //硉極簞壽倰睿
            HostIDRequestCancel = 4,    //硉極簞壽掛逋
            HostIDExchangeComplete = 5, //硉極侃橛姦扞
            PCAppActive=6,              //洷蚚蟯伺
        }        

        public event EventHandler Connected;
        public event EventHandler Disconnected;

        //伎8船 磁窒腔徹殿燴萸 竟妏蚚.HID test準 悳腔[HID準爛] >>陔崝 >> 哘醴 >> 葩 醴.(8船)
        //唗奀 竟妏蚚 徹萸腔聆彸丼溼昜謋聆合峈斕昢燴萸腔 善飲週倛. (虜遙肮曵氪 堍唳赽阜.)

        private UsbHidPort usb;
        /// <summary>
        /// Only the first usbReceiveDatasize bytes come from the latest report; bytes past that are
        /// left over from earlier reports.
        /// </summary>
        public byte[] usbReceiveDatabuffer = new byte[64];
        public int usbReceiveDatasize;   //USB 殿燴萸 醴倰睿.

        /// <summary>
        /// Set before each send and cleared by usb_OnDataSend.
        /// </summary>
        bool pendingTX;
        public event EventHandler On_usbDataReceive;


        //USB偀 軝牐橫꽣 儼箑憸쨁眳,何煱家,  桷
        public nRFReadyDongle(UsbHidPort Usb)
        {
            usb = Usb;
            usb.OnDataRecieved += new DataRecievedEventHandler(usb_OnDataRecieved);
            usb.OnSpecifiedDeviceArrived += new EventHandler(usb_OnSpecifiedDeviceArrived);
            usb.OnSpecifiedDeviceRemoved += new EventHandler(usb_OnSpecifiedDeviceRemoved);
            usb.OnDeviceArrived += new EventHandler(usb_OnDeviceArrived);
            usb.OnDeviceRemoved += new EventHandler(usb_OnDeviceRemoved);
            usb.OnDataSend += new EventHandler(usb_OnDataSend);
        }

        /// <summary>
        /// Returns false when no device is attached; otherwise returns true only when SendData
        /// returned false.
        /// </summary>
        public bool usbSendData(byte[] txData)
        {
            pendingTX = true;
            if (usb.SpecifiedDevice != null)
                pendingTX = !usb.SpecifiedDevice.SendData(txData);
            else
                return false;

            return pendingTX;
        }

        //*************************************************************
        // 儼箑 揶筆 
        //*************************************************************
        void usb_OnDataSend(object sender, EventArgs e)
        {
            // Completion from the port clears the flag that usbSendData set.
            pendingTX = false;
        }
        void usb_OnDeviceRemoved(object sender, EventArgs e)
        {
        }
        void usb_OnDeviceArrived(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Raised without a null check, so a Disconnected handler must be attached before the
        /// device is removed.
        /// </summary>
        void usb_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            //USB枑桷脯 磁儼箑 MSG薦逸(2M0)
            this.Disconnected(this, new EventArgs());
        }

        /// <summary>
        /// Raised without a null check, so a Connected handler must be attached before the device
        /// arrives.
        /// </summary>
        void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            //USB賦욱囹 磁儼箑 MSG薦逸(簿醱)
            this.Connected(this, new EventArgs());
        }

        //Dongle 戲俺遙陛 Test殿羃徹曹 筐 徹萸曹 肮陑.
        void usb_OnDataRecieved(object sender, DataRecievedEventArgs args)    //儼箑 MSGNO羶衄 
        {
            //OnDataReceived乾 睿昧樞爵紕 瓚褊蕪 議헙(汒衄 UsbHidPort.cs曹 found)
            usbReceiveDatasize = Math.Max(0, Math.Min(args.data.Length - 1, usbReceiveDatabuffer.Length));  //1Byte 礿
            // Byte 0 of the report is skipped. The count is clamped to 0..64, so a 65-byte report
            // copies 64 bytes and an empty one copies none.
            Array.Copy(args.data, 1, usbReceiveDatabuffer, 0, usbReceiveDatasize);   //撮暱 灝 鼠溫 鏑煎 訧
            // Raised without a null check, so a handler must be attached before any data arrives.
            On_usbDataReceive(this, new EventArgs()); //Display供Ы
        }
    }
}
