using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using MSLib.MSInfo;
using ServiceExecutor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the program's own Main, or MSInfoManager, in the test's output folder (MSInfoManager.Path);
// the run puts stubs/ first on PATH, so ServiceTable.txt, Bin/Setup/SetupApp.exe and shutdown are the stand-ins.
public class ServiceExecutorTests : IDisposable
{
    static readonly string m_strPath = MSInfoManager.Path;
    /// <summary>
    /// The order here is the order in which States reports the services.
    /// </summary>
    static readonly string[] m_astrServices = { SystemControl.m_strWatchdogServiceName, SystemControl.m_strMasterServiceName, SystemControl.m_strStorageServiceName, SystemControl.m_strRecordServiceName };
    /// <summary>
    /// Taken when each test instance is created, and written back in Dispose, so one test's table
    /// changes do not reach the next.
    /// </summary>
    readonly string m_strTable = File.ReadAllText(m_strPath + "ServiceTable.txt");
    Thread m_program;

    public void Dispose()
    {
        if (m_program != null)
        {
            // Single fails the test unless exactly one ExecutorForm is open. Invoke runs Close on
            // the window's own thread, and closing ends Main so the thread can be joined.
            ExecutorForm form = Forms().OfType<ExecutorForm>().Single();
            form.Invoke((Action)form.Close);
            Assert.True(m_program.Join(10000));
        }
        foreach (Process process in Process.GetProcessesByName("SetupApp"))
        {
            process.Kill();
        }
        File.WriteAllText(m_strPath + "ServiceTable.txt", m_strTable);
        File.Delete(m_strPath + "MSInfo.ini");
        if (Directory.Exists(m_strPath + "System"))
        {
            Directory.Delete(m_strPath + "System", true);
        }
    }

