using System;
using System.Configuration;

namespace RemoteController
{
    /// <summary>
    /// 讀取 App.config (RemoteController.exe.config) appSettings 的連線設定
    /// </summary>
    public class ConfigSetting
    {
        private static readonly ConfigSetting _instance = new ConfigSetting();

        /// <summary>
        /// 唯一的設定實體
        /// </summary>
        public static ConfigSetting Instance { get { return _instance; } }

        /// <summary>
        /// 伺服器名稱或位址
        /// </summary>
        public String RemoteServerHost { get { return ConfigurationManager.AppSettings["RemoteServerHost"]; } }

        /// <summary>
        /// 伺服器 port
        /// </summary>
        public int RemoteServerPort { get { return int.Parse(ConfigurationManager.AppSettings["RemoteServerPort"]); } }

        private ConfigSetting()
        {
        }
    }
}
