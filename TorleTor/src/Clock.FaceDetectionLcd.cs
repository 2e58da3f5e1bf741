/*
 * Builds command frames for a face-detection LCD unit on a Clock and sends them over the shared
 * _connection. The commands clear the screen, draw text or a bitmap, set the IR LED PWM, LED
 * status and detection timeout, and read the key button. Each device operation checks
 * IsHdlcProtocol before building a frame; some throw HardwareException when it fails and others
 * return false. Most frames are a one-byte command code followed by payload bytes. Only the bitmap
 * path waits for a device result, by polling GetResult. The file also declares fingerprint event
 * delegates and their event-argument classes.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.Runtime.InteropServices;
using MR6100;

namespace TorleTor
{
    public partial class Clock : Device
    {
        /// <summary>
        /// Throws HardwareException instead of returning false when the protocol is not HDLC,
        /// unlike the text and bitmap methods. The frame is the single command byte 0x70.
        /// </summary>
        public bool SetFaceDetectionLCD_ClearScreen()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            var data = new byte[] { 0x70 }; //command clear
            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(data);
        }
        /// <summary>
        /// Draws lcdText near the screen centre; lcdText must not be null. The frame is 0x71, x, y,
        /// then the bytes from Hdlc.StringToBytes. Unlike the other senders it does not clear the
        /// input buffer first.
        /// </summary>
        public bool SetFaceDetectionLCDText(string lcdText)
        {
            if (!IsHdlcProtocol())
                return false;
            var yPos = 40;
            var xPos = 60;
            // Texts of 8 or more characters count one extra character when centering. For example,
            // 5 characters give x = 5 and xPos = 60 - 3*5 = 45, and 10 characters give x = 11 and
            // xPos = 60 - 9*5 = 15. Texts of 0 to 2 characters stay at 60.
            var x = lcdText.Length < 8 ? lcdText.Length : lcdText.Length + 1;
            if (lcdText.Length > 2)
                xPos = xPos - ((x - 2) * 5);
            var txtBytes = Hdlc.StringToBytes(lcdText);
            var pos = new byte[] { (byte)xPos, (byte)yPos }; // x, y
            var demoSize = new byte[txtBytes.Length + pos.Length + 1];
            demoSize[0] = 0x71;
            Array.Copy(pos, 0, demoSize, 1, pos.Length);
            Array.Copy(txtBytes, 0, demoSize, pos.Length + 1, txtBytes.Length);
            return _connection.SendCommand(demoSize);
        }


        /// <summary>
        /// Sends a bitmap and waits for the device to confirm it, returning true only when a reply
        /// parsed by Hdlc.GetResultType is Success. A failed send, five replies without Success, or
        /// any exception inside the try returns false. _connection must be a SerialConnection: the
        /// casts sit before the try, so another type throws to the caller. Negative constX or
        /// constY ask CalcImagePosition for automatic placement.
        /// </summary>
        public bool SetFaceDetectionLCDBitmap(byte[] lcdImageBytes,
            int bitmapWidth, int bitmapHeight, int constX = -1, int constY = -1)
        {
            if (!IsHdlcProtocol())
                return false;

            int x, y;
            // The locals are passed in the order x, y while the parameters are declared y, x. So
            // this x receives the computed vertical value and this y the horizontal one, and pos
            // below carries the horizontal value first.
            CalcImagePosition(lcdImageBytes, bitmapWidth, bitmapHeight, constX, constY, out x, out y);

            var pos = new byte[] { (byte)y, (byte)x }; // x, y
            // Width and height are sent as one byte each.
            var demoSize = new byte[] { (byte)bitmapWidth, (byte)bitmapHeight };
            // Frame layout: 0x72, two position bytes, width, height, then the raw image bytes.
            var allBytesWihtCommand = new byte[lcdImageBytes.Length + pos.Length + demoSize.Length + 1];
            allBytesWihtCommand[0] = 0x72; //command head
            Array.Copy(pos, 0, allBytesWihtCommand, 1, pos.Length); //position  [14-22]
            Array.Copy(demoSize, 0, allBytesWihtCommand, pos.Length + 1, demoSize.Length); //image size
            Array.Copy(lcdImageBytes, 0, allBytesWihtCommand, pos.Length + demoSize.Length + 1, lcdImageBytes.Length);//image data
            _connection.ClearInputBuffer(false);
            byte[] dataReceive;
            var result = HdlcResults.Error;
            // MaxPacketSize is lowered to 100 for this transfer only; the finally block restores
            // the saved value even when sending throws.
            var temp = (((SerialConnection)_connection)).MaxPacketSize;
            (((SerialConnection)_connection)).MaxPacketSize = 100;
            try
            {
                var sendResult = _connection.SendCommand(allBytesWihtCommand);
                // One retry after a 500 ms pause if the first send fails.
                if (!sendResult)
                {
                    System.Threading.Thread.Sleep(500);
                    sendResult = _connection.SendCommand(allBytesWihtCommand);
                }
                if (sendResult)
                {
                    var i = 0;
                    // Polls up to five times, 500 ms apart, so the wait is about 2.5 s at most. A
                    // null reply is skipped, and a non-Success reply is kept while polling
                    // continues.
                    do
                    {
                        _connection.GetResult(out dataReceive);
                        if (dataReceive != null)
                        {
                            result = Hdlc.GetResultType(dataReceive);
                            if (result == HdlcResults.Success)
                                break;
                        }
                        System.Threading.Thread.Sleep(500);
                    } while (++i < 5);
                }
                return result == HdlcResults.Success;
            }

            catch
            {
                return false;
            }
            finally
            {
                (((SerialConnection)_connection)).MaxPacketSize = temp;

            }
        }

        /// <summary>
        /// Picks the bitmap position when constX or constY is negative; a non-negative value is
        /// used as given. Only the length of lcdImageBytes is read. The vertical value is 14, or 22
        /// when bitmapHeight is under 34. The horizontal value is (16 - width) * 2, plus 4 for
        /// images of 500 bytes or fewer. It then shifts left by 3 per column above 15, floored at
        /// 0, or right by 20 when width is under 10. Width 12 with 400 bytes gives 12, width 8 with
        /// 200 bytes gives 40, and width 20 with 800 bytes gives -23, clamped to 0.
        /// </summary>
        private static void CalcImagePosition(byte[] lcdImageBytes, int bitmapWidth, int bitmapHeight, int constX, int constY, out int y, out int x)
        {
            y = constY < 0 ? 14 : constY;
            if (constY < 0 && (bitmapHeight - 20) < 14)
                y = 22;
            x = constX < 0 ? ((16 - bitmapWidth) * 2) + (lcdImageBytes.Length > 500 ? 0 : 4) : constX;
            if (constX < 0)
            {
                if (bitmapWidth > 15)
                {
                    x = x - (bitmapWidth - 15) * 3;
                    if (x < 0)
                        x = 0;
                }
                else if (bitmapWidth < 10)
                    x = x + 20;
            }
        }







        /// <summary>
        /// Throws HardwareException when not HDLC or when value is outside 0..100. The frame is
        /// 0x65 followed by the first two bytes of Hdlc.Int32ToBytes(value).
        /// </summary>
        public bool SetFaceDetectionLCD_IRLEDPWM(int value)
        {
            if (!IsHdlcProtocol() || value < 0 || value > 100)
                throw new HardwareException(NotSupported);

            var pos = Hdlc.Int32ToBytes(value); //value  [0-100]

            var demoSize = new byte[3];
            demoSize[0] = 0x65;
            Array.Copy(pos, 0, demoSize, 1, 2);
            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(demoSize);
        }

        /// <summary>
        /// Returns true only when the first reply byte is 0x01. isReady becomes true only once a
        /// non-empty reply arrives. False with isReady false means no answer, a non-HDLC protocol
        /// or another exception, all swallowed by the catch. False with isReady true means the
        /// device answered with another value.
        /// </summary>
        public bool SetFaceDetectionLCD_GetKeyButtonStatus(out bool isReady)
        {
            isReady = false;
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                _connection.ClearInputBuffer(false);
                var dataSend = new byte[] { 0x66 };
                var dataReceive = _connection.SendCommandAndGetHdlcResult(dataSend);

                if (dataReceive == null || dataReceive.Length == 0)
                    throw new InvalidRecordException("");
                isReady = true;
                return dataReceive[0] == 0x01;
            }

            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the timeout as the HDLC parameter FaceDetectionLCD_Timeout through
        /// WriteHdlcParameter rather than as a raw command frame. data holds all bytes from
        /// Hdlc.Int32ToBytes.
        /// </summary>
        public bool SetFaceDetectionLCD_SetDetectionTimeout(int value)
        {

            // Throws when the protocol is not HDLC or the value is outside 1..10.
            if (!IsHdlcProtocol() || value <= 0 || value > 10)
            {
                throw new HardwareException(NotSupported);
            }
            var dataType = HdlcParameters.FaceDetectionLCD_Timeout;
            var pos = Hdlc.Int32ToBytes(value);
            var data = new byte[pos.Length];
            Array.Copy(pos, 0, data, 0, pos.Length);
            _connection.ClearInputBuffer(false);
            return WriteHdlcParameter(dataType, data);
        }

        /// <summary>
        /// Accepts timeout in 0..5000 and throws HardwareException otherwise or when not HDLC. The
        /// four-byte frame is 0x67, then 1 for green or 0 otherwise, then the first two bytes of
        /// Hdlc.Int32ToBytes(timeout).
        /// </summary>
        public bool SetFaceDetectionLCD_SetLEDStatus(int timeout, bool IsGreen = true)
        {
            if (!IsHdlcProtocol() || timeout < 0 || timeout > 5000)
                throw new HardwareException(NotSupported);

            var on = IsGreen ? new byte[] { 1 } : new byte[] { 0 };

            var timeoutBytes = Hdlc.Int32ToBytes(timeout);

            var data = new byte[4];
            data[0] = 0x67;
            Array.Copy(on, 0, data, 1, 1); //on or off
            Array.Copy(timeoutBytes, 0, data, 2, 2); //timeout
            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(data);
        }

        /// <summary>
        /// Overlays LowByte at offset 0 and HighByte at offset 1 on the two bytes of Int16Value, so
        /// writing one view changes the others. On a little-endian machine LowByte is the low-order
        /// byte of Int16Value.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct ByteArray
        {
            [FieldOffset(0)]
            public byte LowByte;
            [FieldOffset(1)]
            public byte HighByte;
            [FieldOffset(0)]
            public ushort Int16Value;

            /// <summary>
            /// Int16Value is assigned last and covers both bytes, so it decides the stored value.
            /// </summary>
            public ByteArray(byte highByte, byte lowByte, ushort int16Value)
            {
                HighByte = highByte;
                LowByte = lowByte;
                Int16Value = int16Value;
            }
        }

        public enum UpdateType
        {
            STVision,
            SensorFirmware,
            ProgramDevice
        }

        /// <summary>
        /// Handler signatures for the completion and progress of fingerprint identify, enroll and
        /// verify operations; each receives one of the event-argument classes below.
        /// </summary>
        public delegate void IdentifyFingerprintCompletedEventHandler(object sender,
            IdentifyFingerprintEventArgs e);

        public delegate void EnrollFingerprintCompletedEventHandler(object sender,
            EnrollFingerprintEventArgs e);

        public delegate void VerifyFingerprintCompletedEventHandler(object sender,
            VerifyFingerprintEventArgs e);

        public delegate void EnrollFingerprintChangedProgressEventHandler(object sender,
            EnrollFingerprintEventArgs e);
    }

    /// <summary>
    /// Adds the SensorRecord from an identify operation to the error, cancel flag and user state
    /// held by AsyncCompletedEventArgs.
    /// </summary>
    public class IdentifyFingerprintEventArgs : AsyncCompletedEventArgs
    {
        private readonly SensorRecord _sensorResult;

        public IdentifyFingerprintEventArgs(
            Exception e,
            bool canceled,
            object state,
            SensorRecord s
            ) : base(e, canceled, state)
        {
            _sensorResult = s;
        }

        /// <summary>
        /// Returns the stored record directly without calling RaiseExceptionIfNecessary, so it can
        /// be read even when Error is set or the operation was canceled.
        /// </summary>
        public SensorRecord SensorResult { get { return _sensorResult; } }
    }

    /// <summary>
    /// Same shape as the identify arguments, but carries a ScanState.
    /// </summary>
    public class VerifyFingerprintEventArgs : AsyncCompletedEventArgs
    {
        private readonly ScanState _sensorResult;

        public VerifyFingerprintEventArgs(
            Exception e,
            bool canceled,
            object state,
            ScanState s
            ) : base(e, canceled, state)
        {
            _sensorResult = s;
        }

        public ScanState SensorResult { get { return _sensorResult; } }
    }

    /// <summary>
    /// Used by both the enroll-completed and enroll-progress handlers; carries the SensorRecord.
    /// </summary>
    public class EnrollFingerprintEventArgs : AsyncCompletedEventArgs
    {
        private readonly SensorRecord _sensorResult;

        public EnrollFingerprintEventArgs(
            Exception e,
            bool canceled,
            object state,
            SensorRecord s
            ) : base(e, canceled, state)
        {
            _sensorResult = s;
        }

        public SensorRecord SensorResult { get { return _sensorResult; } }
    }
}
