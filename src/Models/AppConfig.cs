using System.Collections.Generic;

namespace SyneFen.Models
{
    /// <summary>
    /// Configurações globais + lista de pares de sincronização persistidos no INI.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// These defaults match the fallbacks ConfigStore uses for missing keys. A new file and a
        /// file lacking a key therefore load the same values.
        /// </summary>
        public AppConfig()
        {
            StartMonitoringOnLaunch = true;
            SyncOnStartup = true;
            StartMinimized = true;
            // When read from the INI, the numbers are clamped: DebounceMs to 50–30000, CopyRetries
            // to 1–50, RetryDelayMs to 100–30000 and WatchdogIntervalSec to 2–3600.
            DebounceMs = 500;
            CopyRetries = 5;
            RetryDelayMs = 500;
            WatchdogIntervalSec = 10;
            WriteLogToFile = true;
            CopyOpenFiles = false;
            Pairs = new List<SyncPair>();
        }

        /// <summary>Inicia o monitoramento (FileSystemWatcher) automaticamente ao abrir o app.</summary>
        public bool StartMonitoringOnLaunch { get; set; }

        /// <summary>Ao iniciar, faz uma varredura completa (copia arquivos faltantes/desatualizados) antes do monitoramento incremental.</summary>
        public bool SyncOnStartup { get; set; }

        /// <summary>Abre minimizado na bandeja do sistema.</summary>
        public bool StartMinimized { get; set; }

        /// <summary>Tempo (ms) de aguardo apos o ultimo evento de alteracao antes de processar.</summary>
        public int DebounceMs { get; set; }

        /// <summary>Quantidade de tentativas para ler arquivos travados/em uso.</summary>
        public int CopyRetries { get; set; }

        /// <summary>Atraso (ms) entre tentativas de leitura.</summary>
        public int RetryDelayMs { get; set; }

        /// <summary>Intervalo (s) do watchdog que garante a integridade do FileSystemWatcher.</summary>
        public int WatchdogIntervalSec { get; set; }

        /// <summary>Grava as mensagens de log tambem em arquivo texto (SyneFen.log).</summary>
        public bool WriteLogToFile { get; set; }

        /// <summary>Tenta copiar arquivos que estao em uso por outros processos usando compartilhamento otimista.</summary>
        public bool CopyOpenFiles { get; set; }

        /// <summary>Pares de sincronizacao configurados pelo usuario.</summary>
        public List<SyncPair> Pairs { get; set; }
    }
}
