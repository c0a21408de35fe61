using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AutocadPlugin.Services.Cad;

namespace AutocadPlugin.Views
{
    /// <summary>The drawing's sign settings: scale, label text height, which labels are shown, leader mode.</summary>
    public class ProjectSettingsForm : Form
    {
        private readonly TextBox _scale, _textHeight;
        private readonly CheckBox _preserve, _codes, _picketage, _axisDistance, _picketDistance, _perpendicular;
        private readonly ProjectSettings _opened;

        public ProjectSettingsForm(ProjectSettings settings)
        {
            // Kept so that a number that does not parse falls back to the value the form opened
            // with.
            _opened = settings;
            Text = "Настройки знаков";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 300);

            _scale = AddText("Масштаб знаков:", 12, settings.SignScale, "Scale");
            _textHeight = AddText("Высота текста:", 44, settings.SignTextHeight, "TextHeight");
            // Always starts checked. It is not part of ProjectSettings and is read through
            // PreserveManualTextHeights.
            _preserve = AddCheck("Сохранять высоту, заданную вручную", 80, true, "PreserveManual");
            _codes = AddCheck("Показывать коды знаков", 106, settings.ShowSignCodes, "ShowSignCodes");
            _picketage = AddCheck("Показывать пикетаж", 132, settings.ShowPicketage, "ShowPicketage");
            _axisDistance = AddCheck("Показывать расстояние от оси", 158, settings.ShowAxisDistance, "ShowAxisDistance");
            _picketDistance = AddCheck("Показывать расстояние от пикета", 184, settings.ShowPicketDistance, "ShowPicketDistance");
            _perpendicular = AddCheck("Выноска перпендикулярно оси", 210, settings.PerpendicularLeader, "PerpendicularLeader");

            var ok = new Button { Left = 164, Top = 256, Width = 90, Height = 28, Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Left = 260, Top = 256, Width = 90, Height = 28, Text = "Отмена", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Built anew from the controls on each read, without looking at DialogResult.
        /// </summary>
        public ProjectSettings Settings => new ProjectSettings
        {
            SignScale = Parse(_scale.Text, _opened.SignScale),
            SignTextHeight = Parse(_textHeight.Text, _opened.SignTextHeight),
            ShowSignCodes = _codes.Checked,
            ShowPicketage = _picketage.Checked,
            ShowAxisDistance = _axisDistance.Checked,
            ShowPicketDistance = _picketDistance.Checked,
            PerpendicularLeader = _perpendicular.Checked
        };

        public bool PreserveManualTextHeights => _preserve.Checked;

        /// <summary>The typed number; a value that does not parse keeps <paramref name="opened"/>.</summary>
        private static double Parse(string text, double opened)
        {
            double value;
            // A comma becomes a dot, so "2,5" and "2.5" both give 2.5. "1,000.5" turns into
            // "1.000.5", which fails and keeps the opened value.
            return double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : opened;
        }

        private TextBox AddText(string caption, int top, double value, string name)
        {
            Controls.Add(new Label { Left = 12, Top = top + 3, Width = 160, Text = caption });
            // Written in the invariant culture so the initial text uses a dot and reads back
            // through Parse.
            var box = new TextBox { Left = 180, Top = top, Width = 160, Name = name, Text = value.ToString(CultureInfo.InvariantCulture) };
            Controls.Add(box);
            return box;
        }

        private CheckBox AddCheck(string caption, int top, bool value, string name)
        {
            var box = new CheckBox { Left = 12, Top = top, Width = 330, Text = caption, Checked = value, Name = name };
            Controls.Add(box);
            return box;
        }
    }
}
