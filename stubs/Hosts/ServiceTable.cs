// Stand-in for the Windows Service Control Manager's list of installed services, shared by the
// System.ServiceProcess and System.Management stand-ins: ServiceTable.txt beside the program,
// one service a line as Name|State|StartMode|PathName.
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    static class ServiceTable
    {
        public const int State = 1, StartMode = 2, PathName = 3;

        static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceTable.txt"); }
        }

        public static string[][] Rows()
        {
            return File.ReadAllLines(FilePath).Where(l => l.Trim().Length > 0).Select(l => l.Split('|')).ToArray();
        }

        public static string[] Find(string[][] rows, string strName)
        {
            string[] row = rows.FirstOrDefault(r => string.Equals(r[0], strName, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                throw new InvalidOperationException("Service " + strName + " was not found on computer '.'.");
            }
            return row;
        }

        public static void Set(string strName, int nColumn, string strValue)
        {
            string[][] rows = Rows();
            Find(rows, strName)[nColumn] = strValue;
            File.WriteAllLines(FilePath, rows.Select(r => string.Join("|", r)));
        }
    }
}
