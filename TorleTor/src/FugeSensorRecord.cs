/*
 * Checks a binary sensor packet against an additive checksum and an "lbc" header, and copies a
 * record's fields into a SensorRecord with quality 0.
 */
using System;

namespace TorleTor
{
    public class FugeSensorRecord : Record
    {
        public byte Command { get; set; }
        public int Size { get; set; }
        public int Param { get; set; }

        /// <summary>
        /// Adds the bytes between the first and the last and compares the low 8 bits with the last
        /// byte; for {x, 1, 2, 3} the sum 1 + 2 is 3, which matches. A null array gives false.
        /// </summary>
        public static bool CrcCheck(byte[] cmd)
        {
            if (cmd == null)
            {
                return false;
            }

            int sum = 0;
            for (int i = 1; i < cmd.Length - 1; i++)
            {
                sum += cmd[i];
            }

            return (byte)(sum & 0xFF) == cmd[cmd.Length - 1];
        }

        /// <exception cref="InvalidCheckSumException">
        ///     Bad checksum in data.
        /// </exception>
        /// <exception cref="InvalidRecordException">
        ///     Bad header in data.
        /// </exception>
        public static FugeSensorRecord Parse(byte[] result)
        {
            // The checksum is checked before the header, so a packet failing both gives
            // InvalidCheckSumException.
            if (!CrcCheck(result))
            {
                throw new InvalidCheckSumException("Check Sum Erorr!");
            }

            if (result[0] != 'l' || result[1] != 'b' || result[2] != 'c')
            {
                throw new InvalidRecordException("header error");
            } 

            return new FugeSensorRecord();
        }

        public SensorRecord ConvertToSensorRecord()
        {
            return new SensorRecord
            {
                ID = ID,
                Command = Command,
                Size = Size,
                Param = Param,
                Quality = 0,
                DateTime = DateTime
            };
        } 
    }
}
