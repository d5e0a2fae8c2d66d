/*
 * Maps AppConfig to and from an INI file through IniFile: general settings live in [Geral] and
 * each pair in its own section. Loading reads every known key with a default and, for numbers, a
 * range, so a partly edited file still yields a complete config. Saving rebuilds the whole file
 * from the AppConfig, so any section or key it does not write is dropped from the file.
 */
using System;
using System.IO;
using SyneFen.Models;

namespace SyneFen.Services
{
    /// <summary>
    /// Persiste as configuracoes do SyneFen em um arquivo INI (formato INI classico com secoes [Secao] e chaves = valor).
    /// Cada par de sincronizacao fica em uma secao [Par1], [Par2], etc.
    /// </summary>
    public class ConfigStore
    {
        private readonly string _iniPath;

        public ConfigStore(string iniPath)
        {
            _iniPath = iniPath;
        }

        public string IniPath
        {
            get { return _iniPath; }
        }

        /// <summary>
        /// When the file does not exist, defaults are returned and also written to disk; otherwise
        /// missing or unparseable values fall back to the same defaults the AppConfig constructor
        /// sets.
        /// </summary>
        public AppConfig LoadOrCreate()
        {
            IniFile ini = new IniFile();
            if (!File.Exists(_iniPath))
            {
                AppConfig def = new AppConfig();
                Save(def);
                return def;
            }

            ini.Load(_iniPath);

            AppConfig config = new AppConfig();
            config.StartMonitoringOnLaunch = ini.GetBool("Geral", "IniciarMonitoramento", true);
            config.SyncOnStartup = ini.GetBool("Geral", "SincronizarAoIniciar", true);
            config.StartMinimized = ini.GetBool("Geral", "IniciarMinimizado", true);
            // Out-of-range numbers are clamped, not rejected: IntervaloDebounceMs=10 loads as 50
            // and 99999 as 30000.
            config.DebounceMs = ini.GetInt("Geral", "IntervaloDebounceMs", 500, 50, 30000);
            config.CopyRetries = ini.GetInt("Geral", "TentativasCopia", 5, 1, 50);
            config.RetryDelayMs = ini.GetInt("Geral", "AtrasoTentativaMs", 500, 100, 30000);
            config.WatchdogIntervalSec = ini.GetInt("Geral", "IntervaloWatchdogSeg", 10, 2, 3600);
            config.WriteLogToFile = ini.GetBool("Geral", "ManterLogEmArquivo", true);
            config.CopyOpenFiles = ini.GetBool("Geral", "CopiarArquivosAbertos", false);

            // Sections come back in file order, so pairs keep the order they have in the file.
            foreach (string section in ini.GetSections())
            {
                if (string.Equals(section, "Geral", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Any section whose name begins with "Par", in any case, is read as a pair; the
                // number after it is not parsed, so [Par7] placed after [Par2] simply becomes the
                // second pair.
                if (!section.StartsWith("Par", StringComparison.OrdinalIgnoreCase))
                    continue;

                string source = ini.GetValue(section, "Origem", string.Empty);
                string dest = ini.GetValue(section, "Destino", string.Empty);
                // A section with both paths empty is skipped; one with only one path set is kept
                // and left for SyncPair.Validate to reject.
                if (string.IsNullOrEmpty(source) && string.IsNullOrEmpty(dest))
                    continue;

                SyncPair pair = new SyncPair();
                // Without a stored Id a new one is generated on each load, and it only persists
                // once Save runs.
                pair.Id = ini.GetValue(section, "Id", Guid.NewGuid().ToString("N"));
                pair.Name = ini.GetValue(section, "Nome", string.Empty);
                pair.SourcePath = source;
                pair.DestinationPath = dest;
                pair.Enabled = ini.GetBool(section, "Ativo", true);
                pair.IncludeSubdirectories = ini.GetBool(section, "IncluirSubpastas", true);
                // FiltroInclusao wins; the Filtro key is read only when FiltroInclusao is absent,
                // and an empty result becomes "*.*".
                string includeFilter = ini.GetValue(section, "FiltroInclusao", null);
                if (includeFilter == null)
                    includeFilter = ini.GetValue(section, "Filtro", "*.*");
                pair.Filter = string.IsNullOrEmpty(includeFilter) ? "*.*" : includeFilter;
                pair.ExcludeFilter = ini.GetValue(section, "FiltroExclusao", string.Empty);
                pair.OverwriteExisting = ini.GetBool(section, "SobrescreverExistentes", true);
                pair.SyncDeletes = ini.GetBool(section, "CopiarExclusoes", false);

                config.Pairs.Add(pair);
            }

            return config;
        }

        /// <summary>
        /// Builds a fresh IniFile rather than editing the one that was loaded.
        /// </summary>
        public void Save(AppConfig config)
        {
            IniFile ini = new IniFile();
            ini.SetValue("Geral", "IniciarMonitoramento", FormatBool(config.StartMonitoringOnLaunch));
            ini.SetValue("Geral", "SincronizarAoIniciar", FormatBool(config.SyncOnStartup));
            ini.SetValue("Geral", "IniciarMinimizado", FormatBool(config.StartMinimized));
            ini.SetValue("Geral", "IntervaloDebounceMs", config.DebounceMs.ToString());
            ini.SetValue("Geral", "TentativasCopia", config.CopyRetries.ToString());
            ini.SetValue("Geral", "AtrasoTentativaMs", config.RetryDelayMs.ToString());
            ini.SetValue("Geral", "IntervaloWatchdogSeg", config.WatchdogIntervalSec.ToString());
            ini.SetValue("Geral", "ManterLogEmArquivo", FormatBool(config.WriteLogToFile));
            ini.SetValue("Geral", "CopiarArquivosAbertos", FormatBool(config.CopyOpenFiles));

            for (int i = 0; i < config.Pairs.Count; i++)
            {
                SyncPair pair = config.Pairs[i];
                // Sections are renumbered from list position, so after removing the first of three
                // pairs the remaining two are saved as [Par1] and [Par2].
                string section = "Par" + (i + 1).ToString();
                if (string.IsNullOrEmpty(pair.Id))
                    pair.Id = Guid.NewGuid().ToString("N");
                ini.SetValue(section, "Id", pair.Id);
                ini.SetValue(section, "Nome", pair.Name ?? string.Empty);
                ini.SetValue(section, "Origem", pair.SourcePath ?? string.Empty);
                ini.SetValue(section, "Destino", pair.DestinationPath ?? string.Empty);
                ini.SetValue(section, "Ativo", FormatBool(pair.Enabled));
                ini.SetValue(section, "IncluirSubpastas", FormatBool(pair.IncludeSubdirectories));
                ini.SetValue(section, "FiltroInclusao", string.IsNullOrEmpty(pair.Filter) ? "*.*" : pair.Filter);
                ini.SetValue(section, "FiltroExclusao", pair.ExcludeFilter ?? string.Empty);
                ini.SetValue(section, "SobrescreverExistentes", FormatBool(pair.OverwriteExisting));
                ini.SetValue(section, "CopiarExclusoes", FormatBool(pair.SyncDeletes));
            }

            string header = "SyneFen - Arquivo de Configuracao (.ini)\r\n" +
                            "Cada par de sincronizacao deve usar uma secao [Par1], [Par2], etc.\r\n" +
                            "Campos do par: Nome, Origem, Destino, Ativo, IncluirSubpastas, FiltroInclusao (ex: *.* ou *.xml;*.pdf), FiltroExclusao (ex: *.tmp;*.bak), SobrescreverExistentes, CopiarExclusoes";
            // IniFile.Save prefixes each header line with "; ", which Load later skips as a
            // comment.
            ini.Save(_iniPath, header);
        }

        /// <summary>
        /// Lowercase "true" and "false" are among the spellings IniFile.GetBool accepts when
        /// reading back.
        /// </summary>
        private static string FormatBool(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
