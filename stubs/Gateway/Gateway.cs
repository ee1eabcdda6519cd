// Stand-in for the vendor's gateway server, which commands the GSM controllers. It serves the
// requests the app's CommsManager makes, each answer computed from its data (gateway.json, kept
// in memory) and the request. Messages it would send by SMS or WhatsApp are printed instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelteLix.Gateway
{
    public class GatewayData
    {
        public List<GatewayDevice> Devices { get; set; } = new List<GatewayDevice>();
    }

    public class GatewayDevice
    {
        public int DeviceId { get; set; }
        public string DeviceImei { get; set; }
        public string DeviceName { get; set; }
        public int DeviceType { get; set; }
        public string Number { get; set; }
        public bool Online { get; set; }
        public string Voltage { get; set; }
        public int Signal { get; set; }
        public string Firmware { get; set; }
        public int Antenna { get; set; }
        public string Airtime { get; set; }
        public string AirtimeLastUpdated { get; set; }
        public int RefreshPermissionVersion { get; set; }
        public List<AppNumber> AppNumbers { get; set; } = new List<AppNumber>();
        public List<GatewayIO> IOs { get; set; } = new List<GatewayIO>();
    }

    public class AppNumber
    {
        public string Number { get; set; }
        public int Admin { get; set; }
    }

    public class GatewayIO
    {
        public int IONumber { get; set; }
        public string IOName { get; set; }
        public int IODirection { get; set; }
        public string OnStateName { get; set; }
        public string OffStateName { get; set; }
        public bool StateNameVisible { get; set; }
        public int ButtonImageId { get; set; }
        public int OnStateColour { get; set; }
        public int OffStateColour { get; set; }
        /// <summary>State code: even 88-98 on, odd 89-99 off, 48-52 gate states.</summary>
        public int State { get; set; }
    }

    public class Gateway : IDisposable
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        readonly HttpListener listener = new HttpListener();

        public GatewayData Data { get; }
        /// <summary>What it sent by SMS or WhatsApp, as printed.</summary>
        public List<string> Sent { get; } = new List<string>();
        public Dictionary<string, string> PlayerIds { get; } = new Dictionary<string, string>();
        public Dictionary<string, bool> PushAllowed { get; } = new Dictionary<string, bool>();

        public Gateway(string dataFile)
        {
            Data = JsonSerializer.Deserialize<GatewayData>(File.ReadAllText(dataFile));
        }

        public static void Main(string[] args)
        {
            int urls = Array.IndexOf(args, "--urls");
            string url = urls >= 0 ? args[urls + 1] : "http://127.0.0.1:5080";
            var gateway = new Gateway(Path.Combine(AppContext.BaseDirectory, "gateway.json"));
            gateway.Start(url);
            Console.WriteLine("Gateway listening on " + url);
            Task.Delay(-1).Wait();
        }

        public void Start(string url)
        {
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose() => listener.Close();

        void Serve(HttpListenerContext context)
        {
            string raw = context.Request.RawUrl;
            int query = raw.IndexOf("?data=", StringComparison.Ordinal);
            string path = query < 0 ? raw : raw.Substring(0, query);
            string data = query < 0 ? "" : Uri.UnescapeDataString(raw.Substring(query + 6));
            string reply;
            try
            {
                lock (Data)
                    reply = Answer(path, data);
                context.Response.StatusCode = reply == null ? 404 : 200;
            }
            catch (Exception)
            {
                reply = "An error has occurred.";
                context.Response.StatusCode = 500;
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply ?? "Not Found", Json));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>The reply to one request; the server wraps it as a JSON string.</summary>
        string Answer(string path, string data)
        {
            switch (path)
            {
                case "/api/AppSMSD": return Send("sms", UnSipher(data));
                case "/api/AppWhatsappD": return Send("whatsapp", UnSipher(data));
                case "/api/AppRegister": return Deregister(UnSipher(data).Split('|'));
                case "/api/AppSet": return Settings(data.Split('|'));
            }
            string[] values = data.Split('|').Select(FromBase64).ToArray();
            switch (path)
            {
                case "/api/AppConfEn": return Configs(int.Parse(values[0]), values[1], values[2]);
                case "/api/AppStatusEn": return Status(Device(values[0]), values[1], values[2]);
                case "/api/AppIOStatesEN": return IOStates(Device(values[0]));
                case "/api/AppIOFavoriteOPEn": return Favourites(values[0], values.Skip(2).Select(Device));
                case "/api/AppActEn": return Activate(Device(values[0]), values[1], int.Parse(values[2]));
                default: return null;
            }
        }

        string Send(string channel, string phoneAndMessage)
        {
            int bar = phoneAndMessage.IndexOf('|');
            string line = "[" + channel + " " + phoneAndMessage.Substring(0, bar) + "] " + phoneAndMessage.Substring(bar + 1);
            Sent.Add(line);
            Console.WriteLine(line);
            return "SMS Queued";
        }

        string Deregister(string[] phoneAndPlayer)
        {
            foreach (var device in Data.Devices)
                device.AppNumbers.RemoveAll(n => n.Number == phoneAndPlayer[0]);
            PlayerIds.Remove(phoneAndPlayer[0]);
            return "Command Sent";
        }

        string Settings(string[] values)
        {
            PushAllowed[values[1]] = values[2] == "1";
            return "Settings Saved";
        }

        string Configs(int deviceId, string phone, string playerId)
        {
            PlayerIds[phone] = playerId;
            var devices = Data.Devices.Where(d => (deviceId == -1 || d.DeviceId == deviceId) && Access(d, phone) != null).ToList();
            if (devices.Count == 0)
                return Error("No Buttons for this number");
            return JsonSerializer.Serialize(new
            {
                DeviceCount = devices.Count,
                DeviceConfigs = devices.Select(d => new
                {
                    d.DeviceImei,
                    d.DeviceName,
                    d.DeviceId,
                    d.DeviceType,
                    DeviceAdmin = Access(d, phone).Admin,
                    ButtonCount = d.IOs.Count(io => io.IODirection == 0),
                    IOCount = d.IOs.Count,
                    IOConfigs = d.IOs.Select(io => new { io.IONumber, io.IOName, io.IODirection, io.OnStateName, io.OffStateName, io.StateNameVisible, io.ButtonImageId, io.OnStateColour, io.OffStateColour }),
                    d.RefreshPermissionVersion
                })
            }, Json);
        }

        string Status(GatewayDevice device, string phone, string command)
        {
            if (command == "3")
            {
                if (Access(device, phone) == null)
                    return "Config Required";
                return device.Online ? "Balance Request Queued" : "Device is Offline";
            }
            if (Access(device, phone) == null)
                return Error("Status not available");
            return JsonSerializer.Serialize(new
            {
                device.Voltage,
                device.Signal,
                device.Firmware,
                device.Antenna,
                OnlineStatus = device.Online ? "Active" : "Deactivated",
                device.Airtime,
                device.AirtimeLastUpdated,
                IOstates = string.Join(",", device.IOs.Select(io => io.State)),
                IODirections = string.Join(",", device.IOs.Select(io => io.IODirection)),
                device.Number
            }, Json);
        }

        string IOStates(GatewayDevice device) => device.Online ? JsonSerializer.Serialize(States(device), Json) : Error("Device is Offline");

        /// <summary>Where the app waits for JSON, a refusal comes as a JSON object with its message.</summary>
        static string Error(string message) => JsonSerializer.Serialize(new { Message = message }, Json);

        string Favourites(string phone, IEnumerable<GatewayDevice> devices)
        {
            var states = devices.Where(d => Access(d, phone) != null).Select(States).ToList();
            return JsonSerializer.Serialize(new { DeviceCount = states.Count, IOFav = states }, Json);
        }

        string Activate(GatewayDevice device, string phone, int ioNumber)
        {
            if (Access(device, phone) == null)
                return "Config Required";
            if (!device.Online)
                return "Device is Offline";
            var output = device.IOs.First(io => io.IONumber == ioNumber && io.IODirection == 0);
            output.State += output.State % 2 == 0 ? 1 : -1;
            return "Activation Queued";
        }

        static object States(GatewayDevice device) => new
        {
            IOCount = device.IOs.Count,
            device.DeviceId,
            device.RefreshPermissionVersion,
            IOList = device.IOs.OrderBy(io => io.IONumber).Select(io => new { io.IODirection, io.IOName, io.IONumber, IOState = "", IOStateID = io.State })
        };

        GatewayDevice Device(string deviceId) => Data.Devices.First(d => d.DeviceId == int.Parse(deviceId));

        static AppNumber Access(GatewayDevice device, string phone) => device.AppNumbers.FirstOrDefault(n => n.Number == phone);

        static string FromBase64(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        /// <summary>
        /// Reads the app's SipherNumber encoding: each character shifted by 53, the two halves
        /// reversed and swapped, then shifted by 145; of an odd length, the right half is the longer.
        /// </summary>
        static string UnSipher(string value)
        {
            string swapped = Shift(value, -145);
            int half = swapped.Length - swapped.Length / 2;
            string right = Reverse(swapped.Substring(0, half));
            string left = Reverse(swapped.Substring(half));
            return Shift(left + right, -53);
        }

        static string Shift(string value, int shift) => new string(value.Select(c => (char)(c + shift)).ToArray());

        static string Reverse(string value) => new string(value.Reverse().ToArray());
    }
}
