/*
 * Owns one SyncWorker per configured pair and starts or stops them as a group. A single lock
 * guards the worker list, the config and the monitoring flag; while monitoring, a thread-pool
 * timer periodically asks each worker to check its health. Worker status changes and every start,
 * stop or config change are forwarded as one WorkersUpdated event, raised outside the lock. The
 * constructor only builds workers; nothing runs until Start is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SyneFen.Models;

namespace SyneFen.Services
{
    /// <summary>
    /// Orquestrador principal do SyneFen: cria um SyncWorker por par de sincronizacao,
    /// gerencia o ciclo de vida do monitoramento e expoe eventos para a interface.
    /// </summary>
    public class SyncManager : IDisposable
    {
        private readonly object _sync = new object();
        private readonly List<SyncWorker> _workers = new List<SyncWorker>();
        private readonly Logger _logger;
        private AppConfig _config;
        /// <summary>
        /// Created on the first start and reused afterwards; stopping pauses it instead of
        /// disposing it.
        /// </summary>
        private Timer _watchdogTimer;
        private bool _isMonitoring;
        private bool _disposed;

        public event Action WorkersUpdated;

        public bool IsMonitoring
        {
            get
            {
                lock (_sync) { return _isMonitoring; }
            }
        }

        public AppConfig Config
        {
            get
            {
                // Returns the live AppConfig, not a copy.
                lock (_sync) { return _config; }
            }
        }

        public SyncManager(AppConfig config, Logger logger)
        {
            _config = config;
            _logger = logger;
            RebuildWorkers();
        }

        public List<SyncWorker> GetWorkersSnapshot()
        {
            lock (_sync)
            {
                return new List<SyncWorker>(_workers);
            }
        }

        /// <summary>
        /// Stops everything, swaps the config, rebuilds the workers from it and restarts only if
        /// monitoring was on, so a paused manager stays paused. Old workers are disposed and
        /// replaced, not updated.
        /// </summary>
        public void ApplyConfig(AppConfig newConfig, bool triggerInitialSyncIfRunning)
        {
            bool wasRunning;
            lock (_sync)
            {
                wasRunning = _isMonitoring;
                StopInternal();
                _config = newConfig;
                // The logger is built once in Program and does not read the config itself, so its
                // file flag is updated here.
                _logger.WriteToFile = newConfig.WriteLogToFile;
                RebuildWorkers();
                if (wasRunning)
                    StartInternal(triggerInitialSyncIfRunning);
            }
            // Raised after the lock is released, so a handler that waits on another thread needing
            // this lock does not deadlock.
            RaiseWorkersUpdated();
        }

        public void Start(bool performInitialSync)
        {
            lock (_sync)
            {
                if (_disposed)
                    return;
                StartInternal(performInitialSync);
            }
            RaiseWorkersUpdated();
        }

        public void Stop()
        {
            lock (_sync)
            {
                StopInternal();
            }
            RaiseWorkersUpdated();
        }

        /// <summary>
        /// Works from a snapshot and does not check IsMonitoring, so a manual scan is requested
        /// even while paused.
        /// </summary>
        public void SyncAllNow()
        {
            List<SyncWorker> snapshot = GetWorkersSnapshot();
            _logger.Info("Sincronização manual solicitada para todos os pares ativos.");
            for (int i = 0; i < snapshot.Count; i++)
                snapshot[i].TriggerFullScan();
        }

        private void StartInternal(bool performInitialSync)
        {
            _isMonitoring = true;
            _logger.Info(string.Format("Iniciando monitoramento ({0} par(es) configurado(s)).", _workers.Count));

            for (int i = 0; i < _workers.Count; i++)
                _workers[i].Start(performInitialSync);

            // Converts seconds to milliseconds; with the default 10, the first tick comes 10000 ms
            // after start and then every 10000 ms.
            int watchdogMs = _config.WatchdogIntervalSec * 1000;
            if (_watchdogTimer == null)
            {
                _watchdogTimer = new Timer(OnWatchdogTick, null, watchdogMs, watchdogMs);
            }
            else
            {
                _watchdogTimer.Change(watchdogMs, watchdogMs);
            }
        }

        private void StopInternal()
        {
            _isMonitoring = false;
            if (_watchdogTimer != null)
                _watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);

            for (int i = 0; i < _workers.Count; i++)
                _workers[i].Stop();

            _logger.Info("Monitoramento pausado.");
        }

        /// <summary>
        /// Unsubscribes before disposing so an outgoing worker can no longer raise into this
        /// manager. A worker is made for every pair, enabled or not, each given the current
        /// debounce, retry and open-file settings.
        /// </summary>
        private void RebuildWorkers()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                _workers[i].StatusChanged -= OnWorkerStatusChanged;
                _workers[i].Dispose();
            }
            _workers.Clear();

            if (_config == null || _config.Pairs == null)
                return;

            for (int i = 0; i < _config.Pairs.Count; i++)
            {
                SyncWorker worker = new SyncWorker(_config.Pairs[i], _logger, _config.DebounceMs, _config.CopyRetries, _config.RetryDelayMs, _config.CopyOpenFiles);
                worker.StatusChanged += OnWorkerStatusChanged;
                _workers.Add(worker);
            }
        }

        private void OnWorkerStatusChanged(SyncWorker worker)
        {
            RaiseWorkersUpdated();
        }

        /// <summary>
        /// Runs on a thread-pool thread; the flag check drops ticks that arrive after a stop or
        /// Dispose, and CheckHealth runs on a snapshot outside the lock.
        /// </summary>
        private void OnWatchdogTick(object state)
        {
            List<SyncWorker> snapshot;
            lock (_sync)
            {
                if (!_isMonitoring || _disposed)
                    return;
                snapshot = new List<SyncWorker>(_workers);
            }

            for (int i = 0; i < snapshot.Count; i++)
                snapshot[i].CheckHealth();
        }

        private void RaiseWorkersUpdated()
        {
            Action handler = WorkersUpdated;
            if (handler != null)
            {
                try { handler(); }
                catch { /* subscribers nunca derrubam o manager */ }
            }
        }

        /// <summary>
        /// Only the first call has any effect. StopInternal runs first, so the timer and workers
        /// are stopped before being disposed; WorkersUpdated is not raised here.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;
                _disposed = true;
                StopInternal();
                if (_watchdogTimer != null)
                {
                    _watchdogTimer.Dispose();
                    _watchdogTimer = null;
                }
                for (int i = 0; i < _workers.Count; i++)
                {
                    _workers[i].StatusChanged -= OnWorkerStatusChanged;
                    _workers[i].Dispose();
                }
                _workers.Clear();
            }
        }
    }
}
