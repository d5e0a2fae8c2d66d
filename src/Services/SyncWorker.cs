/*
 * Keeps a destination folder in step with a source folder for one SyncPair. Watcher events and
 * full scans add copy or delete entries, keyed by source path, to a shared pending map guarded by
 * _queueLock, and a single background thread takes each entry once its due time passes and does
 * the file work. Repeated events for a path only push its due time back, so bursts of writes
 * collapse into one copy. Start launches the thread and the watcher, CheckHealth rebuilds the
 * watcher after errors or a missing source, and Stop and Dispose halt both and drop what is
 * pending. Every state change is reported through StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using SyneFen.Models;

namespace SyneFen.Services
{
    public class SyncWorker : IDisposable
    {
        private enum PendingKind
        {
            CopyFile,
            DeletePath
        }

        /// <summary>
        /// One queued action for a source path. DueUtc is the earliest time the worker may run it,
        /// and Attempts counts failed copy tries for the retry backoff.
        /// </summary>
        private class PendingItem
        {
            public string SourcePath;
            public PendingKind Kind;
            public DateTime DueUtc;
            public int Attempts;
        }

        /// <summary>
        /// A compiled glob. MatchRelativePath is set when the pattern contains a folder separator,
        /// so it is tested against the path below the source root instead of the bare file name.
        /// </summary>
        private struct FilterRule
        {
            public Regex Pattern;
            public bool MatchRelativePath;
        }

        private readonly SyncPair _pair;
        private readonly Logger _logger;
        private readonly int _debounceMs;
        private readonly int _copyRetries;
        private readonly int _retryDelayMs;
        private readonly bool _copyOpenFiles;
        private readonly string _normalizedSource;
        private readonly string _normalizedDest;
        private readonly FilterRule[] _includeRules;
        private readonly FilterRule[] _excludeRules;
        private readonly object _queueLock = new object();
        /// <summary>
        /// Keys ignore case, so events for "Report.txt" and "report.txt" share one entry. This
        /// matches the case-insensitive prefix checks in GetRelativePath.
        /// </summary>
        private readonly Dictionary<string, PendingItem> _pending = new Dictionary<string, PendingItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Signalled after each Enqueue and by Stop, so the worker thread's timed wait ends early
        /// and it rescans the map at once.
        /// </summary>
        private readonly AutoResetEvent _wakeEvent = new AutoResetEvent(false);

        private FileSystemWatcher _watcher;
        private Thread _workerThread;
        private volatile bool _running;
        /// <summary>
        /// Raised by a watcher Error event or a failed watcher start. CheckHealth reads it to
        /// rebuild the watcher.
        /// </summary>
        private volatile bool _needsWatcherRestart;
        private volatile bool _disposed;
        private volatile WorkerState _state;
        private string _lastStatusDetail = string.Empty;
        /// <summary>
        /// Updated with Interlocked because the worker thread writes them while other threads read
        /// them through CopiedCount and ErrorCount.
        /// </summary>
        private long _copiedCount;
        private long _errorCount;

        public event Action<SyncWorker> StatusChanged;

        public SyncWorker(SyncPair pair, Logger logger, int debounceMs, int copyRetries, int retryDelayMs, bool copyOpenFiles)
        {
            // Source, destination and filter rules are computed once here. A running worker keeps
            // using them, so changed settings take effect only in a new worker.
            _pair = pair.Clone();
            _logger = logger;
            _debounceMs = debounceMs;
            _copyRetries = copyRetries;
            _retryDelayMs = retryDelayMs;
            _copyOpenFiles = copyOpenFiles;
            _normalizedSource = NormalizePath(_pair.SourcePath);
            _normalizedDest = NormalizePath(_pair.DestinationPath);
            _includeRules = BuildFilterRules(_pair.GetFilterPatterns());
            _excludeRules = BuildFilterRules(_pair.GetExcludePatterns());
            // A disabled pair starts in Disabled, and Start never moves it out of that state.
            _state = _pair.Enabled ? WorkerState.Stopped : WorkerState.Disabled;
        }

        public SyncPair Pair { get { return _pair; } }
        public WorkerState State { get { return _state; } }
        public string LastStatusDetail { get { return _lastStatusDetail; } }
        public long CopiedCount { get { return Interlocked.Read(ref _copiedCount); } }
        public long ErrorCount { get { return Interlocked.Read(ref _errorCount); } }
        public int PendingCount
        {
            get
            {
                lock (_queueLock)
                {
                    return _pending.Count;
                }
            }
        }

        /// <summary>
        /// Checks run in the order disposed, disabled, invalid configuration, already running. A
        /// second call on a running worker therefore still revalidates and can report Error without
        /// stopping anything.
        /// </summary>
        public void Start(bool performInitialSync)
        {
            if (_disposed)
            {
                return;
            }

            if (!_pair.Enabled)
            {
                SetState(WorkerState.Disabled, "Desativado");
                return;
            }

            string validationError = _pair.Validate();
            if (validationError != null)
            {
                _logger.Error("[" + _pair.DisplayName + "] Configuração inválida: " + validationError);
                SetState(WorkerState.Error, validationError);
                return;
            }

            if (_running)
            {
                return;
            }

            _running = true;
            _needsWatcherRestart = false;

            // The worker thread starts before the watcher, so events raised as soon as the watcher
            // is enabled have a consumer. As a background thread it does not keep the process
            // alive.
            _workerThread = new Thread(ProcessLoop);
            _workerThread.IsBackground = true;
            _workerThread.Name = "SyneFen-Worker-" + _pair.Id;
            _workerThread.Start();

            // The full scan is queued only when the watcher came up. If the source is missing or
            // the watcher fails, CheckHealth later restarts the watcher and queues the scan then.
            if (TryStartWatcher() && performInitialSync)
            {
                QueueInitialScan();
            }
        }

        public void Stop()
        {
            // When nothing is running, only the reported state is refreshed, and a disabled pair
            // keeps whatever state it has.
            if (!_running && _watcher == null)
            {
                if (_pair.Enabled)
                {
                    SetState(WorkerState.Stopped, "Pausado");
                }
                return;
            }

            _running = false;
            StopWatcher();

            // Pending copies and deletes are dropped, not finished. A later Start with an initial
            // sync rescans and picks up files that changed in the meantime.
            lock (_queueLock)
            {
                _pending.Clear();
            }

            // Wakes the worker from its timed wait so it sees that _running is false and leaves
            // its loop.
            _wakeEvent.Set();

            if (_workerThread != null && _workerThread.IsAlive)
            {
                // Waits at most two seconds. A copy still in progress is not interrupted, and the
                // reference is cleared either way.
                _workerThread.Join(2000);
            }
            _workerThread = null;

            SetState(_pair.Enabled ? WorkerState.Stopped : WorkerState.Disabled, _pair.Enabled ? "Pausado" : "Desativado");
        }

        /// <summary>
        /// Queues every matching file again. ExecuteCopy skips files whose destination already has
        /// the same size and write time, so unchanged files cost only a metadata check.
        /// </summary>
        public void TriggerFullScan()
        {
            if (!_running || !_pair.Enabled)
            {
                return;
            }

            if (!Directory.Exists(_normalizedSource))
            {
                SetState(WorkerState.SourceMissing, "Pasta de origem indisponível");
                return;
            }

            QueueInitialScan();
        }

        /// <summary>
        /// Each call reconciles the watcher with the source folder. A vanished source stops
        /// watching and reports SourceMissing. A source that is back, or a watcher flagged by an
        /// error, gets a new watcher plus a full scan that catches changes missed in between.
        /// </summary>
        public void CheckHealth()
        {
            if (!_running || !_pair.Enabled || _disposed)
            {
                return;
            }

            bool sourceExists = Directory.Exists(_normalizedSource);

            if (!sourceExists)
            {
                if (_watcher != null)
                {
                    StopWatcher();
                }

                // The state check makes the warning appear once per outage instead of on every
                // call.
                if (_state != WorkerState.SourceMissing)
                {
                    _logger.Warn("[" + _pair.DisplayName + "] Pasta de origem indisponível: " + _normalizedSource);
                    SetState(WorkerState.SourceMissing, "Aguardando origem ficar disponível");
                }
                return;
            }

            if (_watcher == null
                || _needsWatcherRestart)
            {
                _logger.Info("[" + _pair.DisplayName + "] Watchdog reiniciando monitoramento em " + _normalizedSource);
                if (TryStartWatcher())
                {
                    QueueInitialScan();
                }
            }
        }

        /// <summary>
        /// Always disposes the current watcher first, so it also serves as the restart path for
        /// CheckHealth.
        /// </summary>
        private bool TryStartWatcher()
        {
            StopWatcher();

            if (!Directory.Exists(_normalizedSource))
            {
                _logger.Warn("[" + _pair.DisplayName + "] Origem não encontrada: " + _normalizedSource);
                SetState(WorkerState.SourceMissing, "Pasta de origem não encontrada");
                return false;
            }

            try
            {
                FileSystemWatcher watcher = new FileSystemWatcher();
                watcher.Path = _normalizedSource;
                watcher.Filter = "*.*";
                watcher.IncludeSubdirectories = _pair.IncludeSubdirectories;
                // Sets a 64 KB event buffer. If it overflows, the watcher raises Error, which
                // flags a restart and therefore a rescan.
                watcher.InternalBufferSize = 64 * 1024;
                // Attribute and security changes are not watched, so they never queue a copy.
                watcher.NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.DirectoryName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite;
                watcher.Created += OnWatcherCreatedOrChanged;
                watcher.Changed += OnWatcherCreatedOrChanged;
                watcher.Renamed += OnWatcherRenamed;
                watcher.Deleted += OnWatcherDeleted;
                watcher.Error += OnWatcherError;
                watcher.EnableRaisingEvents = true;

                _watcher = watcher;
                _needsWatcherRestart = false;

                SetState(WorkerState.Watching, "Monitorando em tempo real");
                _logger.Info("[" + _pair.DisplayName + "] Monitoramento ativo: " + _normalizedSource + " -> " + _normalizedDest);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("[" + _pair.DisplayName + "] Falha ao iniciar FileSystemWatcher: " + ex.Message);
                // Leaving _watcher null also makes CheckHealth try again on its next call.
                _needsWatcherRestart = true;
                SetState(WorkerState.Error, "Erro ao monitorar: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Events are unhooked before Dispose so a watcher being torn down cannot enqueue more
        /// work. Failures here are ignored, and the field is cleared regardless.
        /// </summary>
        private void StopWatcher()
        {
            if (_watcher != null)
            {
                try
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnWatcherCreatedOrChanged;
                    _watcher.Changed -= OnWatcherCreatedOrChanged;
                    _watcher.Renamed -= OnWatcherRenamed;
                    _watcher.Deleted -= OnWatcherDeleted;
                    _watcher.Error -= OnWatcherError;
                    _watcher.Dispose();
                }
                catch
                {
                    // ignore
                }
                _watcher = null;
            }
        }

        /// <summary>
        /// Runs on a watcher event thread, not the worker thread, so it only queues work.
        /// Exceptions are logged here rather than escaping the event.
        /// </summary>
        private void OnWatcherCreatedOrChanged(object sender, FileSystemEventArgs e)
        {
            if (!_running)
            {
                return;
            }

            try
            {
                // Creating a folder with content, such as a move or paste, may not raise an event
                // per file, so with subfolders included a new folder is mirrored and its files are
                // listed. Changed events on folders are ignored.
                if (Directory.Exists(e.FullPath))
                {
                    if (e.ChangeType == WatcherChangeTypes.Created && _pair.IncludeSubdirectories)
                    {
                        EnsureTargetDirectory(e.FullPath);
                        QueueDirectoryContents(e.FullPath);
                    }
                    return;
                }

                // Queues a matching file with the debounce delay, and each further Changed event
                // restarts that delay. With 500 ms, a file written every 100 ms is copied once,
                // 500 ms after its last write.
                if (MatchesFilter(e.FullPath))
                {
                    Enqueue(e.FullPath, PendingKind.CopyFile, _debounceMs);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("[" + _pair.DisplayName + "] Erro ao processar evento (" + e.FullPath + "): " + ex.Message);
            }
        }

        /// <summary>
        /// A rename is handled as a delete of the old path plus a create of the new one. Renaming a
        /// file to a name the filters reject therefore removes its copy and queues nothing new.
        /// </summary>
        private void OnWatcherRenamed(object sender, RenamedEventArgs e)
        {
            if (!_running)
            {
                return;
            }

            try
            {
                // The old path no longer exists in the source, so a renamed folder is recognised
                // by its copy existing in the destination.
                if (_pair.SyncDeletes && !string.IsNullOrEmpty(e.OldFullPath)
                    && (MatchesFilter(e.OldFullPath) || IsDirectoryInDestination(e.OldFullPath)))
                {
                    Enqueue(e.OldFullPath, PendingKind.DeletePath, _debounceMs);
                }

                if (Directory.Exists(e.FullPath))
                {
                    if (_pair.IncludeSubdirectories)
                    {
                        EnsureTargetDirectory(e.FullPath);
                        QueueDirectoryContents(e.FullPath);
                    }
                }
                else if (MatchesFilter(e.FullPath))
                {
                    Enqueue(e.FullPath, PendingKind.CopyFile, _debounceMs);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("[" + _pair.DisplayName + "] Erro ao processar renomeação (" + e.FullPath + "): " + ex.Message);
            }
        }

        private void OnWatcherDeleted(object sender, FileSystemEventArgs e)
        {
            if (!_running || !_pair.SyncDeletes)
            {
                return;
            }

            try
            {
                // A deleted folder can no longer be checked in the source, so the destination
                // decides. An existing folder copy is queued for removal whether or not its name
                // passes the filters.
                if (MatchesFilter(e.FullPath) || IsDirectoryInDestination(e.FullPath))
                {
                    Enqueue(e.FullPath, PendingKind.DeletePath, _debounceMs);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("[" + _pair.DisplayName + "] Erro ao processar exclusão (" + e.FullPath + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Only flags the watcher for rebuilding. The restart and rescan happen in the next
        /// CheckHealth call.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            Exception ex = e.GetException();
            string message = ex != null ? ex.Message : "Erro desconhecido no FileSystemWatcher";
            _logger.Warn("[" + _pair.DisplayName + "] Alerta do FileSystemWatcher: " + message + ". Watchdog irá recuperar.");
            _needsWatcherRestart = true;
            SetState(WorkerState.Error, "Reconectando monitoramento...");
        }

        /// <summary>
        /// The walk runs on a thread-pool thread so Start and CheckHealth return without waiting
        /// for a large tree to be listed.
        /// </summary>
        private void QueueInitialScan()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (!_running || !Directory.Exists(_normalizedSource))
                    {
                        return;
                    }

                    QueueDirectoryContents(_normalizedSource);
                }
                catch (Exception ex)
                {
                    _logger.Warn("[" + _pair.DisplayName + "] Erro na varredura inicial: " + ex.Message);
                }
            });
        }

        private void QueueDirectoryContents(string directoryPath)
        {
            if (!_running || !Directory.Exists(directoryPath))
            {
                return;
            }

            try
            {
                // Each folder is listed on its own, so a folder that cannot be read leaves only
                // its warning and the rest of the tree is still queued.
                string[] files = Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    if (!_running)
                    {
                        return;
                    }

                    string filePath = files[i];
                    if (MatchesFilter(filePath))
                    {
                        // Scan entries get a fixed 50 ms delay instead of the debounce, so
                        // existing files start copying almost at once. A later watcher event for
                        // the same file still replaces the entry.
                        Enqueue(filePath, PendingKind.CopyFile, 50);
                    }
                }

                if (_pair.IncludeSubdirectories)
                {
                    string[] subdirectories = Directory.GetDirectories(directoryPath);
                    for (int i = 0; i < subdirectories.Length; i++)
                    {
                        // Recurses depth-first, one call per folder.
                        QueueDirectoryContents(subdirectories[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("[" + _pair.DisplayName + "] Erro ao listar arquivos de " + directoryPath + ": " + ex.Message);
            }
        }

        private void Enqueue(string sourcePath, PendingKind kind, int delayMs)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return;
            }

            lock (_queueLock)
            {
                PendingItem existing;
                // Reuses an existing entry, replacing its kind, moving its due time to now plus
                // delayMs and resetting its attempt count. The latest event wins and retry backoff
                // starts over; for example, a delete followed by a re-create within the delay ends
                // as a single copy.
                if (_pending.TryGetValue(sourcePath, out existing))
                {
                    existing.Kind = kind;
                    existing.DueUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
                    existing.Attempts = 0;
                }
                else
                {
                    PendingItem item = new PendingItem();
                    item.SourcePath = sourcePath;
                    item.Kind = kind;
                    item.DueUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
                    item.Attempts = 0;
                    _pending[sourcePath] = item;
                }
            }

            // An AutoResetEvent stays signalled until the next wait, so a Set that lands before
            // the worker begins waiting is not lost.
            _wakeEvent.Set();
        }

        /// <summary>
        /// Runs until _running is cleared. Each pass takes at most one due entry out of the map
        /// under the lock and runs it outside the lock, so watcher threads can keep enqueueing
        /// during a slow copy.
        /// </summary>
        private void ProcessLoop()
        {
            while (_running)
            {
                PendingItem readyItem = null;
                int waitMs = 1000;

                lock (_queueLock)
                {
                    if (_pending.Count > 0)
                    {
                        DateTime now = DateTime.UtcNow;
                        DateTime nextDue = DateTime.MaxValue;

                        // Takes the first due entry in dictionary order, not the oldest. While no
                        // entry is due, the loop also finds the earliest due time to size its
                        // wait.
                        foreach (PendingItem item in _pending.Values)
                        {
                            if (item.DueUtc <= now)
                            {
                                readyItem = item;
                                break;
                            }

                            if (item.DueUtc < nextDue)
                            {
                                nextDue = item.DueUtc;
                            }
                        }

                        if (readyItem != null)
                        {
                            // The entry is removed before it runs, so an event for the same path
                            // during the copy makes a fresh entry and the file is handled again
                            // afterwards.
                            _pending.Remove(readyItem.SourcePath);
                        }
                        else if (nextDue != DateTime.MaxValue)
                        {
                            double delta = (nextDue - now).TotalMilliseconds;
                            // Clamps the wait to 20–500 ms. An entry due in 5 ms waits 20, one due
                            // in 300 ms waits 300, and one due in 2 s waits 500 before the loop
                            // rechecks. A new Enqueue cuts any wait short through _wakeEvent.
                            waitMs = delta < 20 ? 20 : (delta > 500 ? 500 : (int)delta);
                        }
                    }
                    else
                    {
                        // With an empty map, the loop still wakes every second to recheck
                        // _running.
                        waitMs = 1000;
                    }
                }

                if (readyItem != null)
                {
                    if (_state != WorkerState.Syncing)
                    {
                        SetState(WorkerState.Syncing, "Sincronizando arquivos...");
                    }

                    ExecuteItem(readyItem);

                    lock (_queueLock)
                    {
                        // Returns to Watching only when the map is empty and the watcher is up and
                        // not flagged. An entry waiting for a retry, or a flagged watcher, leaves
                        // the state as Syncing.
                        if (_pending.Count == 0 && _running && _watcher != null && !_needsWatcherRestart)
                        {
                            SetState(WorkerState.Watching, "Monitorando em tempo real");
                        }
                    }
                }
                else
                {
                    _wakeEvent.WaitOne(waitMs);
                }
            }
        }

        private void ExecuteItem(PendingItem item)
        {
            if (item.Kind == PendingKind.DeletePath)
            {
                ExecuteDelete(item);
            }
            else
            {
                ExecuteCopy(item);
            }
        }

        private void ExecuteCopy(PendingItem item)
        {
            string sourceFile = item.SourcePath;

            // A source that vanished after being queued, such as a short-lived temporary file, is
            // dropped without counting an error.
            if (!File.Exists(sourceFile))
            {
                return;
            }

            string destFile = MapToDestination(sourceFile);
            // A null result means the path is the source root itself.
            if (destFile == null)
            {
                return;
            }

            try
            {
                FileInfo sourceInfo = new FileInfo(sourceFile);
                if (!sourceInfo.Exists)
                {
                    return;
                }

                if (File.Exists(destFile))
                {
                    if (!_pair.OverwriteExisting)
                    {
                        // With overwriting off, an existing destination file is never replaced,
                        // even when the source changed.
                        return;
                    }

                    FileInfo destInfo = new FileInfo(destFile);
                    bool sameSize = destInfo.Length == sourceInfo.Length;
                    // Files count as equal when their lengths match and their write times differ
                    // by at most 2 seconds. This tolerates file systems that store times in
                    // 2-second steps, as FAT does. A 1.5 s difference skips the copy, while 2.5 s
                    // copies.
                    bool sameTime = Math.Abs((destInfo.LastWriteTimeUtc - sourceInfo.LastWriteTimeUtc).TotalSeconds) <= 2.0;

                    if (sameSize && sameTime)
                    {
                        return;
                    }

                    // Clears read-only so the overwrite below does not fail with
                    // UnauthorizedAccessException.
                    if ((destInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(destFile, destInfo.Attributes & ~FileAttributes.ReadOnly);
                    }
                }

                string destDir = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                if (_copyOpenFiles)
                {
                    CopyFileSharedRead(sourceFile, destFile, _pair.OverwriteExisting);
                }
                else
                {
                    // Opening with FileShare.Read fails with IOException while another process
                    // holds the file open for writing. That sends the item to the retry path
                    // instead of copying the file mid-write.
                    using (FileStream testRead = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                    }
                    File.Copy(sourceFile, destFile, _pair.OverwriteExisting);
                }

                // Copying the source write time makes the size-and-time check above treat this
                // destination as current on later scans.
                File.SetLastWriteTimeUtc(destFile, sourceInfo.LastWriteTimeUtc);
                Interlocked.Increment(ref _copiedCount);
                _logger.Info("[" + _pair.DisplayName + "] Copiado: " + GetRelativePath(sourceFile) + " -> " + destFile);
            }
            catch (IOException ex)
            {
                HandleCopyRetry(item, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                HandleCopyRetry(item, ex.Message);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errorCount);
                _logger.Error("[" + _pair.DisplayName + "] Erro ao copiar " + sourceFile + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads with ReadWrite and Delete sharing, so a file another process keeps open for
        /// writing can still be copied as it stands at that moment.
        /// </summary>
        private static void CopyFileSharedRead(string sourceFile, string destFile, bool overwrite)
        {
            // CreateNew throws IOException if the destination appeared in the meantime, which
            // ExecuteCopy turns into a retry.
            FileMode mode = overwrite ? FileMode.Create : FileMode.CreateNew;
            using (FileStream source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (FileStream destination = new FileStream(destFile, mode, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destination.Write(buffer, 0, read);
                }
                destination.Flush();
            }
        }

        /// <summary>
        /// Attempts counts failures including the first try, so _copyRetries is the total number of
        /// tries. With 3 and a 1000 ms delay, the first and second failures requeue the item 1000
        /// ms and 2000 ms later, and the third failure is logged and counted as an error. A value
        /// of 0 or 1 makes the first failure final.
        /// </summary>
        private void HandleCopyRetry(PendingItem item, string reason)
        {
            item.Attempts++;
            if (item.Attempts < _copyRetries && _running)
            {
                item.DueUtc = DateTime.UtcNow.AddMilliseconds(_retryDelayMs * item.Attempts);
                lock (_queueLock)
                {
                    // A newer event for the same path, queued during the copy, takes precedence,
                    // and this retry is dropped in its favour.
                    if (!_pending.ContainsKey(item.SourcePath))
                    {
                        _pending[item.SourcePath] = item;
                    }
                }
            }
            else
            {
                Interlocked.Increment(ref _errorCount);
                _logger.Error("[" + _pair.DisplayName + "] Falha após " + item.Attempts + " tentativas (" + item.SourcePath + "): " + reason);
            }
        }

        private void ExecuteDelete(PendingItem item)
        {
            if (!_pair.SyncDeletes)
            {
                return;
            }

            // A null path is the source root, which is never deleted.
            string destPath = MapToDestination(item.SourcePath);
            if (destPath == null)
            {
                return;
            }

            try
            {
                if (File.Exists(destPath))
                {
                    FileAttributes destAttr = File.GetAttributes(destPath);
                    if ((destAttr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(destPath, destAttr & ~FileAttributes.ReadOnly);
                    }
                    File.Delete(destPath);
                    _logger.Info("[" + _pair.DisplayName + "] Removido no destino: " + destPath);
                }
                else if (Directory.Exists(destPath))
                {
                    // Removes the folder with everything in it, including files the filters would
                    // have excluded.
                    Directory.Delete(destPath, true);
                    _logger.Info("[" + _pair.DisplayName + "] Pasta removida no destino: " + destPath);
                }
            }
            catch (Exception ex)
            {
                // Failed deletes are counted and logged but not retried.
                Interlocked.Increment(ref _errorCount);
                _logger.Warn("[" + _pair.DisplayName + "] Não foi possível remover " + destPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors a source folder so empty folders appear in the destination too. Failures are
        /// only logged, because ExecuteCopy creates missing folders again before each copy.
        /// </summary>
        private void EnsureTargetDirectory(string sourceDir)
        {
            string destDir = MapToDestination(sourceDir);
            if (string.IsNullOrEmpty(destDir))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("[" + _pair.DisplayName + "] Falha ao criar pasta " + destDir + ": " + ex.Message);
            }
        }

        private bool IsDirectoryInDestination(string sourcePath)
        {
            string destPath = MapToDestination(sourcePath);
            return destPath != null && Directory.Exists(destPath);
        }

        private string MapToDestination(string sourcePath)
        {
            string relative = GetRelativePath(sourcePath);
            if (string.IsNullOrEmpty(relative))
            {
                return null;
            }

            return Path.Combine(_normalizedDest, relative);
        }

        /// <summary>
        /// Returns the part of the path below the source root. With source C:\Src, "C:\Src\a\b.txt"
        /// gives "a\b.txt" and "C:\Src" gives an empty string. The separator in the prefix test
        /// keeps "C:\Src2\x" from counting as inside. A path outside the root yields only its file
        /// name.
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            string normalized = Path.GetFullPath(fullPath);

            if (normalized.StartsWith(_normalizedSource + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return normalized.Substring(_normalizedSource.Length + 1);
            }

            if (string.Equals(normalized, _normalizedSource, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return Path.GetFileName(normalized);
        }

        /// <summary>
        /// Exclude rules win over include rules, and a name must match at least one include rule.
        /// With no include patterns, nothing is copied.
        /// </summary>
        private bool MatchesFilter(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // Computed at most once and shared by both rule sets through the ref parameter.
            string relPath = null;

            if (MatchesAnyRule(_excludeRules, fileName, filePath, ref relPath))
            {
                return false;
            }

            return MatchesAnyRule(_includeRules, fileName, filePath, ref relPath);
        }

        private bool MatchesAnyRule(FilterRule[] rules, string fileName, string fullPath, ref string relPath)
        {
            for (int i = 0; i < rules.Length; i++)
            {
                string candidate;
                if (rules[i].MatchRelativePath)
                {
                    if (relPath == null)
                    {
                        relPath = GetRelativePath(fullPath) ?? fileName;
                    }
                    candidate = relPath;
                }
                else
                {
                    candidate = fileName;
                }

                if (rules[i].Pattern.IsMatch(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        private static FilterRule[] BuildFilterRules(string[] patterns)
        {
            FilterRule[] rules = new FilterRule[patterns.Length];
            for (int i = 0; i < patterns.Length; i++)
            {
                string normalized = patterns[i].Replace('/', '\\').TrimStart('\\');
                // "*.*" takes every file, as on Windows, including names without a dot.
                if (normalized == "*.*")
                {
                    normalized = "*";
                }
                bool isPath = normalized.IndexOf('\\') >= 0;
                string escaped = Regex.Escape(normalized).Replace("\\*", ".*").Replace("\\?", ".");
                FilterRule rule;
                rule.Pattern = new Regex("^" + escaped + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                rule.MatchRelativePath = isPath;
                rules[i] = rule;
            }
            return rules;
        }

        /// <summary>
        /// Produces the full path with trailing separators trimmed, so "C:\Src\" and "C:\Src"
        /// compare equal in GetRelativePath. A path that GetFullPath rejects is kept as typed, only
        /// trimmed.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Handlers run on whichever thread changes state: the worker, a watcher event, the thread
        /// pool or the caller. Exceptions they throw are swallowed so a subscriber cannot stop the
        /// worker loop.
        /// </summary>
        private void SetState(WorkerState newState, string detail)
        {
            _state = newState;
            _lastStatusDetail = detail ?? string.Empty;

            // Copied to a local so a handler removed concurrently between the null check and the
            // call does not lead to a call on null.
            Action<SyncWorker> handler = StatusChanged;
            if (handler != null)
            {
                try
                {
                    handler(this);
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// _disposed is set before Stop, so Start and CheckHealth become no-ops from here on. The
        /// wake event is closed only after Stop has signalled it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Stop();
            _wakeEvent.Close();
        }
    }
}
