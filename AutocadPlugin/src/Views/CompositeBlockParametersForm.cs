/*
 * A modal WinForms dialog for picking an axis and editing picket and note values, filled in from a
 * caller-supplied preview callback. The constructor first builds the controls and sets the initial
 * note. It then loads the axes, where setting the selection raises the change event, and refreshes
 * the preview explicitly. Each axis change calls the provider and caches its result in
 * _lastPreview. It then updates the side and picket fields and adds or removes the ramp note
 * depending on the axis Kind. After the dialog closes, callers read trimmed values back through
 * the public properties.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AutocadPlugin.Views
{
    public sealed class CompositeBlockParametersForm : Form
    {
        /// <summary>
        /// Called with the selected axis on every selection change; any exception it throws is
        /// swallowed in RefreshPreview.
        /// </summary>
        private readonly Func<AxisChoice, PreviewData> _previewProvider;
        /// <summary>
        /// Filled into an empty note for SECONDARY axes, and cleared again when switching to
        /// another axis if the note still equals it.
        /// </summary>
        private const string RampNoteText = "На съезде";
        private readonly TextBox _txtSide = new TextBox();
        private readonly ComboBox _comboAxis = new ComboBox();
        private readonly TextBox _txtPicket = new TextBox();
        private readonly TextBox _txtPicketNote = new TextBox();
        private readonly TextBox _txtNote = new TextBox();
        /// <summary>
        /// Replaced with an empty PreviewData whenever the provider returns null or throws.
        /// </summary>
        private PreviewData _lastPreview = new PreviewData();

        public CompositeBlockParametersForm(
            System.Collections.Generic.IEnumerable<AxisChoice> axes,
            AxisChoice selectedAxis,
            Func<AxisChoice, PreviewData> previewProvider,
            string note)
        {
            _previewProvider = previewProvider;
            Text = "Параметры АПП";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(520, 218);

            BuildUi();
            // Set before LoadAxes so the note defaulting sees the caller's note and only fills it
            // when it is blank.
            _txtNote.Text = note ?? "";
            LoadAxes(axes, selectedAxis);
            // With the handler already wired, the SelectedIndex assignment in LoadAxes can also
            // trigger a refresh, so the provider may run twice here.
            RefreshPreview();
        }

        public AxisChoice SelectedAxis
        {
            // Returns null when nothing is selected or the item is not an AxisChoice.
            get { return _comboAxis.SelectedItem as AxisChoice; }
        }

        public string SideCode
        {
            // Comes from the last preview, not from the read-only text box, so empty or
            // unrecognised sides yield "R".
            get { return NormalizeSideCode(_lastPreview != null ? _lastPreview.SideCode : ""); }
        }

        public string PicketText
        {
            get { return (_txtPicket.Text ?? "").Trim(); }
        }

        public string PicketNote
        {
            get { return (_txtPicketNote.Text ?? "").Trim(); }
        }

        public string Note
        {
            get { return (_txtNote.Text ?? "").Trim(); }
        }

        private void BuildUi()
        {
            Label lblSide = NewLabel("Сторона:", 16, 22);
            _txtSide.Location = new System.Drawing.Point(120, 18);
            _txtSide.Size = new System.Drawing.Size(120, 24);
            _txtSide.ReadOnly = true;
            _txtSide.TabStop = false;

            Label lblAxis = NewLabel("Ось:", 16, 62);
            _comboAxis.DropDownStyle = ComboBoxStyle.DropDownList;
            _comboAxis.Location = new System.Drawing.Point(120, 58);
            _comboAxis.Size = new System.Drawing.Size(374, 24);
            // Wired before LoadAxes runs, so assigning SelectedIndex there already refreshes the
            // preview.
            _comboAxis.SelectedIndexChanged += (s, e) => RefreshPreview();

            Label lblPicket = NewLabel("Пикетаж:", 16, 102);
            _txtPicket.Location = new System.Drawing.Point(120, 98);
            _txtPicket.Size = new System.Drawing.Size(160, 24);
            _txtPicketNote.Location = new System.Drawing.Point(296, 98);
            _txtPicketNote.Size = new System.Drawing.Size(198, 24);

            Label lblNote = NewLabel("Примечание:", 16, 142);
            _txtNote.Location = new System.Drawing.Point(120, 138);
            _txtNote.Size = new System.Drawing.Size(374, 24);

            Button ok = new Button {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new System.Drawing.Point(314, 178),
                Size = new System.Drawing.Size(86, 28)
            };

            Button cancel = new Button {
                Text = "Отмена",
                DialogResult = DialogResult.Cancel,
                Location = new System.Drawing.Point(408, 178),
                Size = new System.Drawing.Size(86, 28)
            };

            Controls.Add(lblSide);
            Controls.Add(_txtSide);
            Controls.Add(lblAxis);
            Controls.Add(_comboAxis);
            Controls.Add(lblPicket);
            Controls.Add(_txtPicket);
            Controls.Add(_txtPicketNote);
            Controls.Add(lblNote);
            Controls.Add(_txtNote);
            Controls.Add(ok);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static Label NewLabel(string text, int left, int top)
        {
            // The 3-pixel downward offset lines label text up with the 24-pixel inputs placed 4
            // pixels higher.
            return new Label {
                AutoSize = true,
                Text = text,
                Location = new System.Drawing.Point(left, top + 3)
            };
        }

        private void LoadAxes(IEnumerable<AxisChoice> axes, AxisChoice selectedAxis)
        {
            _comboAxis.Items.Clear();

            foreach (var axis in axes ?? System.Linq.Enumerable.Empty<AxisChoice>())
            {
                _comboAxis.Items.Add(axis);
            }

            // A blank placeholder keeps SelectedIndex 0 valid when no axes are given; its null
            // Kind means it never counts as a ramp.
            if (_comboAxis.Items.Count == 0)
            {
                _comboAxis.Items.Add(new AxisChoice { Text = "" });
            }

            int selectedIndex = 0;
            // Matching is by Uid, ignoring case, so an item with Uid "AB" matches a requested
            // "ab"; a blank or missing Uid keeps the first item.
            string selectedUid = selectedAxis != null ? (selectedAxis.Uid ?? "") : "";

            if (!string.IsNullOrWhiteSpace(selectedUid))
            {
                for (int i = 0; i < _comboAxis.Items.Count; i++)
                {
                    AxisChoice item = _comboAxis.Items[i] as AxisChoice;

                    if (item != null && string.Equals(item.Uid, selectedUid, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            _comboAxis.SelectedIndex = selectedIndex;
        }

        private void RefreshPreview()
        {
            PreviewData data = null;

            // A missing provider or a thrown exception both leave data null, which resets the
            // fields to defaults.
            try
            {
                data = _previewProvider != null
                    ? _previewProvider(SelectedAxis)
                    : null;
            }
            catch
            {
                data = null;
            }

            _lastPreview = data ?? new PreviewData();
            // Normalised through SideCode, so an empty preview side shows the right-hand label.
            _txtSide.Text = SideCode == "L" ? "Лев" : "Прав";

            // Picket text is only overwritten when the preview supplies one, which keeps the
            // user's typed value otherwise; the picket note is always replaced.
            if (!string.IsNullOrWhiteSpace(_lastPreview.PicketText))
            {
                _txtPicket.Text = _lastPreview.PicketText;
            }

            _txtPicketNote.Text = _lastPreview.PicketNote ?? "";
            ApplyAxisNoteDefault(SelectedAxis);
        }

        private void ApplyAxisNoteDefault(AxisChoice axis)
        {
            bool isRampAxis = IsRampAxis(axis);
            string currentNote = (_txtNote.Text ?? "").Trim();

            // Ramp axes only fill a blank note, which preserves user text. Other axes clear the
            // note only when it is exactly the ramp text, compared after trimming and ignoring
            // case.
            if (isRampAxis)
            {
                if (string.IsNullOrWhiteSpace(currentNote))
                {
                    _txtNote.Text = RampNoteText;
                }
            }
            else if (string.Equals(currentNote, RampNoteText, StringComparison.OrdinalIgnoreCase))
            {
                _txtNote.Text = "";
            }
        }

        private static bool IsRampAxis(AxisChoice axis)
        {
            if (axis == null)
            {
                return false;
            }

            // Only a Kind of "SECONDARY", after trimming and ignoring case, marks a ramp axis.
            return string.Equals((axis.Kind ?? "").Trim(), "SECONDARY", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeSideCode(string side)
        {
            // For example, " лев " becomes "ЛЕВ" and "Левый" becomes "ЛЕВЫЙ", and both give "L";
            // any other value, including "right" or an empty one, gives "R".
            string s = (side ?? "").Trim().ToUpperInvariant();

            if (s == "L" || s == "Л" || s.StartsWith("ЛЕВ"))
            {
                return "L";
            }

            return "R";
        }

        public sealed class AxisChoice
        {
            public string Text;
            public string Handle;
            public string Name;
            public string Uid;
            public string Kind;
            public string RoadCategory;
            public ObjectId AxisId;

            /// <summary>
            /// The combo box uses this text to display the item, so a null Text shows as an empty
            /// entry.
            /// </summary>
            public override string ToString()
            {
                return Text ?? "";
            }
        }

        public sealed class PreviewData
        {
            /// <summary>
            /// Any of these may be null; RefreshPreview and SideCode treat null as empty.
            /// </summary>
            public string SideCode;
            public string PicketText;
            public string PicketNote;
        }
    }
}
