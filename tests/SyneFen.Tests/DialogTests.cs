/*
 * Drives the two dialogs without a user. Ui.Answer registers, by window name, what to do when a
 * form appears, and ShowDialog returns once that answer has clicked a button. The answers must be
 * registered before ShowDialog blocks. The tests cover a pair that fails validation, an edit that
 * must not touch the original, and a cancelled settings dialog.
 */
using System.Windows.Forms;
using SyneFen.Models;
using SyneFen.UI;
using Xunit;

namespace SyneFen.Tests
{
    public class DialogTests
    {
        [Fact]
        public void PairEditFormStaysOpenWhileOrigemIsEmpty()
        {
            Ui.Run(() =>
            {
                string shownCaption = null;
                bool stillOpen = false;
                // Records the caption of the validation message and dismisses it, so control
                // returns to the pair dialog.
                Ui.Answer("MessageBox", box => { shownCaption = box.Text; box.DialogResult = DialogResult.OK; });
                Ui.Answer("PairEditForm", dialog =>
                {
                    // Origem stays empty, so Validate fails on the source path.
                    Ui.Field(dialog, "Destino:").Text = "/tmp";
                    Ui.Click(dialog, "OK");
                    // Read between the two clicks: after a failed OK the form must still be shown
                    // and have no result.
                    stillOpen = dialog.Visible && dialog.DialogResult == DialogResult.None;
                    Ui.Click(dialog, "Cancelar");
                });
                using (PairEditForm form = new PairEditForm(null))
                    Assert.Equal(DialogResult.Cancel, form.ShowDialog());
                Assert.Equal("Par inválido", shownCaption);
                Assert.True(stillOpen);
            });
        }

        [Fact]
        public void PairEditFormEditsACopyThatKeepsTheId()
        {
            using (Sandbox box = new Sandbox())
            {
                SyncPair original = new SyncPair { Name = "Antigo", SourcePath = box.Source, DestinationPath = box.Destination };
                Ui.Run(() =>
                {
                    Ui.Answer("PairEditForm", dialog =>
                    {
                        Ui.Field(dialog, "Nome:").Text = "Renomeado";
                        Ui.Click(dialog, "OK");
                    });
                    using (PairEditForm form = new PairEditForm(original))
                    {
                        Assert.Equal(DialogResult.OK, form.ShowDialog());
                        Assert.Equal(original.Id, form.ResultPair.Id);
                        Assert.Equal("Renomeado", form.ResultPair.Name);
                        // The original keeps its name because the dialog worked on a clone.
                        Assert.Equal("Antigo", original.Name);
                    }
                });
            }
        }

        [Fact]
        public void SettingsFormCancelLeavesTheConfigAsItWas()
        {
            AppConfig config = new AppConfig();
            Ui.Run(() =>
            {
                Ui.Answer("SettingsForm", dialog =>
                {
                    Ui.Find<CheckBox>(dialog, "Iniciar minimizado na bandeja").Checked = false;
                    ((NumericUpDown)Ui.Field(dialog, "Intervalo de debounce (ms):")).Value = 900;
                    Ui.Click(dialog, "Cancelar");
                });
                using (SettingsForm form = new SettingsForm(config))
                    Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            });
            // The changes made in the dialog were discarded, so the new AppConfig still has
            // StartMinimized true and DebounceMs 500.
            Assert.True(config.StartMinimized);
            Assert.Equal(500, config.DebounceMs);
        }
    }
}
