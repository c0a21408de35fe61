/*
 * A dialog that lists signs from SignCatalog, leaving out the Таблички category, filtered by a
 * category combo and by search text. Load passes the "place_sign" license gate, then InitData
 * builds _all once. ApplyFilter rebuilds _filtered and the list box from _all whenever the search
 * text or category changes. SelectCurrent reads the selected row by index from _filtered, so the
 * two must stay in step. It stores the chosen code, or a variant picked in VariantPickForm, in
 * SignCommands.PendingSignCode, queues RS_SIGN_PLACE_CODE on the active document, and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Catalog;
using AutocadPlugin.Commands;
using AutocadPlugin.Services.Cad;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AutocadPlugin.Views
{
    public class SignBrowserForm : Form
    {
        /// <summary>
        /// This category is preselected on load. If it is not among the listed categories, the
        /// combo falls back to "(Все категории)".
        /// </summary>
        private readonly SignCategory? _initialCategory;

        private ComboBox _cbCategory;
        private TextBox _tbSearch;
        private ListBox _lbSigns;
        private Button _btnSelect;
        private Button _btnCancel;

        /// <summary>
        /// _all holds every placeable sign. _filtered is the current view, index-aligned with
        /// _lbSigns.Items.
        /// </summary>
        private List<SignItem> _all = new List<SignItem>();
        private List<SignItem> _filtered = new List<SignItem>();

        public SignBrowserForm(SignCategory? initialCategory = null)
        {
            _initialCategory = initialCategory;

            Text = "Выбор дорожного знака";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 560;
            Height = 720;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            _cbCategory = new ComboBox
            {
                Dock = DockStyle.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Height = 28
            };

            _tbSearch = new TextBox { Dock = DockStyle.Top, Height = 28 };
            var tip = new ToolTip();
            tip.SetToolTip(_tbSearch, "Поиск: 2.1 или 'главная дорога'...");

            _lbSigns = new ListBox { Dock = DockStyle.Fill };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };

            _btnSelect = new Button { Text = "Выбрать", Dock = DockStyle.Right, Width = 140 };
            _btnCancel = new Button { Text = "Отмена", Dock = DockStyle.Right, Width = 140 };

            bottom.Controls.Add(_btnSelect);
            bottom.Controls.Add(_btnCancel);

            // Docking is applied in reverse order of addition, so _cbCategory ends up at the very
            // top with _tbSearch below it. The bottom panel comes next, and _lbSigns fills what is
            // left. For the same reason _btnCancel sits at the far right, with _btnSelect to its
            // left.
            Controls.Add(_lbSigns);
            Controls.Add(bottom);
            Controls.Add(_tbSearch);
            Controls.Add(_cbCategory);

            Load += (_, __) =>
            {
                // If the license check fails, Close is deferred with BeginInvoke until the Load
                // handler returns, and InitData is skipped.
                if (!AutocadPlugin.Services.Licensing.LicenseGate.Require("place_sign")) { BeginInvoke(new Action(this.Close)); return; }
                InitData();
            };

            // Setting SelectedIndex inside InitData also fires this handler while _all is still
            // empty. The ApplyFilter call at the end of InitData then fills the list.
            _tbSearch.TextChanged += (_, __) => ApplyFilter();
            _cbCategory.SelectedIndexChanged += (_, __) => ApplyFilter();
            _btnSelect.Click += (_, __) => SelectCurrent();
            _btnCancel.Click += (_, __) => Close();
            _lbSigns.DoubleClick += (_, __) => SelectCurrent();
            _lbSigns.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    SelectCurrent(); e.Handled = true;
                }
                if (e.KeyCode == Keys.Escape)
                {
                    Close(); e.Handled = true;
                }
            };
        }

        private void InitData()
        {
            // ВАЖНО: таблички пока не выбираем
            var cats = SignCatalog.Categories.Where(c => c != SignCategory.Таблички).ToList();

            _cbCategory.Items.Clear();
            _cbCategory.Items.Add("(Все категории)");
            foreach (var c in cats)
                _cbCategory.Items.Add(SignCatalog.GetCategoryTitle(c));

            if (_initialCategory.HasValue)
            {
                // Example: if the initial category is third in cats (idx 2), the combo selects
                // index 3.
                int idx = cats.IndexOf(_initialCategory.Value);
                _cbCategory.SelectedIndex = idx >= 0 ? idx + 1 : 0;
            }
            else
            {
                _cbCategory.SelectedIndex = 0;
            }

            _all = new List<SignItem>();

            foreach (var cat in cats)
            {
                var items = SignCatalog.ByCategory(cat);
                foreach (var it in items)
                {
                    bool isComposite = CompositeBlockPlacementService.IsCompositeCode(it.Code);
                    // A sign is listed only if it is composite, has a block file, or has variants.
                    bool hasBlockImage = isComposite || BlockService.BlockFileExists(it.Code) || BlockService.HasVariants(it.Code);
                    if (!isComposite && !hasBlockImage) // фильтруем: без блока и не composite — скипаем
                        continue;

                    // NeedPick нужен, чтобы пользователь мог выбрать вариант
                    bool needPick = !isComposite && (BlockService.HasVariants(it.Code) || SignPickRules.MustShowPickWindow(it.Code));
                    _all.Add(new SignItem
                    {
                        Category = cat,
                        Code = it.Code,
                        DisplayText = it.DisplayText,
                        NeedPick = needPick
                    });
                }
            }

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // The search is a case-insensitive substring match on code or display text, so "2.1"
            // matches both "2.1" and "2.11".
            string q = (_tbSearch.Text ?? "").Trim().ToLowerInvariant();

            var cats = SignCatalog.Categories.Where(c => c != SignCategory.Таблички).ToList();

            SignCategory? catFilter = null;
            // Index 0 is "(Все категории)". An index outside cats leaves the category unfiltered.
            if (_cbCategory.SelectedIndex > 0)
            {
                int catIdx = _cbCategory.SelectedIndex - 1;
                if (catIdx >= 0 && catIdx < cats.Count)
                    catFilter = cats[catIdx];
            }

            IEnumerable<SignItem> seq = _all;

            if (catFilter.HasValue)
                seq = seq.Where(x => x.Category.Equals(catFilter.Value));

            if (!string.IsNullOrEmpty(q))
            {
                seq = seq.Where(x =>
                    (x.Code ?? "").ToLowerInvariant().Contains(q) ||
                    (x.DisplayText ?? "").ToLowerInvariant().Contains(q));
            }

            // The query is materialized so row indexes stay stable for SelectCurrent.
            _filtered = seq.ToList();

            _lbSigns.BeginUpdate();
            _lbSigns.Items.Clear();
            foreach (var it in _filtered)
                _lbSigns.Items.Add(it);
            _lbSigns.EndUpdate();

            // The first row is preselected so Enter or "Выбрать" works at once.
            if (_lbSigns.Items.Count > 0) _lbSigns.SelectedIndex = 0;
        }

        private void SelectCurrent()
        {
            // The license is checked again at selection time, not only on load.
            if (!AutocadPlugin.Services.Licensing.LicenseGate.Require("place_sign")) return;
            if (_lbSigns.SelectedIndex < 0) return;
            // This guards against the list box and _filtered being out of step.
            if (_lbSigns.SelectedIndex >= _filtered.Count) return;

            var sel = _filtered[_lbSigns.SelectedIndex];
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (sel.NeedPick)
            {
                var variantCodes = BlockService.GetVariantCodes(sel.Code);
                // When no variants are found, a message is shown and the dialog stays open.
                if (variantCodes == null || variantCodes.Count == 0)
                {
                    MessageBox.Show("Варианты не найдены.", "ODD", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // Cancelling the picker or picking an empty code returns without closing. After a
                // valid pick, the picked code becomes PendingSignCode and RS_SIGN_PLACE_CODE is
                // queued.
                using (var frm = new VariantPickForm(BlockService.GetBlocksDirectory(), variantCodes, "Выбор варианта: " + sel.Code))
                {
                    var dr = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(frm);
                    if (dr != DialogResult.OK) return;

                    string picked = frm.SelectedCode;
                    if (string.IsNullOrWhiteSpace(picked)) return;

                    // callback для DWG-команд
                    SignCommands.PendingSignCode = picked;

                    // ВАЖНО: модальные формы + команды — правильно передавать строку в командную строку
                    doc.SendStringToExecute("RS_SIGN_PLACE_CODE ", true, false, false);
                }
            }
            else
            {
                // обычный блок: запускаем DWG-команду
                SignCommands.PendingSignCode = sel.Code;
                // The command name ends with a space so the command line runs it, and the command
                // is meant to read PendingSignCode.
                doc.SendStringToExecute("RS_SIGN_PLACE_CODE ", true, false, false);
            }

            // This is reached only after a command has been queued. Every earlier return leaves
            // the dialog open.
            Close();
        }

        /// <summary>
        /// ListBox shows items through ToString, so each row displays DisplayText while the code
        /// stays available for placement.
        /// </summary>
        private class SignItem
        {
            public SignCategory Category;
            public string Code;
            public string DisplayText;
            public bool NeedPick;
            public override string ToString() { return DisplayText; }
        }
    }
}
