using System;

namespace UsbLibrary
{
    /// <summary>
    /// Delegate used to signal changes in USB device status
    /// </summary>
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
    
    /// <summary>
    /// Delegate used to signal progress of sent command
    /// </summary>
    public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    /// <summary>
    /// Carries the report read from the device: the report ID, then the packet
    /// </summary>
    public class DataRecievedEventArgs : EventArgs
    {
        public byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            // The array is kept by reference, not copied, so the sender and every handler see the
            // same bytes.
            this.data = data;
        }
    }

    /// <summary>
    /// Carries the report written to the device
    /// </summary>
    public class DataSendEventArgs : EventArgs
    {
        public byte[] data;

        public DataSendEventArgs(byte[] data)
        {
            // Same reference rule as the received-data arguments above.
            this.data = data;
        }
    }

}
