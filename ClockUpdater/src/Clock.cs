/*
 * Puts four kinds of time clock behind one facade. The constructor creates a single driver chosen
 * by ClockType over a shared TCP connection, and each public method switches on that type to call
 * the matching driver. Update does the firmware upgrade. Face ZK devices are flashed from an
 * embedded image. Face122 devices get their dependencies extracted, their user templates backed
 * up, and an external upgrade tool run; red boards are then reconnected and their templates
 * restored. Elite and Shine program a file chosen through Utils. Update's finally block
 * disconnects the Face drivers whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorleTor;
using ClockUpdater.Models;
using ClockUpdater.Utills;

namespace ClockUpdater
{
    public class Clock
    {
        /// <summary>
        /// The one connection, handed to whichever driver the constructor creates. Only the driver
        /// field matching _clockType is ever set; the others stay null.
        /// </summary>
        private TCPIPConnection _connection;
        private StFaceZ _clockFaceZk;
        private StESeye _clock122;
        private StEliteClock _clockElite;
        private TorleTor.Clock _clockShine;
        private ClockType _clockType;
        private string _password;
        /// <summary>
        /// Face122 serials at or above this value are treated as blue-board hardware in Update.
        /// </summary>
        private const long BlueBoardBasedSerial = 2308000000;

        private const string BlueBoardFirmwareName_10Digit = "m61b_multi_lang_std_10Digit.bin";
        private const string BlueBoardFirmwareName_8Digit = "m61b_multi_lang_std_8Digit.bin";
        private const string RedBoardFirmwareName = "m61_face300_multi_lang_std.bin";
        /// <summary>
        /// Set by BackupDeviceTemplates for red boards; it names the file the templates were
        /// serialized to.
        /// </summary>
        private string _currentTemplateFileName;
        /// <summary>
        /// Set during backup for blue boards when any user id has more than eight digits. When
        /// true, Update uses the 10-digit firmware.
        /// </summary>
        private bool _is10DigitBlueBoard;

        /// <summary>
        /// Embedded files written side by side into one temp folder, so the upgrade executable and
        /// its DLLs and firmware images sit together. Each key is the file name on disk.
        /// </summary>
        private Dictionary<string, byte[]> _dependenciesFiles = new Dictionary<string, byte[]> {
            {"InitSet_M61_fwupgrade.exe", Properties.Resources.InitSet_M61_fwupgrade},
            {"mfc120u.dll", Properties.Resources.mfc120u},
            {"m61_face300_multi_lang_std.bin", Properties.Resources.m61_face300_multi_lang_std},
            {"m61b_multi_lang_std_10Digit.bin", Properties.Resources.m61b_multi_lang_std_10Digit},
            {"m61b_multi_lang_std_8Digit.bin", Properties.Resources.m61b_multi_lang_std_8Digit},
            {"mfc140u.dll", Properties.Resources.mfc140u},
            {"msvcp120.dll", Properties.Resources.msvcp120},
            {"msvcp140.dll", Properties.Resources.msvcp140},
            {"msvcr120.dll", Properties.Resources.msvcr120},
            {"SBPCCOMM.dll", Properties.Resources.SBPCCOMM},
            {"SBPCCOMM.lib", Properties.Resources.SBPCCOMM1},
            {"vcruntime140.dll", Properties.Resources.vcruntime140}
        };


        /// <summary>
        /// Builds the connection from the trimmed IP and creates only the driver for clockType. An
        /// unknown type leaves every driver null, so later switches fall to their default branch.
        /// The password is used only by Elite and deviceId only by Face122.
        /// </summary>
        public Clock(string ip, int port, ClockType clockType, int deviceId = 1, string password = "")
        {
            _connection = new TCPIPConnection(ip.Trim(), port, 10000, 5000);
            _clockType = clockType;
            switch (_clockType)
            {
                case ClockType.FaceZk:
                    _clockFaceZk = new StFaceZ(_connection);
                    break;
                case ClockType.Face122:
                    _clock122 = new StESeye(_connection, deviceId);
                    break;
                case ClockType.Elite:
                    _clockElite = new StEliteClock(_connection, ProtocolType.Hdlc, 1, ProtocolType.SilkId, password);
                    break;
                case ClockType.Shine:
                    _clockShine = new TorleTor.Clock(_connection, ProtocolType.Hdlc, 1, ProtocolType.Suprema);
                    break;
            }
        }

        /// <summary>
        /// Returns false for an unknown type or on any exception instead of throwing.
        /// </summary>
        public bool Connect()
        {
            try
            {
                switch (_clockType)
                {
                    case ClockType.FaceZk:
                        return _clockFaceZk.TestConnection(true);
                    case ClockType.Face122:
                        // Disconnecting first means the test runs on a new session even if one was
                        // already open.
                        _clock122.Disconnect();
                        return _clock122.TestConnection(true);
                    case ClockType.Elite:
                        // Elite calls SetStz before testing, and passes false to TestConnection
                        // where the other drivers pass true.
                        _clockElite.SetStz();
                        return _clockElite.TestConnection(false);
                    case ClockType.Shine:
                        return _clockShine.TestConnection(true);
                    default:
                        return false;

                }
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for an unknown type or on any driver error.
        /// </summary>
        public string GetSerial()
        {
            try
            {
                switch (_clockType)
                {
                    case ClockType.FaceZk:
                        return _clockFaceZk.GetSerial();
                    case ClockType.Face122:
                        return (_clock122.GetSerial());
                    case ClockType.Elite:
                        return _clockElite.GetSerial();
                    case ClockType.Shine:
                        return _clockShine.GetSerial();
                    default:
                        return null;

                }
            }
            catch (Exception exc)
            {
                return null;
            }
        }

        /// <summary>
        /// Errors are swallowed, so this can be called during cleanup without throwing.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                switch (_clockType)
                {
                    case ClockType.FaceZk:
                        _clockFaceZk.Disconnect();
                        break;
                    case ClockType.Face122:
                        _clock122.Disconnect();
                        break;
                    case ClockType.Elite:
                        _clockElite.Disconnect();
                        break;
                    case ClockType.Shine:
                        _clockShine.Disconnect();
                        break;
                }
            }
            catch (Exception exc)
            {

            }
        }

        public string GetFirmwareVersion()
        {
            try
            {
                switch (_clockType)
                {
                    case ClockType.FaceZk:
                        return (_clockFaceZk.GetFirmwareVersion());
                    case ClockType.Face122:
                        return (_clock122.GetFirmwareVersion());
                    case ClockType.Elite:
                        // For Elite the result is "version;serial": a version "V2" and serial
                        // "123" yield "V2;123".
                        string verClockElite = _clockElite.GetFirmwareVersion();
                        verClockElite += ";" + _clockElite.GetSerial();
                        return verClockElite;
                    case ClockType.Shine:
                        string verClockShine = _clockShine.GetFirmwareVersion();
                        return verClockShine;
                    default:
                        return null;

                }
            }
            catch (Exception exc)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the firmware step reports success. error receives the exception
        /// message when one is thrown, and stays empty when false comes from a normal failure path.
        /// </summary>
        public bool Update(out string error)
        {
            error = "";
            try
            {
                switch (_clockType)
                {
                    case ClockType.FaceZk:
                        // A null path means the platform string matched none of the embedded
                        // images, so nothing is flashed.
                        var faceUpdatePath = GetFaceUpdatePath();
                        if (faceUpdatePath == null)
                            return false;
                        var faceUpdateResult = _clockFaceZk.UpdateFirmware(faceUpdatePath);
                        // The device is restarted only after a successful flash.
                        if (faceUpdateResult)
                            _clockFaceZk.RestartDevice();
                        return faceUpdateResult;
                    case ClockType.Face122:
                        var clockSerial = _clock122.GetSerial();
                        // The board counts as blue when the serial reaches the base constant or
                        // falls in the exception range. long.Parse throws on a non-numeric serial,
                        // and the outer catch turns that into false with the message.
                        var isBlueBoard = long.Parse(clockSerial) >= BlueBoardBasedSerial || IsExceptionBlueBoardBySerial(long.Parse(clockSerial));

                        // Red boards that hold records get their attendance logs dumped to a text
                        // file before the upgrade.
                        if (!isBlueBoard && !_clock122.IsEmpty())
                            DumpDeviceRecords();

                        var tempPath = Path.GetTempPath() + "Dorvinex";
                        if (!Directory.Exists(tempPath))
                            Directory.CreateDirectory(tempPath);
                        // The result of ExtractDependencies is not checked; if the executable is
                        // missing, process start throws and the outer catch handles it.
                        ExtractDependencies(tempPath);
                        // Blue boards start with the 8-digit image; the backup step below may
                        // switch them to 10-digit.
                        var firmwareName = isBlueBoard ? BlueBoardFirmwareName_8Digit : RedBoardFirmwareName;

                        var exeName = _dependenciesFiles.FirstOrDefault(n => n.Key.Equals("InitSet_M61_fwupgrade.exe")).Key;
                        var exePath = Path.Combine(tempPath, exeName);
                        var firmwarePath = Path.Combine(tempPath, firmwareName);

                        // This must run before the firmware choice is final, because it sets
                        // _is10DigitBlueBoard. For red boards it also writes the template file
                        // that the restore reads back. It throws if the operator declines on an
                        // empty device, which ends Update with false.
                        BackupDeviceTemplates(isBlueBoard, tempPath);

                        if (isBlueBoard && _is10DigitBlueBoard)
                        {
                            firmwareName = BlueBoardFirmwareName_10Digit;
                        }

                        // Each argument is quoted, and quotes are stripped from the IP so it
                        // cannot break that quoting. The firmware is passed by file name only, not
                        // by full path.
                        var arguments = $"\"{_clock122.IpAddress.Trim().Replace("\"", string.Empty)}\" \"{firmwareName}\" \"{_clock122.DeviceId}\" \"{_clock122.NetPort}\"";

                        var process = new Process
                        {
                            StartInfo =
                            {
                                FileName = exePath,
                                Arguments = arguments,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                            }
                        };
                        // Standard output is read to the end before waiting for exit. Success is
                        // judged only from the text the tool prints, not from its exit code.
                        process.Start();
                        var output = process.StandardOutput.ReadToEnd();
                        var errors = process.StandardError.ReadToEnd();
                        process.WaitForExit();

                        if (!string.IsNullOrEmpty(output) && output.Contains("Operation Completed!"))
                        {
                            if (!isBlueBoard)
                            {
                                // Red boards restart after flashing. The loop tries Connect,
                                // sleeps 2 s, and repeats until connected or 150 attempts, about
                                // 300 s in all; a connect exception just leads to the next
                                // attempt.
                                _clock122.Disconnect();
                                // wait for restarting clock                        
                                var reconnectAttempts = 0;
                                do
                                {
                                    try
                                    {
                                        _clock122.Connect();
                                    }
                                    catch (Exception e)
                                    {

                                    }
                                    // Sleep 2 Second 
                                    Thread.Sleep(2000);
                                } while (!_clock122.Connected && ++reconnectAttempts < 150);
                                if (!_clock122.Connected)
                                    throw new Exception("Clock did not reconnect after the firmware update");
                                // The templates saved before the upgrade are written back once the
                                // clock answers again.
                                RestoreTemplateFromFileToDevice();
                                return true;
                            }
                            else
                            {
                                // Blue boards return without reconnecting or restoring templates.
                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    case ClockType.Elite:
                    case ClockType.Shine:

                        // Elite picks its file by the device serial, while Shine uses the fixed
                        // key "shin".
                        var file = "";
                        if (_clockType == ClockType.Elite)
                        {
                            file = Utils.GetEliteFile(_clockElite.GetSerial());
                        }
                        else
                        {
                            file = Utils.GetEliteFile("shin");
                        }
                        // The progress percent from ProgramDevice is discarded; only the boolean
                        // is returned.
                        int percent;
                        bool result;
                        if (_clockType == ClockType.Elite)
                            result = _clockElite.ProgramDevice(file, out percent);
                        else
                            result = _clockShine.ProgramDevice(file, out percent);

                        return result;
                    default:
                        return false;
                }
            }
            catch (Exception exc)
            {
                error = exc.Message;
                return false;
            }
            finally
            {
                // The Face drivers are disconnected here on every path, success included. Elite
                // and Shine connections are left as they are.
                _clockFaceZk?.Disconnect();
                _clock122?.Disconnect();
            }
        }

        /// <summary>
        /// Reads the Face122 user list. An empty list needs the operator to click Yes to continue;
        /// No throws AbandonedMutexException, which is rethrown unchanged so its cancel message
        /// reaches Update. Every other error is logged and replaced by a generic backup exception.
        /// </summary>
        private void BackupDeviceTemplates(bool isBlueBoard, string tempPath)
        {
            try
            {
                // A null driver or a null list counts as a backup failure.
                var templateList = _clock122?.GetUserList();
                if (templateList == null) throw new Exception();

                if (templateList.Count == 0)
                {
                    if (MessageBox.Show(@" دستگاه فاقد کاربر می باشد. در صورت تایید کلیه اطلاعات الگو ها پاک خواهد شد. آیا مایل به ادامه عملیات می باشید ؟ ", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                        DialogResult.Yes)
                    {
                        Utils.Log("کاربر با وجود هشدار خالی بودن کاربران دستگاه روی گزینه ادامه عملیات کلیک کرده");
                    }
                    else
                    {
                        throw new AbandonedMutexException("عملیات توسط کاربر پایان یافت");
                    }
                }

                if (isBlueBoard)
                {
                    // Any user id longer than eight characters marks the board as 10-digit. For
                    // example, id 123456789 has nine digits and sets the flag to true.
                    _is10DigitBlueBoard = templateList?.Where(n => n?.Id.ToString().Length > 8)?.Count() > 0;
                }
                else
                {
                    //دریافت نام فایل الگو و ذخیره الگو ها
                    _currentTemplateFileName = GetTemplateFileName();
                    SeriliazeListTempalte(templateList, _currentTemplateFileName, tempPath);
                }

            }
            catch (AbandonedMutexException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                Utils.Log("خطا در عملیات پشتیبان گیری از دستگاه");
                throw new Exception("خطا در عملیات پشتیبان گیری از دستگاه");
            }

        }
        private string GetTemplateFileName()
        {
            var now = DateTime.Now;
            return "Tmp" + _clock122.IpAddress.Replace('.', '_') + "_" + now.Year.ToString("0000") +
                        now.Month.ToString("00") + now.Day.ToString("00") + "_" +
                        now.Hour.ToString("00") + now.Minute.ToString("00") + now.Second.ToString("00") +
                        ".bin";
        }

        /// <summary>
        /// Writes the whole list with BinaryFormatter into tempPath. Any failure is logged and
        /// rethrown as a generic save error.
        /// </summary>
        private void SeriliazeListTempalte(List<StFaceFingerUserInfo> templateList, string currentTemplateFileName, string tempPath)
        {
            var serelizeFilePath = Path.Combine(tempPath, currentTemplateFileName);
            try
            {
                if (File.Exists(currentTemplateFileName))
                    File.Delete(currentTemplateFileName);
                using (FileStream fs = new FileStream(serelizeFilePath, FileMode.Create, FileAccess.Write))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(fs, templateList);
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                Utils.Log(": خطا در ذخیره الگوهای دستگاه" + e.Message);
                throw new Exception(" خطا در ذخیره الگوهای دستگاه");
            }
        }

        /// <summary>
        /// Writes each embedded file into tempPath unless a file of that name already exists, so
        /// files from earlier runs are reused rather than overwritten. On error it shows a message
        /// box and returns false.
        /// </summary>
        private bool ExtractDependencies(string tempPath)
        {
            try
            {

                var dependenciesPath = string.Empty;
                foreach (var item in _dependenciesFiles)
                {
                    var name = item.Key;
                    var value = item.Value;

                    dependenciesPath = Path.Combine(tempPath, item.Key);

                    if (!File.Exists(dependenciesPath))
                    {
                        File.WriteAllBytes(dependenciesPath, item.Value);
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(@"Error: " + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes every record of a Face122 device to a tab-separated UTF-8 file in Records under
        /// the startup folder, named after the IP and the current time. It returns false when there
        /// are no records and throws a generic error on failure.
        /// </summary>
        private bool DumpDeviceRecords()
        {
            try
            {
                // Invariant culture keeps the formatted numbers and dates independent of the
                // machine locale. The setting remains on the current thread after the method
                // returns.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                var recordList = _clock122.GetAllRecord();
                if (recordList != null && recordList.Count > 0)
                {
                    string fileName = _clock122.IpAddress.Replace(".", "_") + "_" +
                        DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                    string folderPath = Path.Combine(Application.StartupPath, "Records");
                    string filePath = Path.Combine(folderPath, fileName);

                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);

                    var sb = new StringBuilder();
                    sb.AppendLine("No\tTMNo\tEnNo\tName\tGMNo\tMode\tIn/Out\tAntipass\tProxyWork\tDateTime");

                    int index = 1;
                    foreach (var item in recordList)
                    {
                        // Only EnNo and DateTime come from the record. The other columns are
                        // fixed: terminal and group number 1, an empty name, constant mode and
                        // in/out texts, and zero for antipass and proxy.
                        var record = new
                        {
                            ID = index++,
                            TMNo = 1,
                            EnNo = item.ID,
                            Name = string.Empty,
                            GMNo = 1,
                            Mode = "اثرانگشت",
                            InOut = "عادی",
                            Antipass = 0,
                            ProxyWork = 0,
                            DateTime = item.DateTime.ToString("yyyy-MM-dd HH:mm:ss")
                        };

                        if (int.TryParse(record.ID.ToString(), out _))
                        {
                            sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}",
                                                record.ID,
                                                record.TMNo,
                                                record.EnNo,
                                                record.Name,
                                                record.GMNo,
                                                record.Mode,
                                                record.InOut,
                                                record.Antipass,
                                                record.ProxyWork,
                                                record.DateTime));
                        }
                    }
                    File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                    return true;
                }
            }
            catch (Exception e)
            {
                Utils.Log(": خطا در تهیه فایل دامپ" + e.Message);
                throw new Exception("  خطا در تهیه فایل دامپ");
            }
            return false;
        }

        /// <summary>
        /// This inclusive serial range also counts as blue board, even though it lies below the
        /// base serial.
        /// </summary>
        private bool IsExceptionBlueBoardBySerial(long serial)
        {
            return (serial >= 2209240920 && serial <= 2209241020);
        }

        /// <summary>
        /// Picks the embedded image whose name appears in the platform string, checking ZLM60, then
        /// ZMM220, then ZMM720. It writes that image over mtdblock.tgz in the temp folder and
        /// returns the path. If nothing matches, it writes nothing and returns null.
        /// </summary>
        private string GetFaceUpdatePath()
        {
            var platform = _clockFaceZk.GetPlatform();
            byte[] updateContent = null;
            if (platform.Contains("ZLM60"))
            {
                updateContent = Properties.Resources.ZLM60;
            }

            else if (platform.Contains("ZMM220"))
            {
                updateContent = Properties.Resources.ZMM220;
            }
            else if (platform.Contains("ZMM720"))
            {
                updateContent = Properties.Resources.ZMM720;
            }

            if (updateContent == null)
                return null;

            File.WriteAllBytes(Path.GetTempPath() + "mtdblock.tgz", updateContent);
            return Path.GetTempPath() + "mtdblock.tgz";
        }

        /// <summary>
        /// Meaningful only for FaceZk; for other types _clockFaceZk stays null.
        /// </summary>
        public string GetPlatform()
        {
            return _clockFaceZk.GetPlatform();
        }

        /// <summary>
        /// Any exception counts as a failed login.
        /// </summary>
        public bool CheckElitePass(string pass)
        {
            try
            {
                return _clockElite.StzLogin(pass);
            }
            catch (Exception exc)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the template backup and writes each user to the Face122 device while the device is
        /// disabled, logging how many users were found and how many were sent successfully.
        /// </summary>
        public void RestoreTemplateFromFileToDevice()
        {
            int restoreCount = 0;
            int finalCount = 0;

            // A fresh name carries the current second, so it matches the backup only if both were
            // made in the same second. Otherwise the fallback picks the newest Tmp file for this
            // IP by last write time.
            var serelizeFileName = GetTemplateFileName();
            var tempPath = Path.GetTempPath() + "Dorvinex";

            try
            {
                string fileToRestore = Path.Combine(tempPath, serelizeFileName);

                if (!File.Exists(fileToRestore))
                {
                    var dir = new DirectoryInfo(tempPath);
                    // If no backup exists the path is empty, FileStream throws, and the catch
                    // reports a generic restore error.
                    fileToRestore = dir.GetFiles("Tmp" + _clock122.IpAddress.Replace(".", "_") + "_*.bin")
                        .OrderByDescending(n => n.LastWriteTime)
                        .FirstOrDefault()?.FullName ?? string.Empty;
                }



                using (Stream openFileStream = new FileStream(fileToRestore, FileMode.Open, FileAccess.Read))
                {
                    var bf = new BinaryFormatter();
                    // The binder accepts only the types TemplateListBinder allows and throws on
                    // anything else.
                    bf.Binder = new TemplateListBinder();
                    var templateList = (List<StFaceFingerUserInfo>)bf.Deserialize(openFileStream);
                    if (templateList != null && templateList.Count > 0)
                    {
                        restoreCount = templateList.Count;
                        Utils.Log(string.Format("تعداد پرسنل یافت شده در الگوهای پشتیبان گرفته شده : {0}", restoreCount));
                        Thread.Sleep(2 * 1000);
                        Utils.Log(@"در حال ارسال الگوهای به دستگاه ، منتظر باشید");
                        Thread.Sleep(2 * 1000);

                        bool hasFailure = false; // 🚩 یل فلگ برای ثبت حداقل یک شکست

                        // The device is disabled during the uploads, and the finally block
                        // re-enables it even when restoring fails.
                        _clock122.ChangeDeviceAbility(false);
                        foreach (var stFaceFingerUserInfo in templateList)
                        {
                            try
                            {
                                var result = false;
                                // Each upload runs on a task that is awaited at once, so users are
                                // still sent one at a time. A false result or an exception marks a
                                // failure without stopping the remaining users.
                                var newTask = new Task(() => { result = _clock122.SetUserInfo(stFaceFingerUserInfo); });
                                newTask.Start();
                                newTask.Wait();

                                if (!result)
                                {
                                    hasFailure = true;
                                }
                                else
                                {
                                    finalCount += 1;
                                }
                            }
                            catch
                            {
                                hasFailure = true;
                            }
                        }
                        Utils.Log(string.Format("تعداد پرسنل ثبت شده موفق : {0}", finalCount));
                        if (hasFailure)
                        {
                            Utils.Log(@" ،انتقال بطور کامل انجام نشد");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log("خطا در بارگذاری الگو :" + e.Message);
                throw new Exception("خطا در بارگذاری الگو :");
            }
            finally
            {
                _clock122.ChangeDeviceAbility(true);
            }
        }

        /// <summary>
        /// Unlike the other methods, this lets driver exceptions propagate. An unknown type yields
        /// false.
        /// </summary>
        public bool IsEmpty()
        {
            var empty = false;
            switch (_clockType)
            {
                case ClockType.FaceZk:
                    empty = _clockFaceZk.IsEmpty();
                    break;
                case ClockType.Face122:
                    empty = _clock122.IsEmpty();
                    break;
                case ClockType.Elite:
                    empty = _clockElite.IsEmpty();
                    break;
                case ClockType.Shine:
                    empty = _clockShine.IsEmpty();
                    break;
            }

            return empty;
        }

        /// <summary>
        /// Resolves each serialized type name and throws SerializationException when the type
        /// cannot be found or is not allowed.
        /// </summary>
        private sealed class TemplateListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Unexpected type in template file: " + typeName);
                return type;
            }

            /// <summary>
            /// Allowed types are: any type from the StFaceFingerUserInfo assembly; arrays,
            /// List&lt;&gt; and Nullable&lt;&gt; whose element types are allowed; primitives,
            /// enums, string, DateTime and decimal. For example, List&lt;StFaceFingerUserInfo&gt;
            /// passes through the List&lt;&gt; branch and then the assembly check.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.Assembly == typeof(StFaceFingerUserInfo).Assembly)
                    return true;
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                {
                    var definition = type.GetGenericTypeDefinition();
                    return (definition == typeof(List<>) || definition == typeof(Nullable<>))
                           && type.GetGenericArguments().All(IsAllowed);
                }
                return type.IsPrimitive || type.IsEnum || type == typeof(string) ||
                       type == typeof(DateTime) || type == typeof(decimal);
            }
        }
    }
}
