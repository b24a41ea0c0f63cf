/*
 * Reads Windows INI files through kernel32's GetPrivateProfileString and tracks the file's last
 * write time, so callers can ask whether the file changed since the last check. Derived classes
 * read single values or all key=value pairs of a section. Every read goes to the file on disk,
 * with no caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MilaLia.Neutro.Agent
{
    class IniFile
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private string filePath;
        private DateTime lastwrite;
        /// <summary>
        /// Guards lastwrite so that two concurrent IsChanged calls cannot both report the same
        /// change.
        /// </summary>
        private object lockobj = new object();

        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", CallingConvention = CallingConvention.StdCall, SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);

        
        protected IniFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                logger.Error("Resource file configuration ({0}) do not exist", filePath);
            }
            this.filePath = filePath;
            // For a missing file, File.GetLastWriteTime returns a fixed early time instead of
            // throwing, so a file created later shows up as changed.
            lastwrite = File.GetLastWriteTime(filePath);
        }

        protected string GetPath()
        {
            return this.filePath;
        }

        /// <summary>
        /// Reports true only once per change: the new time is stored, so the next call returns
        /// false until the file is written again.
        /// </summary>
        internal bool IsChanged()
        {
            bool rc = false;
            lock (lockobj)
            {
                DateTime newLastwrite = File.GetLastWriteTime(this.filePath);
                if (this.lastwrite < newLastwrite)
                {
                    logger.Info("Resource file configuration changed");
                    rc = true;
                    this.lastwrite = newLastwrite;
                }
            }
            return rc;
        }

        protected string GetValue(string category, string key)
        {
            // The buffer is pre-filled with spaces and read back up to the first null the call
            // writes. A missing key yields the empty default, and a value longer than 1024
            // characters is cut by the call.
            string buffer = new string(' ', 1024);
            IniFile.GetPrivateProfileString(category, key, string.Empty, buffer, 1024, this.filePath);
            return buffer.Split('\0')[0];
        }

        private List<string> GetCategories()
        {
            string buffer = new string(' ', 65536);
            IniFile.GetPrivateProfileString(null, null, null, buffer, 65536, this.filePath);
            List<string> categories = new List<string>(buffer.Split('\0'));
            categories.RemoveRange(categories.Count - 2, 2);
            return categories;
        }

        private List<string> GetKeys(string category)
        {
            string buffer = new string(' ', 32768);
            IniFile.GetPrivateProfileString(category, null, null, buffer, 32768, this.filePath);
            List<string> keys = new List<string>(buffer.Split('\0'));
            // For a section holding keys a and b, the call writes "a\0b\0\0" followed by the
            // leftover spaces. The split then gives a, b, an empty string and the spaces, and the
            // last two entries are dropped.
            keys.RemoveRange(keys.Count - 2, 2);
            return keys;
        }

        protected List<string> GetKeysValues(string category)
        {
            List<string> keysValues = new List<string>();
            foreach (string key in this.GetKeys(category))
            {
                string value = this.GetValue(category, key);
                keysValues.Add(key + "=" + value);
            }
            return keysValues;
        }
    }
}
