/*
 * Runs DataAccess against live databases: a local MySQL tasdb for Wintas, and a TdsServer started
 * for each test that serves SQL Server tables from CSV files and logs every query to sql.log. Each
 * test gets a fresh temp folder that is also the current directory, because the *RestorePoint.dll
 * files are written and deleted by UpdateRecords and the Restore methods, and the tests find them
 * by relative path. Assertions check the rows read back, the restore-point lines and fragments of
 * the logged SQL.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClockUpdater.Utills;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using SqlServerStandIn;
using Xunit;

namespace ClockUpdater.Tests
{
    /// <summary>
    /// The site-database jobs: Wintas on the MariaDB that .ci/run starts, the SQL Server sites on
    /// the TDS stand-in. One class, since DataAccess keeps its connection string in a static field.
    /// </summary>
    public class DataAccessTests : IDisposable
    {
        private const string Ip = "127.0.0.1";
        /// <summary>
        /// A GUID-named folder keeps repeated runs from sharing CSV data, logs or restore points.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sites-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly TdsServer _sqlServer;

        public DataAccessTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "data"));
            // The current directory is switched before any DataAccess call so that restore points
            // land in the temp folder. Dispose puts it back before deleting the folder, since
            // Windows will not delete a folder that is still the current directory.
            Environment.CurrentDirectory = _folder;
            // Port 0 gives the server a free port, later read through _sqlServer.Port. The data
            // folder holds one CSV per table, named after the table.
            _sqlServer = new TdsServer(0, Path.Combine(_folder, "data"), Path.Combine(_folder, "sql.log"));
            _sqlServer.Start();
        }

        public void Dispose()
        {
            _sqlServer.Stop();
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A dump line: the card at 6, the time at 17, month and day at 21 and the year at 26.
        /// </summary>
        private static string DumpLine(long card, string time, string monthDay, string year)
        {
            // For card 1234, time 0830, month-day 1230 and year 03, the line is 0000010000001234
            // 08301230 03 127.0.0.1. The card is padded to ten digits, so a two-digit Wintas year
            // and a four-digit Winkart year both start at 26, and the IP follows them.
            return "000001" + card.ToString().PadLeft(10, '0') + " " + time + monthDay + " " + year + " " + Ip;
        }

        private static void Wintas(string sql)
        {
            // Seeds tables through its own fixed connection rather than through DataAccess. One
            // ExecuteNonQuery runs all the semicolon-separated statements.
            using (var connection = new MySqlConnection("Server=localhost;Database=tasdb;Uid=MySQL_Wintas;Password=YOUR_PASSWORD;"))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        private static string[] WintasIo()
        {
            var table = new DataTable();
            using (var connection = new MySqlConnection("Server=localhost;Database=tasdb;Uid=MySQL_Wintas;Password=YOUR_PASSWORD;"))
                new MySqlDataAdapter("select enterdate, entertime, exitdate from ioinfo order by entertime", connection).Fill(table);
            // Each row becomes enterdate, entertime and exitdate joined by spaces, so an empty
            // exitdate leaves the trailing space the expected arrays include.
            return table.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2]).ToArray();
        }

        private DataAccess SqlServer(string database)
        {
            // Every call builds a new DataAccess. The short Connect Timeout stops an unreachable
            // server from stalling the test.
            return new DataAccess(new ConnectionProperties
            {
                DbName = database,
                ConnectionString = $"Server=127.0.0.1,{_sqlServer.Port};Database={database};User Id=site;Password=site;Connect Timeout=5"
            });
        }

        private void Data(string table, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(_folder, "data", table + ".csv"), lines);
        }

        /// <summary>
        /// Read whole on each access, so an assertion sees every statement logged so far by all
        /// DataAccess instances in the test.
        /// </summary>
        private string SqlLog => File.ReadAllText(Path.Combine(_folder, "sql.log"));

        [Fact]
        public void WintasMovesRecordsADayPastTheNewYearAndRestoresThem()
        {
            Wintas("delete from person; delete from ioinfo; delete from invalidcards;" +
                   "insert into person values (1, 'Ali', 'Rahimi', 1234);" +
                   "insert into ioinfo values (1, '1403/12/30', '08:30', '1403/12/30', '17:00'), (1, '1404/01/05', '09:00', '', ''), (1, '1403/12/29', '07:00', '', '');");
            // The trt.dat dump repeats the same punches with a two-digit year and is written to
            // _folder, the folder UpdateRecords receives.
            File.WriteAllLines(Path.Combine(_folder, "trt.dat"), new[]
            {
                DumpLine(1234, "0830", "1230", "03"), DumpLine(1234, "1700", "1230", "03"),
                DumpLine(1234, "0900", "0105", "04"), DumpLine(1234, "0700", "1229", "03")
            });

            var dataAccess = new DataAccess(new ConnectionProperties(), true);
            // The range 1403/12/30 00:00 to 1404/01/31 23:59 covers two of the three rows. An
            // empty string is the success result.
            Assert.Equal("", dataAccess.UpdateRecords("1403/12/30", "00:00", "1404/01/31", "23:59", Software.Wintas, Ip, _folder, ""));
            // Rows in range move one day later. 1403/12/30, the year's last day, becomes
            // 1404/01/01 in both enter and exit date, and 1404/01/05 becomes 1404/01/06. The
            // 1403/12/29 row lies before the range and stays.
            Assert.Equal(new[] { "1403/12/29 07:00 ", "1404/01/01 08:30 1404/01/01", "1404/01/06 09:00 " }, WintasIo());
            Assert.True(File.Exists("WintasRestorePoint.dll"));

            // Restoring puts both moved rows back on their original dates and removes the
            // restore-point file.
            dataAccess.RestoreWintasRecords();
            Assert.Equal(new[] { "1403/12/29 07:00 ", "1403/12/30 08:30 1403/12/30", "1404/01/05 09:00 " }, WintasIo());
            Assert.False(File.Exists("WintasRestorePoint.dll"));
        }

        [Fact]
        public void WintasListsIoRecordsAndFixesTheChosenRows()
        {
            Wintas("delete from person; delete from ioinfo;" +
                   "insert into person values (2, 'Sara', 'Amini', 99);" +
                   "insert into ioinfo values (2, '1404/01/03', '08:00', '', ''), (2, '1404/01/04', '10:00', '', '');");
            var dataAccess = new DataAccess(new ConnectionProperties(), true);
            var rows = dataAccess.GetIoRecords("1404/01/01", "1404/01/31", Software.Wintas);
            Assert.Equal(2, rows.Rows.Count);
            // The name column joins the person's first and last name with a space.
            Assert.Equal("Sara Amini", rows.Rows[0]["name"]);

            // Only the second row is selected, so UpdateRecordsManually moves just 1404/01/04 to
            // 1404/01/05 and leaves 1404/01/03.
            rows.Rows[1]["selected"] = "true";
            dataAccess.UpdateRecordsManually(rows, Software.Wintas);
            Assert.Equal(new[] { "1404/01/03 08:00 ", "1404/01/05 10:00 " }, WintasIo());
        }

        [Fact]
        public void WintasClocksComeFromTheRegistry()
        {
            // The value lists clocks separated by "-", each as name, number, IP, port and further
            // fields, with a ;ST type tag. The expected list maps Face122 to face122 and Shine to
            // elite, and the third entry, type Other on port 1, is not listed.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DorviNex\WinTas\TasMain"))
                key.SetValue("ConnectionProperties", "-Gate,1,127.0.0.1,5005,0,0,x;STFace122,,-Hall,2,127.0.0.2,5005,0,0,x;STShine,99,-Old,3,127.0.0.3,1,0,0,x;STOther,,-");
            try
            {
                var clocks = new DataAccess(new ConnectionProperties(), true).GetClockList(Software.Wintas);
                Assert.Equal(new[] { "Gate 127.0.0.1 face122", "Hall 127.0.0.2 elite" },
                    clocks.Rows.Cast<DataRow>().Select(r => r["name"] + " " + r["ip"] + " " + r["type"]));
            }
            finally
            {
                // Deleting the tree in finally clears the key from the current user's registry
                // even when GetClockList throws.
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\DorviNex");
            }
        }

        [Fact]
        public void SqlServerSitesConnectAndListTheirClocks()
        {
            // Each site reads clocks from its own table: Winkart from coms, the restaurant (Food)
            // from DfnComs and the dump service from Hardware. The first CSV line names the
            // columns.
            Data("coms", "name,ip,port,active,type,DeviceId,password", "Door,127.0.0.1,5005,true,face122,1,");
            Data("DfnComs", "name,ip,port,active,type,DeviceId,password", "Kitchen,127.0.0.1,4370,true,face130/160/190,1,");
            Data("Hardware", "name,ip,port,active,type,DeviceId,password", "Gate,127.0.0.1,5005,true,elite,1,12");
            Assert.True(SqlServer("Winkart").TestConnection());
            // Nothing listens on port 1, so TestConnection reports false instead of throwing; the
            // 2-second timeout bounds the wait.
            Assert.False(new DataAccess(new ConnectionProperties { ConnectionString = "Server=127.0.0.1,1;Database=x;User Id=u;Password=p;Connect Timeout=2" }).TestConnection());

            Assert.Equal("Door", SqlServer("Winkart").GetClockList(Software.Winkart).Rows[0]["name"]);
            Assert.Equal("Kitchen", SqlServer("Food").GetClockList(Software.Restuarant).Rows[0]["name"]);
            Assert.Equal("elite", SqlServer("Dump").GetClockList(Software.DumpService).Rows[0]["type"]);
            // The per-site clock filters are checked on the logged query text.
            Assert.Contains("from coms where (clockType in (2,3) or (ISRS_232 = 2 ))", SqlLog);
            Assert.Contains("from DfnComs where deviceType = 2", SqlLog);
        }

        [Fact]
        public void WinkartFixesTheDumpedRecordsAndRestoresThem()
        {
            // The Winkart dump uses four-digit years. The 1403/12/29 punch lies before the range;
            // the other two are in it.
            File.WriteAllLines(Path.Combine(_folder, "CLOCKDMP.TXT"), new[]
            {
                DumpLine(55, "0830", "1230", "1403"), DumpLine(55, "0900", "0102", "1404"), DumpLine(55, "0700", "1229", "1403")
            });
            var winkart = SqlServer("Winkart");
            Assert.Equal("", winkart.UpdateRecords("1403/12/30", "00:00", "1404/01/31", "23:59", Software.Winkart, Ip, _folder, ""));
            Assert.Contains("WHERE LTRIM(RTRIM(COMNO)) = '127.0.0.1';", SqlLog);
            // CLOCKDATE 1404/01/01 is the 1403/12/30 punch moved onto the next year's first day.
            Assert.Contains("CLOCKDATE = '1404/01/01'", SqlLog);
            // Each moved punch is saved as cardNo:55 plus its original yyyyMMddHHmm, here
            // 1404/01/02 09:00 and 1403/12/30 08:30. The out-of-range punch has no line.
            Assert.Equal(new[] { "cardNo:55;140401020900", "cardNo:55;140312300830" }, File.ReadAllLines("WinkartRestorePoint.dll"));

            winkart.RestoreWinkartRecords();
            // The restore writes back by card number, as the kartno filter in the log shows.
            Assert.Contains("kartno = 55", SqlLog);
            Assert.False(File.Exists("WinkartRestorePoint.dll"));
        }

        [Fact]
        public void RestaurantAndDumpServiceFixesSendTheirValuesAndRestoreThem()
        {
            var restaurant = SqlServer("Food");
            // The last argument, 7, reaches the query as @index. It is saved with the IP and the
            // range as one semicolon-separated restore line.
            Assert.Equal("", restaurant.UpdateRecords("1403/12/30", "00:00", "1404/01/31", "23:59", Software.Restuarant, Ip, _folder, "7"));
            Assert.Contains("-- @beginDateTime = 1403/12/30 00:00", SqlLog);
            Assert.Contains("-- @index = 7", SqlLog);
            Assert.Equal(new[] { "7;127.0.0.1;1403/12/30 00:00;1404/01/31 23:59" }, File.ReadAllLines("RestuarantRestorePoint.dll"));
            restaurant.RestoreRestuarantRecords();
            // @begin0 is one day after the saved begin: 1403/12/30 becomes 1403/12/31.
            Assert.Contains("-- @begin0 = 1403/12/31 00:00", SqlLog);
            Assert.False(File.Exists("RestuarantRestorePoint.dll"));

            var dump = SqlServer("Dump");
            // The dump-service overload takes Gregorian DateTimes. The fix is a single one-day
            // DATEADD on ClockRecord, and the restore line stores index 0 with the dates as
            // yyyy-MM-dd HH:mm.
            Assert.Equal("", dump.UpdateRecords(new DateTime(2025, 3, 20), new DateTime(2025, 4, 20, 23, 59, 0), Ip, ""));
            Assert.Contains("update ClockRecord set RecordDateTime =  DATEADD(DAY, +1, RecordDateTime)", SqlLog);
            Assert.Contains("-- @ip = 127.0.0.1", SqlLog);
            Assert.Equal(new[] { "0;127.0.0.1;2025-03-20 00:00;2025-04-20 23:59" }, File.ReadAllLines("DumpServiceRestorePoint.dll"));
            dump.RestoreDumpServiceRecords();
            Assert.Contains("-- @ip0 = 127.0.0.1", SqlLog);
            Assert.False(File.Exists("DumpServiceRestorePoint.dll"));
        }

        [Fact]
        public void DumpServiceFixFromTheWindowTakesTheRecordsTabsPersianDates()
        {
            Data("Hardware", "name,ip,port,active,type,DeviceId,password", "Gate,127.0.0.1,5005,true,elite,1,12");
            var log = new System.Collections.Generic.List<string>();
            Utils.MessageLogged += log.Add;
            using (var form = new MainForm())
            {
                // The form's controls and handlers are private, so reflection reads the fields and
                // invokes the parameterless methods by name; renaming them in MainForm breaks this
                // test.
                T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                void Press(string name) => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                form.Show();
                Field<ComboBox>("_software").SelectedItem = Software.DumpService;
                Field<TextBox>("_connectionString").Text = $"Server=127.0.0.1,{_sqlServer.Port};Database=Dump;User Id=site;Password=site;Connect Timeout=5";
                Press("ListClocks");
                // The first listed clock is Gate, read from the Hardware CSV; checking it chooses
                // the clock UpdateRecords fixes.
                Field<CheckedListBox>("_clocks").SetItemChecked(0, true);
                Press("UpdateRecords");
            }
            // MessageLogged is static, so the handler is detached to keep later tests' messages
            // out of this list.
            Utils.MessageLogged -= log.Add;
            Assert.Contains(log, line => line.EndsWith("Fix record dates: done"));
            // The test sets no dates, yet the query gets 2025-03-20 00:00 to 2025-04-20 23:59, the
            // Gregorian days of 1403/12/30 and 1404/01/31.
            Assert.Contains("set @beginDateTime = '2025-03-20 00:00'", SqlLog);
            Assert.Contains("set @endDateTime = '2025-04-20 23:59'", SqlLog);
        }

        [Fact]
        public void WinkartIoRecordsAndTheAnalysedRecordsComeFromTheSite()
        {
            // These three CSVs feed the I/O list and the two analysis reads. Values come back as
            // text, so the ids below are compared as strings.
            Data("ClockDmp", "PERNO,name,date,time,ioType,device", "31,Reza Nouri,1404/01/02,08:00,,Door");
            Data("ClockRecord", "ClockRecordId,RecordDateTime", "900,2025-03-21 08:00");
            Data("Tbl_ReportIoInfo", "id,datetime", "41,140401020800");
            var winkart = SqlServer("Winkart");
            var rows = winkart.GetIoRecords("1404/01/01", "1404/01/31", Software.Winkart);
            Assert.Equal("Reza Nouri", rows.Rows[0]["name"]);
            Assert.Contains("-- @startDateParam = 1404/01/01", SqlLog);

            rows.Rows[0]["selected"] = "true";
            winkart.UpdateRecordsManually(rows, Software.Winkart);
            // A manual Winkart fix saves the row as perno:31 with its original yyyyMMddHHmm,
            // unlike the cardNo lines from UpdateRecords.
            Assert.Equal(new[] { "perno:31;140401020800" }, File.ReadAllLines("WinkartRestorePoint.dll"));

            // The dump-service and restaurant analysis reads take only the IP and return the first
            // CSV row of ClockRecord and Tbl_ReportIoInfo.
            Assert.Equal("900", SqlServer("Dump").GetDumpServiceRecordForAnalize(Ip).Rows[0]["ClockRecordId"]);
            Assert.Equal("41", SqlServer("Food").GetRestuarantRecordsForAnalize(Ip).Rows[0]["id"]);
        }
    }
}
