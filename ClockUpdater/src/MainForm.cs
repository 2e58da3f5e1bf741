/*
 * Builds a two-tab window for a site database and its clocks. Every button hands its work to Run,
 * which shows the wait cursor, logs the text the job returns and turns any exception into a logged
 * failure. List clocks fills both _clockTable and the checked list in the same row order, so a
 * checked index is also a row index. The clock jobs, serial reading, analysis and record fixes all
 * depend on that list having been loaded first. Serials read from clocks pile up in _serials until
 * Report serials sends them. Each database call builds a fresh DataAccess from whatever the
 * connection boxes hold at that moment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ClockUpdater.Models;
using ClockUpdater.Utills;

namespace ClockUpdater
{
    /// <summary>
    /// The site's database and its clocks, the jobs on the checked clocks, the serial report and
    /// the record-date fixes. Every result and error goes to the log at the bottom.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Its items are the Software values bound in the constructor, and SelectedSoftware casts
        /// the selected one back.
        /// </summary>
        private readonly ComboBox _software = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        private readonly TextBox _server = new TextBox();
        private readonly TextBox _database = new TextBox();
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _connectionString = new TextBox { Width = 300 };
        /// <summary>
        /// Filled by ListClocks with one line per row of _clockTable, in the same order.
        /// CheckOnClick lets a single click toggle the check mark that picks a clock for the jobs.
        /// </summary>
        private readonly CheckedListBox _clocks = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        /// <summary>
        /// Read only when Check Elite password is clicked, because the button's lambda reads Text
        /// at that moment.
        /// </summary>
        private readonly TextBox _elitePassword = new TextBox();
        /// <summary>
        /// Parsed with int.Parse by ReportSerials, so text that is not a whole number makes that
        /// job fail, and the failure is logged.
        /// </summary>
        private readonly TextBox _lockType = new TextBox { Text = "0", Width = 40 };
        /// <summary>
        /// The four date and time boxes are read as Persian yyyy/MM/dd and HH:mm by
        /// PersianToDateTime for DumpService, and are passed on as raw text for any other software.
        /// </summary>
        private readonly TextBox _fromDate = new TextBox { Text = "1403/12/30" };
        private readonly TextBox _fromTime = new TextBox { Text = "00:00", Width = 50 };
        private readonly TextBox _toDate = new TextBox { Text = "1404/01/31" };
        private readonly TextBox _toTime = new TextBox { Text = "23:59", Width = 50 };
        private readonly TextBox _folder = new TextBox { Width = 200 };
        /// <summary>
        /// Set from the first cell of the selected grid row after an analysis, or typed by hand,
        /// and passed to the record fix as text.
        /// </summary>
        private readonly TextBox _startIndex = new TextBox { Width = 60 };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false };
        private readonly TextBox _log = new TextBox { Dock = DockStyle.Bottom, Height = 160, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Serials gathered by ReadSerials across every click, without repeats or empty values.
        /// Nothing in this form clears the list, so Report serials sends all of them.
        /// </summary>
        private readonly List<string> _serials = new List<string>();
        /// <summary>
        /// Null until the first List clocks run. Its rows line up one-to-one with the _clocks
        /// items.
        /// </summary>
        private DataTable _clockTable;

        /// <summary>
        /// Builds the tabs from rows of controls and wires each button straight to a job. The jobs
        /// run on the UI thread, so a long clock or database job holds the window until it ends.
        /// </summary>
        public MainForm()
        {
            Text = "Clock Updater";
            Width = 1100;
            Height = 700;
            _software.DataSource = Enum.GetValues(typeof(Software));

            var clocksTab = new TabPage("Clocks");
            clocksTab.Controls.Add(_clocks);
            // Connect, Firmware, Platform and the other clock buttons reuse OnCheckedClocks, which
            // disconnects after every job; Connect therefore only reports whether a connection
            // could be made.
            clocksTab.Controls.Add(Row(
                Button("Connect", () => OnCheckedClocks(clock => clock.Connect().ToString())),
                Button("Read serial", ReadSerials),
                Button("Firmware", () => OnCheckedClocks(clock => clock.GetFirmwareVersion())),
                Button("Platform", () => OnCheckedClocks(clock => clock.GetPlatform())),
                Button("Is empty", () => OnCheckedClocks(clock => clock.IsEmpty().ToString())),
                Label("Elite password"), _elitePassword,
                Button("Check Elite password", () => OnCheckedClocks(clock => clock.CheckElitePass(_elitePassword.Text).ToString())),
                Button("Update firmware", () => OnCheckedClocks(UpdateFirmware)),
                Button("Restore templates", () => OnCheckedClocks(clock =>
                {
                    clock.RestoreTemplateFromFileToDevice();
                    return "done";
                })),
                Label("Lock type"), _lockType,
                Button("Report serials", ReportSerials)));
            // Docked layout handles later-added controls first, so this connection row ends up
            // above the row of clock buttons, and _clocks fills the space below both rows.
            clocksTab.Controls.Add(Row(
                Label("Software"), _software, Label("Server"), _server, Label("Database"), _database,
                Label("User"), _user, Label("Password"), _password, Label("Connection string"), _connectionString,
                Button("Test connection", () => Run("Test connection", () => NewDataAccess().TestConnection().ToString())),
                Button("List clocks", ListClocks)));

            var recordsTab = new TabPage("Records");
            recordsTab.Controls.Add(_grid);
            recordsTab.Controls.Add(Row(
                Label("From"), _fromDate, _fromTime, Label("To"), _toDate, _toTime,
                Label("Folder of CLOCKDMP.TXT or trt.dat"), _folder, Button("...", ChooseFolder),
                Label("Start index"), _startIndex,
                Button("Fix record dates", UpdateRecords),
                Button("Analyse", Analyse),
                Button("IO records", () => Run("IO records", () => Show(NewDataAccess().GetIoRecords(_fromDate.Text, _toDate.Text, SelectedSoftware)))),
                Button("Fix chosen rows", () => Run("Fix chosen rows", () =>
                {
                    NewDataAccess().UpdateRecordsManually((DataTable)_grid.DataSource, SelectedSoftware);
                    return "done";
                })),
                Button("Undo from restore point", Restore)));
            // The column-count test means that only a two-column table in the grid changes the
            // start index.
            _grid.SelectionChanged += (sender, args) =>
            {
                // An analysed record's id becomes the start index of the fix.
                if (_grid.CurrentRow != null && _grid.Columns.Count == 2)
                    _startIndex.Text = Convert.ToString(_grid.CurrentRow.Cells[0].Value);
            };

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(clocksTab);
            tabs.TabPages.Add(recordsTab);
            // The Fill tab control is added before the bottom-docked log, so the log is laid out
            // first and the tabs take the space that remains.
            Controls.Add(tabs);
            Controls.Add(_log);
            // MessageLogged is static and outlives the form, so the handler is removed when the
            // form closes. Otherwise later Log calls would still reach this closed form's text
            // box.
            Utils.MessageLogged += AppendLog;
            FormClosed += (sender, args) => Utils.MessageLogged -= AppendLog;
        }

        private Software SelectedSoftware => (Software)_software.SelectedItem;

        private static Control Label(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        }

        private static Control Button(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (sender, args) => action();
            return button;
        }

        /// <summary>
        /// Lays its controls out left to right, wrapping onto a new line when the window is narrow,
        /// in a strip docked to the top of its parent.
        /// </summary>
        private static Control Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>
        /// Log may be raised from a thread other than the UI thread. In that case the line is
        /// re-posted to the UI thread with BeginInvoke, and that second call takes the else branch.
        /// </summary>
        private void AppendLog(string line)
        {
            if (InvokeRequired)
                BeginInvoke(new Action<string>(AppendLog), line);
            else
                _log.AppendText(line + Environment.NewLine);
        }

        /// <summary>
        /// Runs one job and logs what it returned, or its error.
        /// </summary>
        private void Run(string title, Func<string> job)
        {
            // Errors thrown anywhere in job, including parse errors and a missing checked clock,
            // end as one "failed" log line with the exception's message. The cursor is reset in
            // finally either way.
            Cursor = Cursors.WaitCursor;
            try
            {
                Utils.Log(title + ": " + job());
            }
            catch (Exception ex)
            {
                Utils.Log(title + " failed: " + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Builds a new DataAccess on every call from the boxes' current text. The flag is true
        /// only when Wintas is selected.
        /// </summary>
        private DataAccess NewDataAccess()
        {
            return new DataAccess(new ConnectionProperties
            {
                ServerName = _server.Text,
                DbName = _database.Text,
                Username = _user.Text,
                Password = _password.Text,
                ConnectionString = _connectionString.Text
            }, SelectedSoftware == Software.Wintas);
        }

        private void ListClocks()
        {
            Run("List clocks", () =>
            {
                // The table is kept so that later jobs can look up ip, port, type, DeviceId and
                // password by checked index.
                _clockTable = NewDataAccess().GetClockList(SelectedSoftware);
                _clocks.Items.Clear();
                foreach (DataRow row in _clockTable.Rows)
                    _clocks.Items.Add(string.Join(" | ", row["name"], row["ip"], row["port"], row["type"], row["DeviceId"]));
                return _clockTable.Rows.Count + " clocks";
            });
        }

        /// <summary>
        /// Matches the type column after trimming it and lowering its case, so " Elite " gives
        /// Elite. Both face spellings map to FaceZk, and any other text gives null, which
        /// OnCheckedClocks logs and skips.
        /// </summary>
        private static ClockType? ToClockType(string type)
        {
            switch (type.Trim().ToLower())
            {
                case "face130/160/190":
                case "face120/160/190":
                    return ClockType.FaceZk;
                case "face122":
                    return ClockType.Face122;
                case "elite":
                    return ClockType.Elite;
                case "shine":
                    return ClockType.Shine;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Makes a Clock for each checked row and runs the job on it, one clock after another.
        /// </summary>
        private void OnCheckedClocks(Func<Clock, string> job)
        {
            // Only logs the message; with nothing checked, the loop below has nothing to run.
            if (_clocks.CheckedIndices.Count == 0)
                Utils.Log("No clock is checked.");
            foreach (int index in _clocks.CheckedIndices)
            {
                // The checked index is used as the row index, which works because ListClocks added
                // one item per row in row order.
                var row = _clockTable.Rows[index];
                var type = ToClockType(Convert.ToString(row["type"]));
                if (type == null)
                {
                    Utils.Log(_clocks.Items[index] + ": unknown clock type");
                    continue;
                }
                // Each clock gets its own Run, so a failure is logged under that clock's list text
                // and the loop goes on to the next clock.
                Run(Convert.ToString(_clocks.Items[index]), () =>
                {
                    // The Clock is made inside the job, so a port or DeviceId that does not
                    // convert is also caught and logged by Run.
                    var clock = new Clock(Convert.ToString(row["ip"]), Convert.ToInt32(row["port"]), type.Value,
                        Convert.ToInt32(row["DeviceId"]), Convert.ToString(row["password"]));
                    try
                    {
                        return job(clock);
                    }
                    finally
                    {
                        // Disconnect runs even when the job throws; the exception still reaches
                        // Run afterwards.
                        clock.Disconnect();
                    }
                });
            }
        }

        private void ReadSerials()
        {
            OnCheckedClocks(clock =>
            {
                clock.Connect();
                var serial = clock.GetSerial();
                // Null or empty serials and repeats are not added, so reading the same clocks
                // twice leaves the list unchanged.
                if (!string.IsNullOrEmpty(serial) && !_serials.Contains(serial))
                    _serials.Add(serial);
                // An empty serial is logged as empty text; only a null serial gives "no serial".
                return serial ?? "no serial";
            });
        }

        private static string UpdateFirmware(Clock clock)
        {
            string error;
            var result = clock.Update(out error);
            // The error text is appended after a space only when Update filled it in, so a result
            // R with error E is logged as "R E".
            return result + (string.IsNullOrEmpty(error) ? string.Empty : " " + error);
        }

        private void ReportSerials()
        {
            Run("Report serials", () =>
            {
                var lockType = int.Parse(_lockType.Text);
                // The GET address is logged before the request is sent, with all gathered serials
                // joined by commas.
                Utils.Log("GET " + ApiCall.GenerateGetUrl(string.Empty, string.Join(",", _serials), lockType, SelectedSoftware));
                return ApiCall.SendRequest(string.Empty, _serials, lockType, SelectedSoftware).ToString();
            });
        }

        private string ChosenClockIp()
        {
            if (_clocks.CheckedIndices.Count == 0)
                throw new InvalidOperationException("Check the clock whose records are fixed.");
            // Uses only the first entry of CheckedIndices, even when several clocks are checked.
            return Convert.ToString(_clockTable.Rows[_clocks.CheckedIndices[0]]["ip"]);
        }

        private void ChooseFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // Cancelling the dialog leaves the folder box unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _folder.Text = dialog.SelectedPath;
            }
        }

        private void UpdateRecords()
        {
            Run("Fix record dates", () =>
            {
                string message;
                // DumpService takes real DateTime bounds built from the Persian boxes. Other
                // software receive the raw date and time text plus the folder box.
                if (SelectedSoftware == Software.DumpService)
                {
                    var from = PersianToDateTime(_fromDate.Text, _fromTime.Text);
                    var to = PersianToDateTime(_toDate.Text, _toTime.Text);
                    message = NewDataAccess().UpdateRecords(from, to, ChosenClockIp(), _startIndex.Text);
                }
                else
                {
                    message = NewDataAccess().UpdateRecords(_fromDate.Text, _fromTime.Text, _toDate.Text, _toTime.Text,
                        SelectedSoftware, ChosenClockIp(), _folder.Text, _startIndex.Text);
                }
                // A null or empty message is logged as "done".
                return string.IsNullOrEmpty(message) ? "done" : message;
            });
        }

        /// <summary>
        /// The Records tab's boxes hold Persian dates (yyyy/MM/dd) and times (HH:mm).
        /// </summary>
        private static DateTime PersianToDateTime(string date, string time)
        {
            // Splits on '/' and ':' and parses each part, so a time of 7:05 gives hour 7 and
            // minute 5. A missing part throws IndexOutOfRangeException and a non-number throws
            // FormatException; Run logs both. PersianCalendar.ToDateTime then returns the matching
            // Gregorian DateTime, and it throws when the day does not exist in that Persian month.
            var d = date.Split('/').Select(int.Parse).ToArray();
            var t = time.Split(':').Select(int.Parse).ToArray();
            return new PersianCalendar().ToDateTime(d[0], d[1], d[2], t[0], t[1], 0, 0);
        }

        private void Analyse()
        {
            Run("Analyse", () =>
            {
                // Each analysis reads the records of the first checked clock's ip and shows them
                // in the grid, where picking a row sets the start index.
                switch (SelectedSoftware)
                {
                    case Software.DumpService:
                        return Show(NewDataAccess().GetDumpServiceRecordForAnalize(ChosenClockIp()));
                    case Software.Restuarant:
                        return Show(NewDataAccess().GetRestuarantRecordsForAnalize(ChosenClockIp()));
                    default:
                        return "only DumpService and Restuarant records are analysed";
                }
            });
        }

        private string Show(DataTable table)
        {
            _grid.DataSource = table;
            // A null table clears the grid and reports "0 rows".
            return (table?.Rows.Count ?? 0) + " rows";
        }

        private void Restore()
        {
            Run("Undo from restore point", () =>
            {
                var dataAccess = NewDataAccess();
                // Each of the four software types has its own restore call. Any other value, such
                // as ClockTools or UnKnown, returns a message and makes no restore call.
                switch (SelectedSoftware)
                {
                    case Software.Wintas:
                        dataAccess.RestoreWintasRecords();
                        break;
                    case Software.Winkart:
                        dataAccess.RestoreWinkartRecords();
                        break;
                    case Software.DumpService:
                        dataAccess.RestoreDumpServiceRecords();
                        break;
                    case Software.Restuarant:
                        dataAccess.RestoreRestuarantRecords();
                        break;
                    default:
                        return "no restore point for " + SelectedSoftware;
                }
                return "done";
            });
        }
    }
}
