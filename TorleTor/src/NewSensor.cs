/*
 * Declares the operations a fingerprint sensor reached over a NewConnection can be asked for, as
 * virtual members that callers reach through this base type and that each sensor class fills in
 * for itself. The sensor's kind, version and free-scan flag are plain settable properties, with no
 * check or device traffic behind them. Three protected helpers turn an int into hexadecimal text
 * and pass it to Sensor.MakeLittleEndian with a second argument of 4 or 1. No operation here calls
 * another, so a subclass must override every one it supports, each overload included.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TorleTor
{
    /// <summary>
    /// Base for the sensors reached over a NewConnection; each member here throws until a subclass
    /// overrides it.
    /// </summary>
    public abstract class NewSensor : NewHardware
    {
        /// <summary>
        /// Only stored here; no member of this class reads it or sends it to the device.
        /// </summary>
        public SensorType SensorType { get; set; }

        public string SensorVersion { get; set; }

        /// <summary>
        /// Kept apart from GetFreeScanState and SetFreeScanState: this class does not update the
        /// flag when those run, so a subclass that keeps them in step must set it itself.
        /// </summary>
        public bool IsFreeScan { get; set; }

        public virtual event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Non-virtual and used by Format, so every value formatted through Format reaches
        /// Sensor.MakeLittleEndian with the same second argument 4.
        /// </summary>
        protected string MakeLittleEndian(string s)
        {
            return Sensor.MakeLittleEndian(s, 4);
        }

        protected string Format(int input)
        {
            // Convert.ToString(input, 16) gives lowercase hex without leading zeros, e.g. 300
            // becomes "12c" and 4096 becomes "1000"; a negative input gives its 32-bit
            // two's-complement text, e.g. -1 becomes "ffffffff", before MakeLittleEndian sees it.
            return MakeLittleEndian(Convert.ToString(input, 16));
        }

        protected string FormatFlag(int input)
        {
            // The same hex text as Format, but handed over with 1 instead of 4 as the second
            // argument, e.g. FormatFlag(10) passes "a" and 1.
            return Sensor.MakeLittleEndian(Convert.ToString(input, 16), 1);
        }

        /// <summary>
        /// A caller gets NotImplementedException, not a false, null or failed SensorRecord, from
        /// any operation the runtime sensor class leaves out, so generic code has to catch it
        /// rather than test a return value.
        /// </summary>
        public virtual void ApplySettings()
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord CancelCommand()
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord DeleteAllTemplates()
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord DeleteAllUsers()
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord DeleteByID(int id)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord DeleteByScan()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The two DeleteTemplate overloads are separate slots: overriding the one that takes an
        /// index leaves the one that takes template bytes throwing.
        /// </summary>
        public virtual SensorRecord DeleteTemplate(int id, int index)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord DeleteTemplate(int id, byte[] template)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord DisableSensor()
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord EnableSensor()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The Bitmap overload does not forward to the byte[] overload below, so each needs its own
        /// override.
        /// </summary>
        public virtual SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Separate from EnrollByTemplate, with the same parameter order; implementing one does not
        /// supply the other.
        /// </summary>
        public virtual SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            throw new NotImplementedException();
        }

        public virtual int FindBaudRate()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Protected, so only subclasses call it; unlike Format, which a subclass can use as it
        /// stands, it has no base body to fall back on.
        /// </summary>
        protected virtual string FormatID(int input)
        {
            throw new NotImplementedException();
        }

        public virtual int GetAvailableFingerprintTemplatesCount()
        {
            throw new NotImplementedException();
        }

        public virtual DateTime GetDateTime()
        {
            throw new NotImplementedException();
        }

        public virtual EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            throw new NotImplementedException();
        }

        public virtual SensorEnrollMode GetEnrollMode()
        {
            throw new NotImplementedException();
        }

        public virtual int GetEnrolledFingerprintTemplatesCount()
        {
            throw new NotImplementedException();
        }

        public virtual FastMode GetFastMode()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This overload takes a Windows Forms ProgressBar; the parameterless one below does not
        /// call it with null, so both need overriding.
        /// </summary>
        public virtual byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public virtual byte[] GetFingerPrintImage()
        {
            throw new NotImplementedException();
        }

        public virtual FreeScanDelayMode GetFreeScanDelayMode()
        {
            throw new NotImplementedException();
        }

        public virtual bool GetFreeScanState()
        {
            throw new NotImplementedException();
        }

        public virtual ImageFormat GetImageFormat()
        {
            throw new NotImplementedException();
        }

        public virtual LighteningCondition GetLighteningCondition()
        {
            throw new NotImplementedException();
        }

        public virtual MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            throw new NotImplementedException();
        }

        public virtual RotateImageMode GetRotateImageMode()
        {
            throw new NotImplementedException();
        }

        public virtual byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public virtual List<SensorUserZk> GetUserIDList()
        {
            throw new NotImplementedException();
        }

        public virtual List<SensorUserZk> GetUserIDList(ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Four GetUserTemplate overloads, each throwing on its own: a subclass that implements
        /// only the one with maxPacketSize and progressBar still throws for the shorter forms
        /// unless it overrides them too, for instance to forward.
        /// </summary>
        public virtual byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public virtual byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            throw new NotImplementedException();
        }

        public virtual byte[] GetUserTemplate(int id, int templateIndex)
        {
            throw new NotImplementedException();
        }

        public virtual byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// As with GetUserTemplate, the plain and ProgressBar forms are independent slots.
        /// </summary>
        public virtual List<byte[]> GetUserTemplates(int id)
        {
            throw new NotImplementedException();
        }

        public virtual List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public virtual int GetUserTemplatesCount(int id)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord Identify()
        {
            throw new NotImplementedException();
        }

        public virtual bool IsBusy()
        {
            throw new NotImplementedException();
        }

        public virtual void Prepare()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Because this throws, the call never returns normally, so the caller never sees result
        /// assigned.
        /// </summary>
        public virtual SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Protected: only subclasses call it, and here it yields the exception instead of a value.
        /// </summary>
        protected virtual int ReadParameter(int id)
        {
            throw new NotImplementedException();
        }

        public virtual void Restart()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a ScanState, where the setters below return bool.
        /// </summary>
        public virtual ScanState SaveSystemParameters()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One method with an optional ProgressBar covers both uses, where GetFingerPrintImage has
        /// two overloads.
        /// </summary>
        public virtual byte[] ScanImage(ProgressBar progressBar = null)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetBaudRate(int baudRate)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetDateTime(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetFastMode(FastMode fastMode)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetFreeScanState(bool enable)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetImageFormat(ImageFormat format)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetLighteningCondition(LighteningCondition lightMode)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Three rotation setters coexist, by RotateImageMode, by on or off and by degrees; none
        /// calls another here.
        /// </summary>
        public virtual bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetRotateImageState(bool rotateImage)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetRotation(int degree)
        {
            throw new NotImplementedException();
        }

        public virtual bool SetUserInputTimeout(int timeOut)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Verify checks against one stored ID, VerifybyTemplate against the given template bytes;
        /// each is overridden on its own.
        /// </summary>
        public virtual SensorRecord Verify(int id)
        {
            throw new NotImplementedException();
        }

        public virtual SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            throw new NotImplementedException();
        }
    }
}
