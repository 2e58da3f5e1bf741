using System;
using System.IO.Ports;

namespace TorleTor
{
    /// <summary>
    /// Builds serial or TCP/IP connections with default timeouts and clones existing ones.
    /// </summary>
    public class NewConnectionFactory
    {
        /// <summary>
        /// This method creates a serial connection for devices include RS232, RS485, USB
        /// </summary>
        /// <param name="portNumber">Port number(com port) for serial port</param>
        /// <param name="baudRate">Baudrate</param>
        /// <param name="parity">Parity</param>
        /// <returns>A base connection</returns>
        public static NewConnection CreateSerialConnection(int portNumber, int baudRate, Parity parity)
        {
            // The defaults are a 10000 ms read timeout, a 2000 ms write timeout and no wait before
            // reads.
            return CreateSerialConnection(portNumber, baudRate, parity, 10000, 2000, 0);
        }
        /// <summary>
        /// This method creates a serial connection for devices include RS232, RS485, USB
        /// </summary>
        /// <param name="portNumber">Port number(com port) for serial port</param>
        /// <param name="baudRate">Baudrate</param>
        /// <param name="parity">Parity</param>
        /// <param name="readTimeOut">Read Operation TimeOut</param>
        /// <param name="writeTimeOut">Write Operation TimeOut</param>
        /// <param name="waitBeforeRead">Wait before read from device. this is useful for old and slow hardware</param>
        /// <returns>A base connection</returns>
        public static NewConnection CreateSerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut, int waitBeforeRead)
        {
            var connection = new NewSerialConnection2(portNumber, baudRate, parity, readTimeOut, writeTimeOut);
            connection.WaitBeforeRead = waitBeforeRead;
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead);
            return connection;
        }

        /// <summary>
        /// This method creates a tcpip connection for devices include ethernet, modem, etc.
        /// </summary>
        /// <param name="ip">Ip address for the device</param>
        /// <param name="port">Port for connection to the device</param>
        /// <returns>A base connection</returns>
        public static NewConnection CreateTCPIPConnection(string ip, int port)
        {
            // The defaults are no wait before reads, a 10000 ms read timeout and a 2000 ms write
            // timeout.
            return CreateTCPIPConnection(ip, port,0, 10000, 2000);
        }
        /// <summary>
        /// This method creates a tcpip connection for devices include ethernet, modem, etc.
        /// </summary>
        /// <param name="ip">Ip address for the device</param>
        /// <param name="port">Port for connection to the device</param>
        /// <param name="waitBeforeRead">Wait before read from device. this is useful for old and slow hardware</param>
        /// <param name="readTimeOut">Read Operation TimeOut</param>
        /// <param name="writeTimeOut">Write Operation TimeOut</param>
        /// <returns>A base connection</returns>
        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut)
        {
            // The default is an unprotected connection with empty login and password and the Tibbo
            // network module type.
            return CreateTCPIPConnection(ip, port, waitBeforeRead, readTimeOut, writeTimeOut, false, string.Empty, string.Empty, NetworkModuleType.Tibbo);
        }

        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
        {
            // Same defaults as above, plus an explicit timeout for incomplete reads.
            return CreateTCPIPConnection(ip, port, waitBeforeRead, readTimeOut, writeTimeOut, readInCompleteTimeout, false, string.Empty, string.Empty, NetworkModuleType.Tibbo);
        }

        /// <summary>
        /// This method creates a tcpip connection for devices include ethernet, modem, etc.
        /// </summary>
        /// <param name="ip">Ip address for the device</param>
        /// <param name="port">Port for connection to the device</param>
        /// <param name="waitBeforeRead">Wait before read from device. this is useful for old and slow hardware</param>
        /// <param name="readTimeOut">Read Operation TimeOut</param>
        /// <param name="writeTimeOut">Write Operation TimeOut</param>
        /// <param name="isProtected">specifies connection is protected by user name or not</param>
        /// <param name="login">login for access to the device</param>
        /// <param name="password">password for access to the device</param>
        /// <returns>A base connection</returns>
        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            // The wait before reads is set after construction, so the constructor runs with its
            // own default for it.
            var connection = new NewTcpipConnection(ip, port, readTimeOut, writeTimeOut);
            connection.WaitBeforeRead = waitBeforeRead;                        
            connection.IsProtected = isProtected;
            connection.Login = login;
            connection.Password = password;
            connection.NetworkModuleType = moduleType;
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + System.Environment.NewLine + "IP set to: " + ip + System.Environment.NewLine + "Port Read set to: " + port);
            return connection;
        }

        /// <summary>
        /// Same as the overload above, except that ReadInCompleteTimeOut is also set.
        /// </summary>
        public static NewConnection CreateTCPIPConnection(string ip, int port, int waitBeforeRead, int readTimeOut, int writeTimeOut, int readInCompleteTimeout, bool isProtected, string login, string password, NetworkModuleType moduleType)
        {
            var connection = new NewTcpipConnection(ip, port, readTimeOut, writeTimeOut);
            connection.WaitBeforeRead = waitBeforeRead;
            connection.ReadInCompleteTimeOut = readInCompleteTimeout;
            connection.IsProtected = isProtected;
            connection.Login = login;
            connection.Password = password;
            connection.NetworkModuleType = moduleType;
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "WaitBeforRead set to: " + waitBeforeRead + System.Environment.NewLine + "IP set to: " + ip + System.Environment.NewLine + "Port Read set to: " + port);
            return connection;
        }


        /// <summary>
        /// This method creates an exact clone for input connection
        /// </summary>
        /// <param name="connection">Input connection</param>
        /// <returns>Clone of the input connection</returns>
        public static NewConnection CreateConnection(NewConnection connection)
        {
            if (connection is NewSerialConnection2)
            {
                var item = (NewSerialConnection2)(connection);
                return CreateSerialConnection(item.PortNumber, item.BaudRate, item.Parity,
                    item.ReadTimeout, item.WriteTimeout, item.WaitBeforeRead);
            }
            if (connection is NewTcpipConnection)
            {
                var item = (NewTcpipConnection)(connection);
                // The new connection is built through the overload with readInCompleteTimeout,
                // so ReadInCompleteTimeOut is copied from the input connection.
                return CreateTCPIPConnection(item.IP, item.Port, item.WaitBeforeRead,
                    item.ReadTimeout, item.WriteTimeout, item.ReadInCompleteTimeOut, item.IsProtected, item.Login, item.Password, item.NetworkModuleType);
            }
         
            
            return null;
        }
    }
}