    static void Main(params string[] args)
    {
        // Reflection is needed because Program.Main is static and non-public. args is wrapped in
        // an object array so it arrives as Main's single string[] argument.
        typeof(SystemControl).Assembly.GetType("ServiceExecutor.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
    }

    void StartProgram(params string[] args)
    {
        // Windows Forms needs a single-threaded apartment for its message loop.
        m_program = new Thread(() => Main(args));
        m_program.SetApartmentState(ApartmentState.STA);
        m_program.Start();
        // Wait gives up silently after about 10 s, so a window that never opens shows up later as
        // a failure in Dispose.
        Wait(() => Forms().OfType<ExecutorForm>().Any());
    }

    static Form[] Forms()
    {
        try
        {
            // OpenForms can throw while another thread adds or removes a form; that moment counts
            // as no forms.
            return Application.OpenForms.Cast<Form>().ToArray();
        }
        catch (InvalidOperationException)
        {
            return new Form[0];
        }
    }

    static void Wait(Func<bool> done)
    {
        // Polls at most 100 times, 100 ms apart, then returns without failing, so callers must
        // still assert the outcome.
        for (int i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(100);
        }
    }

    // Sends a command to 127.0.0.1:7998 and waits until the server has run it and closed the connection.
    static void Send(string strCmd)
    {
        // Retries while the server is not yet listening, up to 50 refused attempts (about 5 s).
        // The next SocketException propagates.
        for (int i = 0; ; i++)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 7998) { ReceiveTimeout = 90000 })
                {
                    byte[] arrData = Encoding.ASCII.GetBytes(strCmd);
                    client.GetStream().Write(arrData, 0, arrData.Length);
                    // Blocks until the server sends a byte or closes the connection, which is how
                    // Send waits for the command to finish. It gives up after the 90 s
                    // ReceiveTimeout.
                    client.GetStream().Read(arrData, 0, 1);
                    return;
                }
            }
            catch (SocketException) when (i < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    // Presses the button of the next dialog (Mono's MessageBoxForm) and answers its message.
    static Task<string> Press(string strButton)
    {
        return Task.Run(() =>
        {
            for (int i = 0; i < 100; i++)
            {
                foreach (Form form in Forms())
                {
                    Button button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == strButton);
                    if (button != null)
                    {
                        // The message text comes from a private field of Mono's MessageBoxForm.
                        // The click goes through Invoke so it runs on the form's thread.
                        string strText = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        form.Invoke((Action)button.PerformClick);
                        return strText;
                    }
                }
                Thread.Sleep(100);
            }
            // Null means no matching button appeared within about 10 s.
            return null;
        });
    }

    static string SendAndPress(string strCmd, string strButton)
    {
        // The watcher starts before Send because Send does not return until the command finishes,
        // and a command that shows a dialog waits for the press.
        Task<string> dialog = Press(strButton);
        Send(strCmd);
        return dialog.Result;
    }

    static string[][] Table()
    {
        return File.ReadAllLines(m_strPath + "ServiceTable.txt").Select(l => l.Split('|')).ToArray();
    }

    static void SetStates(string strState)
    {
        // Keeps each row's name, start mode and path, and gives every row the same state.
        File.WriteAllLines(m_strPath + "ServiceTable.txt", Table().Select(r => r[0] + "|" + strState + "|" + r[2] + "|" + r[3]));
    }

    static string[] States()
    {
        string[][] table = Table();
        // First throws if one of the four services has no row.
        return m_astrServices.Select(s => table.First(r => r[0] == s)[1]).ToArray();
    }

    [Fact]
    public void StartRunsItsCommandAndClosingTheWindowStopsTheServer()
    {
        StartProgram("/setlanguage:ko");
        // The start command runs when the window loads, after StartProgram may already have
        // returned, so the test polls for it.
        Wait(() => MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "Language") == "ko");
        Assert.Equal("ko", MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "Language"));

        // Closing here lets the test check the port. m_program is cleared so the Dispose that
        // xUnit calls later does not look for the window again.
        Dispose();
        m_program = null;
        // After the window closes nothing listens on 7998, so the connection is refused.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7998));
    }

    [Fact]
    public void CommandServerRunsUpdateCommands()
    {
        StartProgram();
        Send("/update:auto");
        Assert.Equal("Y", MSInfoManager.IniReadValue(MSInfoManager.UpdateSession, "AutoRun"));
        // A client that resets its connection leaves the server serving.
        Socket hSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        hSock.Connect("127.0.0.1", 7998);
        // A zero linger time makes Close send a reset instead of a normal shutdown.
        hSock.LingerState = new LingerOption(true, 0);
        hSock.Close();
        Send("/update:manual");
        Assert.Equal("N", MSInfoManager.IniReadValue(MSInfoManager.UpdateSession, "AutoRun"));
    }

    [Fact]
    public void SecondStartHandsItsCommandOverAndEnds()
    {
        StartProgram();
        // A domain of its own, so that unloading it ends the second start's server (Mono lets both listen on the port).
        AppDomain domain = AppDomain.CreateDomain("second start", null, AppDomain.CurrentDomain.SetupInformation);
        // The second start runs Main with a command, expecting the already running instance to
        // carry it out. The assertion reads the result from the settings file.
        domain.ExecuteAssembly(typeof(SystemControl).Assembly.Location, new[] { "/execute:savendE" });
        AppDomain.Unload(domain);
        Assert.Equal("E", MSInfoManager.IniReadValue(MSInfoManager.CommonSession, "NetworkDrive"));
    }

    [Fact]
    public void SettingsFileFollowsPrivateProfileRules()
    {
        Assert.Equal("", MSInfoManager.IniReadValue("Common", "Language"));
        // Lower-case section, spaced key, a blank line, and a second section with the same key, to
        // exercise matching, trimming and section bounds.
        File.WriteAllLines(m_strPath + "MSInfo.ini", new[] { "[common]", " language = en", "", "[Other]", "Language=de" });
        Assert.Equal("en", MSInfoManager.IniReadValue("COMMON", "LANGUAGE"));
        Assert.Equal("", MSInfoManager.IniReadValue("Common", "Missing"));
        Assert.Equal("", MSInfoManager.IniReadValue("Missing", "Language"));

        MSInfoManager.IniWriteValue("Common", "Language", "ko");
        MSInfoManager.IniWriteValue("Common", "NetworkDrive", "D");
        MSInfoManager.IniWriteValue("Update", "AutoRun", "Y");
        // The existing line is rewritten as "Language=ko", NetworkDrive goes before the blank
        // line, and the new Update section is appended at the end.
        Assert.Equal(new[] { "[common]", "Language=ko", "NetworkDrive=D", "", "[Other]", "Language=de", "[Update]", "AutoRun=Y" }, File.ReadAllLines(m_strPath + "MSInfo.ini"));
    }

    [Fact]
    public void DBResetCopiesTheCleanDatabases()
    {
        StartProgram();
        // The first reset has no Clean folder, the second an empty one, and each reports its own
        // error.
        Assert.Equal("Error : the directory of Clean DB Files are not exist.", SendAndPress("/DB:reset", "OK"));
        Directory.CreateDirectory(m_strPath + "System/Clean");
        Assert.Equal("Error : Clean DB Files are not exist.", SendAndPress("/DB:reset", "OK"));

        foreach (string strName in new[] { "MS_LOG", "MS_MASTER", "MS_STORAGE", "MS_OTHER" })
        {
            File.WriteAllText(m_strPath + "System/Clean/" + strName + ".mdb", strName);
        }
        string strText = SendAndPress("/DB:reset", "OK");
        Assert.StartsWith("Clean DB Copy complete.", strText);
        // Only the three named databases are copied; MS_OTHER.mdb stays in Clean.
        Assert.Equal(new[] { "MS_LOG.mdb", "MS_MASTER.mdb", "MS_STORAGE.mdb" }, Directory.GetFiles(m_strPath + "System", "*.mdb").Select(Path.GetFileName).OrderBy(s => s));
        Assert.Contains("[MS_STORAGE.mdb]", strText);
        Assert.DoesNotContain("MS_OTHER", strText);
    }

    [Fact]
    public void StartStopsThenStartsTheFourServices()
    {
        // Paused is neither Running nor Stopped, so reaching Running shows every service was
        // stopped and then started.
        SetStates("Paused");
        StartProgram("/start");
        Wait(() => States().All(s => s == "Running"));
        Assert.All(States(), s => Assert.Equal("Running", s));
    }

    [Fact]
    public void StartStartsTheOthersWhenAServiceIsMissingOrFails()
    {
        // Master is not installed; Watchdog has no program, falls back to Stopped and is waited for 60 s at most.
        File.WriteAllLines(m_strPath + "ServiceTable.txt", Table().Where(r => r[0] != SystemControl.m_strMasterServiceName).Select(r => r[0] == SystemControl.m_strWatchdogServiceName ? r[0] + "|Stopped|Automatic|" : string.Join("|", r)));
        StartProgram();
        Send("/start");
        Assert.Equal(new[] { "Stopped", "Running", "Running" }, Table().Select(r => r[1]));
    }

    [Fact]
    public void StopStopsTheFourServices()
    {
        SetStates("Running");
        StartProgram();
        Send("/stop");
        Assert.All(States(), s => Assert.Equal("Stopped", s));
    }

    [Fact]
    public void StopThatTimesOutKillsTheServiceProcess()
    {
        SetStates("Running");
        File.WriteAllLines(m_strPath + "ServiceTable.txt", Table().Select(r => r[0] == SystemControl.m_strStorageServiceName ? r[0] + "|StopPending|Automatic|C:\\Recording Server\\Bin\\SetupApp.exe" : string.Join("|", r)));
        Process process = Process.Start(m_strPath + "Bin/Setup/SetupApp.exe");
        StartProgram();
        Send("/stop");
        // Passes only if the program killed the process within 5 s of sending the stop command.
        Assert.True(process.WaitForExit(5000));
        Assert.Equal(new[] { "Stopped", "Stopped", "StopPending", "Stopped" }, States());
    }

    [Fact]
    public void ServiceStartModeSetsAutoRunAndTheWatchdogStartMode()
    {
        StartProgram();
        Send("/service:manual");
        Assert.Equal("N", MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "AutoRun"));
        // Reads the start mode column of the table's first row.
        Assert.Equal("Manual", Table()[0][2]);
        Send("/service:auto");
        Assert.Equal("Y", MSInfoManager.IniReadValue(MSInfoManager.WatchDogSession, "AutoRun"));
        Assert.Equal("Automatic", Table()[0][2]);
    }

    [Fact]
    public void ExecuteSetupStartsOneSetupApp()
    {
        StartProgram();
        Send("/execute:setup");
        // The second setup command must not start another SetupApp. The update command that
        // follows shows the server still answers.
        Wait(() => Process.GetProcessesByName("SetupApp").Length > 0);
        Send("/execute:setup");
        Send("/update:auto");
        Assert.Equal("Y", MSInfoManager.IniReadValue(MSInfoManager.UpdateSession, "AutoRun"));
        Assert.Single(Process.GetProcessesByName("SetupApp"));
    }

    [Fact]
    public void RebootDialogStopsTheServicesOrRestarts()
    {
        string strLog = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "shutdown")).First(File.Exists) + ".log";
        File.Delete(strLog);
        SetStates("Running");
        StartProgram();
        Assert.StartsWith("Before you can use the Recording Server", SendAndPress("/Popup:Reboot", "No"));
        Assert.All(States(), s => Assert.Equal("Stopped", s));
        // Answering No stops the services and never calls shutdown.
        Assert.False(File.Exists(strLog));

        SendAndPress("/Popup:Reboot", "Yes");
        Wait(() => File.Exists(strLog));
        // -r -f -t 0 asks shutdown for an immediate, forced restart.
        Assert.Equal("-r -f -t 0", File.ReadAllText(strLog).Trim());
    }

    [Fact]
    public void PopupsShowTheirErrors()
    {
        StartProgram();
        Assert.Equal("Error : WMI Service Check Failed", SendAndPress("/Popup:wmi", "OK"));
        Assert.Equal("Error : W32time Service Check Failed", SendAndPress("/Popup:time", "OK"));
    }

    [Fact]
    public void PasswordResetBlanksTheDefaultAdminsPassword()
    {
        // DBVersion names the database file, here System/MS_DB.mdb.
        MSInfoManager.IniWriteValue(MSInfoManager.CommonSession, "DBVersion", "MS_DB");
        Directory.CreateDirectory(m_strPath + "System");
        SqliteConnection conn = new SqliteConnection("Data Source=" + m_strPath + "System/MS_DB.mdb");
        conn.Open();
        // User.sql creates the Users table; the admin row is inserted before the guest row.
        new SqliteCommand(File.ReadAllText(m_strPath + "User.sql") + "INSERT INTO Users (UserID, Password) VALUES ('admin', 'secret'), ('guest', 'guest');", conn).ExecuteNonQuery();
        StartProgram();
        Send("/Password:reset");
        SqliteDataReader reader = new SqliteCommand("SELECT Password FROM Users ORDER BY UserNo", conn).ExecuteReader();
        // Relies on UserNo following insertion order: admin's password is now blank, and guest's
        // is unchanged.
        Assert.True(reader.Read() && reader.GetString(0) == "" && reader.Read() && reader.GetString(0) == "guest");
        conn.Close();
    }
}
