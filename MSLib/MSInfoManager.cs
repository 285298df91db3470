/*
 * Keeps key=value settings in MSInfo.ini in the program's base folder. Every read and write takes
 * one lock and rereads the whole file, so each call sees the last write made in this process, and
 * each write rewrites every line. Section and key names match case-insensitively and the first
 * match wins. Values are stored as given and read back trimmed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MSLib.MSInfo
{
    /// <summary>
    /// The recording server's install folder and its shared settings file, read and written
    /// with the rules of Windows' private profile calls.
    /// </summary>
    public static class MSInfoManager
    {
        /// <summary>
        /// Callers pass these section names. Matching ignores case, so the file may spell them
        /// differently.
        /// </summary>
        public const string WatchDogSession = "WatchDog";
        public const string UpdateSession = "Update";
        public const string CommonSession = "Common";

        /// <summary>
        /// Serializes file access between threads of this process only. Another process writing the
        /// file at the same moment is not held off.
        /// </summary>
        static readonly object m_lock = new object();

        public static string Path
        {
            // Trims any trailing separator and adds exactly one, so "C:\App" and "C:\App\" both
            // give "C:\App\" and a file name can be appended directly.
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar; }
        }

        static string IniFilePath
        {
            get { return Path + "MSInfo.ini"; }
        }

        public static void IniWriteValue(string strSection, string strKey, string strValue)
        {
            lock (m_lock)
            {
                // A missing file starts as an empty list, so the first write creates the file.
                List<string> listLines = File.Exists(IniFilePath) ? new List<string>(File.ReadAllLines(IniFilePath)) : new List<string>();
                int nSection = FindSection(listLines, strSection);
                if (nSection < 0)
                {
                    // A section that is not found is appended after the last line of the file.
                    listLines.Add("[" + strSection + "]");
                    nSection = listLines.Count - 1;
                }

                // nInsert moves to just after the last non-blank line of the section. A new key
                // therefore goes before the blank lines that separate it from the next section. In
                // "[common]", "Language=ko", "", "[Other]", a new key lands at index 2, ahead of
                // the blank line.
                int nInsert = nSection + 1, nKey = -1;
                for (int i = nSection + 1; i < listLines.Count && !IsSection(listLines[i]) && nKey < 0; i++)
                {
                    if (IsKey(listLines[i], strKey))
                    {
                        nKey = i;
                    }
                    else if (listLines[i].Trim().Length > 0)
                    {
                        nInsert = i + 1;
                    }
                }
                if (nKey >= 0)
                {
                    // The whole line is replaced, so the file's spacing and key spelling give way
                    // to "key=value" as passed.
                    listLines[nKey] = strKey + "=" + strValue;
                }
                else
                {
                    listLines.Insert(nInsert, strKey + "=" + strValue);
                }
                File.WriteAllLines(IniFilePath, listLines);
            }
        }

        public static string IniReadValue(string strSection, string strKey)
        {
            lock (m_lock)
            {
                if (!File.Exists(IniFilePath))
                {
                    return "";
                }
                string[] astrLines = File.ReadAllLines(IniFilePath);
                int nSection = FindSection(astrLines, strSection);
                // Testing nSection >= 0 inside the loop condition makes a missing section fall
                // through to "".
                for (int i = nSection + 1; nSection >= 0 && i < astrLines.Length && !IsSection(astrLines[i]); i++)
                {
                    if (IsKey(astrLines[i], strKey))
                    {
                        // Everything after the first '=' is the value, trimmed, so " language =
                        // en" reads as "en".
                        return astrLines[i].Substring(astrLines[i].IndexOf('=') + 1).Trim();
                    }
                }
                return "";
            }
        }

        static bool IsSection(string strLine)
        {
            // Any line starting with '[', even one without ']', ends a section scan in both read
            // and write.
            return strLine.TrimStart().StartsWith("[");
        }

        static int FindSection(IList<string> listLines, string strSection)
        {
            for (int i = 0; i < listLines.Count; i++)
            {
                string strLine = listLines[i].Trim();
                // Unlike IsSection, a header must also end in ']' to be found. "[ Common ]" still
                // matches "Common" because the inner name is trimmed.
                if (IsSection(strLine) && strLine.EndsWith("]")
                    && string.Equals(strLine.Substring(1, strLine.Length - 2).Trim(), strSection, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        static bool IsKey(string strLine, string strKey)
        {
            int nEqual = strLine.IndexOf('=');
            // Requiring nEqual > 0 means a line that starts with '=' never matches any key.
            return nEqual > 0 && string.Equals(strLine.Substring(0, nEqual).Trim(), strKey, StringComparison.OrdinalIgnoreCase);
        }
    }
}
