// Stand-in for the face terminal that StFace drives through HwDevComm (ST-Face 110/710), which
// can't be had here: a TCP listener on 127.0.0.1 that takes one text command a connection (as
// stubs/HwDevComm sends it, up to the end of the stream), answers it from its state and writes the
// state back to its XML file after each command. Written from what StFace sends and reads: every
// reply is Return(result="success" ...) with the name="value" fields StFace looks for, or
// Return(result="fail" ...) for what the terminal does not hold.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace StFaceTerminal
{
    public class FaceUser
    {
        public long Id;
        public string Name = "";
        public string CardNumber = "";
        public string Authority = "0X0";
        public string CheckType = "face";
        public string OpenDoorType = "face";
        public string Password = "";
        public List<string> FaceData = new List<string>();
    }

    public class FaceRecord
    {
        public long Id;
        public string Name = "";
        /// <summary>face, card, photo or password.</summary>
        public string Type = "face";
        /// <summary>0 none, 1 in, 2 out, 3-5 leave, 6-8 mission.</summary>
        public int Status;
        public DateTime Time;
    }

    public class FacePicture
    {
        public string Name;
        /// <summary>face, photo or card, as GetPictureName asks for them.</summary>
        public string Type = "face";
        public DateTime Time;
        public byte[] Data;
    }

    public class FaceCode
    {
        public int Number;
        public string Name;
    }

    public class FaceTerminalState
    {
        public string DeviceId = "";
        public string Edition = "";
        public int MaxFaces = 500;
        /// <summary>Device time less PC time, in seconds.</summary>
        public long ClockOffsetSeconds;
        public bool DaylightSupport;
        public string DaylightStart = "";
        public string DaylightEnd = "";
        public List<FaceUser> Users = new List<FaceUser>();
        public List<FaceRecord> Records = new List<FaceRecord>();
        public List<FacePicture> Pictures = new List<FacePicture>();
        public List<FaceCode> WorkCodes = new List<FaceCode>();
        public List<FaceCode> WorkStatus = new List<FaceCode>();
    }

    public class StFaceTerminalServer
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FaceTerminalState));

        private readonly TcpListener _listener;
        private readonly string _path;
        private readonly object _lock = new object();

        public StFaceTerminalServer(int port, string path)
        {
            _path = path;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public FaceTerminalState Load()
        {
            using (var stream = File.OpenRead(_path))
                return (FaceTerminalState)Serializer.Deserialize(stream);
        }

        public void Save(FaceTerminalState state)
        {
            using (var stream = File.Create(_path))
                Serializer.Serialize(stream, state);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped, during an accept or between two.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var command = new MemoryStream();
                stream.CopyTo(command);
                string reply;
                lock (_lock)
                {
                    var state = Load();
                    reply = Answer(Encoding.UTF8.GetString(command.ToArray()).Trim(), state);
                    Save(state);
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static string Success(string fields = "")
        {
            return "Return(result=\"success\"" + (fields.Length > 0 ? " " + fields : "") + ")";
        }

        private static string Fail(string reason)
        {
            return "Return(result=\"fail\" reason=\"" + reason + "\")";
        }

        /// <summary>The name="value" pairs of a command, in order; a name may come more than once.</summary>
        private static List<KeyValuePair<string, string>> Fields(string text)
        {
            return Regex.Matches(text, "([A-Za-z0-9_]+)\\s*=\\s*\"([^\"]*)\"").Cast<Match>()
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
        }

        private static string Field(List<KeyValuePair<string, string>> fields, string name)
        {
            return fields.FirstOrDefault(f => f.Key == name).Value;
        }

        /// <summary>A time as StFace writes it: Gregorian from year 1800 on, else Persian.</summary>
        private static DateTime ParseTime(string text)
        {
            var time = DateTime.ParseExact(text.Trim(), TimeFormat, CultureInfo.InvariantCulture);
            return time.Year > 1800 ? time
                : new PersianCalendar().ToDateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, 0);
        }

        private static string UserFields(FaceUser user)
        {
            var text = new StringBuilder($"id=\"{user.Id}\" name=\"{user.Name}\" card_num=\"{user.CardNumber}\" authority=\"{user.Authority}\" " +
                                         $"check_type=\"{user.CheckType}\" opendoor_type=\"{user.OpenDoorType}\" password=\"{user.Password}\"");
            foreach (var face in user.FaceData)
                text.Append($" face_data=\"{face}\"");
            return text.ToString();
        }

        private static List<FaceCode> Codes(List<KeyValuePair<string, string>> fields)
        {
            return fields.Select(f => new FaceCode { Number = int.Parse(f.Key), Name = f.Value }).ToList();
        }

        public string Answer(string command, FaceTerminalState state)
        {
            var open = command.IndexOf('(');
            var name = open < 0 ? command : command.Substring(0, open).Trim();
            var fields = Fields(open < 0 ? string.Empty : command.Substring(open));
            var now = DateTime.Now.AddSeconds(state.ClockOffsetSeconds);
            switch (name)
            {
                case "GetDeviceInfo":
                    return Success($"dev_id=\"{state.DeviceId}\" time=\"{now.ToString(TimeFormat, CultureInfo.InvariantCulture)}\" " +
                                   $"edition=\"{state.Edition}\" max_faceregist=\"{state.MaxFaces}\" " +
                                   $"real_faceregist=\"{state.Users.Count(u => u.FaceData.Count > 0)}\"");
                case "SetDeviceInfo":
                    state.ClockOffsetSeconds = (long)(ParseTime(Field(fields, "time")) - DateTime.Now).TotalSeconds;
                    return Success();
                case "GetRecord":
                    var from = ParseTime(Field(fields, "start_time"));
                    var to = ParseTime(Field(fields, "end_time"));
                    var records = state.Records.Where(r => r.Time >= from && r.Time <= to).ToList();
                    return Success($"total=\"{records.Count}\"" + string.Concat(records.Select(r =>
                        $" time=\"{r.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)}\" id=\"{r.Id}\" name=\"{r.Name}\" type=\"{r.Type}\" status=\"{r.Status}\"")));
                case "DeleteAllRecord":
                    state.Records.Clear();
                    return Success();
                case "GetEmployeeID":
                    return Success($"total=\"{state.Users.Count}\"" + string.Concat(state.Users.Select(u => $" id=\"{u.Id}\"")));
                case "GetEmployee":
                {
                    var user = state.Users.Find(u => u.Id.ToString() == Field(fields, "id"));
                    return user == null ? Fail("no such employee") : Success(UserFields(user));
                }
                case "SetEmployee":
                {
                    long id;
                    if (!long.TryParse(Field(fields, "id"), out id))
                        return Fail("no id");
                    state.Users.RemoveAll(u => u.Id == id);
                    state.Users.Add(new FaceUser
                    {
                        Id = id,
                        Name = Field(fields, "name") ?? "",
                        CardNumber = Field(fields, "card_num") ?? "",
                        Authority = Field(fields, "authority") ?? "0X0",
                        CheckType = Field(fields, "check_type") ?? "face",
                        OpenDoorType = Field(fields, "opendoor_type") ?? "face",
                        Password = Field(fields, "password") ?? "",
                        FaceData = fields.Where(f => f.Key == "face_data").Select(f => f.Value).ToList()
                    });
                    return Success();
                }
                case "SetNameTable":
                    foreach (var pair in fields)
                    {
                        var user = state.Users.Find(u => u.Id.ToString() == pair.Key);
                        if (user == null)
                            return Fail("no such employee " + pair.Key);
                        user.Name = pair.Value;
                    }
                    return Success();
                case "DeleteEmployee":
                    return state.Users.RemoveAll(u => u.Id.ToString() == Field(fields, "id")) > 0 ? Success() : Fail("no such employee");
                case "DeleteAllEmployee":
                    state.Users.Clear();
                    return Success();
                case "GetPictureName":
                    var day = Field(fields, "time");
                    var type = Field(fields, "type");
                    return Success(string.Join(" ", state.Pictures
                        .Where(p => p.Type == type && p.Time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == day)
                        .Select(p => $"name=\"{p.Name}\"")));
                case "GetPicture":
                    var picture = state.Pictures.Find(p => p.Name == Field(fields, "name"));
                    return picture == null ? Fail("no such picture") : Success($"photo=\"{Convert.ToBase64String(picture.Data)}\"");
                case "SetWorkCode":
                    state.WorkCodes.RemoveAll(c => fields.Any(f => f.Key == c.Number.ToString()));
                    state.WorkCodes.AddRange(Codes(fields));
                    return Success();
                case "ClearWorkCode":
                    state.WorkCodes.Clear();
                    return Success();
                case "SetWorkStatus":
                    state.WorkStatus = Codes(fields);
                    return Success();
                case "GetDayLight":
                    return state.DaylightSupport
                        ? Success($"support=\"1\" start_time=\"{state.DaylightStart}\" end_time=\"{state.DaylightEnd}\"")
                        : Success("daylight disabled");
                case "SetDayLight":
                    state.DaylightSupport = Field(fields, "support") == "1";
                    state.DaylightStart = Field(fields, "start_time") ?? "";
                    state.DaylightEnd = Field(fields, "end_time") ?? "";
                    return Success();
                default:
                    return Fail("unknown command " + name);
            }
        }
    }
}
