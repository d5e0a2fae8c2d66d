/*
 * Records messages into a bounded in-memory list, optionally appends them to a text file, and
 * notifies an EntryLogged subscriber. One lock serializes buffer updates and file appends, so
 * entries from several threads are handled one at a time. Info, Warn and Error all go through Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyneFen.Services
{
    /// <summary>
    /// Logger thread-safe que mantem um buffer em memoria (para a tela de Log)
    /// e, opcionalmente, grava tudo em arquivo texto junto ao arquivo de configuracao.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// The buffer keeps the newest 500 entries; adding the 501st evicts the oldest.
        /// </summary>
        private const int MaxBufferedEntries = 500;
        /// <summary>
        /// Rotation threshold, checked before each append.
        /// </summary>
        private const long MaxLogFileBytes = 5L * 1024 * 1024; // 5 MB

        private readonly object _sync = new object();
        private readonly string _logFilePath;
        private readonly List<LogEntry> _recentEntries;
        private bool _writeToFile;

        public event Action<LogEntry> EntryLogged;

        public string LogFilePath
        {
            get { return _logFilePath; }
        }

        public bool WriteToFile
        {
            get { return _writeToFile; }
            // Set by SyncManager.ApplyConfig when a new configuration is applied.
            set { _writeToFile = value; }
        }

        public Logger(string logFilePath, bool writeToFile)
        {
            _logFilePath = logFilePath;
            _writeToFile = writeToFile;
            _recentEntries = new List<LogEntry>();
        }

        public void Info(string message)
        {
            Log(LogLevel.Info, message);
        }

        public void Warn(string message)
        {
            Log(LogLevel.Warning, message);
        }

        public void Error(string message)
        {
            Log(LogLevel.Error, message);
        }

        public void Log(LogLevel level, string message)
        {
            LogEntry entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Message = message ?? string.Empty
            };

            Action<LogEntry> handler;
            // Buffer update and file write happen under the same lock, so entries land in the same
            // order in both.
            lock (_sync)
            {
                _recentEntries.Add(entry);
                if (_recentEntries.Count > MaxBufferedEntries)
                    _recentEntries.RemoveAt(0);

                if (_writeToFile && !string.IsNullOrEmpty(_logFilePath))
                    WriteEntryToFile(entry);

                // The subscriber is captured under the lock but invoked after it, so a slow
                // handler does not stop other threads from logging.
                handler = EntryLogged;
            }

            if (handler != null)
            {
                try
                {
                    handler(entry);
                }
                catch
                {
                    // Erro em um subscriber nunca deve interromper o logging.
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while new entries keep arriving.
        /// </summary>
        public List<LogEntry> GetRecentEntries()
        {
            lock (_sync)
            {
                return new List<LogEntry>(_recentEntries);
            }
        }

        public void ClearBuffer()
        {
            lock (_sync)
            {
                _recentEntries.Clear();
            }
        }

        private void WriteEntryToFile(LogEntry entry)
        {
            try
            {
                string directory = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                FileInfo info = new FileInfo(_logFilePath);
                // Once the file passes 5 MB it is renamed to .old, replacing any earlier backup,
                // so only one old file is kept; since the check precedes the append, the current
                // file can exceed the limit by one entry.
                if (info.Exists && info.Length > MaxLogFileBytes)
                {
                    string backupPath = _logFilePath + ".old";
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                    File.Move(_logFilePath, backupPath);
                }

                // Any failure here, rotation included, is swallowed; the entry is already in the
                // buffer either way.
                File.AppendAllText(_logFilePath, entry.Formatted + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Falha de gravacao do log em arquivo nao deve derrubar a aplicacao.
            }
        }
    }
}
