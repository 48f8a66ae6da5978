using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;


namespace RemoteController
{
    /// <summary>
    /// 與SignalR 通訊用類別
    /// </summary>
    public class RemoteServer
    {

        HubConnection _connection;           //SignalR連線
        IHubProxy _proxy;                    //SignalR 監聽回報的服務代理物件
        String _pincode;                     //房間編號
        String _Name;                        //應用程式名稱
        string _host;                        //伺服器 ip
        int _port;                           //伺服器 port
        String _channel;                     //SignalR Hub name

        const string _connectURL = "http://{0}:{1}";     //URL

        public String Name { get { return _Name; } }
        public String PinCode { get { return _pincode; } }

        string mConnectionId = null;                // 由SignalR 伺服器給的連線編號. (這不是房間編號, 也不是使用者名稱)
        string mLastJoinedConnectionId = null;      // 最後一次聯機的連線編號.
        bool mIsRoomOwner = false;                  // 是否為房間主人
        bool mServerConnected = false;              // 目前是否與伺服器連上線.

        /// <summary>
        /// 告知 UI 裡換人互動資訊
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnNotifyJoin(object sender, string args)
        {
            // Missing keys read as null. A payload that is not a JSON object throws here before
            // any field changes.
            JObject infoObj = JObject.Parse(args);
            string joinType = infoObj["JoinType"] != null ? infoObj["JoinType"].ToString() : null;
            // A JSON boolean true prints as "True" and the string "true" also matches after
            // ToLower. Anything else, or a missing key, gives false.
            bool isRoomOwner = infoObj["IsCreater"] != null
                && infoObj["IsCreater"].ToString().ToLower() == "true"
                ? true : false;
            string pincode = infoObj["groupID"] != null ? infoObj["groupID"].ToString() : null;
            string connectionId = infoObj["connectionId"] != null ? infoObj["connectionId"].ToString() : null;
            string joinMessage = infoObj["message"] != null ? infoObj["message"].ToString() : null;

            // 記錄實況 的連線 id
            if (joinType == "self")
            {
                // "self" always takes the new id, but it becomes the rejoin reference only when
                // message is "success".
                mConnectionId = connectionId;

                // 如果無重覆連線, 記錄目前連線時用的編號
                if (joinMessage == "success")
                {
                    mLastJoinedConnectionId = mConnectionId;
                }
            }
            else if (joinType == "rejoin")
            {
                // A rejoin is accepted only when it names the id last joined with "success";
                // otherwise both ids stay unchanged. Other join types change neither id.
                string preConnectionId = infoObj["preConnectionId"] != null ? infoObj["preConnectionId"].ToString() : null;

                // 重連前的就的連線編號
                if (preConnectionId != null && preConnectionId == mLastJoinedConnectionId)
                {
                    mConnectionId = connectionId;

                    // 如果無重覆連線, 記錄目前連線時用的編號
                    if (joinMessage == "success")
                    {
                        mLastJoinedConnectionId = mConnectionId;
                    }
                }
            }

            // set pincode
            if (_pincode != pincode)
            {
                // Overwritten on every notice, with null when groupID is absent.
                _pincode = pincode;
            }
            // 記錄是否為房間主人
            if (mIsRoomOwner != isRoomOwner)
            {
                mIsRoomOwner = isRoomOwner;
            }

            // Subscribers run after the fields are updated, so PinCode already holds the new
            // value.
            if (NotifyJoin != null)
            {
                NotifyJoin(sender, args);
            }
        }

        /// <summary>
        /// 告知 UI 有連線客戶端裡開連線.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnNotifyLeave(object sender, string args)
        {
            if (NotifyLeave != null)
            {
                NotifyLeave(sender, args);
            }
        }

        /// <summary>
        /// 告知UI SignalR返回了一個位元組陣列
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="stream"></param>
        /// <param name="infoObj"></param>
        protected virtual void OnGetByteArray(object sender, byte[] stream, JObject infoObj)
        {
            if (GetByteArray != null)
            {
                GetByteArray(sender, stream, infoObj);
            }
        }


