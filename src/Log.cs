using System;
using System.IO;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Log file of the library: each call appends one timestamped line. It is called inside catch
    /// blocks, so it never throws.
    /// </summary>
    public class Log
    {
        public enum eCategory
        {
            LOG_BASIC,
            LogErrors,
            Error,
            Exception,
            error = Error
        }

        private readonly string file_name;
        private readonly object lock_file = new object();

        public Log(string file_name)
        {
            this.file_name = file_name;
        }

        public void Write(string text, eCategory category)
        {
            try
            {
                lock (lock_file)
                    File.AppendAllText(file_name, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + category + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
