/*
 * Entry point: allows one running instance per session, resolves the INI and log paths, loads or
 * creates the configuration, then builds the logger, sync manager and main window and runs the
 * message loop until the form closes.
 */
using System;
using System.Windows.Forms;
using SyneFen.Models;
using SyneFen.Services;
using SyneFen.UI;

namespace SyneFen
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // The "Local\" prefix scopes the mutex to the current logon session; it stays owned
            // until the outer using block ends, which is the whole run of the app.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\SyneFen_SingleInstance_Mutex", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("O SyneFen já está em execução na bandeja do sistema (System Tray).", "SyneFen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string iniPath = System.IO.Path.Combine(appDir, "SyneFen.ini");

                // Aceita caminho de configuração alternativo via argumento de linha de comando
                if (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0]))
                {
                    // A relative argument is resolved against the current directory, and the log
                    // file always goes beside whichever INI is used.
                    iniPath = System.IO.Path.GetFullPath(args[0]);
                }

                string logPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(iniPath), "SyneFen.log");

                ConfigStore store = new ConfigStore(iniPath);
                // Loaded before the logger is built because the logger needs WriteLogToFile; a
                // missing INI is written here with defaults.
                AppConfig config = store.LoadOrCreate();

                Logger logger = new Logger(logPath, config.WriteLogToFile);
                logger.Info("SyneFen iniciado. Configuração: " + iniPath);

                // The nested usings dispose the form first and the manager after it.
                using (SyncManager manager = new SyncManager(config, logger))
                using (MainForm mainForm = new MainForm(store, config, logger, manager))
                {
                    Application.Run(mainForm);
                }
            }
        }
    }
}
