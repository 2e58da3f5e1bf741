/*
 * Base class for sensor readers. It declares the device operations derived classes implement
 * (enroll, identify, verify, delete, template and image transfer, settings, firmware) and supplies
 * the shared parts. Event helpers hand notifications, enroll step counts and enroll results to
 * delegate properties a caller assigns. Hex helpers format numbers as little-endian hex strings,
 * CancelOperation raises the cancel flag, IsEmpty relies on the derived template count, and
 * ConvertToBitmap decodes an image laid out as a header plus pixels from byte 28.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TorleTor
{
    public abstract class Sensor : Reader
    {
        private const int SensorPacketSize = 13;
        private const int DefaultUserInputTimeout = 10;

        private const int ExCommandPacketSize = 512;

        public const int TemplateSize = 384;
        private int _userInputTimeout = 30;
        private bool _useExtendedMode;
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;

        private string _firmwareVer;

        public SensorType SensorType { get; set; }

        public string SensorVersion { get; set; }

        /// <summary>
        /// Backing field for the ImageFormat property, starting as Binary.
        /// </summary>
        public ImageFormat _imageFormat = ImageFormat.Binary;

        /// <summary>
        /// Single delegate properties; the helpers below invoke them with a null sender, so the
        /// sender never tells a handler which sensor raised it.
        /// </summary>
        public EventHandler<SendNotificationEventHandlerEventArgs> SendNotificationEventHandler { get; set; }

        public EventHandler<SetEnrollStepsEventArgs> SetEnrollStepsEventHandler { get; set; }

        public EventHandler<SendEnrollResultEventArgs> SendEnrollResultEventHandler { get; set; }

        public ImageFormat ImageFormat
        {
            get { return _imageFormat; }
            set { _imageFormat = value; }
        }

        public bool IsFreeScan { get; set; }

        protected abstract int ReadParameter(int id);

        public event ProgressChangedEventHandler ProgressChanged;

        public abstract SensorRecord CancelCommand();

        public abstract bool IsBusy();

        public abstract List<SensorUser> GetUserIDList(ProgressBar progressBar);

        public abstract List<SensorUser> GetUserIDList();

        public abstract bool GetUserIdListAsync(out List<SensorUser> users);

        public abstract SensorRecord ReadAllUsers(out List<SensorUserZk> result);

        public abstract SensorRecord EnrollByScan(int id, EnrollOptions enrollOption);

        public abstract SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap,
            ImageFormat imageFormat);

        public abstract SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData);

        public abstract SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption);

        public abstract SensorRecord Identify();

        public abstract SensorRecord Verify(int id);

        public abstract SensorRecord VerifybyTemplate(int id, byte[] template);

        public abstract SensorRecord DeleteByScan();

        public abstract SensorRecord DeleteByID(int id);

        public abstract SensorRecord DeleteTemplate(int id, int index);

        public abstract SensorRecord DeleteTemplate(int id, byte[] template);

        public abstract SensorRecord DeleteAllTemplates();

        public abstract SensorRecord DeleteAllUsers();

        public abstract int GetEnrolledFingerprintTemplatesCount();

        public abstract int GetAvailableFingerprintTemplatesCount();

        public abstract int GetUserTemplatesCount(int id);

        public abstract int GetFingerPrintIndex(int userId, byte[] template);

        public abstract SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption);

        public abstract byte[] GetFingerPrintImage(ProgressBar progressBar);

        public abstract byte[] GetFingerPrintImage();

        public abstract ImageFormat GetImageFormat();

        public abstract bool SetImageFormat(ImageFormat format);

        public abstract bool SetBaudRate(int baudRate);

        public abstract void Restart();

        public abstract SensorRecord ResetConfigs();

        public abstract int FindBaudRate();

        public abstract bool SetUserInputTimeout(int timeOut);

        public abstract bool SetRotateImageState(bool rotateImage);

        public abstract bool SetRotation(int degree);

        public abstract bool GetFreeScanState();

        public abstract bool SetFreeScanState(bool enable);

        public abstract SensorEnrollMode GetEnrollMode();

        public abstract bool SetEnrollMode(SensorEnrollMode enrollMode);

        public abstract void Prepare();

        public abstract void ApplySettings();

        public abstract byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar);

        public abstract byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize);

        public abstract byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar);

        public abstract byte[] GetUserTemplate(int id, int templateIndex);

        public abstract List<byte[]> GetUserTemplates(int id, ProgressBar progressBar);

        public abstract List<byte[]> GetUserTemplates(int id);

        public abstract byte[] GetTemplateEx(int userId, int fingerIndex);

        public abstract ScanState SaveSystemParameters();

        public abstract SensorRecord Enable();

        public abstract SensorRecord Disable();

        public abstract bool SetDateTime(DateTime dateTime);

        public abstract DateTime GetDateTime();

        public abstract byte[] ScanImage(ProgressBar progressBar = null);

        public abstract FastMode GetFastMode();

        public abstract bool SetFastMode(FastMode fastMode);

        public abstract EnrollDisplacementMode GetEnrollDisplacementMode();

        public abstract bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode);

        public abstract FreeScanDelayMode GetFreeScanDelayMode();

        public abstract bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode);

        public abstract MatchingTimeoutMode GetMatchingTimeoutMode();

        public abstract bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode);

        public abstract RotateImageMode GetRotateImageMode();

        public abstract bool SetRotateImage(RotateImageMode rotateImageMode);

        public abstract LighteningCondition GetLighteningCondition();

        public abstract bool SetLighteningCondition(LighteningCondition lightMode);

        public abstract bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar = null);

        /// <summary>
        /// Wraps the notification in event args and calls the handler only when one is set.
        /// </summary>
        protected void SendNotification(SensorNotification sensorNotification)
        {
            var sendNotificationEventHandlerEventArgs = new SendNotificationEventHandlerEventArgs();
            sendNotificationEventHandlerEventArgs.SensorNotification = sensorNotification;
            if (SendNotificationEventHandler != null)
            {
                SendNotificationEventHandler(null, sendNotificationEventHandlerEventArgs);
            }
        }

        /// <summary>
        /// Reports how many enroll steps follow; nothing happens when no handler is set.
        /// </summary>
        internal void SetEnrollSteps(int stepCount)
        {
            var setEnrollStepsEventArgs = new SetEnrollStepsEventArgs();
            setEnrollStepsEventArgs.StepCount = stepCount;
            if (SetEnrollStepsEventHandler != null)
            {
                SetEnrollStepsEventHandler(null, setEnrollStepsEventArgs);
            }
        }

        /// <summary>
        /// Reports the scan state of one enroll step, identified by stepNumber.
        /// </summary>
        internal void SendEnrollResult(ScanState scanState, int stepNumber)
        {
            var sendEnrollResultEventArgs = new SendEnrollResultEventArgs();
            sendEnrollResultEventArgs.ScanState = scanState;
            sendEnrollResultEventArgs.StepNumber = stepNumber;
            if (SendEnrollResultEventHandler != null)
            {
                SendEnrollResultEventHandler(null, sendEnrollResultEventArgs);
            }
        }

        /// <summary>
        /// Four bytes, as used by Format and FormatID.
        /// </summary>
        protected string MakeLittleEndian(string s)
        {
            return MakeLittleEndian(s, 4);
        }

        /// <summary>
        /// Left-pads with zeros to length*2 hex digits, then copies two-character pairs from the
        /// end backwards, which reverses byte order: "1a2b" with length 4 becomes "00001a2b", then
        /// "2b1a0000".
        /// </summary>
        internal static string MakeLittleEndian(string s, int length)
        {
            s = s.PadLeft(length * 2, '0');
            var result = string.Empty;

            for (var i = s.Length - 1; i > 0; i = i - 2)
            {
                result += s.Substring(i - 1, 2);
            }

            return result;
        }

        /// <summary>
        /// Hex digits in four little-endian bytes: 300 gives "12c", then "2c010000".
        /// </summary>
        protected string Format(int input)
        {
            var result = Convert.ToString(input, 16);
            result = MakeLittleEndian(result);
            return result;
        }

        /// <summary>
        /// One byte: 5 gives "05" and 255 gives "ff".
        /// </summary>
        protected string FormatFlag(int input)
        {
            var result = Convert.ToString(input, 16);
            result = MakeLittleEndian(result, 1);
            return result;
        }

        /// <summary>
        /// Uses decimal digits, not hex, so 1234 becomes "00001234", then "34120000"; each pair of
        /// decimal digits fills one byte. Virtual, so a derived sensor can encode IDs another way.
        /// </summary>
        protected virtual string FormatID(int input)
        {
            var result = input.ToString();
            result = MakeLittleEndian(result);
            return result;
        }


        /// <summary>
        /// Sets the inherited _operationCanceled flag; the connection is cancelled as well only
        /// while _isInSendCommandAndGetResultWithUserInputTimeout is true.
        /// </summary>
        public override void CancelOperation()
        {
            _operationCanceled = true;
            if (_isInSendCommandAndGetResultWithUserInputTimeout)
            {
                _connection.CancelOperation();
            }
        }
        
        /// <summary>
        /// Empty means the derived class reports zero enrolled templates. Any exception from that
        /// call reaches the caller.
        /// </summary>
        public override bool IsEmpty()
        {
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }

        /// <summary>
        /// Same decoding, with the detected format discarded.
        /// </summary>
        public static Bitmap ConvertToBitmap(byte[] image)
        {
            ImageFormat imageFormat;
            return ConvertToBitmap(image, out imageFormat);
        }

        /// <summary>
        /// Header integers at offsets 3, 7, 11, 15, 19, 23 and 27 are each read through
        /// SensorRecord.ReverseBytesOrderAndConvertToHexString and parsed as hex. Width, height,
        /// scan type and data size are kept; the rest are parsed but not kept.
        /// </summary>
        public static Bitmap ConvertToBitmap(byte[] image, out ImageFormat imageFormat)
        {
            Bitmap result = null;
            imageFormat = ImageFormat.Binary;

            try
            {
                var w = Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 3), 16);
                var h = Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 7), 16);
                Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 11), 16);
                Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 15), 16);
                var scanType = Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 19), 16);
                var dataSize = Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 23), 16);
                Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(image, 27), 16);

                // The out format is set before any drawing, so it holds the header's scan type
                // even if drawing later fails. A scan type other than 0, 1 or 2 leaves a blank w×h
                // bitmap.
                imageFormat = (ImageFormat)scanType;
                result = new Bitmap(w, h);
                var k = 0;
                switch (scanType)
                {
                    // One grey byte per pixel, row by row: pixel (j, i) comes from byte 28 + i*w +
                    // j.
                    case 0:
                        for (var i = 0; i < h; i++)
                        {
                            for (var j = 0; j < w; j++)
                            {
                                result.SetPixel(j, i, Color.FromArgb(image[i * w + j + 28], image[i * w + j + 28],
                                    image[i * w + j + 28]));
                            }
                        }

                        break;
                    // One bit per pixel, least significant bit first, where a set bit is white
                    // (255) and a clear bit black. dataSize is used as the pixel count, so
                    // dataSize/8 bytes are unpacked; byte 0x05 gives white, black, white, then
                    // five black pixels.
                    case 1:
                        var bi = new byte[dataSize];
                        k = 0;
                        for (var x = 0; x < dataSize / 8; x++)
                        {
                            var b = image[x + 28];
                            for (var bitCounter = 0; bitCounter < 8; bitCounter++)
                            {
                                bi[k] = ((((b >> bitCounter) & 0x01) == 1) ? (byte)255 : (byte)0);
                                k++;
                            }
                        }

                        // The unpacked values are laid out row by row, which needs dataSize of at
                        // least w*h. Otherwise reading past bi's end throws, and the catch returns
                        // the part already drawn.
                        k = 0;
                        for (var i = 0; i < h; i++)
                        {
                            for (var j = 0; j < w; j++)
                            {
                                result.SetPixel(j, i, Color.FromArgb(bi[k], bi[k], bi[k]));
                                k++;
                            }
                        }

                        break;

                    // Two pixels per byte, high nibble first, each kept in the top four bits so
                    // values run 0–240: byte 0xA3 gives 160, then 48.
                    case 2:
                        k = 28;
                        for (var y = 0; y < h; y++)
                        {
                            var counter = 0;
                            for (var x = 0; x < w / 2; x++)
                            {
                                var zarib = (byte)(image[k] & 0xF0);
                                result.SetPixel(counter, y, Color.FromArgb(zarib, zarib, zarib));
                                zarib = (byte)(image[k] & 0x0F);
                                zarib = (byte)(zarib << 4);
                                result.SetPixel(counter + 1, y, Color.FromArgb(zarib, zarib, zarib));
                                counter += 2;
                                k++;
                            }
                        }

                        break;
                }

                return result;
            }
            catch (Exception exception)
            {
                if (result != null)
                {
                    return result;
                }

                throw new InvalidSensorImageException("Error in ConvertToBitmap", exception);
            }
        }

        /// <summary>
        /// Bytes are copied unchanged into a 32-bit RGB bitmap whose rows are width*4 bytes, so the
        /// input must already be in that pixel order. numberOfChannels only sets the byte count
        /// copied, and imageBytes must hold at least width*height*numberOfChannels bytes.
        /// </summary>
        public static Bitmap ConvertToBitmap(byte[] imageBytes, int imageWidth, int imageHeight, int numberOfChannels)
        {
            var result = new Bitmap(imageWidth, imageHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            var bitmapData = result.LockBits(new Rectangle(0, 0, result.Width, result.Height),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);

            var pointerScan0 = bitmapData.Scan0;

            System.Runtime.InteropServices.Marshal.Copy(imageBytes, 0, pointerScan0,
                imageWidth * imageHeight * numberOfChannels);

            // The copied pixels take effect in the bitmap once the bits are unlocked.
            result.UnlockBits(bitmapData);

            return result;
        }
    }

    /// <summary>
    /// Carries the value passed to Sensor.SendNotification.
    /// </summary>
    public class SendNotificationEventHandlerEventArgs : EventArgs
    {
        public SensorNotification SensorNotification { get; set; }

        public SendNotificationEventHandlerEventArgs()
        {
        }
    }

    /// <summary>
    /// Carries the step count passed to Sensor.SetEnrollSteps.
    /// </summary>
    public class SetEnrollStepsEventArgs : EventArgs
    {
        public int StepCount { get; set; }

        public SetEnrollStepsEventArgs()
        {
        }
    }

    /// <summary>
    /// Carries the scan state and step number passed to Sensor.SendEnrollResult.
    /// </summary>
    public class SendEnrollResultEventArgs : EventArgs
    {
        public ScanState ScanState { get; set; }

        public int StepNumber { get; set; }

        public SendEnrollResultEventArgs()
        {
        }
    }
}
