/*
 * Shows the global settings of an AppConfig in five check boxes and four number boxes. When OK is
 * clicked, it writes every control back into that same object. Unlike the pair dialog it edits no
 * copy, so nothing changes until OnOkClick runs, and there is no check beyond the ranges of the
 * number boxes. The layout must be built before the constructor loads values into the controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SyneFen.Models;

namespace SyneFen.UI
{
    /// <summary>
    /// Dialogo das configuracoes globais (secao [Geral] do SyneFen.ini).
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// OK writes straight into this object, which the caller then saves and applies.
        /// Cancelar leaves it untouched.
        /// </summary>
        private readonly AppConfig _config;

        private CheckBox _chkStartMonitoring;
        private CheckBox _chkSyncOnStartup;
        private CheckBox _chkStartMinimized;
        private CheckBox _chkWriteLog;
        private CheckBox _chkCopyOpenFiles;
        private NumericUpDown _numDebounce;
        private NumericUpDown _numRetries;
        private NumericUpDown _numRetryDelay;
        private NumericUpDown _numWatchdog;

        public SettingsForm(AppConfig config)
        {
            // Kept by reference, so OnOkClick changes the caller's own object.
            _config = config;
            InitializeLayout();

            _chkStartMonitoring.Checked = config.StartMonitoringOnLaunch;
            _chkSyncOnStartup.Checked = config.SyncOnStartup;
            _chkStartMinimized.Checked = config.StartMinimized;
            _chkWriteLog.Checked = config.WriteLogToFile;
            _chkCopyOpenFiles.Checked = config.CopyOpenFiles;
            // NumericUpDown throws ArgumentOutOfRangeException for a Value outside its Minimum and
            // Maximum. Each number in the config must therefore already lie in the range given in
            // InitializeLayout, for example 50 to 30000 for the debounce.
            _numDebounce.Value = config.DebounceMs;
            _numRetries.Value = config.CopyRetries;
            _numRetryDelay.Value = config.RetryDelayMs;
            _numWatchdog.Value = config.WatchdogIntervalSec;
        }

        private void InitializeLayout()
        {
            Text = "SyneFen - Configurações";
            ClientSize = new Size(420, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            _chkStartMonitoring = AddCheckBox("Iniciar monitoramento ao abrir", 12);
            _chkSyncOnStartup = AddCheckBox("Sincronizar ao iniciar", 38);
            _chkStartMinimized = AddCheckBox("Iniciar minimizado na bandeja", 64);
            _chkWriteLog = AddCheckBox("Manter log em arquivo (SyneFen.log)", 90);
            _chkCopyOpenFiles = AddCheckBox("Copiar arquivos abertos (em uso)", 116);

            // The ranges are the ones ConfigStore clamps to when reading the INI.
            _numDebounce = AddNumber("Intervalo de debounce (ms):", 152, 50, 30000);
            // Each number row sits 32 pixels below the previous one, from 152 to 248, and the
            // buttons follow at 290.
            _numRetries = AddNumber("Tentativas de cópia:", 184, 1, 50);
            _numRetryDelay = AddNumber("Atraso entre tentativas (ms):", 216, 100, 30000);
            _numWatchdog = AddNumber("Intervalo do watchdog (s):", 248, 2, 3600);

            Button btnOk = new Button();
            btnOk.Text = "OK";
            // Because the button has a DialogResult, a click always closes the dialog with OK. Its
            // Click handler still runs before ShowDialog returns, so the config is updated by
            // then.
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(218, 290);
            btnOk.Size = new Size(90, 29);
            btnOk.Click += OnOkClick;
            Controls.Add(btnOk);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancelar";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(316, 290);
            btnCancel.Size = new Size(90, 29);
            Controls.Add(btnCancel);

            // Enter clicks OK and Escape clicks Cancelar.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private CheckBox AddCheckBox(string caption, int top)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Text = caption;
            checkBox.Location = new Point(12, top);
            checkBox.Size = new Size(390, 24);
            Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Builds one labelled number row: a 210-pixel label at x 12 and the box at x 230. Minimum
        /// is set before Maximum, so for the debounce row the range first becomes 50 to 100 and
        /// then 50 to 30000.
        /// </summary>
        private NumericUpDown AddNumber(string caption, int top, int minimum, int maximum)
        {
            Label label = new Label();
            label.Text = caption;
            label.Location = new Point(12, top + 3);
            label.Size = new Size(210, 20);
            Controls.Add(label);

            NumericUpDown number = new NumericUpDown();
            number.Minimum = minimum;
            number.Maximum = maximum;
            number.Location = new Point(230, top);
            number.Size = new Size(100, 23);
            Controls.Add(number);
            return number;
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            _config.StartMonitoringOnLaunch = _chkStartMonitoring.Checked;
            _config.SyncOnStartup = _chkSyncOnStartup.Checked;
            _config.StartMinimized = _chkStartMinimized.Checked;
            _config.WriteLogToFile = _chkWriteLog.Checked;
            _config.CopyOpenFiles = _chkCopyOpenFiles.Checked;
            // The ranges keep every value well within int, so the casts cannot overflow.
            _config.DebounceMs = (int)_numDebounce.Value;
            _config.CopyRetries = (int)_numRetries.Value;
            _config.RetryDelayMs = (int)_numRetryDelay.Value;
            _config.WatchdogIntervalSec = (int)_numWatchdog.Value;
        }
    }
}
