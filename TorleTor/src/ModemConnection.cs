using System;
using System.Linq;
using TorleTor;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace TorleTor
{
  /// <summary>
  /// This class has implemented features to connect to a COM Port PC modem and dial the calls
  /// </summary>
  /// <example>
  /// ModemConnection modemConnection = new ModemConnection(1, 19200, System.IO.Ports.Parity.None, 3000, 1000);
  /// modemConnection.TelephoneNumber = "76";
  /// modemConnection.Connect();
  /// </example>
  public class ModemConnection : SerialConnection
  {
    private string _telephoneNumber;
    /// <summary>
    /// Gets or sets the telephone number for dialing with modem.
    /// </summary>
    /// <value>
    /// The telephone number.
    /// </value>
    /// <example>TelephoneNumber = "76";</example>
    public string TelephoneNumber
    {
      get
      {
        return _telephoneNumber;
      }
      set
      {
        _telephoneNumber = value;
      }
    }
    /// <summary>
    /// Gets or sets a value indicating whether this instance modem will use pulse dial or not.
    /// </summary>
    /// <value>
    ///   <c>true</c> if [is pulse dialing]; otherwise, <c>false</c>.
    /// </value>
    /// <example>IsPulseDialing = false;</example>
    public bool IsPulseDialing { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether [with old initialize method].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [with old initialize method]; otherwise, <c>false</c>.
    /// </value>
    /// <example>WithOldInitialize= false;</example>
    public bool WithOldInitialize { get; set; }
    /// <summary>
    /// Initializes a new instance of the <see cref="ModemConnection"/> class.
    /// </summary>
    /// <param name="portNumber">The port number.(Begin from 1)</param>
    /// <example>ModemConnection modemConnection = new ModemConnection(1, 19200, System.IO.Ports.Parity.None, 3000, 1000);</example>
    /// <seealso cref="TorleTor.SerialConnection" />
    public ModemConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut)
      : base(portNumber, baudRate, parity, readTimeOut, writeTimeOut)
    {
      // The newer dial sequence is the default.
      WithOldInitialize = false;
      Logger.Log(TraceEventType.Verbose, "Create Modem Connention With This Properties: " + Environment.NewLine + "Port Name: " + portNumber + Environment.NewLine + "BaudRate: " + baudRate +
        Environment.NewLine + "Parity: " + parity + Environment.NewLine + "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine);
    }
    /// <summary>
    /// Connect this instance to Modem.
    /// </summary>
    public override void Connect()
    {
      if (!base.Connected)
        base.Connect();
      if (!Initialized)
        Initialize();
    }
    /// <summary>
    /// Disconnect from Modem.
    /// </summary>
    /// <param name="closeHdlcSession">if set to <c>true</c> Hdlc session will close.</param>
    public override void Disconnect(bool closeHdlcSession = true)
    {
      // The HDLC session is closed and the modem hung up while the port is still open; the base
      // disconnect runs last, even when the modem was never initialized.
      if (Initialized)
      {
        CheckHdlcProtocolAndCloseHdlcSession();
        FinalizeConnection();
      }
      base.Disconnect(closeHdlcSession);
    }
    /// <summary>
    /// Gets a value indicating whether this instance is connected.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
    /// </value>
    public override bool Connected
    {
      get
      {
        // Only an open port with a completed dial counts as connected, so Connect redials while
        // the port stays open.
        return base.Connected && Initialized;
      }
    }
    public override int RetryCount
    {
      get
      {
        // The modem link always reports 5 retries, whatever the base class uses.
        return 5;
      }
    }
    /// <summary>
    /// Check connection to modem and establish dialed connection in ModemConnectionType
    /// </summary>
    /// <example>bool result =  modemConnection.Initialize();</example>
    /// <returns>true if the initialization was successful</returns>
    public override bool Initialize()
    {
      //if modem already initialized
      if (Initialized)
        return true;

      // The older sequence makes a single AT read and uses one-second polling; it is chosen per
      // instance and is off by default.
      if (WithOldInitialize)
        return InitializeOld();

      //Give a chance to initialize serial port
      if (!base.Connected)
        base.Connect();

      // Initialized is set before any modem traffic so the Connected override and nested calls see
      // a live session; every failure path below sets it back to false before throwing.
      Initialized = true;
      // Command mode stays on for the whole dial sequence and is always cleared in the finally
      // block, even when a ModemException escapes.
      IsInModemCommandMode = true;
      //Check connection to modem
      try
      {
        ReadTimeout = 7000;
        bool sendCommandResult = SendCommandWithoutEncoding("AT\r");
        Logger.Log(TraceEventType.Verbose, "Initialize Modem SendCommandWithoutEncoding result**=" + sendCommandResult.ToString());
        String result = "";

        try
        {
          // The AT check makes at most 5 read attempts and gives up early once a full line has
          // arrived; DoEvents keeps the form responsive so a cancel flag can be raised between
          // reads.
          for (int i = 0; i < 5; i++)
          {
            System.Windows.Forms.Application.DoEvents();

            if (IsOperationCanceled)
              throw new OperationCanceledException();

            result = GetResultWithoutDecoding("OK");

            if (!string.IsNullOrEmpty(result) && result.IndexOf("\r\n") >= 0)
              break;
          }

          // An empty or partial reply without OK after all attempts is reported as a missing
          // modem.
          if (result.IndexOf("OK") < 0)
          {
            Initialized = false;
            throw new ModemException("Modem not found!");
          }
          Logger.Log(TraceEventType.Verbose, "result AT : " + result);
        }
        catch (OperationCanceledException)
        {
          Initialized = false;
          throw new ModemException("Canceled");
        }

        //Shall we dial the call

        String dialCommand;

        // The pulse form puts a "p" after ATDP before the number, while InitializeOld sends ATDP
        // directly followed by the number.
        if (IsPulseDialing)
          dialCommand = "ATDP p" + _telephoneNumber + "\r";
        else
          dialCommand = "ATDT " + _telephoneNumber + "\r";
        Logger.Log(TraceEventType.Verbose, "Command : " + dialCommand);
        SendCommandWithoutEncoding(dialCommand);

        // The one-second pause lets the modem echo the dial command, and clearing the input buffer
        // drops that echo so it is not read as the connection result.
        Thread.Sleep(1000);
        ClearInputBuffer(false);

        // The cancel flag is reset here, so a cancel raised during the AT check does not abort
        // dialling.
        IsOperationCanceled = false;
        result = string.Empty;
        int actualTimer = ReadTimeout;
        ReadTimeout = 7000;
        try
        {
          // 90000 / 7000 = 12 reads by integer division, so dialling waits about 84 s plus
          // whatever each read blocks; changing the 7000 above changes the number of passes, not
          // just the read length.
          int n = 90000 / ReadTimeout;
          for (int i = 0; i < n; i++)
          {
            Application.DoEvents();

            if (IsOperationCanceled)
            {
              // Sending a character while the modem is dialling makes it drop the call attempt.
              SendCommandWithoutEncoding("C");
              break;
            }

            result += GetResultWithoutDecoding("\n");
            // A completed line that is not CONNECT (NO DIALTONE, BUSY, NO CARRIER) ends the wait
            // early; one more read picks up the rest of the modem reply before the result is
            // checked. A CONNECT line ends the wait at once, without reading further.
            if (result.IndexOf("\r\n") >= 0 && result.Contains("CONNECT"))
              break;
            if (result.IndexOf("\r\n") >= 0 && (!result.Contains("CONNECT")))
            {
              Logger.Log(TraceEventType.Verbose, "result A : " + result);
              result += GetResultWithoutDecoding("\n");
              Logger.Log(TraceEventType.Verbose, "result B : " + result);
              Thread.Sleep(500);
              break;
            }
          }
          Logger.Log(TraceEventType.Verbose, "result C : " + result);
          // The caller's read timeout is restored on both the normal and the exception path.
          ReadTimeout = actualTimer;
        }
        catch (Exception ex)
        {
          ReadTimeout = actualTimer;
          Initialized = false;
          Logger.Log(TraceEventType.Verbose, "result D : " + result + " Exception : " + ex.Message);
        }

        //Check Connection Status
        if (IsOperationCanceled)
        {
          Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Canceled");
          Initialized = false;
          throw new ModemException("Operation Canceled ...");
        }

        // CONNECT is checked first; the failure keywords are matched by prefix ("NO D", "NO CA")
        // and in a fixed order, so a reply containing several of them is reported as the first one
        // that matches.
        if (result.IndexOf("CONNECT") > -1)
        {
          Logger.Log(TraceEventType.Verbose, "Successfully Initialize ModemConnection class :" + Environment.NewLine + result);
          Initialized = true;
          SetInitializedStateInActiveSerialPortsList(_serialPort.PortName, Initialized);
          return true;
        }
        else
        {
          if (result.IndexOf("NO D") > -1)
          {
            Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + result);
            Initialized = false;
            throw new ModemException("No Dial Tone");
          }
          if (result.IndexOf("NO CA") > -1)
          {
            Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + result);
            Initialized = false;
            throw new ModemException("No Carrier");
          }
          if (result.IndexOf("BUSY") > -1)
          {
            Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + result);
            Initialized = false;
            throw new ModemException("Line is busy");
          }
          Logger.Log(TraceEventType.Error, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + "Timeout");
          Initialized = false;
          // The timeout message reports the restored read timeout, not the 7000 ms used while
          // dialling.
          throw new ModemException(string.Format("Timeout!! --- ReadTimeout : {0} ", ReadTimeout));
        }
      }
      finally
      {
        IsInModemCommandMode = false;
      }
    }
    public bool InitializeOld()
    {
      //if modem already initialized
      if (Initialized)
        return true;
      //Give a chance to initialize serial port
      if (!base.Connected)
        base.Connect();
      Initialized = true;
      IsInModemCommandMode = true;
      //Check connection to modem
      try
      {
        SendCommandWithoutEncoding("AT\r");
        try
        {
          if (GetResultWithoutDecoding("OK").IndexOf("OK") < 0)
          {
            Initialized = false;
            throw new ModemException("Modem not found!");
          }
        }
        catch (OperationCanceledException)
        {
          Initialized = false;
          throw new ModemException("Canceled");
        }
        //Shall we dial the call
        SendCommandWithoutEncoding(IsPulseDialing
          ? "ATDP " + _telephoneNumber + '\r'
          : "ATDT " + _telephoneNumber + '\r');
        Thread.Sleep(1000);
        ClearInputBuffer(false);

        IsOperationCanceled = false;
        string result = string.Empty;
        int actualTimer = ReadTimeout;
        ReadTimeout = 1000;
        try
        {
          // 120000 / 1000 = 120 one-second reads, so this variant waits about two minutes and
          // stops at the first complete line, whatever it says.
          int n = 120000 / ReadTimeout;
          for (int i = 0; i < n; i++)
          {
            Application.DoEvents();

            if (IsOperationCanceled)
            {
              SendCommandWithoutEncoding("C");
              break;
            }

            result += GetResultWithoutDecoding("\n");
            if (result.IndexOf("\r\n") >= 0)
              break;
          }
          ReadTimeout = actualTimer;
        }
        catch
        {
          ReadTimeout = actualTimer;
          Initialized = false;
        }
        //Check Connection Status
        if (IsOperationCanceled)
        {
          Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Canceled");
          Initialized = false;
          throw new ModemException("Canceled");
        }

        if (result.IndexOf("CONNECT") > -1)
        {
          Logger.Log(TraceEventType.Verbose, "Successfully Initialize ModemConnection class :" + Environment.NewLine + result);
          SetInitializedStateInActiveSerialPortsList(_serialPort.PortName, Initialized);
          return true;
        }
        else
        {
          if (result.IndexOf("NO D") > -1)
          {
            Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + result);
            Initialized = false;
            throw new ModemException("No Dial Tone");
          }
          if (result.IndexOf("NO CA") > -1)
          {
            Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + result);
            Initialized = false;
            throw new ModemException("No Carrier");
          }
          if (result.IndexOf("BUSY") > -1)
          {
            Logger.Log(TraceEventType.Verbose, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + result);
            Initialized = false;
            throw new ModemException("Line is busy");
          }
          Logger.Log(TraceEventType.Error, "Initialize Modem Connection Faild in ModemConnection class:" + Environment.NewLine + "Timeout");
          Initialized = false;
          throw new ModemException("Timeout!!");
        }
      }
      finally
      {
        IsInModemCommandMode = false;
      }
    }
    /// <summary>
    /// Disconnect from Modem.
    /// </summary>
    /// <returns>true if the disconnection was successful</returns>
    /// <example>bool result = modemConnection.FinalizeConnection();</example>
    public override bool FinalizeConnection()
    {
      // Finalizing an already finalized modem is a no-op that reports success.
      if (!Initialized)   // Modem already finalized
        return true;
      if (!base.Connected)
        base.Connect();
      // About one second of silence before "+++" and a 500 ms pause after it follow the guard time
      // the Hayes escape sequence needs to return the modem to command mode.
      ResetAbortRead();
      Thread.Sleep(1000);
      IsInModemCommandMode = true;
      try
      {
        string command = "+++";
        SendCommandWithoutEncoding(command);
        Thread.Sleep(500);
        string result = GetResultWithoutDecoding("\n");
        // The hang-up command is sent only after the escape is acknowledged with OK; otherwise the
        // line is left up, Initialized stays true and false is returned.
        if (result.IndexOf("OK") > -1)
        {
          command = "ath0\r";
          SendCommandWithoutEncoding(command);
          Logger.Log(TraceEventType.Verbose, "Successfully finalize Modem Connection in ModemConnection class,FinalizeConnection method:" + Environment.NewLine + result);
          Initialized = false;
          SetInitializedStateInActiveSerialPortsList(_serialPort.PortName, Initialized);
          return true;
        }
        Logger.Log(TraceEventType.Verbose, "Finalize Modem Connection Faild in ModemConnection class,FinalizeConnection method:" + Environment.NewLine);
        return false;
      }
      finally
      {
        IsInModemCommandMode = false;
      }
    }
  }
}
