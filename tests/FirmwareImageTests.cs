/*
 * Checks firmware images and the AES string helpers without any device. The built-in image for
 * each pid must load, and it must be refused once changed or when loaded for another pid.
 * dfu_Start must turn down a mismatched image before it sends anything. Parallel runs are turned
 * off for the whole assembly because other test classes set the process-wide USB_STANDIN_DEVICES
 * variable.
 */
using System;
using cyvoVik;
using FirmwareUpdateApp;
using jalroRio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpdateApp.Tests
{
    public class FirmwareImageTests
    {
        [Theory]
        [InlineData(1968u)]
        [InlineData(1984u)]
        [InlineData(2000u)]
        [InlineData(2016u)]
        public void ShippedImageIsAcceptedOnlyForItsPidAndUnchanged(uint pid)
        {
            CNorsarioHex hex = new CNorsarioHex();
            // The image is requested with pid + 3, yet it reports the base pid: for example, 1971
            // loads an image whose hexPID is 1968.
            Assert.True(hex.readHexFromRc(pid + 3));
            Assert.Equal(pid, hex.hexInfo.hexPID);

            byte[] changed = (byte[])wanidef.get_hexBinData(pid).Clone();
            changed[100] ^= 0x01;
            // A single flipped bit must make loading fail and leave hexfileData null rather than
            // holding the rejected data.
            Assert.False(hex.readHexFromData(pid, changed));
            Assert.Null(hex.hexfileData);

            byte[] other = wanidef.get_hexBinData(pid == 1968u ? 1984u : 1968u);
            Assert.False(hex.readHexFromData(pid, other));
        }

        [Fact]
        public void DfuRefusesAnImageForAnotherPartAndSendsNothing()
        {
            CNorsarioHex hex = new CNorsarioHex();
            Assert.True(hex.readHexFromRc(1984u));
            wDFU dfu = new wDFU();
            int sent = 0;
            int eventCode = 0;
            dfu.usbTxDataCallback += delegate { sent++; };
            dfu.onEventsCallBack += delegate (int code, int type, string text) { eventCode = code; };

            // The image was loaded for 1984, but DFU is asked for pid 1969, so it must refuse
            // before sending anything.
            Assert.False(dfu.dfu_Start(1969u, hex, wanidef.USBDONGLEPACKKET_MAXSIZE, (int)wanidef.target_type_t.IS_USB_DONGLE_MCU1));
            Assert.Equal((int)wanidef.EVENTCODE.DFU_HEXERROR_EVENT, eventCode);
            Assert.Equal(0, sent);
        }

        [Fact]
        public void AesEncodedStringDecodesBack()
        {
            byte[] key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
            string text = "Firmware 1.02 for the mouse and dongles";

            string encoded = wanisharetoall.get_aesencodeStr(text, key);

            Assert.NotEqual(text, encoded);
            Assert.Equal(0, encoded.Length % 32);
            Assert.Equal(text, wanisharetoall.get_aesdecodeStr(encoded, key));
        }
    }
}
