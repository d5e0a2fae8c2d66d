/*
 * Drives MainForm end to end on a UI thread. Each test builds a Sandbox, and WithApp writes its
 * ini, wires ConfigStore, Logger, SyncManager and MainForm in that order, shows the form and
 * passes an App to the test body. Tests click buttons by caption and answer modal dialogs through
 * Ui.Answer, registered before the click that opens them. They check the outcome through
 * IsMonitoring, the status strip, the pairs list and the ini reread from disk, polling with
 * Wait.For where results arrive asynchronously. Form and manager are disposed when the body
 * returns, so checks on what survives shutdown run after WithApp.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SyneFen.Models;
using SyneFen.Services;
using SyneFen.UI;
using Xunit;

namespace SyneFen.Tests
{
    /// <summary>MainForm built and shown as Program.Main builds it, clicked as a user clicks it.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Holds what WithApp creates; its properties look up live controls on every read instead
        /// of caching them.
        /// </summary>
        private sealed class App
        {
            public ConfigStore Store;
            public Logger Logger;
            public SyncManager Manager;
            public MainForm Form;

            public string Status
            {
                // Takes the first StatusStrip in the form and assumes the status text is its item
                // 0.
                get { return Ui.First<StatusStrip>(Form).Items[0].Text; }
            }

            public ListView Pairs
            {
                // The first ListView found in the form is treated as the pairs list.
                get { return Ui.First<ListView>(Form); }
            }

            public void Select(int row)
            {
                // Selection is what "Ativar / Desativar" and "Remover" act on; the sandbox ini
                // gives one pair, so row 0 is it.
                Pairs.Items[row].Selected = true;
            }
        }

        private static void WithApp(Sandbox box, string geral, Action<App> body)
        {
            // The ini exists before ConfigStore is built, so LoadOrCreate reads it; geral lets a
            // test add a setting such as "IniciarMonitoramento=false".
            box.WriteIni(geral, "");
            // Everything runs inside Ui.Run, so controls are created, shown and clicked on the
            // same thread.
            Ui.Run(() =>
            {
                App app = new App();
                app.Store = new ConfigStore(box.IniPath);
                AppConfig config = app.Store.LoadOrCreate();
                // The Logger depends on the loaded config's WriteLogToFile, so the store must load
                // before the logger, manager and form are built.
                app.Logger = new Logger(box.LogPath, config.WriteLogToFile);
                // Nested usings dispose the form first and then the manager, whether the body
                // returns or throws.
                using (app.Manager = new SyncManager(config, app.Logger))
                using (app.Form = new MainForm(app.Store, config, app.Logger, app.Manager))
                {
                    app.Form.Show();
                    // Lets messages queued by Show be handled before the body looks at controls.
                    Application.DoEvents();
                    body(app);
                }
            });
        }

        [Fact]
        public void PausarAndIniciarStopAndStartMonitoring()
        {
            using (Sandbox box = new Sandbox())
            {
                WithApp(box, "", app =>
                {
                    // The "Pausar" caption is polled for rather than asserted at once.
                    Assert.True(Wait.For(() => Ui.Find<Button>(app.Form, "Pausar") != null));
                    Ui.Click(app.Form, "Pausar");
                    // IsMonitoring is asserted straight after the click, so the state change is
                    // synchronous; only the status text is polled.
                    Assert.False(app.Manager.IsMonitoring);
                    Assert.True(Wait.For(() => app.Status.StartsWith("Pausado (1 par(es))")));
                    Assert.NotNull(Ui.Find<Button>(app.Form, "Iniciar"));
                    Ui.Click(app.Form, "Iniciar");
                    Assert.True(app.Manager.IsMonitoring);
                    Assert.True(Wait.For(() => app.Status.StartsWith("Monitorando (1 par(es) ativo(s))")));
                    Assert.NotNull(Ui.Find<Button>(app.Form, "Pausar"));
                });
            }
        }

        [Fact]
        public void SincronizarAgoraWhilePausedStartsAndCopiesMissingFiles()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put("faltando.txt", "f");
                WithApp(box, "IniciarMonitoramento=false", app =>
                {
                    // Expected to time out after 500 ms: with monitoring off at start, nothing is
                    // copied on its own.
                    Assert.False(Wait.For(() => box.Copied("faltando.txt"), 500));
                    // One click on this button, while paused, must both start monitoring and copy
                    // the missing file.
                    Ui.Click(app.Form, "Sincronizar Agora");
                    Assert.True(app.Manager.IsMonitoring);
                    Assert.True(Wait.For(() => box.Copied("faltando.txt")));
                });
            }
        }

        [Fact]
        public void AtivarDesativarWritesAtivoAndShowsDesativado()
        {
            using (Sandbox box = new Sandbox())
            {
                WithApp(box, "", app =>
                {
                    app.Select(0);
                    Ui.Click(app.Form, "Ativar / Desativar");
                    // The ini is read straight from disk, so toggling must save at once; column 6
                    // of the row shows the pair's state.
                    Assert.Contains("Ativo=false", File.ReadAllText(box.IniPath));
                    Assert.Equal("Desativado", app.Pairs.Items[0].SubItems[6].Text);
                });
            }
        }

        [Fact]
        public void RemoverAnsweredYesDropsThePairButKeepsTheFiles()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Put("fica.txt", "f");
                WithApp(box, "", app =>
                {
                    // The initial copy is awaited so the file is in the destination before the
                    // pair is removed.
                    Assert.True(Wait.For(() => box.Copied("fica.txt")));
                    app.Select(0);
                    // Registered before the click because the confirmation is modal and would
                    // block Ui.Click.
                    Ui.Answer("MessageBox", dialog => dialog.DialogResult = DialogResult.Yes);
                    Ui.Click(app.Form, "Remover");
                    // A fresh read through the store confirms the removal was written to the ini.
                    Assert.Empty(app.Store.LoadOrCreate().Pairs);
                    Assert.Empty(app.Pairs.Items);
                });
                // Checked after the app is gone: the source file and its copy both remain.
                Assert.True(File.Exists(Path.Combine(box.Source, "fica.txt")) && box.Copied("fica.txt"));
            }
        }

        [Fact]
        public void AdicionarParAndConfiguracoesSaveWhatTheDialogsReturn()
        {
            using (Sandbox box = new Sandbox())
            {
                // The second source folder is created on disk before the dialog receives its path;
                // Destino2 is left uncreated.
                string source2 = Path.Combine(box.Root, "Origem2");
                Directory.CreateDirectory(source2);
                WithApp(box, "", app =>
                {
                    Ui.Answer("PairEditForm", dialog =>
                    {
                        Ui.Field(dialog, "Nome:").Text = "Novo";
                        Ui.Field(dialog, "Origem:").Text = source2;
                        Ui.Field(dialog, "Destino:").Text = Path.Combine(box.Root, "Destino2");
                        Ui.Field(dialog, "Filtro de exclusão:").Text = "*.bak";
                        Ui.Find<CheckBox>(dialog, "Copiar exclusões").Checked = true;
                        Ui.Click(dialog, "OK");
                    });
                    Ui.Click(app.Form, "Adicionar Par...");
                    // The new pair follows the sandbox pair, at index 1.
                    Assert.Equal("Novo", app.Pairs.Items[1].Text);
                    Ui.Answer("SettingsForm", dialog =>
                    {
                        Ui.Find<CheckBox>(dialog, "Copiar arquivos abertos (em uso)").Checked = true;
                        ((NumericUpDown)Ui.Field(dialog, "Intervalo do watchdog (s):")).Value = 60;
                        Ui.Click(dialog, "OK");
                    });
                    Ui.Click(app.Form, "Configurações...");
                });
                // A new ConfigStore rereads the file after the form is disposed, so only persisted
                // values pass.
                AppConfig saved = new ConfigStore(box.IniPath).LoadOrCreate();
                Assert.Equal(source2, saved.Pairs[1].SourcePath);
                Assert.Equal("*.bak", saved.Pairs[1].ExcludeFilter);
                Assert.True(saved.Pairs[1].SyncDeletes);
                Assert.True(saved.CopyOpenFiles);
                Assert.Equal(60, saved.WatchdogIntervalSec);
            }
        }

        [Fact]
        public void RecarregarIniShowsAPairAddedByHand()
        {
            using (Sandbox box = new Sandbox())
            {
                WithApp(box, "", app =>
                {
                    // Appends a second section by hand with "\n" line endings; the form sees it
                    // only after "Recarregar .ini".
                    File.AppendAllText(box.IniPath, "[Par2]\nNome=Manual\nOrigem=" + box.Source + "\nDestino=" + box.Root + "/Outro\n");
                    Ui.Click(app.Form, "Recarregar .ini");
                    Assert.Equal(2, app.Pairs.Items.Count);
                    Assert.Equal("Manual", app.Pairs.Items[1].Text);
                });
            }
        }

        /// <summary>
        /// These libc calls let the test swap file descriptor 1, the process's standard output, for
        /// a file.
        /// </summary>
        [DllImport("libc")]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int target);

        [DllImport("libc")]
        private static extern int close(int fd);

        [Fact]
        public void AbrirIniWritesAMissingFileAndOpensItAndTheLogInNotepad()
        {
            // The stubs folder, five levels above the test output, goes first on PATH so programs
            // there are found before others; the change is process-wide and not undone.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            using (Sandbox box = new Sandbox())
            {
                string output = Path.Combine(box.Root, "notepad.out");
                WithApp(box, "", app =>
                {
                    // With the ini deleted, "Abrir .ini" has to write it again before opening it.
                    File.Delete(box.IniPath);
                    // The stand-in prints to the standard output it inherits, so that is pointed at a file.
                    int saved = dup(1);
                    // The flags and mode are passed to open unchanged.
                    int fd = open(output, 0x241, 420);
                    // Standard output now refers to the file; the extra descriptor is closed
                    // because fd 1 keeps the file open.
                    dup2(fd, 1);
                    close(fd);
                    try
                    {
                        Ui.Click(app.Form, "Abrir .ini");
                        Assert.True(File.Exists(box.IniPath));
                        Ui.Click(app.Form, "Abrir Arquivo de Log");
                        // Each opened path is expected on its own line in the captured output.
                        Assert.True(Wait.For(() => File.ReadAllText(output).Contains(box.LogPath + "\n")));
                    }
                    finally { dup2(saved, 1); close(saved); }
                });
                // After shutdown the output should also hold the ini path, ini text such as
                // "[Par1]", and a log line.
                Assert.True(Wait.For(() => File.ReadAllText(output).Contains(box.IniPath + "\n")
                    && File.ReadAllText(output).Contains("[Par1]") && File.ReadAllText(output).Contains("Iniciando monitoramento")));
            }
        }

        [Fact]
        public void LogButtonsAreInTheWindowAndLimparTelaEmptiesTheBox()
        {
            using (Sandbox box = new Sandbox())
            {
                WithApp(box, "", app =>
                {
                    foreach (string text in new[] { "Abrir Arquivo de Log", "Limpar Tela", "Encerrar" })
                    {
                        Button button = Ui.Find<Button>(app.Form, text);
                        // A right edge between 100 and the parent's client width keeps each button
                        // inside the window.
                        Assert.InRange(button.Right, 100, button.Parent.ClientSize.Width);
                    }
                    // The pairs list keeps about the 265 px it is given; the log box has the rest.
                    Assert.InRange(Ui.First<SplitContainer>(app.Form).SplitterDistance, 250, 290);
                    // The first TextBox in the form is taken to be the log box.
                    TextBox log = Ui.First<TextBox>(app.Form);
                    Assert.True(Wait.For(() => log.Text.Contains("Iniciando monitoramento")));
                    Ui.Click(app.Form, "Limpar Tela");
                    Assert.Equal("", log.Text);
                    // Clearing the screen also empties the logger's recent entries, not just the
                    // text box.
                    Assert.Empty(app.Logger.GetRecentEntries());
                });
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndEncerrarStopsMonitoring()
        {
            using (Sandbox box = new Sandbox())
            {
                WithApp(box, "", app =>
                {
                    // Closing only hides the form: it is not disposed and monitoring continues.
                    app.Form.Close();
                    Application.DoEvents();
                    Assert.False(app.Form.IsDisposed);
                    Assert.False(app.Form.Visible);
                    Assert.True(app.Manager.IsMonitoring);
                    app.Form.Show();
                    // "Encerrar" is the path that actually stops monitoring and disposes the form.
                    Ui.Click(app.Form, "Encerrar");
                    Assert.False(app.Manager.IsMonitoring);
                    Assert.True(app.Form.IsDisposed);
                });
            }
        }
    }
}
