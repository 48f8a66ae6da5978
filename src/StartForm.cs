using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RemoteController
{
    /// <summary>
    /// 主視窗: 連接遙控伺服器, 顯示房間編號及連線狀態, 依遙控端要求傳送螢幕畫面
    /// </summary>
    public class StartForm : Form
    {
        const string _HubName = "RemoteHub";        // SignalR Hub name
        const int _HeartbeatInterval = 10000;       // 重新連線及 heartbeat 間隔(ms)
        const int _ScreenInterval = 1000;           // 螢幕擷取間隔(ms)

        RemoteServer mRemoteServer;                 // 與伺服器通訊
        Label mPinCodeLabel;                        // 房間編號
        Label mStatusLabel;                         // 連線狀態
        Timer mHeartbeatTimer;                      // 維持連線
        Timer mScreenTimer;                         // 擷取螢幕

        public StartForm()
        {
            InitializeComponent();

            mRemoteServer = new RemoteServer(Application.ProductName,
                ConfigSetting.Instance.RemoteServerHost, ConfigSetting.Instance.RemoteServerPort, _HubName);
            // 以下事件來自其他執行緒, 控制項只在 UI 執行緒更新
            mRemoteServer.NotifyJoin += (sender, args) =>
                BeginInvoke((MethodInvoker)delegate { mPinCodeLabel.Text = mRemoteServer.PinCode; });
            mRemoteServer.ConnectionStatus += (sender, args) =>
                BeginInvoke((MethodInvoker)delegate { mStatusLabel.Text = args.ToString(); });
            mRemoteServer.Error += (sender, args) =>
                BeginInvoke((MethodInvoker)delegate { mStatusLabel.Text = args; });
            mRemoteServer.ScreenTimer += (sender, args) =>
                BeginInvoke((MethodInvoker)delegate { mScreenTimer.Enabled = args; });
            mRemoteServer.GetAction += (sender, args) => Console.WriteLine("Action: {0}", args);
            mRemoteServer.RemoteController += (sender, args) => Console.WriteLine("遙控器狀態: {0}", args);
            mRemoteServer.NotifyLeave += (sender, args) => Console.WriteLine("離開: {0}", args);
            mRemoteServer.GetByteArray += (sender, stream, infoObj) =>
                Console.WriteLine("GetByteArray: {0} bytes, {1}", stream.Length, infoObj.ToString(Formatting.None));
        }

        /// <summary>
        /// 建立視窗控制項及計時器
        /// </summary>
        private void InitializeComponent()
        {
            mPinCodeLabel = new Label();
            mPinCodeLabel.Dock = DockStyle.Fill;
            mPinCodeLabel.Font = new Font(FontFamily.GenericSansSerif, 36F, FontStyle.Bold);
            mPinCodeLabel.TextAlign = ContentAlignment.MiddleCenter;

            mStatusLabel = new Label();
            mStatusLabel.Dock = DockStyle.Bottom;
            mStatusLabel.TextAlign = ContentAlignment.MiddleCenter;

            mHeartbeatTimer = new Timer();
            mHeartbeatTimer.Interval = _HeartbeatInterval;
            mHeartbeatTimer.Tick += (sender, e) =>
            {
                // 已連線時 Connect 不做任何事
                mRemoteServer.Connect();
                mRemoteServer.Heartbeat();
            };

            mScreenTimer = new Timer();
            mScreenTimer.Interval = _ScreenInterval;
            mScreenTimer.Tick += (sender, e) => mRemoteServer.sendData(captureScreen());

            ClientSize = new Size(320, 140);
            Controls.Add(mPinCodeLabel);
            Controls.Add(mStatusLabel);
            Text = Application.ProductName;
        }

        /// <summary>
        /// 擷取主螢幕為 JPEG
        /// </summary>
        /// <returns></returns>
        private static byte[] captureScreen()
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            using (Bitmap bmp = new Bitmap(bounds.Width, bounds.Height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            mRemoteServer.Connect();
            mHeartbeatTimer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            mHeartbeatTimer.Stop();
            mScreenTimer.Stop();
            // 已加入房間才離開
            if (!String.IsNullOrEmpty(mRemoteServer.PinCode))
            {
                try
                {
                    mRemoteServer.RequestStop();
                }
                catch (Exception)
                { }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// 第二個實體啟動時送來 WM_SHOWME: 還原視窗並移到最前面
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_SHOWME)
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                bool top = TopMost;
                TopMost = true;
                TopMost = top;
                Activate();
            }
            base.WndProc(ref m);
        }
    }
}
