// Stand-in for System.ServiceProcess (the Windows Service Control Manager), which Mono does not
// implement: services are the rows of ServiceTable. A started service runs at once, but for one with no
// PathName, whose program ends as it starts, which falls back to Stopped; a stopped one stops at once, but for
// one left StopPending in the table, which hangs as a service that does not answer.
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public enum ServiceStartMode
    {
        Automatic = 2, Manual = 3
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ServiceTable.Find(ServiceTable.Rows(), ServiceName)[ServiceTable.State]); }
        }

        public void Start()
        {
            bool isMissing = ServiceTable.Find(ServiceTable.Rows(), ServiceName)[ServiceTable.PathName] == "";
            ServiceTable.Set(ServiceName, ServiceTable.State, (isMissing ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running).ToString());
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.StopPending)
            {
                ServiceTable.Set(ServiceName, ServiceTable.State, ServiceControllerStatus.Stopped.ToString());
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime dtStart = DateTime.UtcNow;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow - dtStart > timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }
}
