using System;
using System.Drawing;
using System.Windows.Forms;
using AutocadPlugin.Services.Licensing;

namespace AutocadPlugin.Views
{
    /// <summary>
    /// Shown when a command is refused by the licence: the reason (with the support contact where it needs one),
    /// the install id and a trial start. It closes with OK once the trial is active.
    /// </summary>
    public class ActivationForm : Form
    {
        private readonly Label _message;

        public ActivationForm(string message)
        {
            Text = "Активация SolreDor";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 220);

            _message = new Label { Left = 12, Top = 12, Width = 436, Height = 90, Text = message ?? "" };
            var installId = new Label { Left = 12, Top = 108, Width = 436, Height = 20, Text = "ID установки: " + LicenseManager.CurrentInstallId };
            var trial = new Button { Left = 12, Top = 176, Width = 200, Height = 30, Text = "Попробовать бесплатно" };
            var cancel = new Button { Left = 348, Top = 176, Width = 100, Height = 30, Text = "Отмена", DialogResult = DialogResult.Cancel };
            trial.Click += OnTrialClick;

            Controls.AddRange(new Control[] { _message, installId, trial, cancel });
            CancelButton = cancel;
        }

        private void OnTrialClick(object sender, EventArgs e)
        {
            string message;
            if (LicenseManager.StartTrial(out message))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _message.Text = message ?? "";
        }
    }
}
