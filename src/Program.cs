using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

namespace RemoteController
{
    /// <summary>
    /// 一些C#調用的Win32函數
    /// </summary>
    class NativeMethods
    {
        /// <summary>
        /// 向系統註冊的自訂訊息，用於通知已執行的實體顯示介面
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

        /// <summary>
        /// BroadCast消息,用於發送到所有的窗口,包括被禁用的窗口
        /// 0xffff
        /// </summary>
        public  const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// 廣播消息
        /// </summary>
        /// <param name="hwnd">接受此通知消息的窗口句柄,有四種值可選:NULL,HWND_BROADCAST,HWND_TOPMOST,HWND_TOP</param>
        /// <param name="msg">待發送的消息</param>
        /// <param name="wparam">16位附加消息ID</param>
        /// <param name="lparam">32位附加消息ID</param>
        /// <returns>如成功是非0值，失敗為0</returns>
        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// 該方法用於定義用戶消息，返回值在0xC000到0xFFFF之間身份值，
        /// 如果這個消息已經被定義，則返回這個消息的標識。
        /// </summary>
        /// <param name="message">要註冊的消息</param>
        /// <returns>成功則返回這個消息的Id,否則為0</returns>
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
    }

    /// <summary>
    /// 应用程序的主入口点。
    /// </summary>
    internal static class Program
    {
        private const string _SignalRDll = "Microsoft.AspNet.SignalR.Client.dll";
        private const string _SignalRXml = "Microsoft.AspNet.SignalR.Client.xml";
        private const string _NewtonsoftJsonDll = "Newtonsoft.Json.dll";
        private const string _NewtonsoftJsonXml = "Newtonsoft.Json.xml";
        private const string _RemoteConfig = "RemoteController.exe.config";
        private const string _AppConfig = "App.config";


        /// <summary>
        /// 從資源檔釋放取出執行時需要的DLL檔案，存放到目前的執行目錄中
        /// </summary>
        private static bool saveResourceToLocal(string ResourceName)
        {
            // Returns true when the file already exists or was written in full. An existing file
            // is never overwritten. Any failure returns false instead of throwing, including a
            // missing resource, where GetManifestResourceStream gives null and the read throws;
            // the file it had begun to write is then deleted, so the next start writes it again.
            bool bResult = false;
            string pathTargetFile = null;
            try
            {
                // 獲得資源文件的绝对路径
                pathTargetFile = Path.Combine(Application.StartupPath, ResourceName);
                if (!System.IO.File.Exists(pathTargetFile))
                {
                    // 读取编译进本程序集的指定資源文件
                    using (Stream manifestFileInStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                        string.Format("RemoteController.EmbendedRes.{0}", ResourceName)
                        ))
                    // 将读取的资源文件数据写入到目标文件中
                    using (System.IO.FileStream manifestFileOutStream = new System.IO.FileStream(pathTargetFile,
                        System.IO.FileMode.Create))
                    {
                        // Copies exactly Length bytes, one at a time. The resource must be
                        // embedded as "RemoteController.EmbendedRes." followed by the file name.
                        for (int length = 0; length < manifestFileInStream.Length; length++)
                        {
                            manifestFileOutStream.WriteByte((byte)manifestFileInStream.ReadByte());
                        }
                        manifestFileOutStream.Close();
                    }
                }
                bResult = true;
            }
            catch (Exception)
            {
                if (System.IO.File.Exists(pathTargetFile))
                    System.IO.File.Delete(pathTargetFile);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// 獲取硬碟型號
        /// </summary>
        /// <returns></returns>
        private static string GetDiskModel()
        {
            // Each drive overwrites diskModel, so only the last instance's Model is returned. The
            // result is empty when WMI lists no drives and "unknow" when the query throws.
            string diskModel = string.Empty;
            try
            {
                ManagementClass mc = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    diskModel = (string)mo.Properties["Model"].Value;
                }

            }
            catch
            {
                diskModel = "unknow";
            }
            return diskModel;
        }

