/*
 * Places and manages road axes on picked 2D polylines, with each of the four ribbon commands first
 * passing the "picket_axis" license check and then calling SetAxis or ManageAxis. SetAxis collects
 * every answer before it writes anything: the polyline, the end to start from, the road name,
 * category and traffic, and the parent axis. Only then does it lock the document and open one
 * write transaction, where it marks the axis, reads it back and recalculates the affected axes
 * before committing. ManageAxis either makes a marked polyline the current axis and recalculates
 * everything, or detaches each measured sign linked to it, clears the stored current axis if it
 * was this one, and unmarks it. A cancelled prompt returns before any write.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AutocadPlugin.Services.Cad;
using AutocadPlugin.Services.Licensing;
using AutocadPlugin.Support;
using PicketPlugin;
using StationingPlugin;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutocadPlugin.Commands
{
    /// <summary>The ribbon's axis panel: the main, independent and dependent axes, and choosing or removing one.</summary>
    public class AxisCommands
    {
        /// <summary>
        /// Road category keywords, shown in this order. The history category, or "2" when none is
        /// stored, must normalize to the same value as one of these entries, or the First call in
        /// SetAxis throws.
        /// </summary>
        private static readonly string[] Categories = { "I", "1R", "II", "III", "IV", "V" };

        /// <summary>
        /// The three set commands differ only in the kind constant they pass to SetAxis.
        /// </summary>
        [CommandMethod("RS_AXIS_MAIN")]
        public void AxisMain()
        {
            if (!LicenseGate.Require("picket_axis"))
                return;

            SetAxis(AxisStorage.KindMain);
        }

        [CommandMethod("RS_AXIS_ADDITIONAL")]
        public void AxisAdditional()
        {
            if (!LicenseGate.Require("picket_axis"))
                return;

            SetAxis(AxisStorage.KindAdditional);
        }

        [CommandMethod("RS_AXIS_SECONDARY")]
        public void AxisSecondary()
        {
            if (!LicenseGate.Require("picket_axis"))
                return;

            SetAxis(AxisStorage.KindSecondary);
        }

        [CommandMethod("RS_AXIS_MANAGE")]
        public void AxisManage()
        {
            if (!LicenseGate.Require("picket_axis"))
                return;

            ManageAxis();
        }

        /// <summary>
        /// Marks a picked 2D polyline as an axis of <paramref name="kind"/>: stationed from the end picked,
        /// with its road name, road category and traffic; a dependent axis hangs on a parent axis (the main one by
        /// default). The axes it touches are recalculated.
        /// </summary>
        public static void SetAxis(string kind)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to prompt in, so nothing happens.
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var peo = new PromptEntityOptions("\nВыбери ось (2D полилиния): ");
            peo.SetRejectMessage("\nОшибка: выбери 2D полилинию.");
            // Passing true means an exact class match, so only Polyline itself is accepted and
            // classes derived from it are not.
            peo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult picked = ed.GetEntity(peo);
            if (picked.Status != PromptStatus.OK) return;

            // This point only decides which end is the start, so it need not lie on the polyline.
            PromptPointResult startPick = ed.GetPoint("\nУкажи начало оси (щелкни ближе к нужному концу): ");
            if (startPick.Status != PromptStatus.OK) return;

            Point3d first, last;
            string historyCategory;
            // This transaction only reads and is never committed; disposing it aborts it, and
            // nothing is lost.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(picked.ObjectId, OpenMode.ForRead);
                first = pl.GetPoint3dAt(0);
                last = pl.GetPoint3dAt(pl.NumberOfVertices - 1);
                if (!AxisStorage.TryReadAxisHistoryRoadCategory(picked.ObjectId, tr, out historyCategory)) historyCategory = "2";
            }
            // GetPoint returns UCS coordinates, while the vertices are in WCS, so the pick is
            // transformed before the distances are compared.
            Point3d pickedStart = startPick.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Example: the first vertex is at (0,0), the last at (100,0) and the pick at (10,5).
            // The distances are about 11.2 and 90.1, so dirSign is 1 and stationing runs from
            // vertex 0. A tie also picks vertex 0.
            int dirSign = pickedStart.DistanceTo(first) <= pickedStart.DistanceTo(last) ? 1 : -1;
            Point3d start = dirSign == 1 ? first : last;
            Point3d end = dirSign == 1 ? last : first;

            string roadName = "";
            // A dependent axis is not asked for a road name and keeps "".
            if (kind != AxisStorage.KindSecondary)
            {
                PromptResult road = ed.GetString(new PromptStringOptions("\nНазвание дороги: ") { AllowSpaces = true });
                if (road.Status != PromptStatus.OK) return;
                roadName = road.StringResult.Trim();
            }

            var categoryOptions = new PromptKeywordOptions("\nКатегория дороги");
            foreach (string category in Categories) categoryOptions.Keywords.Add(category);
            categoryOptions.Keywords.Default = Categories.First(c => AxisStorage.NormalizeRoadCategory(c) == AxisStorage.NormalizeRoadCategory(historyCategory));
            // AllowNone lets Enter accept the default. That status, None, is mapped to the default
            // keyword two lines below.
            categoryOptions.AllowNone = true;
            PromptResult categoryPick = ed.GetKeywords(categoryOptions);
            if (categoryPick.Status != PromptStatus.OK && categoryPick.Status != PromptStatus.None) return;
            string roadCategory = AxisStorage.NormalizeRoadCategory(categoryPick.Status == PromptStatus.OK ? categoryPick.StringResult : categoryOptions.Keywords.Default);

            var trafficOptions = new PromptKeywordOptions("\nДвижение");
            trafficOptions.Keywords.Add("TwoWay", "Двустороннее", "Двустороннее");
            trafficOptions.Keywords.Add("OneWay", "Одностороннее", "Одностороннее");
            trafficOptions.Keywords.Default = "TwoWay";
            trafficOptions.AllowNone = true;
            PromptResult trafficPick = ed.GetKeywords(trafficOptions);
            if (trafficPick.Status != PromptStatus.OK && trafficPick.Status != PromptStatus.None) return;
            // On Enter, StringResult is not "OneWay", so the traffic falls back to two-way.
            string trafficMode = trafficPick.StringResult == "OneWay" ? AxisStorage.TrafficOneWay : AxisStorage.TrafficTwoWay;
            string trafficDirection = "";
            if (trafficMode == AxisStorage.TrafficOneWay)
            {
                trafficDirection = FlowDirectionPrompt.PromptDirection(ed, start, end);
                // A null direction means the prompt was cancelled.
                if (trafficDirection == null) return;
            }

            ObjectId parentId = ObjectId.Null;
            if (kind == AxisStorage.KindSecondary)
            {
                // Enter leaves parentId null, and it is resolved to the main axis inside the
                // transaction. Any other status that is not OK cancels the command.
                var parentOptions = new PromptEntityOptions("\nВыбери родительскую ось <главная>: ") { AllowNone = true };
                parentOptions.SetRejectMessage("\nОшибка: выбери 2D полилинию.");
                parentOptions.AddAllowedClass(typeof(Polyline), true);
                PromptEntityResult parentPick = ed.GetEntity(parentOptions);
                if (parentPick.Status == PromptStatus.OK) parentId = parentPick.ObjectId;
                else if (parentPick.Status != PromptStatus.None) return;
            }

            // Every write happens in this one transaction, so a return before Commit, such as the
            // missing-parent case, leaves the drawing unchanged.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The picked polyline is excluded, so when an axis is marked again its own name or
                // letter does not count as taken.
                var others = AxisStorage.CollectAxisInfos(db, tr).Where(a => a.AxisId != picked.ObjectId).ToList();
                string name = "", letter = "", parentUid = "";
                if (kind == AxisStorage.KindSecondary)
                {
                    // If there is no main axis, parentId stays null and the check below reports
                    // that the parent was not found.
                    if (parentId.IsNull) AxisStorage.TryGetMainAxis(db, tr, out parentId);
                    AxisStorage.AxisInfo parent;
                    // Only a main or independent axis other than the picked one can be the parent.
                    if (parentId.IsNull || parentId == picked.ObjectId || !AxisStorage.TryReadAxisInfo(parentId, tr, out parent)
                        || !(parent.IsMain || parent.IsAdditional))
                    {
                        ed.WriteMessage("\n[RS] Родительская ось не найдена.");
                        return;
                    }
                    parentUid = parent.Uid;
                    // The name is made unique from "1" against every dependent axis in the
                    // drawing, not only those of this parent.
                    name = AxisStorage.MakeUniqueSecondaryName("1", others.Where(a => a.IsSecondary).Select(a => a.Name));
                }
                else if (kind == AxisStorage.KindAdditional)
                {
                    letter = AxisStorage.GetNextAdditionalLetter(others.Where(a => a.IsAdditional).Select(a => a.Letter));
                    name = letter;
                }

                // The info is read back after marking, so its Uid and DisplayName come from what
                // MarkAxis stored.
                AxisStorage.MarkAxis(picked.ObjectId, dirSign, kind, name, roadCategory, tr, "", letter, roadName, parentUid, trafficMode, trafficDirection);
                AxisStorage.AxisInfo info;
                AxisStorage.TryReadAxisInfo(picked.ObjectId, tr, out info);
                int recalculated;
                // A main axis becomes the current axis, NormalizeMainAxes runs with it already
                // marked, and all measured objects are recalculated. Any other kind recalculates
                // only its family, keyed by the parent's Uid for a dependent axis or by its own
                // Uid for an independent one.
                if (kind == AxisStorage.KindMain)
                {
                    DocStateStorage.SetCurrentAxis(picked.ObjectId, tr);
                    AxisStorage.NormalizeMainAxes(db, tr);
                    recalculated = RecalcService.RecalcAll(db, tr);
                }
                else
                {
                    recalculated = RecalcService.RecalcAxisFamily(db, tr, kind == AxisStorage.KindSecondary ? parentUid : info.Uid);
                }
                // The message below is written after the commit and uses the info and count
                // gathered inside the transaction.
                tr.Commit();

                ed.WriteMessage("\n[RS] Ось задана: " + info.DisplayName + ", категория " + roadCategory +
                    (string.IsNullOrEmpty(roadName) ? "" : ", дорога " + roadName) +
                    (trafficMode == AxisStorage.TrafficOneWay ? ", одностороннее движение" : ", двустороннее движение") +
                    ". Пересчитано " + recalculated + ".");
            }
        }

        /// <summary>
        /// A picked axis becomes the current axis, or loses its axis marking: then the signs stationed on it lose
        /// their binding and picket, as when an axis is erased, and their traffic markers go.
        /// </summary>
        public static void ManageAxis()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var peo = new PromptEntityOptions("\nВыбери ось: ");
            peo.SetRejectMessage("\nОшибка: выбери 2D полилинию.");
            peo.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult picked = ed.GetEntity(peo);
            if (picked.Status != PromptStatus.OK) return;

            var options = new PromptKeywordOptions("\nДействие");
            options.Keywords.Add("Current", "Текущая", "Текущая");
            options.Keywords.Add("Remove", "Удалить", "Удалить");
            options.Keywords.Default = "Current";
            PromptResult action = ed.GetKeywords(options);
            if (action.Status != PromptStatus.OK) return;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                AxisStorage.AxisInfo info;
                // A polyline that carries no axis marking returns without a commit, so neither
                // action runs.
                if (!AxisStorage.TryReadAxisInfo(picked.ObjectId, tr, out info))
                {
                    ed.WriteMessage("\n[RS] Выбранная полилиния не является осью.");
                    return;
                }

                if (action.StringResult == "Current")
                {
                    // Switching the current axis recalculates every measured object before the
                    // commit.
                    DocStateStorage.SetCurrentAxis(picked.ObjectId, tr);
                    int recalculated = RecalcService.RecalcAll(db, tr);
                    tr.Commit();
                    ed.WriteMessage("\n[RS] Текущая ось: " + info.DisplayName + ". Пересчитано " + recalculated + ".");
                    return;
                }

                // The count includes only signs whose callout binding and picket were reset; every
                // measured object on this axis is unlinked even when that reset fails.
                int unbound = 0;
                foreach (ObjectId leaderId in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
                {
                    MeasuredRef measured;
                    if (!MeasuredStorage.TryReadMeasured(leaderId, tr, out measured) || measured.AxisId != picked.ObjectId) continue;
                    // The traffic marker is cleared while the measured record still points at this
                    // axis, and the record is then rewritten with a null axis.
                    SignTrafficMarkerService.ClearMarkerById(tr, leaderId);
                    measured.AxisId = ObjectId.Null;
                    MeasuredStorage.WriteMeasured(measured, tr);
                    BlockReference callout;
                    string error;
                    // The callout block is opened for read and handed to TrySetAxisBindingAndZero,
                    // with empty strings for all four binding values.
                    if (MeasuredStorage.TryOpenCalloutBlock(measured, tr, OpenMode.ForRead, out callout)
                        && SignDataPicketWriter.TrySetAxisBindingAndZero(callout, tr, "", "", "", "", out error))
                        unbound++;
                }

                ObjectId currentId;
                // The stored current axis is cleared only when it is this axis, so a different
                // current axis is kept.
                if (DocStateStorage.TryGetCurrentAxis(db, tr, out currentId) && currentId == picked.ObjectId) DocStateStorage.Clear(db, tr);
                // The axis marking is removed last, after every sign has been detached from it.
                AxisStorage.UnmarkAxis(picked.ObjectId, tr);
                tr.Commit();
                ed.WriteMessage("\n[RS] Ось снята: " + info.DisplayName + ". Отвязано знаков: " + unbound + ".");
            }
        }
    }
}
