using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AutocadPlugin.Views
{
    /// <summary>Picks one variant of a sign: the variant codes in a list, with OK and Cancel.</summary>
    public class VariantPickForm : Form
    {
        /// <summary>
        /// Stays empty when the code list is null or empty. SelectedCode is then null even if the
        /// dialog closes with OK.
        /// </summary>
        private readonly ListBox _list;

        public VariantPickForm(string blocksDirectory, List<string> variantCodes, string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 300);

            _list = new ListBox { Left = 12, Top = 12, Width = 296, Height = 236 };
            // A null list is treated as an empty one.
            _list.Items.AddRange((variantCodes ?? new List<string>()).ToArray());
            // The first code is preselected, so pressing Enter or OK right away returns it without
            // a click.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            // Setting DialogResult closes a modal form. A double-click on blank space with nothing
            // selected leaves the dialog open.
            _list.DoubleClick += (s, e) => { if (_list.SelectedIndex >= 0) DialogResult = DialogResult.OK; };

            var ok = new Button { Left = 122, Top = 260, Width = 90, Height = 28, Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Left = 218, Top = 260, Width = 90, Height = 28, Text = "Отмена", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _list, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string SelectedCode
        {
            // Returns null when nothing is selected. Callers should check DialogResult first,
            // because Cancel does not clear the selection.
            get { return _list.SelectedItem as string; }
        }
    }
}
