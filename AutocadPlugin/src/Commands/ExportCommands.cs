/*
 * Implements the Excel export of the road sign schedule: after the license check it loads the
 * calculated sign records from the active drawing, turns each into rows tagged with a road name,
 * appends composite sign rows, groups the rows into prepared blocks, computes totals from the flat
 * rows and fills a template workbook shipped beside the plugin assembly. The road name comes from
 * a resolver built once per export that reads all axes in one transaction, indexes them by
 * normalized uid and by handle, and lets a secondary axis with a blank name take its parent's
 * name. Failures anywhere in the pipeline end as a message on the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using StationingPlugin;
using AutocadPlugin.Export.Vedomost; // SignRowDto, BlockPreparer, PreparedBlock, VedomostExcelExporter, TotalsCalculator
using AutocadPlugin.Support;
using AutocadPlugin.Services;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Services.Licensing;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using AutocadPlugin.Domain;
namespace AutocadPlugin.Commands
{
    /// <summary>
    /// Экспорт (UI-команда):
    /// 1) загружает рассчитанные знаки из документа
    /// 2) собирает список SignRowDto (включая составные знаки)
    /// 3) готовит блоки (группировка + PreparedBlock)
    /// 4) считает totals
    /// 5) заполняет Excel-шаблон
    /// </summary>
    public class ExportCommands
    {
        [CommandMethod("RS_EXPORT")]
        public void RS_EXPORT()
        {

            // Export needs the "export_data" feature; without it nothing is read or written.
            if (!LicenseGate.Require("export_data")) return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor to report to, so the command returns
            // silently.
            if (doc == null) return;
            var ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n[RS_EXPORT] Формирование Excel...");

                var masters = SignScheduleJsonSyncService.LoadCalculatedMastersForExport(doc);
                // The resolver is built before the loop so the drawing's axes are read once, not
                // once per sign.
                var roadName = BuildRoadNameResolver(doc);
                var rows = new List<SignRowDto>();
                foreach (var master in masters)
                {
                    rows.AddRange(SignRowBuilder.BuildRowsWithRoad(master, roadName));
                }
                // Composite rows are appended after the ordinary rows, so they take part in both
                // block grouping and totals.
                rows.AddRange(CompositeBlockPlacementService.LoadCompositeRowsForExport(doc));

                // 2) blocks
                var blockPreparer = new BlockPreparer();
                var blocks = blockPreparer.BuildBlocks(rows);

                // 3) prepare
                var prepared = new List<PreparedBlock>();
                foreach (var b in blocks)
                    prepared.Add(blockPreparer.PrepareForExcel(b));

                // 4) totals
                var totals = TotalsCalculator.ComputeTotals(rows);

                // 5) excel
                var baseDir = Path.GetDirectoryName(typeof(ExportCommands).Assembly.Location);
                // The template must sit in a Templates folder next to the plugin DLL; if it is
                // missing, the FileNotFoundException is caught below and its message is shown.
                var templatePath = Path.Combine(baseDir, "Templates", "Vedomost_Znakov.xlsx");
                if (!File.Exists(templatePath))
                    throw new FileNotFoundException("Не найден шаблон ведомости: " + templatePath, templatePath);

                // For a drawing that was never saved the name has no usable folder, so the dialog
                // opens on the desktop instead.
                var docDir = Path.GetDirectoryName(doc.Name);
                var folder = (!string.IsNullOrEmpty(docDir) && Directory.Exists(docDir))
                    ? docDir
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                const string defaultFileName = "Vedomost_Znakov_Export.xlsx";

                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title = "Сохранить ведомость дорожных знаков";
                    sfd.Filter = "Excel (*.xlsx)|*.xlsx";
                    sfd.InitialDirectory = folder;
                    sfd.FileName = defaultFileName;
                    sfd.OverwritePrompt = true;
                    sfd.AddExtension = true;
                    sfd.DefaultExt = "xlsx";

                    var dr = sfd.ShowDialog();
                    // Cancelling or leaving the name blank returns before any workbook is written.
                    if (dr != DialogResult.OK || string.IsNullOrWhiteSpace(sfd.FileName))
                    {
                        ed.WriteMessage("\n[RS_EXPORT] Отменено пользователем.");
                        return;
                    }

                    var excelOutPath = sfd.FileName;

                    // 6) fill Excel
                    var exporter = new VedomostExcelExporter();
                    exporter.Export(templatePath, excelOutPath, prepared, totals);

                    ed.WriteMessage($"\n[RS_EXPORT] Готово: {excelOutPath}");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[RS_EXPORT] ОШИБКА:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Формирует зависящую от контекста Excel-колонку “Дорога” из связанной осевой линии знака.
        /// </summary>
        private static Func<SignData, string> BuildRoadNameResolver(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Both indexes ignore case, and a later axis with the same uid or handle replaces the
            // earlier one.
            var byUid = new Dictionary<string, AxisRoadInfo>(StringComparer.OrdinalIgnoreCase);
            var byHandle = new Dictionary<string, AxisRoadInfo>(StringComparer.OrdinalIgnoreCase);
            // If several main axes carry a name, the last one read wins.
            string mainRoadName = "";
            if (doc == null)
                return _ => "";

            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var axis in AxisStorage.CollectAxisInfos(doc.Database, tr))
                {
                    if (axis == null)
                        continue;

                    var info = new AxisRoadInfo
                    {
                        Uid = AxisStorage.NormalizeAxisUid(axis.Uid),
                        Handle = axis.HandleString ?? "",
                        Kind = axis.Kind ?? "",
                        RoadName = (axis.RoadName ?? "").Trim(),
                        ParentUid = AxisStorage.NormalizeAxisUid(axis.ParentUid),
                    };

                    if (!string.IsNullOrWhiteSpace(info.Uid))
                        byUid[info.Uid] = info;
                    if (!string.IsNullOrWhiteSpace(info.Handle))
                        byHandle[info.Handle] = info;
                    if (axis.IsMain && !string.IsNullOrWhiteSpace(info.RoadName))
                        mainRoadName = info.RoadName;
                }

                // Axis data is copied into AxisRoadInfo objects before the transaction ends, so
                // the returned resolver does not touch the database.
                tr.Commit();
            }

            var resolvedByUid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every uid is resolved and cached up front, each start using its own visiting set for
            // cycle detection.
            foreach (var info in byUid)
                ResolveAxisRoadName(info.Value, byUid, resolvedByUid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

            // Lookup order: normalized axis uid, then axis handle, then the kind "MAIN" mapping to
            // the main road name, else empty.
            return data =>
            {
                if (data == null)
                    return "";

                var axisUid = AxisStorage.NormalizeAxisUid(data.AxisUid);
                // A uid hit returns its cached name even when it is empty, without falling through
                // to the handle or kind checks.
                if (!string.IsNullOrWhiteSpace(axisUid) && resolvedByUid.TryGetValue(axisUid, out var byAxisUid))
                    return byAxisUid ?? "";

                var handle = (data.AxisHandle ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(handle) && byHandle.TryGetValue(handle, out var byAxisHandle))
                    return ResolveAxisRoadName(byAxisHandle, byUid, resolvedByUid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

                var kind = (data.AxisKind ?? "").Trim();
                if (string.Equals(kind, "MAIN", StringComparison.OrdinalIgnoreCase))
                    return mainRoadName;

                return "";
            };
        }

        /// <summary>
        /// Resolves and caches an axis road name: a cached uid wins; otherwise the axis's own
        /// trimmed name is used, and only a blank SECONDARY axis takes its parent's result.
        /// Example: secondary B with a blank name whose parent A is named "M-1" resolves to "M-1",
        /// stored under B's uid.
        /// </summary>
        private static string ResolveAxisRoadName(
            AxisRoadInfo info,
            Dictionary<string, AxisRoadInfo> byUid,
            Dictionary<string, string> resolvedByUid,
            HashSet<string> visiting)
        {
            if (info == null)
                return "";

            var uid = AxisStorage.NormalizeAxisUid(info.Uid);
            if (!string.IsNullOrWhiteSpace(uid) && resolvedByUid.TryGetValue(uid, out var cached))
                return cached ?? "";

            var roadName = (info.RoadName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(roadName))
            {
                var kind = (info.Kind ?? "").Trim();
                if (string.Equals(kind, "SECONDARY", StringComparison.OrdinalIgnoreCase))
                {
                    var parentUid = AxisStorage.NormalizeAxisUid(info.ParentUid);
                    // The parent uid is added to visiting before lookup, so a loop such as A to B
                    // to A stops when B would be entered twice and yields an empty name.
                    if (!string.IsNullOrWhiteSpace(parentUid) && visiting.Add(parentUid) && byUid.TryGetValue(parentUid, out var parent))
                        roadName = ResolveAxisRoadName(parent, byUid, resolvedByUid, visiting);
                }
            }

            // Axes without a uid are never cached and are resolved again on each call.
            if (!string.IsNullOrWhiteSpace(uid))
                resolvedByUid[uid] = roadName ?? "";
            return roadName ?? "";
        }

        /// <summary>
        /// Snapshot of one axis's linkage fields, read once per export.
        /// </summary>
        private sealed class AxisRoadInfo
        {
            public string Uid;
            public string Handle;
            public string Kind;
            public string RoadName;
            public string ParentUid;
        }
    }
}
