// Stand-in for System.Management (WMI), which Mono does not implement: Win32_Service rows and their
// Change method are the rows of ServiceTable; Win32_Process rows are this machine's processes.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public object this[string strName]
        {
            get { return Properties[strName].Value; }
            set { Properties[strName] = new PropertyData { Value = value }; }
        }

        public void Dispose() { }
    }

    public class ManagementPath
    {
        internal readonly string m_strClass, m_strKey;

        public ManagementPath(string strPath)
        {
            Match m = Regex.Match(strPath, @"^(\w+)\.\w+='(.*)'$");
            m_strClass = m.Groups[1].Value;
            m_strKey = m.Groups[2].Value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly ManagementPath m_path;

        public ManagementObject() { }

        public ManagementObject(ManagementPath path)
        {
            m_path = path;
        }

        /// <summary>
        /// Returns an empty object that accepts any parameter name. The real call returns the
        /// method's declared in-parameters, and setting a name they lack throws
        /// ManagementException.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string strMethod)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string strMethod, ManagementBaseObject inParams, object options)
        {
            if (m_path.m_strClass != "Win32_Service" || strMethod != "Change")
            {
                throw new NotSupportedException(m_path.m_strClass + "." + strMethod);
            }
            ServiceTable.Set(m_path.m_strKey, ServiceTable.StartMode, (string)inParams["StartMode"]);
            ManagementBaseObject outParams = new ManagementBaseObject();
            outParams["ReturnValue"] = 0u;
            return outParams;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject> { }

    public class ManagementObjectSearcher
    {
        readonly string m_strQuery;

        public ManagementObjectSearcher(string strQuery)
        {
            m_strQuery = strQuery;
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT with at most one WHERE equality is understood, and the selected columns
            // are ignored. Each row carries a fixed property set, whereas WMI runs any WQL and
            // returns the columns asked for.
            Match m = Regex.Match(m_strQuery, @"^SELECT .+ FROM (\w+)(?: WHERE (\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new NotSupportedException(m_strQuery);
            }
            IEnumerable<ManagementObject> rows;
            if (m.Groups[1].Value.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
            {
                rows = ServiceTable.Rows().Select(r => Row("Name", r[0], "State", r[ServiceTable.State], "StartMode", r[ServiceTable.StartMode], "PathName", r[ServiceTable.PathName]));
            }
            else if (m.Groups[1].Value.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
            {
                rows = Process.GetProcesses().Select(p => Row("Name", p.ProcessName + ".exe", "ProcessID", (uint)p.Id));
            }
            else
            {
                throw new NotSupportedException(m_strQuery);
            }
            string strValue = Regex.Replace(m.Groups[3].Value, @"\\(.)", "$1");
            ManagementObjectCollection result = new ManagementObjectCollection();
            result.AddRange(rows.Where(o => !m.Groups[2].Success || string.Equals(Convert.ToString(o[m.Groups[2].Value]), strValue, StringComparison.OrdinalIgnoreCase)));
            return result;
        }

        static ManagementObject Row(params object[] aoNamesAndValues)
        {
            ManagementObject obj = new ManagementObject();
            for (int i = 0; i < aoNamesAndValues.Length; i += 2)
            {
                obj[(string)aoNamesAndValues[i]] = aoNamesAndValues[i + 1];
            }
            return obj;
        }
    }
}
