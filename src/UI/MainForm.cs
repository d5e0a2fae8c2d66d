/*
 * Builds the main window and tray icon of a folder-sync tool, sends user actions to a SyncManager
 * and a ConfigStore, and mirrors their state back into the pair list, status bar and tray. Every
 * pair or settings edit goes through SaveAndApplyConfig, which writes the config, hands it to the
 * manager and then redraws the list and status. Worker updates only raise a flag that a 250 ms UI
 * timer consumes, so refreshes driven by workers run on the UI thread at most four times a second.
 * When the user closes the window it is only hidden to the tray, and a real shutdown happens only
 * through ExitApplication. Log lines reach the text box through the Logger's event, and the box is
 * rebuilt from the logger's buffer when the handle is created or the window is reopened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SyneFen.Models;
using SyneFen.Services;

namespace SyneFen.UI
{
    /// <summary>
    /// Owns the tray icon, its menu and the four state icons, and releases them in Dispose. The
    /// store, logger and manager are passed in, and of these only the manager is disposed here, in
    /// ExitApplication.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ConfigStore _configStore;
        private readonly Logger _logger;
        private readonly SyncManager _syncManager;
        /// <summary>
        /// Not readonly because reloading the .ini replaces the whole object, while pair edits
        /// change this same object in place before it is saved.
        /// </summary>
        private AppConfig _config;

        /// <summary>
        /// Gates SetVisibleCore. It starts as the opposite of StartMinimized and is set to true by
        /// ShowFromTray. Nothing in this class sets it back to false.
        /// </summary>
        private bool _allowShow;
        /// <summary>
        /// Set only by ExitApplication. While it is false, a close started by the user is turned
        /// into a hide.
        /// </summary>
        private bool _allowExit;
        /// <summary>
        /// Makes sure the "still running in the tray" balloon appears only the first time the
        /// window is hidden in a run.
        /// </summary>
        private bool _shownTrayHint;
        /// <summary>
        /// Written by the WorkersUpdated handler and read and cleared by the timer tick. It is
        /// volatile so that a write made on another thread is seen by the UI thread.
        /// </summary>
        private volatile bool _uiRefreshPending;

        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _trayMenu;
        private ToolStripMenuItem _mnuTrayStatus;
        private ToolStripMenuItem _mnuTrayToggle;
        /// <summary>
        /// Built once in InitializeIcons and swapped onto the NotifyIcon by UpdateTrayAndStatus, so
        /// no icon is created per refresh.
        /// </summary>
        private Icon _iconActive;
        private Icon _iconSyncing;
        private Icon _iconPaused;
        private Icon _iconWarning;

        private ListView _lvPairs;
        private TextBox _txtLog;
        private Button _btnToggleMonitor;
        private Button _btnSyncNow;
        private Button _btnEditPair;
        private Button _btnRemovePair;
        private Button _btnTogglePair;
        private ToolStripStatusLabel _lblStatusBar;
        /// <summary>
        /// Polls _uiRefreshPending. Because it is a WinForms timer, its ticks run on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer;

        public MainForm(ConfigStore configStore, AppConfig config, Logger logger, SyncManager syncManager)
        {
            _configStore = configStore;
            _config = config;
            _logger = logger;
            _syncManager = syncManager;
            _allowShow = !config.StartMinimized;

            // Icons must exist before the layout and the tray are built, because the form and the
            // NotifyIcon take _iconActive. The layout must exist before any refresh, because the
            // refreshes write to its buttons and labels.
            InitializeIcons();
            InitializeLayout();
            InitializeTray();

            // Both subscriptions are made before the manager is started so its first messages and
            // worker updates are caught. Dispose removes them again.
            _logger.EntryLogged += OnLogEntry;
            _syncManager.WorkersUpdated += OnWorkersUpdated;

            _refreshTimer = new System.Windows.Forms.Timer();
            _refreshTimer.Interval = 250;
            _refreshTimer.Tick += OnRefreshTimerTick;
            _refreshTimer.Start();

            // Buffered entries are loaded now and again once the handle exists, so start-up
            // messages, which OnLogEntry skips until then, show up in the box.
            LoadBufferedLogs();
            HandleCreated += (sender, e) => LoadBufferedLogs();
            // Fills the list and status once from the current snapshot. Later changes arrive
            // through the refresh flag or through explicit refresh calls.
            RefreshPairsList();
            UpdateTrayAndStatus();

            if (_config.StartMonitoringOnLaunch)
            {
                // The config's SyncOnStartup value is passed to Start as its flag, the same value
                // the toggle button uses when it resumes monitoring.
                _syncManager.Start(_config.SyncOnStartup);
            }
            else
            {
                _logger.Info("Aplicativo iniciado com monitoramento pausado (conforme .ini).");
            }
        }

        /// <summary>
        /// Keeps the form hidden while _allowShow is false, including on the first show, so a
        /// start-minimized launch stays in the tray. Requests to hide always go through.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!_allowShow && value)
            {
                base.SetVisibleCore(false);
            }
            else
            {
                base.SetVisibleCore(value);
            }
        }

        /// <summary>
        /// Creates one icon per tray state. The active icon doubles as the window icon.
        /// </summary>
        private void InitializeIcons()
        {
            _iconActive = TrayIconHelper.CreateTrayIcon(TrayVisualState.Active);
            _iconSyncing = TrayIconHelper.CreateTrayIcon(TrayVisualState.Syncing);
            _iconPaused = TrayIconHelper.CreateTrayIcon(TrayVisualState.Paused);
            _iconWarning = TrayIconHelper.CreateTrayIcon(TrayVisualState.Warning);
            Icon = _iconActive;
        }

        /// <summary>
        /// Builds every control by hand. The top buttons are laid out left to right with a 7 px
        /// gap, for example 10 + 115 + 7 = 132 for the second button and 132 + 130 + 7 = 269 for
        /// the third.
        /// </summary>
        private void InitializeLayout()
        {
            Text = "SyneFen - Sincronizador em Tempo Real";
            Size = new Size(920, 600);
            MinimumSize = new Size(760, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            Panel pnlTop = new Panel();
            pnlTop.Dock = DockStyle.Top;
            // The panel gets its docked width before the right-anchored Encerrar button is added,
            // so the anchor keeps that button inside the window.
            pnlTop.Width = ClientSize.Width;
            pnlTop.Height = 46;
            pnlTop.Padding = new Padding(10, 8, 10, 6);
            pnlTop.BackColor = SystemColors.ControlLight;

            _btnToggleMonitor = new Button();
            _btnToggleMonitor.Text = "Pausar";
            _btnToggleMonitor.Location = new Point(10, 8);
            _btnToggleMonitor.Size = new Size(115, 29);
            _btnToggleMonitor.Click += OnToggleMonitorClick;
            pnlTop.Controls.Add(_btnToggleMonitor);

            _btnSyncNow = new Button();
            _btnSyncNow.Text = "Sincronizar Agora";
            _btnSyncNow.Location = new Point(132, 8);
            _btnSyncNow.Size = new Size(130, 29);
            _btnSyncNow.Click += OnSyncNowClick;
            pnlTop.Controls.Add(_btnSyncNow);

            Button btnSettings = new Button();
            btnSettings.Text = "Configurações...";
            btnSettings.Location = new Point(269, 8);
            btnSettings.Size = new Size(115, 29);
            btnSettings.Click += OnSettingsClick;
            pnlTop.Controls.Add(btnSettings);

            Button btnOpenIni = new Button();
            btnOpenIni.Text = "Abrir .ini";
            btnOpenIni.Location = new Point(391, 8);
            btnOpenIni.Size = new Size(85, 29);
            btnOpenIni.Click += OnOpenIniClick;
            pnlTop.Controls.Add(btnOpenIni);

            Button btnReload = new Button();
            btnReload.Text = "Recarregar .ini";
            btnReload.Location = new Point(483, 8);
            btnReload.Size = new Size(110, 29);
            btnReload.Click += OnReloadIniClick;
            pnlTop.Controls.Add(btnReload);

            Button btnExit = new Button();
            btnExit.Text = "Encerrar";
            // The Encerrar button is anchored to the right so it follows the window's right edge
            // on resize. The other top buttons keep their fixed left positions.
            btnExit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnExit.Location = new Point(806, 8);
            btnExit.Size = new Size(86, 29);
            btnExit.Click += (sender, e) => ExitApplication();
            pnlTop.Controls.Add(btnExit);

            StatusStrip statusStrip = new StatusStrip();
            _lblStatusBar = new ToolStripStatusLabel("Pronto");
            statusStrip.Items.Add(_lblStatusBar);

            SplitContainer splitMain = new SplitContainer();
            splitMain.Dock = DockStyle.Fill;
            splitMain.Orientation = Orientation.Horizontal;
            // Like pnlTop, the container gets its docked height first: at the default 100 px the
            // splitter distance and minimum panel sizes below do not fit, so the distance is
            // clamped or setting a minimum size throws.
            splitMain.Height = ClientSize.Height - pnlTop.Height - statusStrip.Height;
            // The pairs pane starts 265 px tall. The two minimums stop either pane from being
            // dragged below 160 px for the list or 120 px for the log.
            splitMain.SplitterDistance = 265;
            splitMain.Panel1MinSize = 160;
            splitMain.Panel2MinSize = 120;

            // Inside this panel the list view is added first, then the right-hand button column,
            // then the title. WinForms docks from the end of the collection, so the title takes
            // the top, the buttons take the right edge, and the list fills what is left.
            Panel pnlPairs = new Panel();
            pnlPairs.Dock = DockStyle.Fill;
            pnlPairs.Padding = new Padding(10, 8, 10, 4);

            Label lblPairsTitle = new Label();
            lblPairsTitle.Text = "Pares Origem / Destino configurados (salvos em SyneFen.ini):";
            lblPairsTitle.Dock = DockStyle.Top;
            lblPairsTitle.Height = 22;
            lblPairsTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // This column holds the four pair buttons stacked 36 px apart (0, 36, 72, 108).
            Panel pnlPairButtons = new Panel();
            pnlPairButtons.Dock = DockStyle.Right;
            pnlPairButtons.Width = 132;
            pnlPairButtons.Padding = new Padding(8, 0, 0, 0);

            Button btnAddPair = new Button();
            btnAddPair.Text = "Adicionar Par...";
            btnAddPair.Location = new Point(8, 0);
            btnAddPair.Size = new Size(122, 29);
            btnAddPair.Click += OnAddPairClick;
            pnlPairButtons.Controls.Add(btnAddPair);

            _btnEditPair = new Button();
            _btnEditPair.Text = "Editar Par...";
            _btnEditPair.Location = new Point(8, 36);
            _btnEditPair.Size = new Size(122, 29);
            _btnEditPair.Click += OnEditPairClick;
            pnlPairButtons.Controls.Add(_btnEditPair);

            _btnTogglePair = new Button();
            _btnTogglePair.Text = "Ativar / Desativar";
            _btnTogglePair.Location = new Point(8, 72);
            _btnTogglePair.Size = new Size(122, 29);
            _btnTogglePair.Click += OnTogglePairClick;
            pnlPairButtons.Controls.Add(_btnTogglePair);

            _btnRemovePair = new Button();
            _btnRemovePair.Text = "Remover";
            _btnRemovePair.Location = new Point(8, 108);
            _btnRemovePair.Size = new Size(122, 29);
            _btnRemovePair.Click += OnRemovePairClick;
            pnlPairButtons.Controls.Add(_btnRemovePair);

            _lvPairs = new ListView();
            _lvPairs.Dock = DockStyle.Fill;
            _lvPairs.View = View.Details;
            _lvPairs.FullRowSelect = true;
            _lvPairs.GridLines = true;
            _lvPairs.MultiSelect = false;
            _lvPairs.HideSelection = false;
            // The eight columns must stay in the same order as the sub-items added in
            // RefreshPairsList. A column added here without a matching sub-item there would shift
            // every later value.
            _lvPairs.Columns.Add("Nome", 115);
            _lvPairs.Columns.Add("Origem", 180);
            _lvPairs.Columns.Add("Destino", 180);
            _lvPairs.Columns.Add("Inclusão", 75);
            _lvPairs.Columns.Add("Exclusão", 75);
            _lvPairs.Columns.Add("Subpastas", 66);
            _lvPairs.Columns.Add("Status", 130);
            _lvPairs.Columns.Add("Copiados", 62);
            // Edit, toggle and remove are enabled only while a row is selected. A double-click
            // opens the same editor as the Edit button.
            _lvPairs.SelectedIndexChanged += (sender, e) => UpdatePairButtonsState();
            _lvPairs.DoubleClick += (sender, e) => EditSelectedPair();
            pnlPairs.Controls.Add(_lvPairs);
            pnlPairs.Controls.Add(pnlPairButtons);
            pnlPairs.Controls.Add(lblPairsTitle);

            splitMain.Panel1.Controls.Add(pnlPairs);

            Panel pnlLog = new Panel();
            pnlLog.Dock = DockStyle.Fill;
            pnlLog.Padding = new Padding(10, 4, 10, 8);

            Panel pnlLogHeader = new Panel();
            pnlLogHeader.Dock = DockStyle.Top;
            // Same as pnlTop: the docked width comes first, then the right-anchored buttons.
            pnlLogHeader.Width = ClientSize.Width - pnlLog.Padding.Horizontal;
            pnlLogHeader.Height = 28;

            Label lblLogTitle = new Label();
            lblLogTitle.Text = "Histórico em tempo real:";
            lblLogTitle.Location = new Point(0, 5);
            lblLogTitle.Size = new Size(220, 20);
            lblLogTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            pnlLogHeader.Controls.Add(lblLogTitle);

            // Both log buttons are anchored to the right like Encerrar. That is why pnlLogHeader
            // gets its width before they are added.
            Button btnOpenLog = new Button();
            btnOpenLog.Text = "Abrir Arquivo de Log";
            btnOpenLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnOpenLog.Location = new Point(628, 1);
            btnOpenLog.Size = new Size(140, 24);
            btnOpenLog.Click += OnOpenLogClick;
            pnlLogHeader.Controls.Add(btnOpenLog);

            Button btnClearUi = new Button();
            btnClearUi.Text = "Limpar Tela";
            btnClearUi.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClearUi.Location = new Point(774, 1);
            btnClearUi.Size = new Size(106, 24);
            btnClearUi.Click += OnClearLogClick;
            pnlLogHeader.Controls.Add(btnClearUi);

            // The log box is read-only, uses a monospaced font and does not wrap lines, so long
            // lines scroll sideways instead of wrapping. OnLogEntry appends to it, and
            // LoadBufferedLogs replaces its text.
            _txtLog = new TextBox();
            _txtLog.Dock = DockStyle.Fill;
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Both;
            _txtLog.WordWrap = false;
            _txtLog.BackColor = Color.White;
            _txtLog.Font = new Font("Consolas", 8.5F, FontStyle.Regular);
            pnlLog.Controls.Add(_txtLog);
            pnlLog.Controls.Add(pnlLogHeader);

            splitMain.Panel2.Controls.Add(pnlLog);

            // splitMain is added first so it is docked last. The status strip and top panel claim
            // their edges first, and the split container fills the space between them.
            Controls.Add(splitMain);
            Controls.Add(pnlTop);
            Controls.Add(statusStrip);

            // Routed through OnMainFormClosing so that a user close hides the window instead of
            // ending the app.
            FormClosing += OnMainFormClosing;
        }

        /// <summary>
        /// Builds the tray menu. The first item is disabled because it only displays status text,
        /// which UpdateTrayAndStatus rewrites. Pause, sync and open .ini reuse the window's
        /// handlers, so the tray and the buttons behave the same.
        /// </summary>
        private void InitializeTray()
        {
            _trayMenu = new ContextMenuStrip();

            _mnuTrayStatus = new ToolStripMenuItem("SyneFen");
            _mnuTrayStatus.Enabled = false;
            _trayMenu.Items.Add(_mnuTrayStatus);
            _trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem mnuOpen = new ToolStripMenuItem("Abrir Painel / Configurações");
            mnuOpen.Font = new Font(mnuOpen.Font, FontStyle.Bold);
            mnuOpen.Click += (sender, e) => ShowFromTray();
            _trayMenu.Items.Add(mnuOpen);

            _mnuTrayToggle = new ToolStripMenuItem("Pausar Monitoramento");
            _mnuTrayToggle.Click += OnToggleMonitorClick;
            _trayMenu.Items.Add(_mnuTrayToggle);

            ToolStripMenuItem mnuSyncNow = new ToolStripMenuItem("Sincronizar Tudo Agora");
            mnuSyncNow.Click += OnSyncNowClick;
            _trayMenu.Items.Add(mnuSyncNow);

            _trayMenu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem mnuOpenIni = new ToolStripMenuItem("Abrir SyneFen.ini");
            mnuOpenIni.Click += OnOpenIniClick;
            _trayMenu.Items.Add(mnuOpenIni);

            ToolStripMenuItem mnuExit = new ToolStripMenuItem("Sair");
            mnuExit.Click += (sender, e) => ExitApplication();
            _trayMenu.Items.Add(mnuExit);

            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = _iconActive;
            _notifyIcon.Text = "SyneFen";
            _notifyIcon.ContextMenuStrip = _trayMenu;
            // Made visible right away so the app can be reached from the tray even when the window
            // never shows.
            _notifyIcon.Visible = true;
            _notifyIcon.DoubleClick += (sender, e) => ShowFromTray();
        }

        /// <summary>
        /// _allowShow has to be set before Show, because otherwise SetVisibleCore would keep the
        /// form hidden. The log is reloaded here because entries that arrived while no handle
        /// existed were skipped by OnLogEntry.
        /// </summary>
        private void ShowFromTray()
        {
            _allowShow = true;
            if (!Visible)
            {
                Show();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            LoadBufferedLogs();
            RefreshPairsList();
            UpdateTrayAndStatus();
            Activate();
        }

        /// <summary>
        /// Only a close started by the user is cancelled and turned into a hide. Other close
        /// reasons, and any close after ExitApplication has set _allowExit, go through.
        /// </summary>
        private void OnMainFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!_shownTrayHint && _notifyIcon != null)
                {
                    _shownTrayHint = true;
                    _notifyIcon.ShowBalloonTip(2500, "SyneFen", "O aplicativo continua monitorando em segundo plano na bandeja do sistema.", ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// _allowExit is set first so that the Close call below is not cancelled. The timer is
        /// stopped before the manager is disposed so no tick refreshes from it afterward. The tray
        /// icon is hidden before disposal and then nulled, so Dispose and UpdateTrayAndStatus skip
        /// it.
        /// </summary>
        private void ExitApplication()
        {
            _allowExit = true;
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
            }
            _syncManager.Dispose();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            Close();
            Application.Exit();
        }

        /// <summary>
        /// Handles both the Pausar/Iniciar button and the tray toggle item. It switches on the
        /// manager's live IsMonitoring value, not on the button text.
        /// </summary>
        private void OnToggleMonitorClick(object sender, EventArgs e)
        {
            if (_syncManager.IsMonitoring)
            {
                _syncManager.Stop();
            }
            else
            {
                _syncManager.Start(_config.SyncOnStartup);
            }
        }

        /// <summary>
        /// When monitoring is paused, a sync request starts monitoring with the initial-sync flag
        /// forced to true instead of calling SyncAllNow, and then returns.
        /// </summary>
        private void OnSyncNowClick(object sender, EventArgs e)
        {
            if (!_syncManager.IsMonitoring)
            {
                _syncManager.Start(true);
                return;
            }
            _syncManager.SyncAllNow();
        }

        /// <summary>
        /// When the dialog returns OK, the current _config is saved and applied without asking for
        /// an initial sync. Cancel changes nothing here.
        /// </summary>
        private void OnSettingsClick(object sender, EventArgs e)
        {
            using (SettingsForm dialog = new SettingsForm(_config))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SaveAndApplyConfig(false);
                }
            }
        }

        /// <summary>
        /// Writes the .ini first if it does not exist yet, so Notepad opens a real file. The path
        /// is quoted so paths containing spaces reach Notepad as one argument.
        /// </summary>
        private void OnOpenIniClick(object sender, EventArgs e)
        {
            try
            {
                if (!File.Exists(_configStore.IniPath))
                {
                    _configStore.Save(_config);
                }
                System.Diagnostics.Process.Start("notepad.exe", "\"" + _configStore.IniPath + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o arquivo .ini: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// If LoadOrCreate throws, the old _config stays in place. If ApplyConfig throws, _config
        /// already holds the reloaded object. Either way the error is only reported in a message
        /// box.
        /// </summary>
        private void OnReloadIniClick(object sender, EventArgs e)
        {
            try
            {
                _config = _configStore.LoadOrCreate();
                _syncManager.ApplyConfig(_config, _config.SyncOnStartup);
                _logger.Info("Configuração recarregada a partir de SyneFen.ini.");
                RefreshPairsList();
                UpdateTrayAndStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Erro ao recarregar .ini: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Passing null asks the editor for a new pair. On OK the pair is appended, and the config
        /// is saved and applied with the SyncOnStartup setting as the initial-sync flag.
        /// </summary>
        private void OnAddPairClick(object sender, EventArgs e)
        {
            using (PairEditForm dialog = new PairEditForm(null))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _config.Pairs.Add(dialog.ResultPair);
                    SaveAndApplyConfig(_config.SyncOnStartup);
                }
            }
        }

        private void OnEditPairClick(object sender, EventArgs e)
        {
            EditSelectedPair();
        }

        /// <summary>
        /// The selected row index is used directly as an index into _config.Pairs, so rows and
        /// pairs are matched by position. The range check returns quietly when nothing is selected
        /// or the index is past the end.
        /// </summary>
        private void EditSelectedPair()
        {
            int index = GetSelectedPairIndex();
            if (index < 0 || index >= _config.Pairs.Count)
            {
                return;
            }
            using (PairEditForm dialog = new PairEditForm(_config.Pairs[index]))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The edited pair is replaced by the dialog's ResultPair object at the same
                    // position, so the order of pairs is kept.
                    _config.Pairs[index] = dialog.ResultPair;
                    SaveAndApplyConfig(_config.SyncOnStartup);
                }
            }
        }

        private void OnTogglePairClick(object sender, EventArgs e)
        {
            int index = GetSelectedPairIndex();
            if (index < 0 || index >= _config.Pairs.Count)
            {
                return;
            }
            // Flips Enabled on the stored pair in place and then saves and applies the config.
            // Gray text in the list shows the disabled state.
            _config.Pairs[index].Enabled = !_config.Pairs[index].Enabled;
            SaveAndApplyConfig(_config.SyncOnStartup);
        }

        private void OnRemovePairClick(object sender, EventArgs e)
        {
            int index = GetSelectedPairIndex();
            if (index < 0 || index >= _config.Pairs.Count)
            {
                return;
            }
            SyncPair pair = _config.Pairs[index];
            // Removal asks for confirmation first. The message states that files in the folders
            // are not deleted.
            DialogResult result = MessageBox.Show(
                this,
                string.Format("Remover o par '{0}'?\n(Os arquivos nas pastas não serão apagados.)", pair.DisplayName),
                "Confirmar Remoção",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                _config.Pairs.RemoveAt(index);
                // Removal applies the config with no initial sync, the same as a settings change.
                SaveAndApplyConfig(false);
            }
        }

        /// <summary>
        /// Saves first and applies second, so a failed save leaves the manager on its previous
        /// config while _config already holds the change. Refresh runs only when both steps
        /// succeed.
        /// </summary>
        private void SaveAndApplyConfig(bool triggerInitialSync)
        {
            try
            {
                _configStore.Save(_config);
                _syncManager.ApplyConfig(_config, triggerInitialSync);
                RefreshPairsList();
                UpdateTrayAndStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Erro ao salvar configuração: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// MultiSelect is off, so at most one index is selected. -1 means no selection and is what
        /// every caller range-checks.
        /// </summary>
        private int GetSelectedPairIndex()
        {
            if (_lvPairs.SelectedIndices.Count == 0)
            {
                return -1;
            }
            return _lvPairs.SelectedIndices[0];
        }

        private void UpdatePairButtonsState()
        {
            bool hasSelection = GetSelectedPairIndex() >= 0;
            _btnEditPair.Enabled = hasSelection;
            _btnTogglePair.Enabled = hasSelection;
            _btnRemovePair.Enabled = hasSelection;
        }

        /// <summary>
        /// Does no UI work itself. It only marks a refresh as pending, however often workers
        /// report, and the next timer tick does the redraw.
        /// </summary>
        private void OnWorkersUpdated()
        {
            _uiRefreshPending = true;
        }

        /// <summary>
        /// The flag is cleared before refreshing, so an update that arrives during the redraw sets
        /// it again and is handled on the following tick.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            if (_uiRefreshPending)
            {
                _uiRefreshPending = false;
                RefreshPairsList();
                UpdateTrayAndStatus();
            }
        }

        /// <summary>
        /// Rebuilds every row from a fresh worker snapshot inside BeginUpdate/EndUpdate to avoid
        /// flicker. The selected index is read before Items.Clear, because clearing drops the
        /// selection.
        /// </summary>
        private void RefreshPairsList()
        {
            if (IsDisposed)
            {
                return;
            }

            int selectedIndex = GetSelectedPairIndex();
            List<SyncWorker> workers = _syncManager.GetWorkersSnapshot();

            _lvPairs.BeginUpdate();
            _lvPairs.Items.Clear();

            for (int i = 0; i < workers.Count; i++)
            {
                SyncWorker worker = workers[i];
                SyncPair pair = worker.Pair;

                // A pair with an empty name is shown by its 1-based position, so the first worker
                // appears as "Par 1".
                ListViewItem item = new ListViewItem(string.IsNullOrEmpty(pair.Name) ? "Par " + (i + 1) : pair.Name);
                item.SubItems.Add(pair.SourcePath);
                item.SubItems.Add(pair.DestinationPath);
                // An empty include filter is shown as *.* and an empty exclude filter as -.
                item.SubItems.Add(string.IsNullOrEmpty(pair.Filter) ? "*.*" : pair.Filter);
                item.SubItems.Add(string.IsNullOrEmpty(pair.ExcludeFilter) ? "-" : pair.ExcludeFilter);
                item.SubItems.Add(pair.IncludeSubdirectories ? "Sim" : "Não");
                item.SubItems.Add(FormatWorkerState(worker));
                item.SubItems.Add(worker.CopiedCount.ToString());

                // A disabled pair is grayed even when its worker reports an error, so the gray
                // check comes before the dark red one.
                if (!pair.Enabled)
                {
                    item.ForeColor = SystemColors.GrayText;
                }
                else if (worker.State == WorkerState.Error || worker.State == WorkerState.SourceMissing)
                {
                    item.ForeColor = Color.DarkRed;
                }

                _lvPairs.Items.Add(item);
            }

            // The old selection is restored only if that row still exists. For example, after
            // removing the last of three pairs with row 2 selected, only 2 rows remain, so nothing
            // is selected.
            if (selectedIndex >= 0 && selectedIndex < _lvPairs.Items.Count)
            {
                _lvPairs.Items[selectedIndex].Selected = true;
            }
            _lvPairs.EndUpdate();

            // Runs after the selection is restored, so the pair buttons match the final selection.
            UpdatePairButtonsState();
        }

        /// <summary>
        /// Maps each known worker state to a label. Any other value falls back to the enum name.
        /// </summary>
        private static string FormatWorkerState(SyncWorker worker)
        {
            switch (worker.State)
            {
                case WorkerState.Disabled:
                    return "Desativado";
                case WorkerState.Stopped:
                    return "Pausado";
                case WorkerState.Watching:
                    return "Monitorando";
                case WorkerState.Syncing:
                    return "Sincronizando...";
                case WorkerState.SourceMissing:
                    return "Origem indisponível";
                case WorkerState.Error:
                    return "Erro (Watchdog)";
                default:
                    return worker.State.ToString();
            }
        }

        /// <summary>
        /// Counts over one snapshot. totalCopied adds up every worker, while the active, syncing
        /// and error counts include only enabled pairs.
        /// </summary>
        private void UpdateTrayAndStatus()
        {
            if (IsDisposed)
            {
                return;
            }

            List<SyncWorker> workers = _syncManager.GetWorkersSnapshot();
            int activeCount = 0;
            int syncingCount = 0;
            int errorCount = 0;
            long totalCopied = 0;

            for (int i = 0; i < workers.Count; i++)
            {
                SyncWorker w = workers[i];
                totalCopied += w.CopiedCount;
                if (w.Pair.Enabled)
                {
                    activeCount++;
                    if (w.State == WorkerState.Syncing)
                    {
                        syncingCount++;
                    }
                    if (w.State == WorkerState.Error || w.State == WorkerState.SourceMissing)
                    {
                        errorCount++;
                    }
                }
            }

            bool monitoring = _syncManager.IsMonitoring;
            _btnToggleMonitor.Text = monitoring ? "Pausar" : "Iniciar";
            // Sync Now is enabled only when at least one pair is enabled, whether or not
            // monitoring is running.
            _btnSyncNow.Enabled = activeCount > 0;

            string statusText;
            TrayVisualState visualState;
            // Precedence is paused, then warning, then syncing, then active. For example, with
            // three enabled pairs where one is SourceMissing and one is Syncing, the state is
            // Warning and the text reads "2/3 pares".
            if (!monitoring)
            {
                visualState = TrayVisualState.Paused;
                statusText = string.Format("Pausado ({0} par(es))", workers.Count);
            }
            else if (errorCount > 0)
            {
                visualState = TrayVisualState.Warning;
                statusText = string.Format("Ativo c/ alertas ({0}/{1} pares)", activeCount - errorCount, activeCount);
            }
            else if (syncingCount > 0)
            {
                visualState = TrayVisualState.Syncing;
                statusText = string.Format("Sincronizando ({0} par(es))", activeCount);
            }
            else
            {
                visualState = TrayVisualState.Active;
                statusText = string.Format("Monitorando ({0} par(es) ativo(s))", activeCount);
            }

            // The status bar adds the session copy total and the .ini file name, without its
            // folder, to the state text.
            _lblStatusBar.Text = string.Format("{0} | Copiados nesta sessão: {1} | Config: {2}",
                statusText, totalCopied, Path.GetFileName(_configStore.IniPath));

            if (_notifyIcon != null)
            {
                // Starts from the active icon and swaps it only for the other three states, so any
                // unmatched state shows as active.
                Icon tray = _iconActive;
                if (visualState == TrayVisualState.Paused)
                {
                    tray = _iconPaused;
                }
                else if (visualState == TrayVisualState.Syncing)
                {
                    tray = _iconSyncing;
                }
                else if (visualState == TrayVisualState.Warning)
                {
                    tray = _iconWarning;
                }
                _notifyIcon.Icon = tray;
                _notifyIcon.Text = TruncateTrayText("SyneFen - " + statusText);
                _mnuTrayStatus.Text = "Status: " + statusText;
                _mnuTrayToggle.Text = monitoring ? "Pausar Monitoramento" : "Iniciar Monitoramento";
            }
        }

        /// <summary>
        /// Text longer than 63 characters is cut to 60 characters plus "...". A 70-character status
        /// therefore becomes exactly 63 characters, and an empty string becomes "SyneFen".
        /// </summary>
        private static string TruncateTrayText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "SyneFen";
            }
            return text.Length > 63 ? text.Substring(0, 60) + "..." : text;
        }

        /// <summary>
        /// Replaces the whole box with the logger's current buffer rather than appending. Calling
        /// it again, as the constructor, handle creation and ShowFromTray all do, never duplicates
        /// lines.
        /// </summary>
        private void LoadBufferedLogs()
        {
            List<LogEntry> entries = _logger.GetRecentEntries();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                sb.AppendLine(entries[i].Formatted);
            }
            _txtLog.Text = sb.ToString();
            ScrollLogToEnd();
        }

        /// <summary>
        /// Entries can arrive before the window handle exists, or while the form is being torn
        /// down. Those are skipped here, and ShowFromTray and handle creation rebuild the box from
        /// the logger's buffer.
        /// </summary>
        private void OnLogEntry(LogEntry entry)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                // BeginInvoke queues the append on the UI thread without blocking the code that
                // raised the entry.
                BeginInvoke(new MethodInvoker(delegate
                {
                    // Checked again inside the delegate because the form can be disposed between
                    // queuing and running.
                    if (IsDisposed || _txtLog.IsDisposed)
                    {
                        return;
                    }
                    // Past 120000 characters only the box is emptied before the new line is added.
                    // The logger's buffer is left untouched.
                    if (_txtLog.TextLength > 120000)
                    {
                        _txtLog.Clear();
                    }
                    _txtLog.AppendText(entry.Formatted + Environment.NewLine);
                    ScrollLogToEnd();
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moving the caret to the end and scrolling to it keeps the newest line in view.
        /// </summary>
        private void ScrollLogToEnd()
        {
            _txtLog.SelectionStart = _txtLog.TextLength;
            _txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Clears the logger's buffer as well as the box. Otherwise the next LoadBufferedLogs would
        /// bring the old entries back.
        /// </summary>
        private void OnClearLogClick(object sender, EventArgs e)
        {
            _logger.ClearBuffer();
            _txtLog.Clear();
        }

        /// <summary>
        /// Shows an information message instead of launching Notepad when the log file does not
        /// exist yet.
        /// </summary>
        private void OnOpenLogClick(object sender, EventArgs e)
        {
            try
            {
                if (!File.Exists(_logger.LogFilePath))
                {
                    MessageBox.Show(this, "O arquivo de log ainda não foi criado.", "Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                System.Diagnostics.Process.Start("notepad.exe", "\"" + _logger.LogFilePath + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível abrir o log: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unsubscribes first so no logger or manager event reaches a disposed form. Every resource
        /// is null-checked because ExitApplication may already have disposed the tray icon, and
        /// each field is nulled after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _logger.EntryLogged -= OnLogEntry;
                _syncManager.WorkersUpdated -= OnWorkersUpdated;
                if (_refreshTimer != null)
                {
                    _refreshTimer.Dispose();
                    _refreshTimer = null;
                }
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                if (_trayMenu != null)
                {
                    _trayMenu.Dispose();
                    _trayMenu = null;
                }
                if (_iconActive != null)
                {
                    _iconActive.Dispose();
                    _iconActive = null;
                }
                if (_iconSyncing != null)
                {
                    _iconSyncing.Dispose();
                    _iconSyncing = null;
                }
                if (_iconPaused != null)
                {
                    _iconPaused.Dispose();
                    _iconPaused = null;
                }
                if (_iconWarning != null)
                {
                    _iconWarning.Dispose();
                    _iconWarning = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