        /// <summary>
        /// 通知UI有關連線伺服器的情況,以此來做連線情況下，按鈕的visible控制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnConnectionStatus(object sender, NotificationStatus args)
        {
            if (ConnectionStatus != null)
            {
                ConnectionStatus(sender, args);
            }
        }

        /// <summary>
        /// 告知UI有關SignalR返回的訊息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnGetAction(object sender, string args)
        {
            if (GetAction != null)
            {
                GetAction(sender, args);
            }
        }

        /// <summary>
        /// 告知UI錯誤訊息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnError(object sender, string args)
        {
            if (Error != null)
            {
                Error(sender, args);
            }
        }

        /// <summary>
        /// 觸發一個特定類型行為
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnScreenTimer(object sender, bool args)
        {
            if (ScreenTimer != null)
            {
                ScreenTimer(sender, args);
            }
        }

        /// <summary>
        /// OnRemoteController
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnRemoteController(object sender, string args)
        {
            if (RemoteController != null)
            {
                RemoteController(sender, args);
            }
        }

        /// <summary>
        /// 構造子.
        /// 預設指定連接的伺服器名稱(host), 與 hub 裡面的實例物件名稱(channel)
        /// </summary>
        /// <param name="name"></param>
        /// <param name="host"></param>
        /// <param name="channel"></param>
        public RemoteServer(String name, String host, int port, String channel)
        {
           // Host and port are replaced from ConfigSetting in init, so these values hold only
           // until Connect.
           _Name = name;
           _host = host;
            _port = port;
            _channel = channel;
            _pincode = "";
            mServerConnected = false;
        }

        /// <summary>
        /// 離開主機
        /// </summary>
        public void RequestStop()
        {
            // Blocks the caller until Leave completes, and needs a proxy from an earlier Connect.
            // A failed invoke is rethrown by Wait as an AggregateException.
            Leave().Wait();
        }

