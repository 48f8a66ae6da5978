// Stand-in for the remote SignalR 2 hub server that RemoteServer talks to, which is not to be had
// here. It speaks the SignalR 2 protocol over HTTP with server-sent events only, keeps rooms by pin
// code in memory, prints every call it takes and plays the remote controller from standard input:
// a line "<pin> <method> <JSON array of arguments>" calls that method on every client in the room.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace RemoteController.Stubs
{
    /// <summary>
    /// 遠端 hub 伺服器的替身
    /// </summary>
    public class HubServer : IDisposable
    {
        /// <summary>
        /// 一個 SignalR 連線
        /// </summary>
        class Client
        {
            public string Id;                       // 連線編號, 也當作 connectionToken
            public string Hub;                      // 用戶端送來的 hub 名稱
            public string Pin;                      // 所在房間編號
            public bool IsCreater;                  // 是否為房間建立者
            public HttpListenerResponse Events;     // server-sent events 串流
        }

        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, Client> _clients = new Dictionary<string, Client>();
        readonly Random _random = new Random();
        int mMessageId = 0;

        // 第一個參數是位元組陣列 (base64) 的呼叫, 只印長度
        static readonly string[] _byteArrayCalls = { "SendScreenImage", "SendByteArray" };

        /// <summary>
        /// 收到用戶端呼叫: 方法, 連線編號, 參數
        /// </summary>
        public event Action<string, string, JArray> Called;

        public HubServer(string host, int port)
        {
            _listener.Prefixes.Add(String.Format("http://{0}:{1}/signalr/", host, port));
            _listener.Start();
            new Thread(listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// 呼叫房間裡每個用戶端的方法
        /// </summary>
        public void Send(string pin, string method, JArray args)
        {
            lock (_clients)
            {
                foreach (Client client in room(pin))
                {
                    send(client, method, args);
                }
            }
        }

        private void listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => handle(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            Client client = null;
            string token = context.Request.QueryString["connectionToken"];
            lock (_clients)
            {
                if (token != null)
                    _clients.TryGetValue(token, out client);
            }
            string path = context.Request.Url.AbsolutePath;
            if (path == "/signalr/negotiate")
            {
                string id = Guid.NewGuid().ToString();
                lock (_clients)
                {
                    _clients[id] = new Client { Id = id };
                }
                reply(response, "{\"Url\":\"/signalr\",\"ConnectionToken\":\"" + id + "\",\"ConnectionId\":\"" + id + "\","
                    + "\"KeepAliveTimeout\":null,\"DisconnectTimeout\":30,\"ConnectionTimeout\":110,\"TryWebSockets\":false,"
                    + "\"ProtocolVersion\":\"1.5\",\"TransportConnectTimeout\":5,\"LongPollDelay\":0}");
            }
            else if (client == null)
            {
                response.StatusCode = 404;
                response.Close();
            }
            else if (path == "/signalr/connect")
            {
                // 串流保持開啟, 之後的呼叫都由這裡送出
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                lock (_clients)
                {
                    client.Events = response;
                    write(client, "initialized");
                    write(client, "{\"C\":\"0\",\"S\":1,\"M\":[]}");
                }
            }
            else if (path == "/signalr/start")
            {
                reply(response, "{\"Response\":\"started\"}");
            }
            else if (path == "/signalr/abort")
            {
                lock (_clients)
                {
                    leave(client);
                    _clients.Remove(client.Id);
                    if (client.Events != null)
                        client.Events.Abort();
                }
                reply(response, "");
            }
            else if (path == "/signalr/send")
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // 表單只有 data 一欄
                JObject data = JObject.Parse(Uri.UnescapeDataString(body.Substring("data=".Length).Replace('+', ' ')));
                call(client, (string)data["H"], (string)data["M"], (JArray)data["A"]);
                reply(response, new JObject { { "I", data["I"] } }.ToString(Formatting.None));
            }
            else
            {
                response.StatusCode = 404;
                response.Close();
            }
        }

        /// <summary>
        /// hub 的方法: Join 及 Leave 管理房間, 其他只記錄
        /// </summary>
        private void call(Client client, string hub, string method, JArray args)
        {
            if (Called != null)
                Called(method, client.Id, args);
            lock (_clients)
            {
                client.Hub = hub;
                if (method == "Join")
                {
                    leave(client);
                    string pin = (string)JObject.Parse((string)args[0])["pinCode"];
                    if (String.IsNullOrEmpty(pin))
                    {
                        do
                        {
                            pin = _random.Next(10000).ToString("D4");
                        } while (room(pin).Any());
                    }
                    client.IsCreater = !room(pin).Any();
                    client.Pin = pin;
                    foreach (Client other in room(pin))
                    {
                        JObject notice = new JObject {
                            { "JoinType", other == client ? "self" : "other" }, { "IsCreater", other.IsCreater },
                            { "groupID", pin }, { "connectionId", client.Id }, { "message", "success" } };
                        send(other, "NotifyJoin", new JArray(notice.ToString(Formatting.None)));
                    }
                }
                else if (method == "Leave")
                {
                    leave(client);
                }
            }
        }

        private void leave(Client client)
        {
            string pin = client.Pin;
            client.Pin = null;
            foreach (Client other in room(pin))
            {
                send(other, "NotifyLeave", new JArray(client.Id));
            }
        }

        private IEnumerable<Client> room(string pin)
        {
            return _clients.Values.Where(client => pin != null && client.Pin == pin).ToList();
        }

        private void send(Client client, string method, JArray args)
        {
            JObject invocation = new JObject { { "H", client.Hub }, { "M", method }, { "A", args } };
            JObject message = new JObject { { "C", (++mMessageId).ToString() }, { "M", new JArray(invocation) } };
            write(client, message.ToString(Formatting.None));
        }

        private static void write(Client client, string data)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
                client.Events.OutputStream.Write(bytes, 0, bytes.Length);
                client.Events.OutputStream.Flush();
            }
            catch (Exception)
            { }
        }

        private static void reply(HttpListenerResponse response, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static void Main()
        {
            string host = ConfigurationManager.AppSettings["RemoteServerHost"];
            int port = int.Parse(ConfigurationManager.AppSettings["RemoteServerPort"]);
            using (HubServer hub = new HubServer(host, port))
            {
                hub.Called += (method, caller, args) => Console.WriteLine("{0} {1} {2}", method, caller,
                    String.Join(" ", args.Select((arg, i) => i == 0 && _byteArrayCalls.Contains(method)
                        ? Convert.FromBase64String((string)arg).Length + " bytes" : arg.ToString(Formatting.None))));
                Console.WriteLine("hub on http://{0}:{1}/signalr, input: <pin> <method> <JSON array>", host, port);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, 3);
                    try
                    {
                        hub.Send(parts[0], parts[1], JArray.Parse(parts[2]));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }
    }
}
