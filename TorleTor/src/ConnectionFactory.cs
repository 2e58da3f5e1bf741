/*
 * Builds serial, modem and TCP/IP connections with default timings, and builds a new connection of
 * the same kind from an existing one. Short overloads fill in defaults of 10000 ms read and 2000
 * ms write timeouts and forward to full overloads. The full overloads pass timeouts to the
 * constructor, then set the remaining properties and log some of them.
 */
using System;
using System.IO.Ports;
namespace TorleTor {
	public static class ConnectionFactory {
		/// <summary>
		/// Serial defaults: 10000 ms read timeout, 2000 ms write timeout and no wait before
		/// reading.
		/// </summary>
		public static Connection CreateSerialConnection(Int32 portNumber, Int32 baudRate, Parity parity) {
			return CreateSerialConnection(portNumber, baudRate, parity, 10000, 2000, 0);
		}
		public static Connection CreateSerialConnection(Int32 portNumber, Int32 baudRate, Parity parity, Int32 readTimeOut, Int32 writeTimeOut, Int32 waitBeforeRead) {
			var res = new SerialConnection(portNumber, baudRate, parity, readTimeOut, writeTimeOut) { WaitBeforeRead = waitBeforeRead };
			Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead);
			return res;
		}
		/// <summary>
		/// Modem defaults match serial except for a 50 ms wait before reading.
		/// </summary>
		public static Connection CreateModemConnection(Int32 portNumber, Int32 baudRate, Parity parity, string telephoneNumber, Boolean isPulseDialing) {
			return CreateModemConnection(portNumber, baudRate, parity, 10000, 2000, 50, telephoneNumber, isPulseDialing);
		}
		public static Connection CreateModemConnection(Int32 portNumber, Int32 baudRate, Parity parity, Int32 readTimeOut, Int32 writeTimeOut, Int32 waitBeforeRead, string telephoneNumber, Boolean isPulseDialing) {
			var res = new ModemConnection(portNumber, baudRate, parity, readTimeOut, writeTimeOut) { WaitBeforeRead = waitBeforeRead, TelephoneNumber = telephoneNumber, IsPulseDialing = isPulseDialing };
			Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + Environment.NewLine + "TelephoneNumber set to: " + telephoneNumber + Environment.NewLine + "IsPulseDialing Read set to: " + isPulseDialing);
			return res;
		}
		public static Connection CreateTCPIPConnection(string ip, Int32 port) {
			return CreateTCPIPConnection(ip, port, 0, 10000, 2000);
		}
		/// <summary>
		/// Not protected, with empty login and password and the default network module type.
		/// ReadInCompleteTimeOut keeps whatever value the constructor gives.
		/// </summary>
		public static Connection CreateTCPIPConnection(string ip, Int32 port, Int32 waitBeforeRead, Int32 readTimeOut, Int32 writeTimeOut) {
			return CreateTCPIPConnection(ip, port, waitBeforeRead, readTimeOut, writeTimeOut, false, string.Empty, string.Empty, NetworkModuleType.Tibbo);
		}

		/// <summary>
		/// Same as the short form, but ReadInCompleteTimeOut is set explicitly.
		/// </summary>
		public static Connection CreateTCPIPConnection(string ip, Int32 port, Int32 waitBeforeRead, Int32 readTimeOut, Int32 writeTimeOut, Int32 readInCompleteTimeout) {
			return CreateTCPIPConnection(ip, port, waitBeforeRead, readTimeOut, writeTimeOut,readInCompleteTimeout, false, string.Empty, string.Empty, NetworkModuleType.Tibbo);
		}

        public static Connection CreateTCPIPConnection(string ip, Int32 port, Int32 waitBeforeRead, Int32 readTimeOut, Int32 writeTimeOut, Int32 readInCompleteTimeout, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
			var res = new TCPIPConnection(ip, port, readTimeOut, writeTimeOut);
			res.WaitBeforeRead = waitBeforeRead;
			res.ReadInCompleteTimeOut = readInCompleteTimeout;
			res.IsProtected = isProtected;
			res.Login = login;
			res.Password = password;
			res.NetworkModuleType = moduleType;
			// The log line records only the wait, address and port, not the credentials.
			Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + Environment.NewLine + "IP set to: " + ip + Environment.NewLine + "Port Read set to: " + port);
			return res;
		}

        /// <summary>
        /// Full form without ReadInCompleteTimeOut. CreateConnection uses this one, so copies keep
        /// the constructor's incomplete-read timeout.
        /// </summary>
        public static Connection CreateTCPIPConnection(string ip, Int32 port, Int32 waitBeforeRead, Int32 readTimeOut, Int32 writeTimeOut, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            var res = new TCPIPConnection(ip, port, readTimeOut, writeTimeOut);
			res.WaitBeforeRead = waitBeforeRead;
			res.IsProtected = isProtected;
			res.Login = login;
			res.Password = password;
			res.NetworkModuleType = moduleType;
			Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + Environment.NewLine + "IP set to: " + ip + Environment.NewLine + "Port Read set to: " + port);
			return res;
		}
		/// <summary>
		/// Only the listed settings are carried over, so ReadInCompleteTimeOut, Owner, RetryCount
		/// and session state are not copied.
		/// </summary>
		public static Connection CreateConnection(Connection connection) {
			// The modem check comes first, so an object that passes both the modem and serial
			// checks is rebuilt as a modem with its telephone settings.
			if (connection is ModemConnection) {
				var res = (ModemConnection)connection;
				return CreateModemConnection(res.PortNumber, res.BaudRate, res.Parity, res.ReadTimeout, res.WriteTimeout, res.WaitBeforeRead, res.TelephoneNumber, res.IsPulseDialing);
			}
			if (connection is SerialConnection) {
				var res = (SerialConnection)connection;
				return CreateSerialConnection(res.PortNumber, res.BaudRate, res.Parity, res.ReadTimeout, res.WriteTimeout, res.WaitBeforeRead);
			}
			if (connection is TCPIPConnection) {
				var res = (TCPIPConnection)connection;
				return CreateTCPIPConnection(res.IP, res.Port, res.WaitBeforeRead, res.ReadTimeout,  res.WriteTimeout, res.IsProtected, res.Login, res.Password, res.NetworkModuleType);
			}
			// A null connection or any other connection type gives null.
			return null;
		}
	}
}
