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

}