        /// <summary>
        /// 獲取系統類型
        /// </summary>
        /// <returns></returns>
        private static string getSystemType()
        {
            // Only the last instance's value is kept; any WMI failure gives "unknow".
            String rst = "";
            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    rst = mo["SystemType"].ToString();
                }
            }
            catch
            {
                rst = "unknow";
            }
            return rst;
        }

        /// <summary>
        /// 獲取系統記憶體容量
        /// </summary>
        /// <returns></returns>
        private static string getTotalPhysicalMemory()
        {
            // The value is the WMI byte count as a decimal string, for example "8589934592" for 8
            // GiB.
            try
            {
                String rst = "";
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    rst = mo["TotalPhysicalMemory"].ToString();
                }
                return rst;
            }
            catch
            {
                return "unknow";
            }
        }
        
        /// <summary>
        /// 獲取CPU訊息
        /// </summary>
        /// <returns></returns>
        private static string getCpuInfo()
        {
            // With several processors only the last Name is kept.
            string cpuName = "";
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    cpuName = mo.Properties["Name"].Value.ToString();
                }

            }
            catch
            {
                cpuName = "unknow";
            }
            return cpuName;
        }        


        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The current process is included in this lookup, so a count of 1 means no other
            // process with this name is running. Any executable with the same process name also
            // counts.
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            if (processes.Length < 2) // 確保只有一個實體存在
            {
                bool success = true;

                // 把必須的DLL檔案dump至本機儲存區
                try
                {
                    // &= does not short-circuit, so the second file is still extracted after the
                    // first fails. Both are written before Application.Run starts the form.
                    success &= saveResourceToLocal(_SignalRDll);
                    success &= saveResourceToLocal(_NewtonsoftJsonDll);
                }
                catch (Exception)
                {
                    success = false;
                }
                if (success)
                {
                    
                    // Both calls must come before the first window is created;
                    // SetCompatibleTextRenderingDefault throws once a window exists.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    StreamWriter sw = null;
                    // GetTempPath ends with a separator and ".log" is appended again, so the file
                    // is %TEMP%\remotedesktop.log.log. FileMode.Create truncates it on every
                    // start.
                    string tmp = System.IO.Path.GetTempPath() + "remotedesktop.log";
                    sw = new StreamWriter(new FileStream(String.Format("{0}.log", tmp), FileMode.Create));
                    // The writer stays open for the whole run and is closed only after
                    // Application.Run returns, so AutoFlush keeps each line on disk as it is
                    // written.
                    sw.AutoFlush = true;


                    // 重新定向 Console.WriteLine()
                    Console.SetOut(sw);

                    // log 系統資訊
                    Console.WriteLine(string.Format("使用者帳號 : {0}", Environment.UserName));
                    Console.WriteLine(string.Format("電腦名稱   : {0}", Environment.MachineName));
                    Console.WriteLine(string.Format("系統型號   : {0}", getSystemType()));
                    Console.WriteLine(string.Format("作業系統   : {0}", Environment.OSVersion));
                    Console.WriteLine(string.Format("CPU        : {0}", getCpuInfo()));
                    Console.WriteLine(string.Format("硬碟序號   : {0}", GetDiskModel()));
                    Console.WriteLine(string.Format("記憶體大小 : {0}", getTotalPhysicalMemory()));
                    int screenIdx = 0;
                    foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
                    {
                        Console.WriteLine(String.Format("螢幕{0}解析度:{2}, 工作區域大小:{4}, 是否為主螢幕:{5}",
                            screenIdx++, screen.DeviceName, screen.Bounds.ToString(), screen.GetType().ToString(), 
                            screen.WorkingArea.ToString(), screen.Primary.ToString()));
                    }

                    // log mac address
                    NetworkInterface[] nets = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface ni in nets)
                    {
                        // 網路卡名稱 
                        Console.WriteLine("網卡名稱: {0}", ni.Name);
                        
                        // 網路卡描述
                        Console.WriteLine(ni.Description);
                        // Underline of '=' as long as the description.
                        Console.WriteLine(string.Empty.PadLeft(ni.Description.Length, '='));

                        // 介面型態 
                        Console.WriteLine("  介面型別  .......................... : {0}", ni.NetworkInterfaceType);

                        // 連線的狀態 
                        Console.WriteLine("  運作狀態  .......................... : {0}", ni.OperationalStatus);

                        // 取得 NIC 的 MAC 位址 
                        Console.WriteLine("  網卡序號  .......................... : {0}", ni.GetPhysicalAddress());

                        // 列印IP
                        // ni.NetworkInterfaceType 如果為 Ethernet 或 Wireless80211 類型 
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            // 列出每個 IP 位址 
                            foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                            {
                                // Only IPv4 addresses are printed; IPv6 entries are skipped.
                                if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    Console.WriteLine("  網卡位址  .......................... : {0}", ip.Address.ToString());
                                }
                            }
                        }
                        // 是否支援 IPv4、IPv6
                        string ipver = "";
                        // Gives "IPv4", "IPv6", "IPv4 IPv6", or an empty string when neither is
                        // supported.
                        if (ni.Supports(NetworkInterfaceComponent.IPv4))
                        {
                            ipver = "IPv4";
                        }
                        if (ni.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            if (ipver.Length > 0)
                                ipver += " ";
                            ipver += "IPv6";
                        }
                        Console.WriteLine("  IP 版本 ............................ : {0}", ipver);
                        Console.WriteLine();
                    }
                    // Blocks until the main form closes.
                    Application.Run(new StartForm());

                    if (sw != null)
                        sw.Close();
                }
                else
                {
                    // Shown when either DLL could not be written; the process then ends without
                    // logging anything.
                    MessageBox.Show("缺少元件，無法執行");
                }
            }
            else
            {
                // 發送消息 NativeMethods.WM_SHOWME 到所有的程序(窗口). 第一個啟動的程式將會替代後啟動專案來
                // 顯示介面
                NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            }

        }
    }
}
