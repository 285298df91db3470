using System.Diagnostics;

namespace MSLib.Diagnostics
{
    public static class NIWDebug
    {
        /// <summary>Ends the program's debug logging: flushes and closes the trace listeners.</summary>
        public static void EndLogFunc()
        {
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.Flush();
                listener.Close();
            }
        }
    }
}
