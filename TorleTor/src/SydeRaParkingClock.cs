using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// _packet carries partial serial text between DataReceived events.
    /// </summary>
    public class SydeRaParkingClock : Clock
    {
        private string _packet;
        public delegate void CardHitEventHandler(object sender, CardHitedEventArgs e);
        public event CardHitEventHandler CardHited;

        public SydeRaParkingClock(Connection connection)
        {
            SetConnection(connection);
            Logger.Log(TraceEventType.Verbose,
                       "Create clock instance with this properties in Clock class constructor: " + Environment.NewLine);
        }

        /// <summary>
        /// Clock Constructor
        /// </summary>
        /// <param name="connection">Device Connection</param>
        /// <param name="protocol">Communication Protocol</param>
        /// <param name="sourceAddress">Communication Source Address</param>
        /// <param name="destAddress">Communication Destination Address</param>
        /// <param name="encryptionMode">Communication Encryption Mode</param>
        public SydeRaParkingClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
            this.SetConnection(connection);
            this.SetProtocol(protocol, sourceAddress, destAddress, encryptionMode);
            Logger.Log(TraceEventType.Verbose,
                       "Create clock by sensor instance with this properties in Clock class constructor: ");

        }

        /// <summary>
        ///   Raised when data is received in data line
        /// </summary>
        /// <param name = "sender"></param>
        /// <param name = "serialDataReceivedEventArgs">arguments</param>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            try
            {
                SydeRaRecord sydeRaRecord;
                var indata = ((SerialPort)sender).ReadExisting();

                // For example, a stored "AB" plus incoming "CD\rEF" finds '\r' at index 4:
                // "ABCD\r" is parsed and "EF" is kept. Only the first '\r' is handled per event,
                // so later packets wait for the next event.
                var dataPacket = _packet + indata;

                int indexOfEndCharecter = dataPacket.IndexOf('\r');

                if (indexOfEndCharecter == -1)
                {
                    _packet = dataPacket;

                    return;
                }

                _packet = dataPacket.Substring(0, indexOfEndCharecter + 1);

                // The parse result is ignored; a failed parse leaves sydeRaRecord null, which
                // suppresses the event below.
                SydeRaRecord.TryParseCardPacket(_packet, out sydeRaRecord);
                _packet = string.Empty;

                if (indexOfEndCharecter + 1 < dataPacket.Length)
                {
                    _packet = dataPacket.Substring(indexOfEndCharecter + 1,
                                                   dataPacket.Length - indexOfEndCharecter - 1);
                }

                if (CardHited != null && sydeRaRecord != null)
                {
                    var cardHitedArgs = new CardHitedEventArgs(sydeRaRecord);
                    CardHited(this, cardHitedArgs);
                }
            }
            catch (Exception ex)
            {
                // Logged only: an exception would escape into the serial port's event thread.
                Logger.Log(TraceEventType.Error, ex.ToString());
            }
        }     
        /// <summary>
        /// محاسبه مبلغ ترافیک و شارژ کردن کارت
        /// </summary>
        /// <param name="riyalAmount">مبلغ شارژ</param>
        /// <param name="rec">شی رکورد</param>
        /// <returns></returns>
        public SydeRaComamndResult SetCreditDecrement(ulong riyalAmount, out SydeRaRecord rec)
        {
            rec = null;
            try
            {
                var serialConnection = _connection as SerialConnection;
                if (serialConnection != null)
                {
                    // Detached so that OnDataReceived cannot consume the command's reply.
                    serialConnection.DataReceived -= OnDataReceived;
                }

                // The amount is zero-padded to seven digits. For example, 5000 gives
                // "ADEC=0005000\r"; larger amounts print more digits.
                var command = string.Format("ADEC={0:D7}\r", riyalAmount);

                string response;
                try
                {
                    _connection.SendCommand(command);
                    
                    if (_connection.WaitBeforeRead > 0)
                    {
                        Thread.Sleep(_connection.WaitBeforeRead);
                    }

                    response = _connection.GetResult("\r");
                }
                catch (HardwareSessionClosedException ex)
                {
                    Logger.Log(TraceEventType.Error, ex.ToString());
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.ToString());
                    throw;
                }
                finally
                {
                    // Runs even after a failure: stale partial data and the input buffer are
                    // cleared before the handler is reattached.
                    if (serialConnection != null)
                    {
                        _packet = string.Empty;
                        serialConnection.ClearInputBuffer(false);
                        serialConnection.DataReceived += OnDataReceived;
                    }
                }

                // The message is the text between the first three and the last two characters,
                // compared without regard to case or surrounding spaces.
                if (response.Length > 3)
                {
                    string responseMessage = response.Substring(3, response.Length - 5);

                    switch (responseMessage.Trim().ToUpper())
                    {
                        case "LOW CREDIT":
                            return SydeRaComamndResult.LowCredit;
                        case "AUTH FAIL":
                            return SydeRaComamndResult.AuthunticationFail;
                        case "NO TAGS":
                            return SydeRaComamndResult.NoTag;
                        case "TASFIYE":
                            return SydeRaComamndResult.TasfiyeError;
                        case "PRICE ERROR":
                            return SydeRaComamndResult.PriceError;
                    }
                }

                try
                {
                    // GetDirectoryName on the CodeBase URI yields a path starting with "file:\",
                    // which Substring(6) removes. Each reply not matching a listed error is
                    // appended as one line, and any failure to write the file is ignored.
                    string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                    if (appFolder != null)
                    using (var sw = new StreamWriter(appFolder.Substring(6) + "\\Transaction.txt", true))
                    {
                        sw.WriteLine(response);
                    }
                }
                catch { }
                // Any reply that neither matched an error message nor parsed is reported as
                // TimeOut.
                return SydeRaRecord.TryParseDecPacket(response, out rec)
                           ? SydeRaComamndResult.SuccessfulCommand
                           : SydeRaComamndResult.TimeOut;

            }
            catch (Exception ex)
            {
                // Exceptions from the send and read above are logged there and again here before
                // being rethrown.
                Logger.Log(TraceEventType.Error, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// This method connects to the device.
        /// Each device has certain methods to connect to the physical device.
        /// </summary>
        public override void Connect()
        {
            // Opens the connection before subscribing, so packets arrive only after the port is
            // open; connections that are not serial never raise CardHited.
            _connection.Connect();
            var serialConnection = _connection as SerialConnection;
            if (serialConnection != null)
            {
                serialConnection.DataReceived += OnDataReceived;
            }
        }

        /// <summary>
        /// This method disconnects from the device.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            var serialConnection = _connection as SerialConnection;
            if (serialConnection != null)
            {
                serialConnection.DataReceived -= OnDataReceived;
            }
        }
    }
}
