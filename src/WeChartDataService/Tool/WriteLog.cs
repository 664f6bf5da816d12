/*
 * Appends timestamped lines to text files in the application's base directory. The error overloads
 * prefix the place in brackets and write to ErrorLog.txt.
 */
using System;
using System.IO;

namespace ZHWYKJ.Tool
{
    public static class WriteLog
    {
        private static object locker = new object();

        public static void AddErrorLog(string place, string message)
        {
            Append("ErrorLog.txt", "[" + place + "] " + message);
        }

        public static void AddErrorLog(string place, Exception ex)
        {
            // Exception.ToString includes the type, the message, inner exceptions and the stack
            // trace.
            AddErrorLog(place, ex.ToString());
        }

        internal static void Append(string fileName, string line)
        {
            // The lock only orders writers inside this process. Another process writing the same
            // file is not covered.
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
        }
    }
}
