using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;           //SafeFileHandle class
using System.Windows.Forms;

namespace UsbLibrary
{
    /// <summary>
    /// Exception for this class.
    /// Thrown when SetupDi api functions or other functions return false.
    /// The exception class can create a CWin32Exception based on the current Win32 error
    /// </summary>
    public class HIDDeviceException : ApplicationException
    {
        /// <summary>
        /// exception that doesnt create a CWin32Exception based on the last Error
        /// </summary>
        /// <param name="strMessage">the message for this exception</param>
        public HIDDeviceException(string strMessage)
            : base(strMessage)
        {
        }

        /// <summary>
        /// exception that creates a CWin32Exception based on the last Error
        /// </summary>
        /// <param name="strMessage">the message for this exception</param>
        /// <returns>the newly created exception</returns>
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            // Read the Win32 error first, before any other platform call can overwrite it. It is
            // printed as eight hex digits, so error 5 gives "Msg:text WinEr:00000005".
            return new HIDDeviceException(
                String.Format("Msg:{0} WinEr:{1:X8}", strMessage,
                Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// exception that doesnt create a CWin32Exception based on the last Error
        /// </summary>
        /// <param name="strMessage">the message for this exception</param>
        /// <returns>the newly created exception</returns>
        public static HIDDeviceException GenerateError(string strMessage)
        {
            // Uses the same "Msg:" prefix but adds no WinEr field, for failures that carry no
            // Win32 error.
            return new HIDDeviceException(
                String.Format("Msg:{0}", strMessage));
        }
    }
}
