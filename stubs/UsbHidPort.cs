// Stand-in for UsbHidPort of the Windows HID library (UsbLibrary): that library is outside code
// that can't be had and can't run here. It holds only the members the program uses. It finds no
// real device: a port finds the stand-in device (stubs/StandInDevice.cs) that the setting
// USB_STANDIN_DEVICES lists for its VID:PID, e.g. USB_STANDIN_DEVICES=1915:0726,1915:0728.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace UsbLibrary
{
    public class UsbHidPort
    {
        public int VendorId;
        public int ProductId;
        public bool DFU_Flag;
        public bool isDongle_Flag;
        public int PreferredInterface;
        public SpecifiedDevice SpecifiedDevice;

        public event DataRecievedEventHandler OnDataRecieved;
        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event EventHandler OnDataSend;

        public void CheckDevicePresentVIDPID()
        {
            if (SpecifiedDevice != null)
            {
                return;
            }
            StandInDevice device = StandInDevice.Find(VendorId, ProductId);
            if (device != null)
            {
                SpecifiedDevice = new SpecifiedDevice(this, device);
                if (OnSpecifiedDeviceArrived != null)
                {
                    OnSpecifiedDeviceArrived(this, EventArgs.Empty);
                }
            }
        }

        public void RegisterHandle(IntPtr handle)
        {
        }

        public void ParseMessages(ref Message m)
        {
        }

        internal void DataRecieved(byte[] report)
        {
            if (OnDataRecieved != null)
            {
                OnDataRecieved(this, new DataRecievedEventArgs(report));
            }
        }

        internal void DataSend()
        {
            if (OnDataSend != null)
            {
                OnDataSend(this, EventArgs.Empty);
            }
        }
    }

    public class SpecifiedDevice
    {
        private readonly UsbHidPort port;
        private readonly StandInDevice device;
        private readonly BlockingCollection<byte[]> reports = new BlockingCollection<byte[]>();

        internal SpecifiedDevice(UsbHidPort port, StandInDevice device)
        {
            this.port = port;
            this.device = device;
            Thread reader = new Thread(ReadReports);
            reader.IsBackground = true;
            reader.Start();
        }

        // Writes one packet; the device's answers come later on the read thread, as the real reads do.
        public bool SendData(byte[] data)
        {
            byte[] packet = new byte[64];
            Array.Copy(data, packet, Math.Min(data.Length, packet.Length));
            List<byte[]> answers;
            lock (device)
            {
                answers = device.Receive(packet);
            }
            foreach (byte[] answer in answers)
            {
                byte[] report = new byte[65];
                Array.Copy(answer, 0, report, 1, Math.Min(answer.Length, 64));
                reports.Add(report);
            }
            port.DataSend();
            return true;
        }

        private void ReadReports()
        {
            foreach (byte[] report in reports.GetConsumingEnumerable())
            {
                Thread.Sleep(1);
                port.DataRecieved(report);
            }
        }
    }
}
