using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Views
{
    /// <summary>
    /// Edits a post group on its master's SignData: the master's size, shield, posts, foundation, other support,
    /// note and "without schedule", and the group's elements as SignHierarchyService lists them (add, delete,
    /// move up/down, change code).
    /// </summary>
    public class SignEditForm : Form
    {
        private readonly TextBox _size, _shield, _postType, _foundation, _otherSupport, _note, _code;
        private readonly NumericUpDown _postCount;
        private readonly CheckBox _withoutSchedule;
        private readonly ListBox _rows;
        private readonly ComboBox _placement;

        public SignEditForm(SignData master)
        {
            Data = master;
            Text = "Редактировать знак";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 470);

            _size = AddText("Типоразмер:", 12, master.Size);
            _shield = AddText("Размер щита:", 40, master.ShieldSize);
            _postType = AddText("Тип стойки:", 68, master.PostType);
            Controls.Add(new Label { Left = 12, Top = 99, Width = 130, Text = "Кол-во стоек:" });
            // NumericUpDown throws for a Value outside 0..20, so the stored count is clamped. A
            // stored 25 shows as 20 and is saved as 20 by ApplyFields.
            _postCount = new NumericUpDown { Left = 150, Top = 96, Width = 80, Minimum = 0, Maximum = 20, Value = Math.Max(0, Math.Min(20, master.PostCount)) };
            Controls.Add(_postCount);
            _foundation = AddText("Фундамент:", 124, master.FoundationType);
            _otherSupport = AddText("Иная опора:", 152, master.OtherSupport);
            _note = AddText("Примечание:", 180, master.Note);
            _withoutSchedule = new CheckBox { Left = 12, Top = 208, Width = 260, Text = "Без ведомости", Checked = master.WithoutSchedule };
            Controls.Add(_withoutSchedule);

            _rows = new ListBox { Left = 12, Top = 236, Width = 400, Height = 180 };
            Controls.Add(_rows);
            _code = new TextBox { Left = 420, Top = 236, Width = 128 };
            _placement = new ComboBox { Left = 420, Top = 264, Width = 128, DropDownStyle = ComboBoxStyle.DropDownList };
            _placement.Items.AddRange(new object[] { "Ниже", "Правее", "Обратная сторона", "Ниже всех справа" });
            // Preselected, and the list style allows no typing, so SelectedItem always holds one
            // of the four names.
            _placement.SelectedIndex = 0;
            Controls.AddRange(new Control[] { _code, _placement });
            AddButton("Добавить", 292, () => AddElement(_code.Text, (string)_placement.SelectedItem));
            AddButton("Сменить код", 320, () => ChangeCode(SelectedId, _code.Text));
            AddButton("Вверх", 348, () => MoveElement(SelectedId, -1));
            AddButton("Вниз", 376, () => MoveElement(SelectedId, 1));
            AddButton("Удалить", 404, () => DeleteElement(SelectedId));

            var ok = new Button { Left = 362, Top = 430, Width = 90, Height = 28, Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Left = 458, Top = 430, Width = 90, Height = 28, Text = "Отмена", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { ok, cancel });
            CancelButton = cancel;
            ShowRows();
        }

        /// <summary>The edited master data; ApplyFields copies the master's fields into it.</summary>
        public SignData Data { get; }

        /// <summary>Set when the last element was deleted: the whole group goes.</summary>
        public bool DeleteWholeGroup { get; private set; }

        /// <summary>
        /// Null when no row is selected. ChangeCode ignores a blank id.
        /// </summary>
        private string SelectedId => (_rows.SelectedItem as RowItem)?.Row.ElementId;

        public void AddElement(string code, string placementDisplayName)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            // BuildRows normalizes Data and replaces its slave list, so it runs before the new slave is added.
            string parent = SignHierarchyService.BuildRows(Data).Where(r => !r.IsDependent).Last().ElementId;
            // The first slave gets 2 and later ones one past the highest. For example, indices 2,
            // 3 and 5 give 6, so gaps left by deletions are not reused. The size is copied from
            // the master.
            Data.Slaves.Add(new SlaveSpec
            {
                OrderIndex = Data.Slaves.Count == 0 ? 2 : Data.Slaves.Max(s => s.OrderIndex) + 1,
                Code = code.Trim(),
                Size = Data.Size,
                ElementId = SignLayoutRules.NewElementId(),
                ParentElementId = parent,
                Placement = SignLayoutPlacement.FromDisplayName(placementDisplayName)
            });
            ShowRows();
        }

        public void ChangeCode(string elementId, string code)
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(elementId)) return;
            // The master is matched by LayoutElementId, ignoring case. Any other id is looked up
            // among the slaves, and an unknown id changes nothing.
            if (string.Equals(elementId, Data.LayoutElementId, StringComparison.OrdinalIgnoreCase)) Data.Code = code.Trim();
            else
            {
                SlaveSpec slave = SignLayoutRules.FindByElementId(Data, elementId);
                if (slave != null) slave.Code = code.Trim();
            }
            ShowRows();
        }

        public void MoveElement(string elementId, int delta)
        {
            SignHierarchyService.MoveFace(Data, elementId, delta);
            ShowRows();
        }

        public void DeleteElement(string elementId)
        {
            bool wholeGroup;
            // The form closes only when the service reports success and that the whole group went.
            // Any other result just redraws the list.
            if (SignHierarchyService.DeleteElement(Data, elementId, out wholeGroup) && wholeGroup)
            {
                DeleteWholeGroup = true;
                // ShowRows is skipped because setting DialogResult closes the modal form.
                DialogResult = DialogResult.OK;
                return;
            }
            ShowRows();
        }

        /// <summary>Copies the master's fields from the form into Data.</summary>
        public void ApplyFields()
        {
            // Only these fields wait for ApplyFields. Element edits change Data as they happen,
            // and the form itself never calls ApplyFields.
            Data.Size = _size.Text.Trim();
            Data.ShieldSize = _shield.Text.Trim();
            Data.PostType = _postType.Text.Trim();
            Data.PostCount = (int)_postCount.Value;
            Data.FoundationType = _foundation.Text.Trim();
            Data.OtherSupport = _otherSupport.Text.Trim();
            Data.Note = _note.Text.Trim();
            Data.WithoutSchedule = _withoutSchedule.Checked;
        }

        private void ShowRows()
        {
            // The list is rebuilt from scratch after every change, so the current selection is
            // lost.
            _rows.Items.Clear();
            foreach (SignHierarchyRow row in SignHierarchyService.BuildRows(Data))
                _rows.Items.Add(new RowItem(row));
        }

        private TextBox AddText(string caption, int top, string value)
        {
            Controls.Add(new Label { Left = 12, Top = top + 3, Width = 130, Text = caption });
            var box = new TextBox { Left = 150, Top = top, Width = 260, Text = value ?? "" };
            Controls.Add(box);
            return box;
        }

        private void AddButton(string caption, int top, Action action)
        {
            var button = new Button { Left = 420, Top = top, Width = 128, Height = 26, Text = caption };
            button.Click += (s, e) => action();
            Controls.Add(button);
        }

        private sealed class RowItem
        {
            public RowItem(SignHierarchyRow row) { Row = row; }
            public SignHierarchyRow Row { get; }
            /// <summary>
            /// Four spaces per indent level, e.g. level 2 puts 8 spaces before the code.
            /// </summary>
            public override string ToString() =>
                new string(' ', Row.IndentLevel * 4) + Row.Code + " — " + SignLayoutPlacement.ToDisplayName(Row.Placement);
        }
    }
}
