/*
 * One log record; Formatted renders it as "[dd/MM/yyyy HH:mm:ss] [LEVEL] text", printing INFO for
 * any level other than Warning or Error.
 */
using System;

namespace SyneFen.Services
{
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; }

        public string Formatted
        {
            get
            {
                string lvl = "INFO";
                if (Level == LogLevel.Warning) lvl = "AVISO";
                else if (Level == LogLevel.Error) lvl = "ERRO";
                return string.Format("[{0:dd/MM/yyyy HH:mm:ss}] [{1}] {2}", Timestamp, lvl, Message);
            }
        }
    }
}
