/*
 * Builds a fixed-size modal form in code, fills its five text boxes and four check boxes from a
 * working copy of the pair, and writes them back only when OK is pressed. The controls are created
 * by InitializeLayout, so the constructor can fill them only after that call. OK runs OnOkClick,
 * which copies the fields into the copy, asks SyncPair.Validate for an error and closes with OK
 * only when there is none. Cancelar closes through its own DialogResult, and the caller reads
 * ResultPair after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SyneFen.Models;

namespace SyneFen.UI
{
    /// <summary>
    /// Dialogo de inclusao/edicao de um par de sincronizacao.
    /// </summary>
    public class PairEditForm : Form
    {
        /// <summary>
        /// The dialog edits a clone, so Cancelar leaves the caller's pair untouched and an edited
        /// pair keeps its Id.
        /// </summary>
        private readonly SyncPair _pair;

        private TextBox _txtName;
        private TextBox _txtSource;
        private TextBox _txtDestination;
        private TextBox _txtFilter;
        private TextBox _txtExcludeFilter;
        private CheckBox _chkEnabled;
        private CheckBox _chkSubdirectories;
        private CheckBox _chkOverwrite;
        private CheckBox _chkSyncDeletes;

        public PairEditForm(SyncPair pair)
        {
            // A null argument means a new pair is being added, so a fresh SyncPair is edited. The
            // title below tests the argument, not _pair, which is never null.
            _pair = pair == null ? new SyncPair() : pair.Clone();
            // Must come before the assignments below, which would throw NullReferenceException on
            // the still-null control fields.
            InitializeLayout(pair == null ? "Adicionar Par" : "Editar Par");

            _txtName.Text = _pair.Name;
            _txtSource.Text = _pair.SourcePath;
            _txtDestination.Text = _pair.DestinationPath;
            _txtFilter.Text = _pair.Filter;
            _txtExcludeFilter.Text = _pair.ExcludeFilter;
            _chkEnabled.Checked = _pair.Enabled;
            _chkSubdirectories.Checked = _pair.IncludeSubdirectories;
            _chkOverwrite.Checked = _pair.OverwriteExisting;
            _chkSyncDeletes.Checked = _pair.SyncDeletes;
        }

        /// <summary>O par editado; valido somente apos o dialogo fechar com OK.</summary>
        public SyncPair ResultPair
        {
            get { return _pair; }
        }

        private void InitializeLayout(string title)
        {
            Text = "SyneFen - " + title;
            // The height fits the button row: buttons at top 250 with height 29 end at 279, inside
            // the 292-pixel client area.
            ClientSize = new Size(520, 292);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            // Text rows are 32 pixels apart, from 12 to 140. The check boxes start at 176, below
            // the last box, which ends at 163.
            _txtName = AddField("Nome:", 12);
            _txtSource = AddField("Origem:", 44);
            _txtDestination = AddField("Destino:", 76);
            _txtFilter = AddField("Filtro de inclusão:", 108);
            _txtExcludeFilter = AddField("Filtro de exclusão:", 140);

            // Two check box columns sit at x 140 and 320, and 140 lines up with the text boxes.
            // Each box is 175 wide, so the columns do not overlap.
            _chkEnabled = AddCheckBox("Ativo", 140, 176);
            _chkSubdirectories = AddCheckBox("Incluir subpastas", 320, 176);
            _chkOverwrite = AddCheckBox("Sobrescrever existentes", 140, 204);
            _chkSyncDeletes = AddCheckBox("Copiar exclusões", 320, 204);

            // OK leaves its DialogResult at None, so a click does not close the form by itself.
            // OnOkClick decides, which is what lets a validation failure keep the dialog open.
            Button btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.Location = new Point(318, 250);
            btnOk.Size = new Size(90, 29);
            btnOk.Click += OnOkClick;
            Controls.Add(btnOk);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancelar";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(416, 250);
            btnCancel.Size = new Size(90, 29);
            Controls.Add(btnCancel);

            // Enter presses OK and so runs the same validation; Escape presses Cancelar.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private TextBox AddField(string caption, int top)
        {
            Label label = new Label();
            label.Text = caption;
            // The label sits 3 pixels lower than its box so its text lines up with the text in the
            // box.
            label.Location = new Point(12, top + 3);
            label.Size = new Size(125, 20);
            Controls.Add(label);

            TextBox textBox = new TextBox();
            textBox.Location = new Point(140, top);
            textBox.Size = new Size(366, 23);
            Controls.Add(textBox);
            return textBox;
        }

        private CheckBox AddCheckBox(string caption, int left, int top)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Text = caption;
            checkBox.Location = new Point(left, top);
            checkBox.Size = new Size(175, 24);
            Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// The fields are copied into the pair before Validate runs. A validation message keeps
        /// the dialog open so the user can correct the pair.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            // The trimmed values are stored even when validation then fails. Each OK overwrites
            // every field again, so a corrected second attempt is unaffected.
            _pair.Name = _txtName.Text.Trim();
            _pair.SourcePath = _txtSource.Text.Trim();
            _pair.DestinationPath = _txtDestination.Text.Trim();
            _pair.Filter = _txtFilter.Text.Trim();
            _pair.ExcludeFilter = _txtExcludeFilter.Text.Trim();
            _pair.Enabled = _chkEnabled.Checked;
            _pair.IncludeSubdirectories = _chkSubdirectories.Checked;
            _pair.OverwriteExisting = _chkOverwrite.Checked;
            _pair.SyncDeletes = _chkSyncDeletes.Checked;

            // Validate returns null for a valid pair and otherwise the message to show.
            string error = _pair.Validate();
            if (error != null)
            {
                // The message is owned by this dialog, so it stays in front of it and returns to
                // it when dismissed.
                MessageBox.Show(this, error, "Par inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
    }
}
