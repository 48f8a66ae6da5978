using Newtonsoft.Json.Linq;
using RemoteController.Stubs;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteController.Tests
{
    /// <summary>
    /// 每個工作一個測試, hub 替身在 tests/App.config 指定的本機 port 上
    /// </summary>
    public class RemoteControllerTests : IDisposable
    {
        static readonly TimeSpan _Wait = TimeSpan.FromSeconds(15);

        HubServer mHub;
        BlockingCollection<Tuple<string, JArray>> mCalls = new BlockingCollection<Tuple<string, JArray>>();   // hub 收到的呼叫

        public void Dispose()
        {
            if (mHub != null)
                mHub.Dispose();
        }

        private void startHub()
        {
            mHub = new HubServer(ConfigSetting.Instance.RemoteServerHost, ConfigSetting.Instance.RemoteServerPort);
            mHub.Called += (method, caller, args) => mCalls.Add(Tuple.Create(method, args));
        }

        /// <summary>
        /// 等待 hub 收到指定的呼叫, 傳回其參數
        /// </summary>
        private JArray waitCall(string method)
        {
            Tuple<string, JArray> call;
            while (mCalls.TryTake(out call, _Wait))
            {
                if (call.Item1 == method)
                    return call.Item2;
            }
            throw new TimeoutException(method);
        }

        private static void waitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < _Wait);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// 連線並加入房間, 直到可以送 Heartbeat
        /// </summary>
        private RemoteServer connect()
        {
            RemoteServer server = new RemoteServer("test", null, 0, "RemoteHub");
            server.Connect();
            waitCall("Hello");
            waitUntil(() => !String.IsNullOrEmpty(server.PinCode));
            // Hello 送出後才設定 mServerConnected
            waitUntil(() => (bool)typeof(RemoteServer).GetField("mServerConnected", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server));
            return server;
        }

        /// <summary>
        /// 如同 Program.Main 在 UI 執行緒上開啟主視窗
        /// </summary>
        private static StartForm showForm()
        {
            StartForm form = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Thread ui = new Thread(() =>
            {
                form = new StartForm();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(_Wait));
            return form;
        }

        private static RemoteServer serverOf(StartForm form)
        {
            return (RemoteServer)typeof(StartForm).GetField("mRemoteServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// 執行 action 後第一個 ConnectionStatus 應為 expected
        /// </summary>
        private static void assertStatus(RemoteServer server, Action action, RemoteServer.NotificationStatus expected)
        {
            BlockingCollection<RemoteServer.NotificationStatus> statuses = new BlockingCollection<RemoteServer.NotificationStatus>();
            server.ConnectionStatus += (sender, args) => statuses.Add(args);
            action();
            RemoteServer.NotificationStatus status;
            Assert.True(statuses.TryTake(out status, _Wait));
            Assert.Equal(expected, status);
        }

        private static string textOf(StartForm form, int control)
        {
            return (string)form.Invoke((Func<string>)(() => form.Controls[control].Text));
        }

        [Fact]
        public void Start_WritesMissingDllsAndLeavesExistingFile()
        {
            // 以名為 RemoteController 的 Mono 執行, Program 才不會把測試程式當成已執行的實體
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string output = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "RemoteController.exe", "RemoteController.exe.config", "libuser32.so" })
                File.Copy(Path.Combine(output, name), Path.Combine(dir, name));
            File.Copy("/proc/self/exe", Path.Combine(dir, "RemoteController"));
            string existing = Path.Combine(dir, "Newtonsoft.Json.dll");
            File.Copy(Path.Combine(output, "Newtonsoft.Json.dll"), existing);
            DateTime written = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(existing, written);

            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(dir, "RemoteController"), "RemoteController.exe");
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.EnvironmentVariables["TMPDIR"] = dir;
            using (Process program = Process.Start(info))
            {
                try
                {
                    waitUntil(() => File.Exists(Path.Combine(dir, "remotedesktop.log.log")));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(output, "Microsoft.AspNet.SignalR.Client.dll")),
                        File.ReadAllBytes(Path.Combine(dir, "Microsoft.AspNet.SignalR.Client.dll")));
                    Assert.Equal(written, File.GetLastWriteTime(existing));
                }
                finally
                {
                    program.Kill();
                }
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Connect_JoinsHubAndGetsPinCode()
        {
            startHub();
            StartForm form = showForm();
            JObject join = JObject.Parse((string)waitCall("Join")[0]);
            Assert.Equal("RemoteController", (string)join["clientName"]);
            Assert.Equal("", (string)join["pinCode"]);
            // 視窗顯示房間編號及連線狀態
            waitUntil(() => textOf(form, 1) == "onServerConnectSuccess" && textOf(form, 0) == serverOf(form).PinCode);
            Assert.Matches("^[0-9]{4}$", textOf(form, 0));
            form.Invoke((MethodInvoker)form.Close);
        }

        [Fact]
        public void Connect_WithoutServer_ReportsFault()
        {
            RemoteServer server = new RemoteServer("test", null, 0, "RemoteHub");
            assertStatus(server, server.Connect, RemoteServer.NotificationStatus.onServerConnectFault);
        }

        [Fact]
        public void Heartbeat_AfterJoin_ReportsSuccessThenFaultOnceDisconnected()
        {
            startHub();
            RemoteServer server = connect();
            assertStatus(server, server.Heartbeat, RemoteServer.NotificationStatus.onServerConnectSuccess);
            Assert.Equal(server.PinCode, (string)waitCall("Heartbeat")[0]);
            // 連線已中斷時 Invoke 立即丟出例外
            ((Microsoft.AspNet.SignalR.Client.Connection)typeof(RemoteServer).GetField("_connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server)).Stop();
            assertStatus(server, server.Heartbeat, RemoteServer.NotificationStatus.onServerConnectFault);
        }

        [Fact]
        public void ScreenTimer_SendsJpegScreensUntilStopped()
        {
            startHub();
            StartForm form = showForm();
            string pin = null;
            waitUntil(() => !String.IsNullOrEmpty(pin = serverOf(form).PinCode));
            mHub.Send(pin, "TimerAction", new JArray(true));
            byte[] image = Convert.FromBase64String((string)waitCall("SendScreenImage")[0]);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, image.Take(2));

            mHub.Send(pin, "TimerAction", new JArray(false));
            Thread.Sleep(2000);
            while (mCalls.TryTake(out _))
            { }
            Thread.Sleep(2000);
            Assert.DoesNotContain(mCalls, call => call.Item1 == "SendScreenImage");
            form.Invoke((MethodInvoker)form.Close);
        }

        [Fact]
        public void HubNotices_ReachTheirEvents()
        {
            startHub();
            RemoteServer server = connect();
            BlockingCollection<string> events = new BlockingCollection<string>();
            server.GetAction += (sender, args) => events.Add("Action " + args);
            server.RemoteController += (sender, args) => events.Add("ConnectionStatus " + args);
            server.GetByteArray += (sender, stream, infoObj) => events.Add("GetByteArray " + stream.Length + " " + infoObj["kind"]);
            server.NotifyLeave += (sender, args) => events.Add("NotifyLeave " + args);
            mHub.Send(server.PinCode, "Action", new JArray("next"));
            mHub.Send(server.PinCode, "ConnectionStatus", new JArray("online"));
            mHub.Send(server.PinCode, "GetByteArray", new JArray(Convert.ToBase64String(new byte[] { 1, 2, 3 }), "{\"kind\":\"x\"}"));
            mHub.Send(server.PinCode, "NotifyLeave", new JArray("phone"));

            string[] expected = { "Action next", "ConnectionStatus online", "GetByteArray 3 x", "NotifyLeave phone" };
            Assert.Equal(expected, expected.Select(e => events.TryTake(out string got, _Wait) ? got : null));
        }

        [Fact]
        public void Sends_ReachHubWithArguments()
        {
            startHub();
            RemoteServer server = connect();
            // null 及空陣列不送出
            server.sendData(null);
            server.sendData(new byte[0]);
            server.sendData(new byte[] { 4, 5 });
            server.SendEBookName("book");
            server.SendAction("next");
            server.SendByteArray(new byte[] { 1, 2, 3 }, new JObject { { "kind", "x" } });

            Assert.Equal(new byte[] { 4, 5 }, Convert.FromBase64String((string)waitCall("SendScreenImage")[0]));
            Assert.Equal("book", (string)waitCall("SendEBookName")[0]);
            Assert.Equal("next", (string)waitCall("SendAction")[0]);
            JArray args = waitCall("SendByteArray");
            Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String((string)args[0]));
            Assert.Equal("x", (string)JObject.Parse((string)args[1])["kind"]);
            Thread.Sleep(500);
            Assert.DoesNotContain(mCalls, call => call.Item1 == "SendScreenImage");
        }

        [Fact]
        public void RequestStop_SendsLeaveWithPin()
        {
            startHub();
            RemoteServer server = connect();
            server.RequestStop();
            Assert.Equal(server.PinCode, (string)waitCall("Leave")[0]);
        }

        [Fact]
        public void ShowMe_BringsFormBack()
        {
            StartForm form = showForm();
            form.Invoke((MethodInvoker)(() => form.WindowState = FormWindowState.Minimized));
            waitUntil(() => (FormWindowState)form.Invoke((Func<FormWindowState>)(() => form.WindowState)) == FormWindowState.Minimized);
            // 如同第二個實體的 Program.Main
            NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            waitUntil(() => (FormWindowState)form.Invoke((Func<FormWindowState>)(() => form.WindowState)) == FormWindowState.Normal);
            form.Invoke((MethodInvoker)form.Close);
        }

        /// <summary>
        /// 直接引發 NotifyJoin
        /// </summary>
        class JoinNotice : RemoteServer
        {
            public JoinNotice() : base("test", null, 0, "RemoteHub")
            {
            }

            public void Notify(string args)
            {
                OnNotifyJoin(this, args);
            }
        }

        [Fact]
        public void OnNotifyJoin_TakesGroupIdAsPinCode()
        {
            JoinNotice server = new JoinNotice();
            server.Notify("{\"JoinType\":\"other\",\"groupID\":\"1234\"}");
            Assert.Equal("1234", server.PinCode);
            server.Notify("{\"JoinType\":\"other\"}");
            Assert.Null(server.PinCode);
        }

        [Fact]
        public void SaveResourceToLocal_NotEmbedded_ReturnsFalse()
        {
            // 絕對路徑使 Path.Combine 不寫入 Application.StartupPath
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            MethodInfo save = typeof(Program).GetMethod("saveResourceToLocal", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.False((bool)save.Invoke(null, new object[] { Path.Combine(dir, "Missing.dll") }));
            Directory.Delete(dir, true);
        }
    }
}
