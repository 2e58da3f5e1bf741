/*
 * Shifts clock punch records forward by one day, or back again, in several time-attendance
 * databases, and reads the clock and record lists that the forward and backward runs work on.
 * Clock lists come from SQL Server queries, or from a registry value for the MySQL-backed
 * software. Forward runs come in three forms: text dump lines, a date window per clock IP, or rows
 * the user ticked. Each forward run builds one SQL batch, appends it to UpdateRecords.txt,
 * executes it, then appends restore-point lines to a per-software text file. The matching Restore
 * method reads that file, builds the reverse batch, executes it and deletes the file. Every method
 * uses the static connection string and database name that the last constructor call stored.
 */
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace ClockUpdater
{
    /// <summary>
    /// Holds no per-instance state: both fields are static, so constructing any instance replaces
    /// the connection settings seen by every other instance.
    /// </summary>
    public class DataAccess : IDisposable
    {
        /// <summary>
        /// Supplies DbName, which the Winkart batches join with "_1403" or "_1404" to form
        /// three-part names such as Db_1404..IOInfo. Only the SQL Server constructor path sets it.
        /// </summary>
        private static ConnectionProperties _connectionProperties;
        /// <summary>
        /// Used with SqlConnection or MySqlConnection depending on the method, so it must hold the
        /// kind of string the called method expects.
        /// </summary>
        public static string _connectionString;

        /// <summary>
        /// Leaves the static connection settings as an earlier constructor call stored them.
        /// </summary>
        public DataAccess() { }

        /// <summary>
        /// Builds the connection string, using mySql to pick MySQL over SQL Server.
        /// </summary>
        public DataAccess(ConnectionProperties connectionProperties, bool mySql = false)
        {
            // This branch ignores connectionProperties and uses a fixed local connection string.
            // It returns before _connectionProperties is assigned, so DbName keeps whatever an
            // earlier SQL Server construction stored.
            if (mySql)
            {
                _connectionString = "Server=localhost;Database=tasdb;Uid=MySQL_Wintas;Password=YOUR_PASSWORD;";
                return;
            }
            // A non-empty ConnectionString wins outright. Otherwise one is assembled from the
            // server, database, user and password fields, for example "Server=S;Database=D;User
            // Id=U;Password=P;".
            _connectionString = string.IsNullOrEmpty(connectionProperties.ConnectionString) ?
                  $"Server={connectionProperties.ServerName};Database={connectionProperties.DbName};User Id={connectionProperties.Username};Password={connectionProperties.Password};" :
                 connectionProperties.ConnectionString;
            _connectionProperties = connectionProperties;
        }

        /// <summary>
        /// Releases nothing, because the methods create their own connections.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Opens a SqlConnection, so it only reports on SQL Server connection strings. Any
        /// exception from Open, such as a bad server or bad credentials, becomes false rather than
        /// propagating.
        /// </summary>
        public bool TestConnection()
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns one table with the columns name, ip, port, active, type, DeviceId and password.
        /// These columns match whether the rows come from the registry or from a SQL Server query.
        /// The SQL aliases in GetClockListQuery keep the shape identical.
        /// </summary>
        public DataTable GetClockList(Software software)
        {
            DataSet ds = new DataSet();
            // Wintas clocks are read from the registry, not from a database, so no connection is
            // opened on this path.
            if (software == Software.Wintas)
            {
                GetWintasClockList(ds);
                return ds.Tables[0];
            }

            using (var connection = new SqlConnection(_connectionString))
            {
                SqlCommand command = connection.CreateCommand();
                command.CommandText = GetClockListQuery(software);
                try
                {
                    connection.Open();
                    // The adapter fills table 0 with the single result set of the query chosen for
                    // the software.
                    new SqlDataAdapter(command).Fill(ds);
                    return ds.Tables[0];
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Parses the registry value into clock rows. The key is opened under HKEY_CURRENT_USER, so
        /// the result depends on the Windows user running the program.
        /// </summary>
        private void GetWintasClockList(DataSet ds)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DorviNex\WinTas\TasMain");

            // Columns are added in the same order as the values passed to Rows.Add below, which
            // fills them by position.
            ds.Tables.Add("table");
            ds.Tables[0].Columns.Add(new DataColumn("name"));
            ds.Tables[0].Columns.Add(new DataColumn("ip"));
            ds.Tables[0].Columns.Add(new DataColumn("port"));
            ds.Tables[0].Columns.Add(new DataColumn("active"));
            ds.Tables[0].Columns.Add(new DataColumn("type"));
            ds.Tables[0].Columns.Add(new DataColumn("DeviceId"));
            ds.Tables[0].Columns.Add(new DataColumn("password"));

            // When the key is missing, the empty but fully shaped table is returned, so callers
            // still find every column.
            if (key != null)
            {
                // GetValue returns null when the value is absent, and ToString on that throws;
                // only the key's presence is checked.
                string connectionProperties = key.GetValue("ConnectionProperties").ToString();
                key.Close();

                // Entries are separated by '-'. The loop below starts at 1 and stops before the
                // last element, so the text before the first '-' and after the last '-' is never
                // parsed as a clock.
                var connections = connectionProperties.Split('-');

                // With "x-A-B-y", Split gives four parts and i takes the values 1 and 2, so only A
                // and B are parsed.
                for (int i = 1; i < connections.Length - 1; i++)
                {
                    // Each entry is comma-separated. Fields 0, 2 and 3 become name, ip and port,
                    // field 6 carries the type after a ';', and field 7 is the password. An entry
                    // with fewer than eight fields throws IndexOutOfRangeException.
                    var connectionDetails = connections[i].Split(',');

                    // Takes the text after the first ';' in field 6. For "x;STShine" this is
                    // "STShine".
                    var softWareType = connectionDetails[6].Split(';')[1];
                    var password = connectionDetails[7];

                    // Entries whose type is not one of the three recognised codes are skipped
                    // entirely.
                    if (!(
                        softWareType == "STFace120" ||
                        softWareType == "STFace122" ||
                        softWareType == "STShine"
                    )) continue;

                    // Active is always true and DeviceId always 1 for registry clocks. For the
                    // third type, the display type depends on the password: empty gives "shine",
                    // anything else gives "elite".
                    ds.Tables[0].Rows.Add(
                        connectionDetails[0],
                        connectionDetails[2],
                        connectionDetails[3],
                        true,
                        softWareType == "STFace120" ? "face120/160/190" :
                        softWareType == "STFace122" ? "face122" :
                        softWareType == "STShine" ? ( string.IsNullOrEmpty(password) ? "shine" : "elite") : "",
                        1 , password
                        );
                }
            }

        }

        /// <summary>
        /// Returns the SELECT for the software, aliased to the column set that GetWintasClockList
        /// builds. For ClockTools, UnKnown and any other value, the query stays empty.
        /// </summary>
        private string GetClockListQuery(Software software)
        {
            string query = "";
            switch (software)
            {
                case Software.Winkart:
                    // Keeps Coms rows with clockType 2 or 3, or ISRS_232 = 2. For the last case,
                    // the type is derived from whether DevicePassword is null. isActive is
                    // rendered as the strings 'true' or 'false' to match the registry path.
                    query = @"select name , comno ip , port , (case isActive when 1 then 'true' else 'false' end) as active , 
                             (case  when clockType = 2  then 'face130/160/190' when clockType = 3 then 'face122' when 
                             ISRS_232 = 2 then case when DevicePassword is null then 'shine' else 'elite' end end) as type , 1 as DeviceId  , DevicePassword password
                             from coms where (clockType in (2,3) or (ISRS_232 = 2 ))";
                    break;
                case Software.Restuarant:
                    // Every matching DfnComs row is reported with the same fixed type, and with an
                    // empty password.
                    query = @"select name , comIp ip , port , (case isActive when 1 then 'true' else 'false' end) as active ,  'face130/160/190' as type , 1 as DeviceId , '' password  from DfnComs where deviceType = 2";
                    break;
                case Software.DumpService:
                    // Joins each Hardware row to its Connection and drops connections with an
                    // empty, all-zero or loopback address. HardwareType 3 and 9 map to fixed
                    // types. Type 0 is kept only with ProtocolType 6, and its password decides
                    // between shine and elite.
                    query = @"SELECT        Hardware.HardwareName name , Connection.IPAddress ip , Connection.PortNumber port,  (case Hardware.isActive when 1 then 'true' else 'false' end) as active , 
                             (case when Hardware.HardwareType = 3 then 'face130/160/190' when Hardware.HardwareType = 9 then 'face122' when Hardware.HardwareType = 0 then 
                              case when Hardware.LoginPassword is null then 'shine' else 'elite' end  end) as type , Hardware.DeviceId , Hardware.LoginPassword password
                              FROM            Hardware INNER JOIN
                              Connection ON Hardware.HardwareId = Connection.HardwareId
                              WHERE        (Connection.IPAddress <> '') AND (Hardware.HardwareType in (3,9) or (Hardware.HardwareType = 0 and Hardware.ProtocolType = 6)) 
                              AND (Connection.IPAddress <> '0.0.0.0') AND (Connection.IPAddress <> '127.0.0.1')";
                    break;
                // No query exists for these values, so the empty string is returned.
                case Software.ClockTools:
                    break;
                case Software.UnKnown:
                    break;
                default:
                    break;
            }
            return query;
        }

        /// <summary>
        /// Builds the forward batch for one clock and runs it against the software's database. It
        /// returns an empty string on success or the exception message on failure. Restore-point
        /// lines are appended only after ExecuteNonQuery returns, so a failed batch leaves no
        /// restore points.
        /// </summary>
        internal string UpdateRecords(string startDate, string startTime, string endDate, string endTime, Software software, string ip, string fileLocation , string index)
        {
            List<string> restorePoint = new List<string>();
            // GetUpdateQuery runs outside the try below. A file read failure, or a dump line too
            // short for its Substring offsets, therefore throws to the caller instead of becoming
            // the returned message.
            string updateCommand = GetUpdateQuery(software, ip, startDate, startTime, endDate, endTime, fileLocation, out restorePoint , index);

            // The full batch is logged before it runs, so the log holds batches that later failed
            // as well.
            System.IO.File.AppendAllText("UpdateRecords.txt", 
                Environment.NewLine + DateTime.Now.ToString() + " : operation started " + Environment.NewLine
                + "clock " + ip  + Environment.NewLine 
                + "params : " + startDate + " " + startTime + " - " + endDate + " " + endTime + Environment.NewLine
                + "software : " + software.ToString() + Environment.NewLine
                +updateCommand
                );

            string message = "";
            try
            {
                // The Wintas batch targets MySQL tables; every other software's batch goes through
                // SqlClient.
                if (software == Software.Wintas)
                {
                    MySqlConnection conn = new MySqlConnection(_connectionString);
                    MySqlCommand cmd = new MySqlCommand(updateCommand, conn);
                    
                    conn.Open(); 
                    cmd.ExecuteNonQuery();

                    // Appends one "cardNo:<card>;<yyyyMMddHHmm>" line per shifted record, which
                    // RestoreWintasRecords reads back.
                    System.IO.File.AppendAllLines("WintasRestorePoint.dll", restorePoint);
                }
                else
                {
                    using (SqlConnection connection = new SqlConnection(_connectionString))
                    {
                        try
                        {
                            SqlCommand command = new SqlCommand(updateCommand, connection);
                            // Only the Restuarant batch refers to @-parameters. The Winkart batch
                            // embeds its values directly in the text.
                            if (software == Software.Restuarant)
                            {
                                command.Parameters.AddWithValue("@beginDateTime", startDate + " " + startTime);
                                command.Parameters.AddWithValue("@endDateTime", endDate + " " + endTime);
                                command.Parameters.AddWithValue("@ip", ip ?? "");
                                // An empty index becomes "0", so the id >= @index filter then
                                // admits every row.
                                command.Parameters.AddWithValue("@index", string.IsNullOrEmpty(index) ? "0" : index);
                            }
                            connection.Open();
                            // A timeout of zero lets a long batch run without the client aborting
                            // it.
                            command.CommandTimeout = 0;
                            command.ExecuteNonQuery();
                            // The file name comes from the enum name, for example
                            // WinkartRestorePoint.dll or RestuarantRestorePoint.dll, written in
                            // the working directory.
                            System.IO.File.AppendAllLines(software.ToString() + "RestorePoint.dll", restorePoint);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }catch(Exception ex)
            {
                // Any failure, including a RAISERROR re-thrown from the batch's CATCH block, is
                // reduced to its message text.
                message = ex.Message;
            }
            return message;
        }

        private string GetClockIps(CheckedListBox.CheckedItemCollection selectedItems)
        {
            if (selectedItems.Count == 0)
            {
                return null;
            }
            string ips = "";
            foreach (var item in selectedItems)
            {
                // An item with fewer than two '-' characters throws IndexOutOfRangeException.
                ips += "'" + item.ToString().Split('-')[2].Trim() + "',";
            }
            // Removes the trailing comma left by the loop.
            if (ips.Length > 0)
            {
                ips = ips.Remove(ips.Length - 1);
            }

            return ips;
        }

        /// <summary>
        /// Builds the forward batch text and fills restorePoint with one line per record it shifts.
        /// For Winkart and Wintas, it reads the clock's dump file in fileLocation. For Restuarant
        /// it builds a parameterised set-based update. The other software values return an empty
        /// string and an empty list.
        /// </summary>
        private string GetUpdateQuery(Software software, string clockIps, string startDate, string startTime, string endDate, string endTime , string fileLocation , out List<string> restorePoint , string index)
        {
            var updateStatement = "";
            restorePoint = new List<string>();
            switch (software)
            {
                case Software.Winkart:

                    // Each dump line is read by fixed offsets. Offset 6 holds a 10-digit card
                    // number, offset 17 the time as HHmm, offset 21 the date as MMdd and offset 26
                    // a 4-digit year.
                    var trtfile = System.IO.File.ReadAllLines(fileLocation + "/CLOCKDMP.TXT").ToList();
                    // Without an index, this keeps lines that contain the clock IP and have year
                    // 1404, or year 1403 with MMdd 1230. An empty clockIps matches every line.
                    // With an index, it keeps lines whose position is at or after that number.
                    // IndexOf finds the first equal line, so a repeated line is judged by its
                    // first position.
                    var ios = string.IsNullOrEmpty(index)? trtfile.Where(item => item.Contains(clockIps) && (item.Substring(26 , 4) == "1404" || (item.Substring(26, 4) == "1403" && item.Substring(21, 4) == "1230"))) : trtfile.Where(item=> trtfile.IndexOf(item) >= long.Parse(index));
                    // The newest line is processed first, provided the file lists lines oldest
                    // first. A record already moved forward a day then cannot be matched again by
                    // a later statement for the next day at the same time.
                    ios = ios.Reverse();
                    // Turns "1404/01/05" and "08:30" into 140401050830, the same yyyyMMddHHmm form
                    // built from each dump line below, so the two compare numerically.
                    long beginDate = long.Parse(startDate.Replace("/" , "") + startTime.Replace(":" , ""));
                    long endDate_ = long.Parse(endDate.Replace("/", "") + endTime.Replace(":", ""));

                    // Everything runs in one transaction. The CATCH block appended at the end
                    // rolls it back and re-raises the error, so a failure leaves no partial shift.
                    // @comCodes holds the Coms codes whose statements follow.
                    updateStatement = @"
BEGIN TRY
    BEGIN TRANSACTION t1;
    DECLARE @comCodes AS TABLE(code INT);
    INSERT INTO @comCodes
           SELECT code
           FROM Coms " + Environment.NewLine;

                    // Without an IP, the WHERE is omitted and @comCodes receives every Coms code.
                    if (!string.IsNullOrEmpty(clockIps))
                    {
                        updateStatement += "WHERE LTRIM(RTRIM(COMNO)) = '" + clockIps + "';" + Environment.NewLine;

                    }

                    foreach (var io in ios)
                    {
                        // HHmm, such as "0830". The statements below compare it as "08:30".
                        string time = io.Substring(17, 4);

                        long dateTime = 0;

                        // Year, MMdd and HHmm are concatenated. For example "1404" + "0105" +
                        // "0830" gives 140401050830. A non-numeric slice leaves dateTime at 0,
                        // which falls below any begin value and skips the line.
                        long.TryParse(io.Substring(26, 4) + io.Substring(21, 4) + io.Substring(17, 4), out dateTime);

                        // Both bounds are inclusive.
                        if (dateTime >= beginDate && dateTime <= endDate_)
                        {
                            // A punch on day 12/30 of 1403 is moved to 1404/01/01 and its IOInfo
                            // row is carried into the 1404 database instead of having its day
                            // incremented.
                            if (io.Substring(21, 4) == "1230")
                            {
                                // The ClockDmp punch gets date '1404/01/01'. The matching _1403
                                // IOInfo row is then copied into _1404 and deleted from _1403. The
                                // match is BEGINDATE '12/30', an end date of '12/30' or empty, the
                                // person whose kartNo or kartNo2 equals the card, the punch time
                                // as begin or end, and chosen com codes. In the copy, a '12/30'
                                // end date becomes '01/01'.
                                updateStatement += string.Format(@" UPDATE ClockDmp
              SET 
                  CLOCKDATE = '1404/01/01'
            WHERE ComCode IN
            (
                SELECT code
                FROM @comCodes
            )
                  AND CLOCKDATE = '1403/12/30' and CLOCKTIME = '{0}' and ltrim(rtrim(kartNo)) = '{1}';

INSERT INTO {2}_1404..IOInfo([PERNO]
      ,[BEGINDATE]
      ,[BEGINTIME]
      ,[ENDDATE]
      ,[ENDTIME]
      ,[BBEGINTIME]
      ,[BENDDATE]
      ,[BENDTIME]
      ,[BEGINCLOCK]
      ,[ENDCLOCK]
      ,[DURATION]
      ,[BeginComCode]
      ,[EndComCode]
      ,[FPM]
      ,[EnterPicId]
      ,[ExitPicId]
      ,[LastEditUserCode]
      ,[LastEditDate]
      ,[Descript])
           SELECT [PERNO], 
                  '01/01', 
                  [BEGINTIME], 
                  case when ENDDATE = '12/30' then '01/01' else [ENDDATE] end, 
                  [ENDTIME], 
                  [BBEGINTIME], 
                  case when ENDDATE = '12/30' then '01/01' else [ENDDATE] end, 
                  [BENDTIME], 
                  [BEGINCLOCK], 
                  [ENDCLOCK], 
                  [DURATION], 
                  [BeginComCode], 
                  [EndComCode], 
                  [FPM], 
                  [EnterPicId], 
                  [ExitPicId], 
                  [LastEditUserCode], 
                  [LastEditDate], 
                  [Descript]                  
           FROM {3}_1403..IOInfo
           WHERE BEGINDATE = '12/30'
                 AND  (ENDDATE = '12/30' or isnull(ENDDATE , '') = '') 
               and ltrim(rtrim(perno)) = (select top 1 ltrim(rtrim(perno)) from {4}_1403..PrjRule where ltrim(rtrim(kartNo)) = '{5}' or  ltrim(rtrim(kartNo2)) = '{6}')  
and (beginTime =  '{7}' or endTime = '{8}')
                 AND BeginComCode IN
           (
               SELECT code
               FROM @comCodes
           )
                 AND (EndComCode IN
           (
               SELECT code
               FROM @comCodes
           ) or EndComCode = 0);
    DELETE {9}_1403..IOInfo
       WHERE BEGINDATE = '12/30'
                 AND  (ENDDATE = '12/30' or isnull(ENDDATE , '') = '')  
               and ltrim(rtrim(perno)) = (select top 1 ltrim(rtrim(perno)) from {10}_1403..PrjRule where ltrim(rtrim(kartNo)) = '{11}' or  ltrim(rtrim(kartNo2)) = '{12}')  
        and (beginTime =  '{13}' or endTime = '{14}')
                 AND BeginComCode IN
           (
               SELECT code
               FROM @comCodes
           )
                 AND (EndComCode IN
           (
               SELECT code
               FROM @comCodes
           ) or EndComCode = 0);
", time.Substring(0, 2) + ":" + time.Substring(2, 2),
long.Parse(io.Substring(6, 10)), _connectionProperties.DbName, _connectionProperties.DbName,
_connectionProperties.DbName,
long.Parse(io.Substring(6, 10)),
long.Parse(io.Substring(6, 10)),
time.Substring(0, 2) + ":" + time.Substring(2, 2),
time.Substring(0, 2) + ":" + time.Substring(2, 2),
_connectionProperties.DbName,
_connectionProperties.DbName,
long.Parse(io.Substring(6, 10)),
long.Parse(io.Substring(6, 10)),
time.Substring(0, 2) + ":" + time.Substring(2, 2),
time.Substring(0, 2) + ":" + time.Substring(2, 2));
                            }
                            else
                            {
                                // SUBSTRING(x,0,9) yields the first eight characters, so
                                // '1404/01/05' becomes '1404/01/' plus the zero-padded day+1,
                                // giving '1404/01/06'. The IOInfo dates are 'MM/DD', so
                                // SUBSTRING(x,0,4) keeps 'MM/'. They are matched by prefixing
                                // '1404' to rebuild the same yyyyMMddHHmm number as dateTime. End
                                // and B-end dates move together.
                                updateStatement += string.Format(@"
    
    UPDATE ClockDmp
      SET 
          CLOCKDATE = SUBSTRING(clockdate, 0, 9) + REPLICATE('0' , 2 - len(cast(CAST(SUBSTRING(clockdate, 9, 2) AS INT) + 1 as varchar))) +  cast(CAST(SUBSTRING(clockdate, 9, 2) AS INT) + 1 as varchar)
    WHERE ComCode IN
    (
        SELECT code
        FROM @comCodes
    )
          AND replace(CLOCKDATE , '/' , '') + replace(CLOCKTime , ':' , '')  = {0} 
   and ltrim(rtrim(kartNo)) = '{1}';
    UPDATE {2}_1404..IOInfo
      SET 
          BEGINDATE = SUBSTRING(BEGINDATE, 0, 4) + REPLICATE('0' , 2 - len(cast(CAST(SUBSTRING(BEGINDATE, 4, 2) AS INT) + 1 as varchar))) +  cast(CAST(SUBSTRING(BEGINDATE, 4, 2) AS INT) + 1 as varchar)
    WHERE BeginComCode IN
    (
        SELECT code
        FROM @comCodes
    )
          AND ('1404' + replace(BEGINDATE , '/' , '') + replace(BEGINTime , ':' , '') = {3}) 
          and ltrim(rtrim(perno)) = (select top 1 ltrim(rtrim(perno)) from {4}_1404..PrjRule where ltrim(rtrim(kartNo)) = '{5}' or  ltrim(rtrim(kartNo2)) = '{6}')  ;
    UPDATE {7}_1404..IOInfo
      SET 
          ENDDATE = SUBSTRING(ENDDATE, 0, 4) + REPLICATE('0' , 2 - len(cast(CAST(SUBSTRING(ENDDATE, 4, 2) AS INT) + 1 as varchar))) +  cast(CAST(SUBSTRING(ENDDATE, 4, 2) AS INT) + 1 as varchar), 
          BENDDATE = SUBSTRING(BENDDATE, 0, 4) + REPLICATE('0' , 2 - len(cast(CAST(SUBSTRING(BENDDATE, 4, 2) AS INT) + 1 as varchar))) +  cast(CAST(SUBSTRING(BENDDATE, 4, 2) AS INT) + 1 as varchar)
    WHERE EndComCode IN
    (
        SELECT code
        FROM @comCodes
    )
 AND ('1404' + replace(ENDDATE , '/' , '') + replace(ENDTIME , ':' , '') = {8}) 
and ltrim(rtrim(perno)) = (select top 1 ltrim(rtrim(perno)) from {9}_1404..PrjRule where ltrim(rtrim(kartNo)) = '{10}' or  ltrim(rtrim(kartNo2)) = '{11}')  ;",
                                    dateTime, long.Parse(io.Substring(6, 10)),
_connectionProperties.DbName,
 dateTime,
_connectionProperties.DbName,
long.Parse(io.Substring(6, 10)),
long.Parse(io.Substring(6, 10)),
_connectionProperties.DbName,
 dateTime,
_connectionProperties.DbName,
 long.Parse(io.Substring(6, 10)),
 long.Parse(io.Substring(6, 10)));
                            }
                            // Stores the original, pre-shift value. The restore path adds 10000 to
                            // it to find the shifted record, for example 140401050830 + 10000 =
                            // 140401060830.
                            restorePoint.Add( string.Format("cardNo:{0};{1}", long.Parse(io.Substring(6, 10)), dateTime));
                        }
                    }
                    // A day incremented from 31 becomes 32. These closing statements turn
                    // '1404/01/32' into '1404/02/01' in ClockDmp and in both IOInfo date columns,
                    // and then the transaction commits.
                    updateStatement += " \r\nupdate ClockDmp set CLOCKDATE = '1404/02/01' where CLOCKDATE = '1404/01/32' ;\r" +
                        "\nupdate " + _connectionProperties.DbName + "_1404..IOInfo set BEGINDATE = '02/01' where BEGINDATE = '01/32' ;\r\n" +
                        "update " + _connectionProperties.DbName + "_1404..IOInfo set ENDDATE = '02/01' , BENDDATE = '02/01' where ENDDATE = '01/32' ;\r\nCOMMIT TRANSACTION t1;\r\nEND TRY" +
                        "\r\nBEGIN CATCH\r\n    ROLLBACK TRANSACTION t1;\r\n    DECLARE @ErrorMessage NVARCHAR(4000);\r\n    DECLARE @ErrorSeverity INT;\r\n    DECLARE @ErrorState INT;\r\n\r\n    SELECT \r\n        @ErrorMessage = ERROR_MESSAGE(),\r\n        @ErrorSeverity = ERROR_SEVERITY(),\r\n        @ErrorState = ERROR_STATE();\r\n\r\n    RAISERROR (@ErrorMessage, @ErrorSeverity, @ErrorState);\r\nEND CATCH; ";

                    break;
                case Software.Wintas:

                    // Read with the same offsets as the Winkart dump, except that the year at
                    // offset 26 has only two digits.
                    var trtFile = System.IO.File.ReadAllLines(fileLocation + "/trt.dat").ToList();
                    // Same selection rule as Winkart, using the two-digit year: "04", or "03" with
                    // MMdd 1230.
                    var iosTrt = string.IsNullOrEmpty(index) ? trtFile.Where(item => item.Contains(clockIps) && (item.Substring(26, 2) == "04" || (item.Substring(26, 2) == "03" && item.Substring(21, 4) == "1230"))) : trtFile.Where(item => trtFile.IndexOf(item) >= long.Parse(index));

                    iosTrt = iosTrt.Reverse();
                    long beginDate_ = long.Parse(startDate.Replace("/", "") + startTime.Replace(":", ""));
                    long endDate1_ = long.Parse(endDate.Replace("/", "") + endTime.Replace(":", ""));
                    updateStatement = "start transaction ; ";

                    foreach (var io in iosTrt)
                    {
                        string time = io.Substring(17, 4);

                        long dateTime = 0;

                        // "14" restores the four-digit year. For "04", "0105" and "0830" this
                        // gives 140401050830, comparable with beginDate_.
                        long.TryParse("14" + io.Substring(26, 2) + io.Substring(21, 4) + io.Substring(17, 4), out dateTime);

                        if (dateTime >= beginDate_ && dateTime <= endDate1_)
                        {
                            // Last-day punches are set to '1404/01/01' in the enter columns, exit
                            // columns and invalidcards, each matched by the HH:mm time. Persons
                            // are found through tasdb.person.cardno.
                            if (io.Substring(21, 4) == "1230")
                            {
                                // The three statements move whichever of entry, exit and
                                // invalid-card rows carry this date, time and card, so one dump
                                // line may change zero to three rows.
                                updateStatement += Environment.NewLine + string.Format(@"update tasdb.ioinfo
set enterdate = '1404/01/01' 
where enterdate = '1403/12/30' and entertime = '{0}'
and perno  = ( select perno from tasdb.person where cardno = {1}) ;

update tasdb.ioinfo
set exitdate = '1404/01/01' 
where exitdate = '1403/12/30' and exittime = '{2}'
and perno  = ( select perno from tasdb.person where cardno = {3}) ;

update tasdb.invalidcards
set Date = '1404/01/01'
where Date = '1403/12/30' and time = '{4}' and cardno = {5}; ",
    time.Substring(0, 2) + ":" + time.Substring(2, 2),
    long.Parse(io.Substring(6, 10)),
    time.Substring(0, 2) + ":" + time.Substring(2, 2),
    long.Parse(io.Substring(6, 10)),
    time.Substring(0, 2) + ":" + time.Substring(2, 2),
    long.Parse(io.Substring(6, 10)));
                            }
                            else
                            {
                                // Lpad(day + 1, 2, '0') increments the day text. '1404/01/05'
                                // becomes '1404/01/06'. Rows are matched by yyyyMMddHHmm, rebuilt
                                // from the stored date and time, equal to dateTime.
                                updateStatement += Environment.NewLine + string.Format(@"update tasdb.ioinfo
set enterDate = concat(substring(enterdate , 1 , 8) , Lpad(substring(enterdate , 9 , 2) + 1 , 2 , '0') )
where  concat(replace(enterdate , '/' , '')  , replace(entertime , ':' , '') )  =  '{0}' 
       and perno  = ( select perno from tasdb.person where cardno = {1}) ;

update tasdb.ioinfo
set exitDate = concat(substring(exitDate , 1 , 8) , Lpad(substring(exitDate , 9 , 2) + 1 , 2 , '0') )
where  concat(replace(exitDate , '/' , '')  , replace(exitTime , ':' , '') )  =  '{2}' 
       and perno  = ( select perno from tasdb.person where cardno = {3}) ;

update tasdb.invalidcards
set date = concat(substring(date , 1 , 8) , Lpad(substring(date , 9 , 2) + 1 , 2 , '0') )
where  concat(replace(date , '/' , '')  , replace(time , ':' , '') )  =  '{4}' 
        and cardno = {5}; ",
    dateTime, long.Parse(io.Substring(6, 10)),
    dateTime, long.Parse(io.Substring(6, 10)),
    dateTime, long.Parse(io.Substring(6, 10)));
                            }
                            // Same "cardNo:<card>;<original yyyyMMddHHmm>" form that
                            // RestoreWintasRecords parses.
                            restorePoint.Add(string.Format("cardNo:{0};{1}", long.Parse(io.Substring(6, 10)), dateTime));
                        }
                    }
                    // Rolls day 32 of month 01 over to '1404/02/01' for entry and exit dates, then
                    // commits the transaction opened by "start transaction".
                    updateStatement += Environment.NewLine +
                        @"
update tasdb.ioinfo set enterDate = '1404/02/01' where enterDate = '1404/01/32';
update tasdb.ioinfo set exitDate = '1404/02/01' where exitDate = '1404/01/32';
COMMIT;";

                    break;
                case Software.Restuarant:
                    // An empty index becomes "0". UpdateRecords applies the same default to the
                    // @index parameter.
                    index = string.IsNullOrEmpty(index) ? "0" : index;

                    // The first statement adds one day to rows after 1403/12/30, and the second
                    // moves 1403/12/30 rows to 1404/01/01. This order is needed: reversed, the
                    // rows just moved to 1404/01/01 would also satisfy date > '1403/12/30' and be
                    // shifted a second time. Date + ' ' + Time is compared as text against the
                    // bounds.
                    updateStatement += "   update Tbl_ReportIoInfo" + Environment.NewLine +
                                        "  set Date = SUBSTRING(Date, 0, 9) + FORMAT(CAST(SUBSTRING(Date, 9, 2) AS INT) + 1, '00') " + Environment.NewLine +
                                      "  where Date + ' ' + Time between @beginDateTime  and @endDateTime and comip = @ip and id >= @index and date > '1403/12/30'" + Environment.NewLine +
                                        Environment.NewLine +
                                      "update Tbl_ReportIoInfo" + Environment.NewLine +
                                      "  set Date = '1404/01/01'" + Environment.NewLine +
                                      "  where Date + ' ' + Time between @beginDateTime  and @endDateTime and comip = @ip and id >= @index and date = '1403/12/30'"+ Environment.NewLine 
                      + "" + Environment.NewLine + "";
                    // The line "index;ip;startDate startTime;endDate endTime" describes the whole
                    // window, because this software is shifted set-wise rather than per record.
                    restorePoint.Add( index + ";" + clockIps + ";" + startDate + " " + startTime + ";" + endDate + " " + endTime);

                    break;
                case Software.DumpService:
                    break;
                case Software.ClockTools:
                    break;
                case Software.UnKnown:
                    break;
                default:
                    break;
            }
            return updateStatement;
        }

        /// <summary>
        /// DumpService variant: adds one day to every ClockRecord of the clocks with this IP inside
        /// the window whose id is at least index. It returns an empty string on success or the
        /// error message.
        /// </summary>
        internal string UpdateRecords(DateTime startDateTime, DateTime endDateTime, string ip , string index)
        {
            index = string.IsNullOrEmpty(index) ? "0" : index;
            // The window is written into the batch as invariant "yyyy-MM-dd HH:mm" text and cast
            // to datetime in SQL. @clocks collects every HardwareId whose Connection has the IP,
            // since one address may map to several hardware rows.
            var updateStatement = "declare @beginDateTime as varchar(16) , @endDateTime as varchar(16) " + "\r\n" +
            "declare @clocks as table(id  bigint)" + "\r\n" +
            "" + "\r\n" +
            "set @beginDateTime = '" + startDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "'" + "\r\n" +
            "set @endDateTime = '" + endDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "'" + "\r\n" +
            "" + "\r\n" +
            "insert into @clocks" + "\r\n" +
            "select HardwareId" + "\r\n" +
            "from Connection " + "\r\n" +
            "where IPAddress = @ip";

            // Both window ends are inclusive, and the same window is used for all clocks in
            // @clocks.
            updateStatement += Environment.NewLine + "update ClockRecord set RecordDateTime =  DATEADD(DAY, +1, RecordDateTime) " + Environment.NewLine +
            "where (RecordDateTime between cast(@beginDateTime as datetime)  and cast(@endDateTime as datetime) )and clockRecordId >= @index" + Environment.NewLine +
            "and HardwareId in (select id from @clocks) ;";

            // The batch is logged before execution, with the literal software label WinService.
            System.IO.File.AppendAllText("UpdateRecords.txt",
                Environment.NewLine + DateTime.Now.ToString() + " : operation started " + Environment.NewLine
                + "clocks " + ip + Environment.NewLine
                + "params : " + startDateTime.ToString() + " - " + endDateTime.ToString() + Environment.NewLine
                + "software : WinService "  + Environment.NewLine
                + updateStatement
                );

            string message = "";
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    try
                    {
                        SqlCommand command = new SqlCommand(updateStatement, connection);
                        // @ip and @index are the only parameters; "0" for index selects every
                        // record id.
                        command.Parameters.AddWithValue("@ip", ip ?? "");
                        command.Parameters.AddWithValue("@index", index);
                        connection.Open();
                        command.ExecuteNonQuery();
                        // Records "index;ip;begin;end" using the pre-shift window.
                        // RestoreDumpServiceRecords adds a day to both ends to find the moved
                        // rows.
                        System.IO.File.AppendAllText("DumpServiceRestorePoint.dll", index + ";" + ip + ";" + startDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + ";" + endDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are returned as text; no restore point is written because the append
                // comes after ExecuteNonQuery.
                message = ex.Message;
            }
            return message;
        }

        /// <summary>
        /// Reverses Wintas forward runs from WintasRestorePoint.dll and deletes the file only after
        /// the batch succeeds. It handles both card-based lines from the dump path and
        /// person-number lines from the manual path. A missing file makes ReadAllLines throw before
        /// anything runs.
        /// </summary>
        internal void RestoreWintasRecords()
        {
            var restorePoints = System.IO.File.ReadAllLines("WintasRestorePoint.dll");

            var query = "start transaction ;" + Environment.NewLine;

            foreach (var rp in restorePoints)
            {
                var data = rp.Split(';');
                // Lines that do not split into exactly two ';' parts are skipped.
                if (data.Length == 2)
                {
                    // "cardNo:" lines find the person through tasdb.person. Any other prefix, such
                    // as "perno:", uses the number after ':' directly as perno.
                    bool isCardNo = data[0].Split(':')[0] == "cardNo";
                    // A value containing 14031230 is undone by moving '1404/01/01' back to
                    // '1403/12/30' at the HH:mm taken from characters 8–11. For "140312300830" the
                    // time is "08:30". Invalid-card rows exist only for card-based lines.
                    if (data[1].Contains("14031230"))
                    {
                        query += @"update tasdb.ioinfo
set enterdate = '1403/12/30' 
where enterdate = '1404/01/01' and entertime = '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + @"'
and perno  = " + (isCardNo ? "( select perno from tasdb.person where cardno = " + data[0].Split(':')[1] + ") " : data[0].Split(':')[1]) + @" ;

update tasdb.ioinfo
set exitdate = '1403/12/30' 
where exitdate = '1404/01/01' and exittime = '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + @"'
and perno  = " + (isCardNo ? "( select perno from tasdb.person where cardno = " + data[0].Split(':')[1] + ") " : data[0].Split(':')[1]) + @" ;

" + (isCardNo ? @"update tasdb.invalidcards
set Date = '1403/12/30'
where Date = '1404/01/01' and time = '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + "' and cardno = " + data[0].Split(':')[1] + "; " : "");
                    }
                    else
                    {
                        // Adding 10000 to the original value rebuilds the shifted one. For example
                        // 140401050830 becomes 140401060830, and Lpad(day - 1) turns '1404/01/06'
                        // back into '1404/01/05'.
                        query += string.Format(@"update tasdb.ioinfo
set enterDate = concat(substring(enterdate , 1 , 8) , Lpad(substring(enterdate , 9 , 2) - 1 , 2 , '0') )
where  concat(replace(enterdate , '/' , '')  , replace(entertime , ':' , '') )  =  '{0}' 
       and perno  =  {1} ;

update tasdb.ioinfo
set exitDate = concat(substring(exitDate , 1 , 8) , Lpad(substring(exitDate , 9 , 2) - 1 , 2 , '0') )
where  concat(replace(exitDate , '/' , '')  , replace(exitTime , ':' , '') )  =  '{2}' 
       and perno  = {3} ;

", long.Parse(data[1]) + 10000, isCardNo ? "( select perno from tasdb.person where cardno = " + data[0].Split(':')[1] + ") " : data[0].Split(':')[1], long.Parse(data[1]) + 10000, isCardNo ? "( select perno from tasdb.person where cardno = " + data[0].Split(':')[1] + ") " : data[0].Split(':')[1]) + (isCardNo ? string.Format(@"update tasdb.invalidcards
set date = concat(substring(date , 1 , 8) , Lpad(substring(date , 9 , 2) - 1 , 2 , '0') )
where  concat(replace(date , '/' , '')  , replace(time , ':' , '') )  =  '{0}' 
        and cardno =  {1}; ", long.Parse(data[1]) + 10000, data[0].Split(':')[1]) : "");
                    }
                    query += Environment.NewLine;
                }
            }

            // All reversals commit together.
            query += "COMMIT;";

            MySqlConnection connection = new MySqlConnection(_connectionString);

            MySqlCommand cmd = new MySqlCommand(query, connection);

            connection.Open();
            cmd.ExecuteNonQuery();
            // Deleted only after ExecuteNonQuery returns, so a failed restore keeps its restore
            // points.
            System.IO.File.Delete("WintasRestorePoint.dll");
        }

        /// <summary>
        /// Returns the records between startDate and endDate as one table with perno, name, date,
        /// time, ioType and device columns, plus an added "selected" column. UpdateRecordsManually
        /// later reads the ticked rows from this table. Only Wintas and Winkart produce rows.
        /// </summary>
        internal DataTable GetIoRecords(string startDate, string endDate , Software software)
        {
            string query = "";
            var ds = new DataSet(); 
            if (software == Software.Wintas)
            {
                // Entry and exit columns of tasdb.ioinfo become separate rows in the union, each
                // labelled with one of two ioType values. UpdateRecordsManually checks that label
                // to pick the enter or exit columns. Sorting by date and time ascending is what
                // the manual update's reverse loop relies on.
                query += @"select *  from (
select tasdb.person.perno , concat(concat(name , ' ') , family) name , enterdate date , enterTime time , N'ورود' ioType , '' device
from tasdb.ioinfo
left join tasdb.person on tasdb.person.Perno = tasdb.ioinfo.Perno
where enterdate >= @startDate and enterdate <= @endDate
union
select tasdb.person.perno , concat(concat(name , ' ') , family) name , ExitDate date , exitTime time , N'خروج' ioType , '' device
from tasdb.ioinfo
left join tasdb.person on tasdb.person.Perno = tasdb.ioinfo.Perno
where ExitDate >= @startDate and ExitDate <= @endDate
) a
order by date asc , time asc";

                var conn = new MySqlConnection(_connectionString);
                var cmd = new MySqlCommand(query, conn);
                // Null bounds become empty strings. The comparison then runs on text, so both
                // dates must use the same format as the stored dates.
                cmd.Parameters.AddWithValue("@startDate", startDate ?? "");
                cmd.Parameters.AddWithValue("@endDate", endDate ?? "");
                new MySqlDataAdapter(cmd).Fill(ds);
            }
            else
            {
                switch (software)
                {
                    case Software.Winkart:

                        // This union combines five sources. Raw ClockDmp punches in range have an
                        // empty ioType. The 1404 IOInfo entries and exits in range have 'MM/DD'
                        // prefixed with '1404/'. Entries and exits dated 12/30 in the 1403
                        // database are included whatever the range. Names come from Person, and
                        // card numbers are resolved through prjrule kartNo or KartNo2.
                        query += @" declare @beginDate as varchar(10) , @endDate as varchar(10)
 set @beginDate = @startDateParam
 set @endDate = @endDateParam
 select * from(
 select p.PERNO , (ltrim(rtrim(Person.FIRSTNAME)) + ' ' + ltrim(rtrim(Person.LASTNAME))) name , CLOCKDATE date , CLOCKTIME time , '' ioType , coms.NAME device
 from ClockDmp
 left outer join Coms on coms.CODE = ClockDmp.ComCode
 left outer join " + _connectionProperties.DbName + @"_1404..prjrule p on ltrim(rtrim(ClockDmp.KARTNO)) in (p.KARTNO , p.KartNo2)
 left outer join Person on Person.PERNO = p.PERNO
 where clockdate between @beginDate and @endDate
 union 
 select i.PERNO , (ltrim(rtrim(Person.FIRSTNAME)) + ' ' + ltrim(rtrim(Person.LASTNAME))) name ,  ('1404/'+BEGINDATE) date , BEGINTIME time , N'ورود' , coms.NAME device from 
 " + _connectionProperties.DbName + @"_1404..IOInfo i 
 left outer join Coms on coms.CODE = i.BeginComCode
 left outer join Person on Person.PERNO = i.PERNO
 where '1404/' + begindate between @begindate  and  @endDate 
--and beginTime = bbeginTime and enddate = benddate and endtime = bendtime
 union 
 select i.PERNO , (ltrim(rtrim(Person.FIRSTNAME)) + ' ' + ltrim(rtrim(Person.LASTNAME))) name , ('1403/'+BEGINDATE) date , BEGINTIME time , N'ورود' , coms.NAME device from 
 " + _connectionProperties.DbName + @"_1403..IOInfo i 
 left outer join Coms on coms.CODE = i.BeginComCode
 left outer join Person on Person.PERNO = i.PERNO
 where '1403/' + begindate = '1403/12/30'
--and beginTime = bbeginTime and enddate = benddate and endtime = bendtime
 union 
 select i.PERNO , (ltrim(rtrim(Person.FIRSTNAME)) + ' ' + ltrim(rtrim(Person.LASTNAME))) name ,  ('1404/'+ENDDATE) date , ENDTIME time , N'خروج' , coms.NAME device from 
 " + _connectionProperties.DbName + @"_1404..IOInfo i 
 left outer join Coms on coms.CODE = i.BeginComCode
 left outer join Person on Person.PERNO = i.PERNO
 where '1404/' + ENDDATE between @begindate  and  @endDate   and isnull(endDate , '') <> ''
--and beginTime = bbeginTime and enddate = benddate and endtime = bendtime
 union 
 select i.PERNO , (ltrim(rtrim(Person.FIRSTNAME)) + ' ' + ltrim(rtrim(Person.LASTNAME))) name , ('1403/'+ENDDATE) date , ENDTIME time , N'خروج' , coms.NAME device from 
 " + _connectionProperties.DbName + @"_1403..IOInfo i 
 left outer join Coms on coms.CODE = i.BeginComCode
 left outer join Person on Person.PERNO = i.PERNO
 where '1403/' + ENDDATE = '1403/12/30' and isnull(endDate , '') <> '' 
--and beginTime = bbeginTime and enddate = benddate and endtime = bendtime
)a
 order by date asc , time asc";

                        var mcon = new SqlConnection(_connectionString);
                        var mcmd = new SqlCommand(query, mcon);
                        mcmd.Parameters.AddWithValue("@startDateParam", startDate ?? "");
                        mcmd.Parameters.AddWithValue("@endDateParam", endDate ?? "");
                        new SqlDataAdapter(mcmd).Fill(ds);
                        mcon.Dispose();

                        break;
                    case Software.Wintas:
                        
                        break;
                    case Software.Restuarant:
                        break;
                    case Software.DumpService:
                        break;
                    case Software.ClockTools:
                        break;
                    case Software.UnKnown:
                        break;
                    default:
                        break;
                }
            }

            // Adds a "selected" column to table 0 of the filled DataSet. UpdateRecordsManually
            // only acts on rows whose value reads "true", ignoring case.
            ds?.Tables[0]?.Columns?.Add("selected");
            
            return ds?.Tables[0];
        }

        /// <summary>
        /// Shifts the ticked rows of a GetIoRecords table forward one day for Wintas or Winkart, in
        /// one transaction, and appends "perno:&lt;perno&gt;;&lt;yyyyMMddHHmm&gt;" restore points.
        /// Unlike UpdateRecords, it does not catch failures.
        /// </summary>
        internal void UpdateRecordsManually(DataTable dataTable, Software software)
        {
            List<string> restorePoint = new List<string>();
            if (software == Software.Wintas)
            {
                var query = "start transaction ;" + Environment.NewLine;

                // The table is ordered by date and time ascending, so walking from the last row
                // gives newest-first updates. A row moved to the next day therefore cannot be
                // matched by a later row's statement at the same time.
                for (int i= dataTable.Rows.Count -1 ; i >= 0; i--)
                {
                    var row = dataTable.Rows[i];
                    // Unticked rows produce no statement and no restore point.
                    if (row["selected"].ToString().ToLower() != "true") continue; 
                    
                    // Last-day rows are set to '1404/01/01' rather than incremented. Otherwise
                    // 12/30 + 1 would produce a day 31 in month 12.
                    if (row["date"].ToString() == "1403/12/30")
                    {
                        // The entry label selects enterDate and enterTime. Any other label selects
                        // the exit columns.
                        query += @"update tasdb.ioinfo
set " + (row["ioType"].ToString() == "ورود" ? "enterDate" : "exitDate") + " = '1404/01/01' " + @"
where " + (row["ioType"].ToString() == "ورود" ? "enterDate" : "exitDate") + " = '1403/12/30' and " + (row["ioType"].ToString() == "ورود" ? "enterTime" : "exitTime") + " = '" + row["time"].ToString() + "'" +  @"
and perno  = " + row["perno"].ToString() + " ;";
                    }
                    else 
                    { 
                    // Matches the exact stored date and time text for the person and increments
                    // the day with the same Lpad formula as the dump path.
                    query += @"update tasdb.ioinfo
set " + (row["ioType"].ToString() == "ورود" ? "enterDate" : "exitDate") + " = concat(substring(" + (row["ioType"].ToString() == "ورود" ? "enterDate" : "exitDate") + " , 1 , 8) , Lpad(substring(" + (row["ioType"].ToString() == "ورود" ? "enterDate" : "exitDate") + " , 9 , 2) + 1 , 2 , '0') )" + @"
where  " + (row["ioType"].ToString() == "ورود" ? "enterDate" : "exitDate") + " = '" + row["date"].ToString() + "' and " + (row["ioType"].ToString() == "ورود" ? "enterTime" : "exitTime") + " = '" + row["time"].ToString() + "'" + @"
       and perno  = " + row["perno"].ToString() + " ;";
                     }

                    // For example perno 12, date "1404/01/05" and time "08:30" give
                    // "perno:12;140401050830", the original value that RestoreWintasRecords adds
                    // 10000 to.
                    restorePoint.Add("perno:" + row["perno"].ToString() + ";" + row["date"].ToString().Replace("/", "")
                            + row["time"].ToString().Replace(":", ""));
                }
                // Rolls day 32 of month 01 over to '1404/02/01' before committing.
                query += Environment.NewLine + @"
update tasdb.ioinfo set enterdate = '1404/02/01' where enterDate = '1404/01/32';
update tasdb.ioinfo set exitDate = '1404/02/01' where exitDate = '1404/01/32';
COMMIT;";

                System.IO.File.AppendAllText("UpdateRecords.txt",
                Environment.NewLine + DateTime.Now.ToString() + " : operation started " + Environment.NewLine
                + "software : " + software.ToString() + Environment.NewLine
                +query
                );

                MySqlConnection connection = new MySqlConnection(_connectionString);
                MySqlCommand cmd = new MySqlCommand(query, connection);

                connection.Open();
                cmd.ExecuteNonQuery();

                // Written only after ExecuteNonQuery returns, so a failed batch leaves no restore
                // point.
                System.IO.File.AppendAllLines("WintasRestorePoint.dll", restorePoint);
            }
            else
            {
                switch (software)
                {
                    case Software.Winkart:
                        // Opens the same TRY/transaction wrapper as the dump path. The CATCH block
                        // appended at the end rolls back and re-raises.
                        var query = @"BEGIN TRY
    BEGIN TRANSACTION t1;" + Environment.NewLine;
                        // Newest first, as in the Wintas branch.
                        for (int i = dataTable.Rows.Count - 1; i >= 0; i--)
                        {
                            var row = dataTable.Rows[i];
                            if (row["selected"].ToString().ToLower() != "true") continue;

                            if (row["date"].ToString() == "1403/12/30")
                            {
                                // An empty ioType marks a raw ClockDmp punch. Its card number is
                                // found through the person's kartno or kartno2 in the 1403
                                // prjrule.
                                if (string.IsNullOrEmpty(row["ioType"].ToString()))
                                {
                                    // Moves the punch at this time to '1404/01/01' when its card
                                    // equals either of the person's two card numbers.
                                    query += @"update clockDmp set clockDate = '1404/01/01' 
where  CLOCKDATE = '1403/12/30' and CLOCKTIME = '" + row["time"].ToString() + "' and (ltrim(rtrim(kartNo)) =\r\n(select top 1 kartno from " + _connectionProperties.DbName + "_1403..prjrule where ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + @"' ) 
or ltrim(rtrim(kartNo)) = (select top 1 kartno2 from " + _connectionProperties.DbName + "_1403..prjrule where ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + "' ) );";
                                }
                                else if (row["ioType"].ToString() == "ورود")
                                {
                                    // A last-day entry is copied from the 1403 IOInfo into the
                                    // 1404 IOInfo with BEGINDATE '01/01' and then deleted from
                                    // 1403. Only the begin time is matched, and end dates are
                                    // copied unchanged.
                                    query += @" INSERT INTO " + _connectionProperties.DbName + @"_1404..IOInfo([PERNO]
      , [BEGINDATE]
      , [BEGINTIME]
      , [ENDDATE]
      , [ENDTIME]
      , [BBEGINTIME]
      , [BENDDATE]
      , [BENDTIME]
      , [BEGINCLOCK]
      , [ENDCLOCK]
      , [DURATION]
      , [BeginComCode]
      , [EndComCode]
      , [FPM]
      , [EnterPicId]
      , [ExitPicId]
      , [LastEditUserCode]
      , [LastEditDate]
      , [Descript])
           SELECT[PERNO], 
                  '01/01', 
                  [BEGINTIME], 
                  [ENDDATE], 
                  [ENDTIME], 
                  [BBEGINTIME], 
                  [ENDDATE], 
                  [BENDTIME], 
                  [BEGINCLOCK], 
                  [ENDCLOCK], 
                  [DURATION], 
                  [BeginComCode], 
                  [EndComCode], 
                  [FPM], 
                  [EnterPicId], 
                  [ExitPicId], 
                  [LastEditUserCode], 
                  [LastEditDate], 
                  [Descript]
                                        FROM " + _connectionProperties.DbName + @"_1403..IOInfo
           WHERE BEGINDATE = '12/30'
               and ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + "'  " + @"
and(beginTime = '" + row["time"].ToString() + @"')

       DELETE " + _connectionProperties.DbName + @"_1403..IOInfo
       WHERE  BEGINDATE = '12/30'
               and ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + "' " + @"
and(beginTime = '" + row["time"].ToString() + "') ";
                                }
                                else
                                {
                                    // A last-day exit is looked for in the 1404 database with
                                    // endDate '12/30' and moved to '01/01'.
                                    query += @"update " + _connectionProperties.DbName + @"_1404..ioinfo set endDate = '01/01' where endDate = '12/30'  and ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + "' " + @"
and(endTime = '" + row["time"].ToString() + "') ";
                                }
                            }
                            else
                            {
                                // Other raw punches get the day+1 formula on ClockDmp. IOInfo rows
                                // have only their begin or end date incremented, matched by
                                // 'MM/DD', which is Substring(5,5) of the row date, so
                                // "1404/01/05" gives "01/05".
                                if (string.IsNullOrEmpty(row["ioType"].ToString()))
                                {
                                    // Card numbers come from the 1404 prjrule here, whereas the
                                    // last-day branch uses 1403.
                                    query += @" UPDATE ClockDmp
      SET 
          CLOCKDATE = SUBSTRING(clockdate, 0, 9) + REPLICATE('0' , 2 - len(cast(CAST(SUBSTRING(clockdate, 9, 2) AS INT) + 1 as varchar))) +  cast(CAST(SUBSTRING(clockdate, 9, 2) AS INT) + 1 as varchar)
    WHERE CLOCKDATE = '" + row["date"].ToString() + "' and clockTime = '" + row["time"].ToString() + @"' 
   and (ltrim(rtrim(kartNo)) = (select top 1 kartno from " + _connectionProperties.DbName + "_1404..prjrule where ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + @"') 
or ltrim(rtrim(kartNo)) = (select top 1 kartno2 from " + _connectionProperties.DbName + "_1404..prjrule where ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + @"' ));
";
                                }
                                else
                                query += @"update " + _connectionProperties.DbName + @"_1404..ioinfo 
set " + (row["ioType"].ToString() == "ورود" ? "BeginDate" : "endDate") + " =  SUBSTRING(" + (row["ioType"].ToString() == "ورود" ? "BeginDate" : "endDate") + @", 0, 4) + REPLICATE('0' , 2 - len(cast(CAST(SUBSTRING(" + (row["ioType"].ToString() == "ورود" ? "BeginDate" : "endDate") + @" , 4, 2) AS INT) + 1 as varchar))) +  cast(CAST(SUBSTRING(" + (row["ioType"].ToString() == "ورود" ? "BeginDate" : "endDate") + @", 4, 2) AS INT) + 1 as varchar)
where  " + (row["ioType"].ToString() == "ورود" ? "BeginDate" : "endDate") + " = '" + row["date"].ToString().Substring(5, 5) + @"'  and ltrim(rtrim(perno)) = '" + row["perno"].ToString().Trim() + @"'
and " + (row["ioType"].ToString() == "ورود" ? "BeginTime" : "endTime") + " = '" + row["time"].ToString() + "' "; ;
                            }

                            // The same "perno:" form that RestoreWinkartRecords reads, with the
                            // perno trimmed.
                            restorePoint.Add("perno:" + row["perno"].ToString().Trim() + ";" + row["date"].ToString().Replace("/", "")
                            + row["time"].ToString().Replace(":", ""));
                        }

                        // Rolls day 32 of month 01 over in ClockDmp and in both IOInfo date
                        // columns, commits, and supplies the CATCH block that rolls back and
                        // re-raises.
                        query += Environment.NewLine + @"
update ClockDmp set CLOCKDATE = '1404/02/01' where CLOCKDATE = '1404/01/32' ;
update " + _connectionProperties.DbName + @"_1404..IOInfo set BEGINDATE = '02/01' where BEGINDATE = '01/32' ;
update " + _connectionProperties.DbName + @"_1404..IOInfo set ENDDATE = '02/01' , BENDDATE = '02/01' where ENDDATE = '01/32' ;
COMMIT TRANSACTION t1;
END TRY
BEGIN CATCH
    ROLLBACK TRANSACTION t1;
    DECLARE @ErrorMessage NVARCHAR(4000);
    DECLARE @ErrorSeverity INT;
    DECLARE @ErrorState INT;

    SELECT 
        @ErrorMessage = ERROR_MESSAGE(),
        @ErrorSeverity = ERROR_SEVERITY(),
        @ErrorState = ERROR_STATE();

    RAISERROR (@ErrorMessage, @ErrorSeverity, @ErrorState);
END CATCH; ";

                        // Logged before execution.
                        System.IO.File.AppendAllText("UpdateRecords.txt",
                        Environment.NewLine + DateTime.Now.ToString() + " : operation started " + Environment.NewLine
                        + "software : " + software.ToString() + Environment.NewLine
                        + query
                        );

                        var connection = new SqlConnection(_connectionString);
                        SqlCommand command = new SqlCommand(query, connection);
                        connection.Open();
                        // Zero removes the client-side command timeout.
                        command.CommandTimeout = 0;
                        command.ExecuteNonQuery();
                        connection.Dispose();
                        // Appended only after the batch succeeds.
                        System.IO.File.AppendAllLines("WinkartRestorePoint.dll", restorePoint);

                        break;
                    case Software.Wintas:
                        
                        break;
                    case Software.Restuarant:
                        
                        break;
                    case Software.DumpService:
                        break;
                    case Software.ClockTools:
                        break;
                    case Software.UnKnown:
                        break;
                    default:
                        break;
                }
            }


        }

        /// <summary>
        /// Reverses Winkart forward runs from WinkartRestorePoint.dll, including card-based dump
        /// lines and perno-based manual lines, in one transaction. The file is deleted afterwards.
        /// </summary>
        internal void RestoreWinkartRecords()
        {
            var restorePoints = System.IO.File.ReadAllLines("WinkartRestorePoint.dll");

            var query = @"BEGIN TRY
    BEGIN TRANSACTION t1;" + Environment.NewLine;

            foreach (var rp in restorePoints)
            {
                var data = rp.Split(';');
                // Lines without exactly one ';' are ignored.
                if (data.Length == 2)
                {
                    // Card lines match kartno directly. Perno lines match a kartno equal to the
                    // person's kartNo or kartNo2 in the 1404 prjRule, and use the perno itself as
                    // the IOInfo key.
                    bool isCardNo = data[0].Split(':')[0] == "cardNo";
                    // Last-day values restore the 12/30 layout. The punch returns to '1403/12/30',
                    // the entry row is copied back into 1403 with '12/30' and removed from 1404,
                    // and a 1403 end date of '01/01' becomes '12/30'. The time comes from
                    // characters 8–11, for example "0830" gives "08:30".
                    if (data[1].Contains("14031230"))
                    {
                        // For card lines, the perno is found through the 1403 prjRule kartno or
                        // kartno2.
                        query += @"update clockDmp
set clockDate = '1403/12/30' 
where clockDate = '1404/01/01' and clockTime =  '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + @"'
and  " + (!isCardNo ? " (kartno = ( select top 1 kartNo from " + _connectionProperties.DbName + "_1404..prjRule where ltrim(rtrim(perno)) = '" + data[0].Split(':')[1] + @"') or kartno = ( select top 1 kartNo2 from " + _connectionProperties.DbName + "_1404..prjRule where ltrim(rtrim(perno)) = '" + data[0].Split(':')[1] + "' ))" : ("kartno = "+ data[0].Split(':')[1])) + @" ;

INSERT INTO " + _connectionProperties.DbName + @"_1403..IOInfo([PERNO]
      ,[BEGINDATE]
      ,[BEGINTIME]
      ,[ENDDATE]
      ,[ENDTIME]
      ,[BBEGINTIME]
      ,[BENDDATE]
      ,[BENDTIME]
      ,[BEGINCLOCK]
      ,[ENDCLOCK]
      ,[DURATION]
      ,[BeginComCode]
      ,[EndComCode]
      ,[FPM]
      ,[EnterPicId]
      ,[ExitPicId]
      ,[LastEditUserCode]
      ,[LastEditDate]
      ,[Descript])
           SELECT [PERNO], 
                  '12/30', 
                  [BEGINTIME], 
                  [ENDDATE], 
                  [ENDTIME], 
                  [BBEGINTIME], 
                  [ENDDATE], 
                  [BENDTIME], 
                  [BEGINCLOCK], 
                  [ENDCLOCK], 
                  [DURATION], 
                  [BeginComCode], 
                  [EndComCode], 
                  [FPM], 
                  [EnterPicId], 
                  [ExitPicId], 
                  [LastEditUserCode], 
                  [LastEditDate], 
                  [Descript]                  
           FROM " + _connectionProperties.DbName + @"_1404..IOInfo
           WHERE BEGINDATE = '01/01'
           and ltrim(rtrim(perno)) = " + (isCardNo ? "(select top 1 ltrim(rtrim(perno)) from " + _connectionProperties.DbName + "_1403..prjRule where kartno = '" + data[0].Split(':')[1] + "' or kartno2 = '" + data[0].Split(':')[1] + "' )" : data[0].Split(':')[1]) + @"
and beginTime = '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + @"'
              
    DELETE " + _connectionProperties.DbName + @"_1404..IOInfo
       WHERE  BEGINDATE = '01/01'
           and ltrim(rtrim(perno)) = " + (isCardNo ? "(select top 1 ltrim(rtrim(perno)) from " + _connectionProperties.DbName + "_1403..prjRule where kartno = '" + data[0].Split(':')[1] + "' or kartno2 = '" + data[0].Split(':')[1] + "' )" : data[0].Split(':')[1]) + @"
and beginTime = '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + @"';


update " + _connectionProperties.DbName + @"_1403..IOInfo
set enddate = '12/30'
where enddate = '01/01' and endTime = '" + data[1].Substring(8, 2) + ":" + data[1].Substring(10, 2) + @"' 
and ltrim(rtrim(perno)) = " + (isCardNo ? "(select top 1 ltrim(rtrim(perno)) from " + _connectionProperties.DbName + "_1403..prjRule where kartno = '" + data[0].Split(':')[1] + "' or kartno2 = '" + data[0].Split(':')[1] + "' )" : data[0].Split(':')[1])+ "";

                    }
                    else
                    {
                        // The original value is split back into dates. For "140401050830",
                        // clockDate becomes '1404/01/05' and the IOInfo dates become '01/05'. Rows
                        // are found by the shifted number 140401060830, which is the original plus
                        // 10000.
                        query += string.Format(@"update clockDmp
set clockDate = '{0}'
where replace(clockDate , '/' , '') + replace(clockTime , ':' , '') = '{1}'
and  {2} ;

update  {3}_1404..IOInfo
set beginDate = '{4}'
where '1404' + replace(begindate , '/' , '')  + replace(begintime , ':' , '')   =  '{5}' 
       and ltrim(rtrim(perno)) = {6};

update  {7}_1404..IOInfo
set endDate = '{8}'
where '1404' + replace(enddate , '/' , '')  + replace(endTime , ':' , '')   =  '{9}' 
       and ltrim(rtrim(perno)) = {10}; ",
            data[1].Substring(0, 4) + "/" + data[1].Substring(4, 2) + "/" + data[1].Substring(6, 2),
            long.Parse(data[1]) + 10000, !isCardNo ? " (kartno = ( select top 1 kartNo from " + _connectionProperties.DbName + "_1404..prjRule where ltrim(rtrim(perno)) = '" + data[0].Split(':')[1] + @"') or kartno = ( select top 1 kartNo2 from " + _connectionProperties.DbName + "_1404..prjRule where ltrim(rtrim(perno)) = '" + data[0].Split(':')[1] + "' ))" : ("kartno = "+ data[0].Split(':')[1]), _connectionProperties.DbName,
            data[1].Substring(4, 2) + "/" + data[1].Substring(6, 2),
            long.Parse(data[1]) + 10000,
            (isCardNo ? "(select top 1 ltrim(rtrim(perno)) from " + _connectionProperties.DbName + "_1404..prjRule where kartno = '" + data[0].Split(':')[1] + "' or kartno2 = '" + data[0].Split(':')[1] + "' )" : data[0].Split(':')[1]), _connectionProperties.DbName,
            data[1].Substring(4, 2) + "/" + data[1].Substring(6, 2),
            long.Parse(data[1]) + 10000,
            (isCardNo ? "(select top 1 ltrim(rtrim(perno)) from " + _connectionProperties.DbName + "_1404..prjRule where kartno = '" + data[0].Split(':')[1] + "' or kartno2 = '" + data[0].Split(':')[1] + "' )" : data[0].Split(':')[1]));
                    }
                    query += Environment.NewLine;
                }
            }
            // Closes the TRY with a commit. On error the CATCH rolls back and re-raises, so
            // ExecuteNonQuery throws and the file deletion below is skipped.
            query = query + Environment.NewLine + @"COMMIT TRANSACTION t1;
END TRY
BEGIN CATCH
    ROLLBACK TRANSACTION t1;
    DECLARE @ErrorMessage NVARCHAR(4000);
    DECLARE @ErrorSeverity INT;
    DECLARE @ErrorState INT;

    SELECT 
        @ErrorMessage = ERROR_MESSAGE(),
        @ErrorSeverity = ERROR_SEVERITY(),
        @ErrorState = ERROR_STATE();

    RAISERROR (@ErrorMessage, @ErrorSeverity, @ErrorState);
END CATCH; ";

            var connection = new SqlConnection(_connectionString);

            SqlCommand command = new SqlCommand(query, connection);

            connection.Open();
            command.ExecuteNonQuery();
            // Reached only when the batch succeeded.
            System.IO.File.Delete("WinkartRestorePoint.dll");
        }

        /// <summary>
        /// Lists ClockRecordId and RecordDateTime for the clock with this IP, after a fixed cutoff
        /// and ordered by id. Any query failure returns an empty table instead of throwing.
        /// </summary>
        internal DataTable GetDumpServiceRecordForAnalize(string ip)
        {
            string query = @"SELECT ClockRecordId , RecordDateTime  FROM ClockRecord
left join Connection on Connection.HardwareId = ClockRecord.HardwareId
where Connection.IPAddress = @ip and RecordDateTime > '2025-03-20'
order by ClockRecordid asc";
            using (var con = new SqlConnection(_connectionString))
            {
                var command = new SqlCommand(query , con);
                // A null IP is sent as an empty string, which matches no real connection and
                // yields no rows.
                command.Parameters.AddWithValue("@ip", ip ?? "");
                var adp = new SqlDataAdapter(command);
                var ds = new DataSet();
                try 
                {
                    adp.Fill(ds);
                }
                catch 
                {
                    // A failed fill yields an empty DataTable without columns, so callers see no
                    // rows rather than an exception.
                    return new DataTable();
                }
                finally
                {
                    con.Dispose();
                }
                if (ds == null) return null;
                // The DataSet is always non-null here; table 0 is the query's single result set.
                return ds.Tables[0];
            }
        }

        internal void RestoreDumpServiceRecords()
        {
            var restorePoints = System.IO.File.ReadAllLines("DumpServiceRestorePoint.dll");
            var query = "";
            var parameters = new List<SqlParameter>();
            int n = 0;

            foreach (var rp in restorePoints)
            {
                // Each line is "index;ip;begin;end" as written by UpdateRecords(DateTime, …).
                var list = rp.Split(';');
                // The stored window is the pre-shift one. Adding a day matches the records where
                // they now sit. A begin of "2024-01-05 08:30" becomes "2024-01-06 08:30".
                var beginDateTime = DateTime.Parse(list[2], System.Globalization.CultureInfo.InvariantCulture).AddDays(1);
                var endDateTime = DateTime.Parse(list[3], System.Globalization.CultureInfo.InvariantCulture).AddDays(1);
                // Subtracts one day from records inside the shifted window whose id is at least
                // the stored index and whose HardwareId belongs to a connection with the stored
                // IP.
                query += "update ClockRecord set RecordDateTime =  DATEADD(DAY, -1, RecordDateTime) " + "\r\n" +
                "where (RecordDateTime between cast('" + beginDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "' as datetime)  and cast('" + endDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "' as datetime) )and clockRecordId >= @index" + n + "\r\n" +
                "and HardwareId in (select hardwareId from connection where ipaddress = @ip" + n + ") ;"+Environment.NewLine;
                // The index stays a string parameter, just as UpdateRecords passes it.
                parameters.Add(new SqlParameter("@index" + n, list[0]));
                parameters.Add(new SqlParameter("@ip" + n, list[1]));
                n++;
            }
            using (var con = new SqlConnection(_connectionString))
            {
                var cmd = new SqlCommand(query, con);
                cmd.Parameters.AddRange(parameters.ToArray());
                try
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    // Deleted only after ExecuteNonQuery returns; the catch rethrows, preserving
                    // the original exception.
                    System.IO.File.Delete("DumpServiceRestorePoint.dll");
                }
                catch(Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists id and a digit-only yyyyMMddHHmm datetime for the clock IP's rows dated from
        /// 1403/12/30 on, ordered by id. A failure returns an empty table.
        /// </summary>
        internal DataTable GetRestuarantRecordsForAnalize(string ip)
        {
            // Stripping '/' and ':' turns "1404/01/05" and "08:30" into "140401050830".
            string query = @"select id , replace(date,'/','')+ replace( time , ':' , '') datetime
from Tbl_ReportIoInfo
where date >= '1403/12/30' and ComIp = @ip
order by id asc";
            using (var con = new SqlConnection(_connectionString))
            {
                var command = new SqlCommand(query, con);
                command.Parameters.AddWithValue("@ip", ip ?? "");
                var adp = new SqlDataAdapter(command);
                var ds = new DataSet();
                try
                {
                    adp.Fill(ds);
                }
                catch
                {
                    // An empty DataTable without columns stands in for any query failure.
                    return new DataTable();
                }
                finally
                {
                    con.Dispose();
                }
                if (ds == null) return null;
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// Undoes every Restuarant forward run in RestuarantRestorePoint.dll in one batch, with
        /// parameters numbered per line, then deletes the file.
        /// </summary>
        internal void RestoreRestuarantRecords()
        {
            var restorePoints = System.IO.File.ReadAllLines("RestuarantRestorePoint.dll");
            var query = "";
            var parameters = new List<SqlParameter>();
            int n = 0;

            foreach (var rp in restorePoints)
            {
                var list = rp.Split(';');

                // The stored bounds are "yyyy/MM/dd HH:mm". The day at characters 8–9 is
                // incremented to match the moved rows, so "1404/01/05 08:30" becomes "1404/01/06
                // 08:30". A bound with day 30 or 31 becomes 31 or 32, not a next-month date.
                var beginDateTime = list[2].Substring(0 , 8) + (int.Parse(list[2].Substring(8, 2)) + 1).ToString().PadLeft(2 , '0') + list[2].Substring(10, 6);
                var endDateTime = list[3].Substring(0, 8) + (int.Parse(list[3].Substring(8, 2)) + 1).ToString().PadLeft(2, '0') + list[3].Substring(10, 6);
                // The '1404/01/01' rows return to '1403/12/30' first. The decrement then covers
                // only later dates, so rows originally on 1404/01/01, now on 01/02, come back to
                // 01/01. With the statements reversed, the first would catch those rows again and
                // move them to 1403/12/30.
                query += @"
update Tbl_ReportIoInfo
set Date = '1403/12/30'
where Date + ' ' + Time between @begin" + n + @"  and @end" + n + " and comip = @ip" + n + " and id >= @index" + n + " and date = '1404/01/01' "+ @"

update Tbl_ReportIoInfo
set Date = SUBSTRING(Date, 0, 9) + FORMAT(CAST(SUBSTRING(Date, 9, 2) AS INT) - 1, '00') 
where Date + ' ' + Time between @begin" + n + "  and @end" + n + @" and comip = @ip" + n + " and id >= @index" + n + @" and date > '1404/01/01'


 "+Environment.NewLine;
                // Each line adds four parameters under its own suffix, so n must advance once per
                // line.
                parameters.Add(new SqlParameter("@begin" + n, beginDateTime));
                parameters.Add(new SqlParameter("@end" + n, endDateTime));
                parameters.Add(new SqlParameter("@ip" + n, list[1]));
                parameters.Add(new SqlParameter("@index" + n, list[0]));
                n++;
            }
           
            using (var con = new SqlConnection(_connectionString))
            {
                var cmd = new SqlCommand(query, con);
                cmd.Parameters.AddRange(parameters.ToArray());
                try
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                    // Deleted only after the whole batch succeeds; on failure the exception is
                    // rethrown and the restore points stay on disk.
                    System.IO.File.Delete("RestuarantRestorePoint.dll");
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
    }
}
