/*
 * Keeps a shared in-memory log of timestamped lines, trimmed so getLog never returns more than
 * 10240 characters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrintiDTouch_TC
{
    static class Logger
    {
        static StringBuilder sb = new StringBuilder(11 * 1024);

        public static void Log(string s)
        {
            lock (sb)
            {
                sb.AppendLine("[" + DateTime.Now.ToString() + "] " +s);
                if (sb.Length > 10 * 1024)
                {
                    // Past 10240 characters, keeps only the last 5120, then drops the partial
                    // first line left by that cut.
                    sb.Remove(0, sb.Length - 5 * 1024);
                    sb.Remove(0, sb.ToString().IndexOf('\n') + 1);
                    sb.Capacity = 11 * 1024;
                }
            }
        }

        public static string getLog()
        {
            lock (sb)
            {
                return sb.ToString();
            }
        }
    }
}
