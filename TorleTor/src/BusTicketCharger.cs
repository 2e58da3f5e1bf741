/*
 * Talks to a ticket charger through one-letter commands: "A" asks whether records are waiting, "C"
 * fetches one, "I" advances past it and "E" reads the clock. Both constructors select the RS232
 * protocol with address 1; the port-number constructor builds a 19200-baud serial connection with
 * no parity. GetRecord calls IsEmpty itself and throws when nothing is waiting. GetDateTime reads
 * fixed-width fields and converts them through the Persian or Gregorian calendar depending on the
 * year.
 */
using System;
using System.Globalization;
using System.IO.Ports;

namespace TorleTor
{
    public class BusTicketCharger : Device
    {
        public BusTicketCharger(int portNumber)
        {
            SetConnection(ConnectionFactory.CreateSerialConnection(portNumber, 19200, Parity.None, 10000, 2000, 100));
            SetProtocol(ProtocolType.RS232, 1);
        }
        public BusTicketCharger(Connection connection)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.RS232, 1);
        }

        public override bool IsEmpty()
        {
            // With RS232 the reply must be exactly "1". Otherwise the flag is the fourth
            // character, and a shorter reply throws.
            string resultText = _connection.SendCommandAndGetResult("A");

            // RS232
            if (this.Protocol is RS232)
                return resultText == "1";

            // RS485
            return resultText[3] == '1';
        }

        public override Record GetRecord()
        {
            if (IsEmpty())
                throw new Exception("Clock is empty");

            string resultText = _connection.SendCommandAndGetResult("C");
            BusChargeRecord traficBusRecord;

            // Returns null when the reply cannot be parsed.
            return BusChargeRecord.TryParse(resultText, out traficBusRecord) ? traficBusRecord : null;
        }

        public override void NextRecord()
        {
            _connection.SendCommand("I");
            // The reply is read and discarded so it does not mix with the next command's reply.
            byte[] result; _connection.GetResult(out result); // Clear buffer
        }

        public override DateTime GetDateTime()
        {
            string resultText = _connection.SendCommandAndGetResult("E");

            // The fields sit at fixed offsets from index 3: four-digit year, month, day, one
            // weekday digit, hour and minute, ending at index 16.
            if (resultText.Length < 16)
            {
                throw new Exception("Invalid DateTime result");
            }

            int year = Convert.ToInt16(resultText.Substring(3, 4));
            int month = Convert.ToInt16(resultText.Substring(7, 2));
            int day = Convert.ToInt16(resultText.Substring(9, 2));
            int weekDay = Convert.ToInt16(resultText.Substring(11, 1));
            int hour = Convert.ToInt16(resultText.Substring(12, 2));
            int minute = Convert.ToInt16(resultText.Substring(14, 2));

            // Persian
            DateTime dateTime;
            // Years 71–1499 are treated as Persian, and those below 1300 get 1300 added. For
            // example, "0098" becomes 1398. Other years are treated as Gregorian.
            if (year < 1500 && year > 70)
            {
                if (year < 1300)
                {
                    year += 1300;
                }
                dateTime = new PersianCalendar().ToDateTime(year, month, day, hour, minute, 0, 0);
            }
            else
            {
                dateTime = new DateTime(year, month, day, hour, minute, 0);
            }

            return dateTime;
        }
    }
}