        /// <summary>
        /// 傳送屏幕銀幕
        /// </summary>
        /// <param name="buf"></param>
        public void sendData(byte[] buf)
        {
            // Null or empty buffers send nothing. The invoke task is not awaited, so only
            // exceptions thrown before the call starts are swallowed.
            if ((buf != null) && (buf.Length > 0))
            {
                try
                {
                    _proxy.Invoke("SendScreenImage", new object[] { buf });
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Connect settings from app.config
        /// </summary>
        public void Connect()
        {
            // 重覆連線只需初始化一次
            if (!mServerConnected)
            {
                // Reached only while not connected. The old connection is disposed and all state
                // is reset, so init attaches handlers to a fresh proxy.
                if (_connection != null)
                    _connection.Dispose();

                _connection = null;
                _proxy = null;
                _pincode = "";
                // Join then goes out with an empty pinCode; _pincode is set again only by
                // OnNotifyJoin.
                string errMsg = init();

                if (errMsg == "")
                {
                    // Wait covers only this continuation, not the nested Join continuation, so
                    // Connect can return before mServerConnected is set. A failed Start reports a
                    // fault and returns without throwing.
                    _connection.Start().ContinueWith(taskConnectToSignalR =>
                    {
                        // 連接失敗
                        if (taskConnectToSignalR.IsFaulted)
                        {
                            OnConnectionStatus(this, NotificationStatus.onServerConnectFault);
                            return;
                        }

                        // 加入發送訊息及回應接口
                        Join().ContinueWith(taskGetSignalRResponse =>
                        {
                            // 無連線時 null
                            if (taskGetSignalRResponse.IsFaulted)
                            {
                                OnConnectionStatus(this, NotificationStatus.onServerConnectFault);
                                return;
                            }

                            OnConnectionStatus(this, NotificationStatus.onServerConnectSuccess);
                            _proxy.Invoke("Hello",
                                            String.Format("GroupID={0} connected.", _pincode));
                            // Set only after Join succeeds; Heartbeat sends nothing until then.
                            // The Hello invoke is not awaited.
                            mServerConnected = true;
                        });

                    }).Wait();
                }
                else
                {
                    // init failures go to Error, not to ConnectionStatus.
                    OnError(this, "無法連接伺服器:(" + errMsg + ")");
                }
            }
        }

        /// <summary>
        /// 加入頻道
        /// </summary>
        /// <returns></returns>
        public Task Join()
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            JObject _Item = new JObject();
            _Item["clientName"] = _Name;
            _Item["pinCode"] = _pincode;
            _Item["verCode"] = fvi.FileVersion;

            return _proxy.Invoke("Join", _Item.ToString());
        }
        /// <summary>
        /// 離開頻道
        /// </summary>
        /// <returns></returns>
        public Task Leave()
        {
            // The pin code is sent as a plain string, not as JSON.
            return _proxy.Invoke("Leave", _pincode);
        }

        /// <summary>
        /// 傳送EBOOK text
        /// </summary>
        /// <param name="_ebookName"></param>
        public void SendEBookName(string _ebookName)
        {
            try
            {
                _proxy.Invoke("SendEBookName", _ebookName);
            }
            catch (Exception)
            { }
        }
        public void SendAction(string action)
        {
            try
            {
                _proxy.Invoke("SendAction", action);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// 傳送返回類型的回應
        /// </summary>
        /// <param name="byteArray"></param>
        /// <param name="infoObj"></param>
        public void SendByteArray(Byte[] byteArray, JObject infoObj)
        {
            try
            {
                // A null infoObj throws inside the try, so nothing is sent and no error is raised.
                _proxy.Invoke("SendByteArray", byteArray, infoObj.ToString());
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// to maintain socket during period
        /// </summary>
        public void Heartbeat()
        {
            // Each reply raises ConnectionStatus with success or fault, on whichever thread runs
            // the continuation; an Invoke that throws at once (link lost) raises the fault on the
            // caller's thread. mServerConnected is not changed here.
            if (mServerConnected)
            {
                try
                {
                    _proxy.Invoke("Heartbeat", _pincode)
                        .ContinueWith((task) =>
                        {
                            // 連接失敗
                            if (task.IsFaulted)
                            {
                                OnConnectionStatus(this, NotificationStatus.onServerConnectFault);
                                return;
                            }

                            OnConnectionStatus(this, NotificationStatus.onServerConnectSuccess);
                        });
                }
                catch (Exception)
                {
                    OnConnectionStatus(this, NotificationStatus.onServerConnectFault);
                }
            }
        }

        /// <summary>
        /// 初始化HuBConnection
        /// </summary>
        /// <returns></returns>
        private String init()
        {
            try
            {
                _host = ConfigSetting.Instance.RemoteServerHost;
                _port = ConfigSetting.Instance.RemoteServerPort;
                String _url = String.Format(_connectURL, _host, _port);
                _connection = new HubConnection(_url);
                _proxy = _connection.CreateHubProxy(_channel);
                assignEventHandler(_proxy);
                // An empty string means success; any exception message is returned for Connect to
                // report.
                return "";
            }
            catch(Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// 指定與伺服器連線之後時更新UI的事件
        /// </summary>
        /// <param name="proxy"></param>
        private void assignEventHandler(IHubProxy proxy)
        {
            // Called from init before Connect starts the connection, so the proxy exists and every
            // handler is attached before Start.
            _proxy.On<String>("NotifyJoin", message => {
                OnNotifyJoin(this, message);
            });
            _proxy.On<String>("NotifyLeave", message => {
                OnNotifyLeave(this, message);
            });


            _proxy.On<string>("Action", action => {
                OnGetAction(this, action);
            });

            _proxy.On<Boolean>("TimerAction", IsRemote => {
                OnScreenTimer(this, IsRemote);
            });
            _proxy.On<String>("ConnectionStatus", remoteControllerStatus => {
                OnRemoteController(this, remoteControllerStatus);
            });
            _proxy.On<Byte[], String>("GetByteArray", (stream, info) => {
                // info must be a JSON object; a parse failure throws before subscribers are
                // called.
                JObject infoObj = JObject.Parse(info);
                OnGetByteArray(this, stream, infoObj);
            });


        }

        public event ConnectionStatusEventHandler ConnectionStatus;
        public event NotifyJoinEventHandler NotifyJoin;
        public event NotifyLeaveEventHandler NotifyLeave;
        public event GetByteArrayEventHandler GetByteArray;
        public event ScreenTimerEventHandler ScreenTimer;
        public event GetActionEventHandler GetAction;
        public event ErrorEventHandler Error;
        public event RemoteControllerEventHandler RemoteController; // 遙控器狀態報送事件

        /// <summary>
        /// 連接狀態的delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void ConnectionStatusEventHandler(object sender, NotificationStatus args);

        /// <summary>
        /// 通知有用戶加入delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void NotifyJoinEventHandler(object sender, String args);

        /// <summary>
        /// 通知伺服器有用戶離開的delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void NotifyLeaveEventHandler(object sender, String args);

        /// <summary>
        /// 取得回應型態值( stream 及 info object)的delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="stream"></param>
        /// <param name="infoObj"></param>
        public delegate void GetByteArrayEventHandler(object sender, Byte[] stream, JObject infoObj);

        /// <summary>
        /// 執行timer的delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void ScreenTimerEventHandler(object sender, Boolean args);

        /// <summary>
        /// 執行action的delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void GetActionEventHandler(object sender, String args);

        /// <summary>
        /// 執行error的delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void ErrorEventHandler(object sender, String args);

        /// <summary>
        /// RemoteController delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void RemoteControllerEventHandler(object sender, String args);
        /// <summary>
        /// Values are grouped in tens per feature. Within this class only onServerConnectFault and
        /// onServerConnectSuccess are raised.
        /// </summary>
        public enum NotificationStatus
        {
            onUndefined = 0,
            onServerConnectFault = 1,
            onServerConnectSuccess = 2,
            onError = 3,
            onNotifyJoin = 10,
            onNotifyLeave = 11,
            onClientConnectedSuccess = 30,
            onClientConnectedFault = 31,
            onScreenTimer = 40,
            onEookInfo = 41,                  // cmd 類
            onEookCommand = 42,
            onRemoteControllerHeartbeat = 50, // 遙控器狀態
            onIceLinkPlayRemote = 60,         // 遙控器要求是撥放畫面串流
            onIceLinkDisconnected = 61,       // 遙控器通知PC中斷串流
            onSetSystemVolumn = 62,           // 遙控器調整電腦端的音量
            onIceLinkLinkUp = 63,             // 遙控器傳送要求PC端傳送遙控器畫面


            onSpotlight = 70,                 // 聚光燈
            onCloseSpotlight = 71,            // 關閉聚光燈
            onSpotlightPoint = 72,            // 聚光燈座標
            onSpotlightOpacity = 73,          //聚光燈透明度

            onOpenDarkScreen = 80,            // (遙控端) 開啟黑屏
            onCloseDarkScreen = 81,           // (遙控端) 關閉黑屏
            onLaserRay=90,                    // 雷射光
            onLaserRayCtrl = 91,              // 雷射光ctrl
            onCloseLaserRay = 92,             // 關閉雷射光
            onLaserRayColor = 93,

            onPPTCommand = 100,                // PPT的箭頭控制
            onTextInput = 110,                // 文字輸入
            onTextInputCtrl = 111,            // 文字輸入元件控制
            onCloseTextInput = 112,          //關閉 輸入文字
            onPenDraw = 120,                  // 在螢幕畫畫
            onClosePenDraw = 121,             // 關閉在螢幕畫畫
            onPenDrawLine = 122,             // 在螢幕畫畫，穩定傳輸模式
            onOpenRemoteDesktop = 130,        // Remote Desktop
            onCloseRemoteDesktop = 131,       // Remote Desktop
            onCtrlRemoteDesktop = 132         // Remote Desktop
        };
    }
}
