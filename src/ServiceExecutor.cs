/*
 * Runs a small Windows control tool for four recording-server services: it starts and stops them,
 * writes settings to an INI file through MSInfoManager, launches a setup program, restores clean
 * database files, clears the default admin password and can reboot the machine. Main creates one
 * SystemControl, whose constructor queues RunServer on the thread pool; that loop first runs any
 * command stored by InitCommand and then accepts loopback TCP connections on port 7998, reading
 * one ASCII command per connection. A named mutex picks the mode: a later instance passes its
 * first argument straight to DoAction and exits, while the first instance hands that argument to
 * ExecutorForm and runs the form. DoAction is the one dispatcher behind the socket, the command
 * line and the form. m_isStart and m_hSock are shared between the listener thread and StopServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;

using MSLib;
using MSLib.Control.DB;
using MSLib.Units;
using MSLib.Diagnostics;
using MSLib.MSInfo;

namespace ServiceExecutor
{
    public class SystemControl
    {
        /// <summary>
        /// Loop flag for RunServer, set by StartServer and cleared by StopServer. It is checked
        /// only between connections, so clearing it alone does not end a blocked Accept; StopServer
        /// also closes m_hSock for that.
        /// </summary>
        bool m_isStart = false;
        /// <summary>
        /// Listening socket, created in RunServer and closed either there or by StopServer on
        /// another thread; it is null whenever nothing is listening.
        /// </summary>
        Socket m_hSock;
        /// <summary>
        /// Command run once by RunServer before it binds the socket; a value set after that point
        /// is not run.
        /// </summary>
        string m_strInitCmd;

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        public static extern void BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern void SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Win32 service names used by StartService and StopService; SetServiceStartMode changes
        /// only the watchdog entry.
        /// </summary>
        public static string m_strWatchdogServiceName = "Recording Server Watchdog";
        public static string m_strMasterServiceName = "Recording Server Master";
        public static string m_strStorageServiceName = "Recording Server Storage";
        public static string m_strRecordServiceName = "Recording Server Record";

        /// <summary>
        /// Returns true when the service reaches Running within 60 seconds or was already Running.
        /// Every other status leads to Start. Any exception, such as an unknown service name or a
        /// wait timeout, is logged and gives false.
        /// </summary>
        public static bool StartWin32Service(string strServiceName)
        {
            try
            {
                // A constructor result is never null, so the block below always runs.
                ManagementPath path = new ManagementPath(String.Format("Win32_Service.Name='{0}'", strServiceName));
                if (path != null)
                {
                    using (ServiceController sc = new ServiceController())
                    {
                        sc.ServiceName = strServiceName;

                        switch (sc.Status)
                        {
                            case ServiceControllerStatus.Stopped:
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.StopPending:
                            case ServiceControllerStatus.ContinuePending:
                            case ServiceControllerStatus.PausePending:
                            case ServiceControllerStatus.Paused:
                                sc.Start();
                                // If the 60-second wait runs out, WaitForStatus throws
                                // System.ServiceProcess.TimeoutException, which the general catch
                                // turns into false.
                                sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
                                break;
                        }
                    }
                }
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[ServiceExcute]Service Interactive Change Error : " + ec.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Stops any service that is not already Stopped and waits up to 60 seconds. On a wait
        /// timeout it reads the service's executable path from WMI and kills the matching
        /// processes, and still returns true; any other exception returns false.
        /// </summary>
        public static bool StopWin32Service(string strServiceName)
        {
            try
            {
                ManagementPath path = new ManagementPath(String.Format("Win32_Service.Name='{0}'", strServiceName));
                if (path != null)
                {
                    using (ServiceController sc = new ServiceController())
                    {
                        TimeSpan timeout = new TimeSpan(0, 0, 60);
                        sc.ServiceName = strServiceName;

                        switch (sc.Status)
                        {
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.StopPending:
                            case ServiceControllerStatus.Running:     
                            case ServiceControllerStatus.ContinuePending:
                            case ServiceControllerStatus.PausePending:
                            case ServiceControllerStatus.Paused:
                                sc.Stop();
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                                break;
                            case ServiceControllerStatus.Stopped:
                                break;
                        }
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                Debug.WriteLine("[ServiceExcute]Service Interactive Change Error : " + ex.Message);
                
                // Backslashes and single quotes are escaped so the name stays valid inside the
                // quoted WQL string literal.
                string saQuery = String.Format("SELECT PathName FROM Win32_Service WHERE Name='{0}'", strServiceName.Replace("\\", "\\\\").Replace("'", "\\'"));

                ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(saQuery);
                ManagementObjectCollection oList = oSearcher.Get();

                foreach (ManagementObject obj in oList)
                {
                    string strPathName = (string)obj["PathName"];
                    // The result is ignored, so the method returns true whether or not the kill
                    // works.
                    KillWin32Process(strPathName);
                }

                return true;
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[ServiceExcute]Service Interactive Change Error : " + ec.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reduces a path to a process name by taking the text after the last backslash and cutting
        /// it at the last dot, e.g. C:\Rec\Bin\RecSvc.exe gives RecSvc.exe and then RecSvc. A path
        /// with no dot makes Substring throw, which returns false. It kills every process with that
        /// name; the first failed Kill ends the loop with false.
        /// </summary>
        public static bool KillWin32Process(string strPathName)
        {
            try
            {
                string strExeName = strPathName.Substring(strPathName.LastIndexOf("\\") + 1);
                string strProcName = strExeName.Substring(0, strExeName.LastIndexOf("."));

                Process[] processes = Process.GetProcessesByName(strProcName);
                foreach (Process process in processes)
                {
                    process.Kill();
                }
                    
            }
            catch (Exception e)
            {
                Debug.WriteLine("[ServiceExcute]" + e.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns 0 after restoring and activating the first process found with this name (1 is
        /// SW_SHOWNORMAL), or -1 when none runs. A process with no main window gives a zero handle,
        /// but the calls still run and 0 is still returned.
        /// </summary>
        public static int ShowWindowEx(string strProcName)
        {
            foreach (Process proc in Process.GetProcessesByName(strProcName))
            {
                IntPtr handle = proc.MainWindowHandle;
               
                ShowWindow(handle, 1);
                BringWindowToTop(handle);
                SetForegroundWindow(handle);
                
                return 0;
            }
            return -1;
        }
        /// <summary>
        /// Returns 1 when a process with the same file name is already running, 0 when a new one
        /// starts, and -1 on an exception or a null Process. WMI Win32_Process.Name holds the
        /// executable file name with its extension, so C:\App\Bin\Setup\SetupApp.exe is matched as
        /// SetupApp.exe.
        /// </summary>
        public static int ExecuteWin32Process(string strFileName)
        {
            Process process = null;
            try
            {
                string strExeName = strFileName.Substring(strFileName.LastIndexOf("\\") + 1);
                string query = "SELECT Name, ProcessID FROM Win32_Process WHERE Name='" + strExeName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection processList = searcher.Get();
                foreach (ManagementObject obj in processList)
                {
                    if ((string)obj["Name"] == strExeName)
                    {
                        return 1;
                    }
                }

                process = Process.Start(strFileName);
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[ServiceExcute]" + ec.Message);
                return -1;
            }

            if (process != null)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Building an instance starts the listener thread at once, before any InitCommand call.
        /// </summary>
        public SystemControl()
        {
            StartServer();
        }
        /// <summary>
        /// Runs on the finalizer thread when the object is collected.
        /// </summary>
        ~SystemControl()
        {
            StopServer();
        }

        /// <summary>
        /// The INI AutoRun flag is written first, so it changes even when the WMI call below fails.
        /// Any mode other than Automatic maps to N and to Manual, so Disabled also becomes Manual.
        /// The result is true only when Win32_Service.Change returns 0.
        /// </summary>
        public bool SetServiceStartMode(ServiceStartMode svcStartMode)
        {
            string strServiceName = SystemControl.m_strWatchdogServiceName;
            try
            {
                if (svcStartMode == ServiceStartMode.Automatic)
                {
                    MSInfoManager.IniWriteValue(MSInfoManager.WatchDogSession, "AutoRun", "Y");
                }
                else
                {
                    MSInfoManager.IniWriteValue(MSInfoManager.WatchDogSession, "AutoRun", "N");
                }

                ManagementPath path = new ManagementPath(String.Format("Win32_Service.Name='{0}'", strServiceName));
                if (path != null)
                {
                    ManagementObject managementObject = new ManagementObject(path);
                    ManagementBaseObject methodParameters = managementObject.GetMethodParameters("Change");
                    methodParameters["StartMode"] = (svcStartMode == ServiceStartMode.Automatic) ? "Automatic" : "Manual";
                    ManagementBaseObject returnValue = managementObject.InvokeMethod("Change", methodParameters, null);
                    // returnValue is a separate object, so it can still be read after these two
                    // are disposed.
                    managementObject.Dispose(); methodParameters.Dispose();
                    if (Convert.ToInt32(returnValue.Properties["ReturnValue"].Value) != 0)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[ServiceExcute]Service Interactive Change Error : " + ec.Message);
                return false;
            }

            return false;
        }
        /// <summary>
        /// Only writes the update AutoRun flag and always returns true.
        /// </summary>
        public bool SetUpdateStartMode(bool isAutoRun)
        {
            MSInfoManager.IniWriteValue(MSInfoManager.UpdateSession, "AutoRun", isAutoRun ? "Y" : "N");
            return true;
        }

        public void InitCommand(string strCmd)
        {
            m_strInitCmd = strCmd;
        }
        /// <summary>
        /// Exact commands are compared case-sensitively. Two prefix forms carry a value after the
        /// prefix, and null or unknown commands do nothing. The method runs on the caller's thread,
        /// which is the listener thread for socket commands, so its message boxes also open there.
        /// </summary>
        public void DoAction(string strCmd)
        {
            switch (strCmd)
            {
                case "/start":
                    StartService();
                    break;
                case "/stop":
                    StopService();
                    break;
                case "/service:auto":
                    SetServiceStartMode(ServiceStartMode.Automatic);
                    break;
                case "/service:manual":
                    SetServiceStartMode(ServiceStartMode.Manual);
                    break;
                case "/update:auto":
                    SetUpdateStartMode(true);
                    break;
                case "/update:manual":
                    SetUpdateStartMode(false);
                    break;
                case "/execute:setup":
                    ExecuteSetupApp();
                    break;
                case "/Popup:Reboot":
                    ExecuteReboot();
                    break;
                case "/Popup:wmi":
                    System.Windows.Forms.MessageBox.Show("Error : WMI Service Check Failed");
                    break;
                case "/Popup:time":
                    System.Windows.Forms.MessageBox.Show("Error : W32time Service Check Failed");
                    break;
                case "/Password:reset":
                    ExecutePasswordReset();
                    break;
                case "/DB:reset":
                    ExecuteDBReset();
                    break;
                default:
                    // The text after the prefix is the value, e.g. /setlanguage:en stores en.
                    if (strCmd != null && strCmd.StartsWith("/execute:savend"))
                    {
                        ExecuteSavend(strCmd);
                        break;
                    }
                    if (strCmd != null && strCmd.StartsWith("/setlanguage:"))
                    {
                        SetLanguage(strCmd);
                        break;
                    }
                    break;
            }
        }
        /// <summary>
        /// Copies MS_LOG.mdb, MS_MASTER.mdb and MS_STORAGE.mdb from System\Clean to System,
        /// overwriting the existing files. Other .mdb files in the folder are skipped, so the
        /// summary can list no files at all.
        /// </summary>
        static void ExecuteDBReset()
        {
            string a_strInstallPath = "";
            string saCleanFilePath = null;
            string saDBFilePath = null;
            string saCopyFile = null;

            a_strInstallPath = MSInfoManager.Path;

            // Adds the separator only when needed: both C:\RS\ and C:\RS give C:\RS\System\Clean\.
            if (a_strInstallPath.Substring(a_strInstallPath.Length - 1) == "\\")
            {
                saCleanFilePath = a_strInstallPath + @"System\Clean\";
                saDBFilePath = a_strInstallPath + @"System\";
            }
            else
            {
                saCleanFilePath = a_strInstallPath + @"\System\Clean\";
                saDBFilePath = a_strInstallPath + @"\System\";
            }

            try
            {
                DirectoryInfo di = new DirectoryInfo(saCleanFilePath);
                FileInfo[] aoFInfo = di.GetFiles("*.mdb");
                
                StringBuilder sb = new StringBuilder();

                // With no .mdb file at all, the user is told and nothing is copied.
                if (aoFInfo.Length < 1)
                {
                    System.Windows.Forms.MessageBox.Show("Error : Clean DB Files are not exist.");
                    return;
                }

                sb.Append("Clean DB Copy complete. >>\n");
                foreach (FileInfo nextFile in aoFInfo)
                {
                    if (nextFile.Name == "MS_LOG.mdb" || nextFile.Name == "MS_MASTER.mdb" || nextFile.Name == "MS_STORAGE.mdb")
                    {
                        saCopyFile = saDBFilePath + nextFile.Name;
                        nextFile.CopyTo(saCopyFile, true);
                        sb.Append("\n[" + nextFile.Name + "]");
                    }
                }

                System.Windows.Forms.MessageBox.Show(sb.ToString());
            }
            catch (DirectoryNotFoundException)
            {
                System.Windows.Forms.MessageBox.Show("Error : the directory of Clean DB Files are not exist.");
            }            
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Error : Clean DB File Copy failed.");
            }
        }
        /// <summary>
        /// Opens the database named by the DBVersion INI value and saves the default admin user
        /// with an empty password. The install path is joined with no added separator, so it has to
        /// end in a backslash. There is no try block, so errors go to the caller of DoAction.
        /// </summary>
        static void ExecutePasswordReset()
        {
            string saDBFile = "";   
            string a_strInstallPath = "";
            string a_strDBVersion = "";
            
            OLEDBAdapter a_clsAdapter = new OLEDBAdapter();
            User a_AdminUser;

            a_strInstallPath = MSInfoManager.Path;
            a_strDBVersion = MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "DBVersion");
            
            saDBFile = a_strInstallPath + "System\\" + a_strDBVersion + ".mdb";

            a_clsAdapter.CreateDBWithFullPath(saDBFile);
     
            a_AdminUser = new User();
            a_clsAdapter.SelectDefaultAdminUser(ref a_AdminUser);
            a_AdminUser.m_strPassword = "";
            a_clsAdapter.UpdateUser(a_AdminUser);
        }
        static void ExecuteSavend(string strCmd)
        {
            // Replace removes every copy of the prefix, not only the leading one;
            // /execute:savend\\server\share stores \\server\share.
            string strSavend = strCmd.Replace("/execute:savend", "");
            System.Diagnostics.Debug.WriteLine("Receive /execute:savend " + strSavend);
            MSInfoManager.IniWriteValue(MSInfoManager.CommonSession, "NetworkDrive", strSavend);
        }
        static void SetLanguage(string strCmd)
        {
            string strLanguage = strCmd.Replace("/setlanguage:", "");
            System.Diagnostics.Debug.WriteLine("Receive /setlanguage: " + strLanguage);
            MSInfoManager.IniWriteValue(MSInfoManager.CommonSession, "Language", strLanguage);
        }
        /// <summary>
        /// Yes restarts at once (-r restart, -f force applications closed, -t 0 no delay); No stops
        /// all four services instead.
        /// </summary>
        private void ExecuteReboot()
        {
            string strMessage;

            strMessage = "Before you can use the Recording Server, You must restart your computer.";

            if (System.Windows.Forms.MessageBox.Show(strMessage, "", System.Windows.Forms.MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start("shutdown", "-r -f -t 0");
            }
            else
            {
                StopService();
            }
        }

        /// <summary>
        /// Stops everything first, then starts in this order: watchdog, storage, master, record.
        /// The results are ignored, and each call can block for up to 60 seconds.
        /// </summary>
        public void StartService()
        {
            StopService();

            StartWin32Service(m_strWatchdogServiceName);
            StartWin32Service(m_strStorageServiceName);
            StartWin32Service(m_strMasterServiceName);
            StartWin32Service(m_strRecordServiceName);
        }
        /// <summary>
        /// Stops in this order: watchdog, master, storage, record. Each call may wait 60 seconds
        /// and then kill the service process.
        /// </summary>
        public void StopService()
        {
            StopWin32Service(m_strWatchdogServiceName);
            StopWin32Service(m_strMasterServiceName);
            StopWin32Service(m_strStorageServiceName);
            StopWin32Service(m_strRecordServiceName);
        }
        /// <summary>
        /// The flag is set before the work item is queued, so the loop sees true when it starts.
        /// </summary>
        public void StartServer()
        {
            m_isStart = true;
            ThreadPool.QueueUserWorkItem(RunServer);
        }
        /// <summary>
        /// Closing the socket makes a pending Accept in RunServer throw; the catch there then sees
        /// no connection socket and leaves the loop.
        /// </summary>
        public void StopServer()
        {
            NIWDebug.EndLogFunc();
            m_isStart = false;
            if (m_hSock != null)
            {
                m_hSock.Close();
            }
            m_hSock = null;
        }

        /// <summary>
        /// Builds the SetupApp.exe path under Bin\Setup in the same way as ExecuteDBReset.
        /// </summary>
        public void ExecuteSetupApp()
        {
            string a_strInstallPath = "";
            string saSetupFilePath = null;

            a_strInstallPath = MSInfoManager.Path;

            if (a_strInstallPath.Substring(a_strInstallPath.Length - 1) == "\\")
            {
                saSetupFilePath = a_strInstallPath + @"Bin\Setup\SetupApp.exe";
            }
            else
            {
                saSetupFilePath = a_strInstallPath + @"\Bin\Setup\SetupApp.exe";
            }

            // ShowWindowEx takes the process name without extension. The program is launched only
            // when no SetupApp process was found to bring forward.
            if (!(ShowWindowEx("SetupApp") == 0))
            {
                ExecuteWin32Process(saSetupFilePath);
            }
        }

        /// <summary>
        /// Thread-pool body: it runs the initial command, binds to loopback, then serves one
        /// connection at a time, with one Receive and one command per connection. If setup fails,
        /// the socket is cleared and the thread returns without listening.
        /// </summary>
        public void RunServer(object sender)
        {
            IPEndPoint ip = null;
            // At most 99 bytes are received, so index ReceiveByteCount is always inside the
            // 100-byte buffer for the zero byte. GetString uses the count, so that byte is not
            // part of the command. A longer command, or one split over several segments, is read
            // only in part.
            Byte[] arrData = new Byte[100];
            int ReceiveByteCount = 0;

            try
            {
                if (m_strInitCmd != null)
                {
                    DoAction(m_strInitCmd);
                }

                // Only local processes can connect, and the backlog holds one waiting connection.
                ip = new IPEndPoint(IPAddress.Loopback, 7998);
                m_hSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_hSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                m_hSock.Bind(ip);
                m_hSock.Listen(1);
            }
            catch (Exception ec)
            {
                Debug.WriteLine("[ServiceExcute]" + ec.Message);
                if (m_hSock != null)
                {
                    m_hSock.Close();
                }
                m_hSock = null;
                return;
            }
            
            while (m_isStart)
            {
                Socket hCommSock = null;
                try
                {
                    hCommSock = m_hSock.Accept();
                    if ((ReceiveByteCount = hCommSock.Receive(arrData, arrData.Length - 1, SocketFlags.None)) > 0)
                    {
                        arrData[ReceiveByteCount] = 0;
                        string strCmd = Encoding.ASCII.GetString(arrData, 0, ReceiveByteCount);

                        System.Diagnostics.Debug.WriteLine(string.Format("[ServiceExcute] ---> RunServer Args[0] : {0}", strCmd));
                        DoAction(strCmd);
                    }
                    hCommSock.Close();
                }
                catch (Exception ec)
                {
                    Debug.WriteLine("[ServiceExcute]" + ec.Message);
                    if (hCommSock != null)
                    {
                        hCommSock.Close();
                        continue;
                    }
                    if (m_hSock != null)
                    {
                        m_hSock.Close();
                    }
                    m_hSock = null;
                    break;
                }
                
                Thread.Sleep(1);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Created before the mutex check, so every instance, including one that exits right
            // after, queues a listener thread.
            SystemControl sc = new SystemControl();


            // Single Execute No Modification
            Mutex mutex = new Mutex(false, "MUTEX_MEDIASERVER_SERVICE_EXECUTOR");
            // A one-millisecond wait that fails means another process holds the mutex. This
            // instance then runs its argument directly and exits without showing a form.
            if (!mutex.WaitOne(1, false))
            {
                if (0 < args.Length)
                {
                    Debug.WriteLine(string.Format("[ServiceExcute] ---> Main1 Args[0] : {0}", args[0]));
                    sc.DoAction(args[0]);
                }
                
                return;
            }

            if (0 < args.Length)
            {
                Debug.WriteLine(string.Format("[ServiceExcute] ---> Main2 Args[0] : {0}", args[0]));

                // The form gets the shared SystemControl and the first argument; any other
                // arguments are ignored.
                Application.Run(new ExecutorForm(sc, args[0]));
            }
            else
            {
                Application.Run(new ExecutorForm(sc, null));
            }

            
            // Released only after the form's message loop ends, so a later instance keeps acting
            // as the forwarding instance until then.
            mutex.ReleaseMutex();
        }
    }
}
