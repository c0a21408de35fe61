/*
 * Registers the stationing commands. Each one checks the license first, then works in a
 * transaction on the active drawing. PK_AXIS_SET marks one polyline as the axis with a start
 * direction, records it as the current axis, points every measured record at it and recalculates
 * all of them; PK_AXIS_RESET clears that state and zeroes the callouts. PK_ONE and PK_RANGE link a
 * measured entity to a callout block against the current axis and recalculate that one record.
 * PK_AXIS_RELINK_AFTER_SPLIT picks the longest marked axis and reattaches records whose axis is
 * gone.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Cad;
using PicketPlugin;

namespace StationingPlugin
{
    public partial class Commands
    {
        [CommandMethod("PK_AXIS_SET")]
        public void PK_AXIS_SET()
        {
            if (!LicenseGuard.ValidateLicense()) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // A separate first transaction settles the old state before any prompt. A refusal, or
            // a cleared stale record, is committed even if the user cancels later.
            using (var preTr = db.TransactionManager.StartTransaction())
            {
                if (DocStateStorage.TryGetCurrentAxis(db, preTr, out var oldAxisId) && !oldAxisId.IsNull)
                {
                    bool existing = false;
                    try
                    {
                        // The recorded axis counts as live only if it opens as an unerased
                        // polyline still marked as an axis. Any failure to open it is treated as
                        // not live.
                        if (preTr.GetObject(oldAxisId, OpenMode.ForRead, false) is Polyline oldPl &&
                            !oldPl.IsErased && AxisStorage.IsAxis(oldAxisId, preTr))
                            existing = true;
                    }
                    catch { existing = false; }

                    if (existing)
                    {
                        ed.WriteMessage("\nСначала сбросьте предыдущую ось командой PK_AXIS_RESET.");
                        preTr.Commit();
                        return;
                    }

                    // The recorded axis is gone or unmarked, so its PK_DOCSTATE record is erased
                    // before a new current axis is written.
                    var dictPre = (DBDictionary)preTr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                    if (dictPre.Contains("PK_DOCSTATE"))
                    {
                        var staleState = dictPre.GetAt("PK_DOCSTATE");
                        var xrec = (Xrecord)preTr.GetObject(staleState, OpenMode.ForWrite);
                        xrec.Erase(true);
                    }
                }
                preTr.Commit();
            }

            var peo = new PromptEntityOptions("\nВыбери ось (2D полилиния): ");
            peo.SetRejectMessage("\nОшибка: выбери 2D полилинию.");
            // Exact match: only Polyline itself is accepted, not derived classes.
            peo.AddAllowedClass(typeof(Polyline), true);

            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            var ppr = ed.GetPoint("\nУкажи начало оси (щелкни ближе к нужному концу): ");
            if (ppr.Status != PromptStatus.OK) return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                if (pl == null)
                {
                    ed.WriteMessage("\nОшибка: выбери 2D полилинию.");
                    // Returning without Commit discards the transaction; nothing has been written
                    // at this point.
                    return;
                }

                var picked = ppr.Value;
                Point3d p0 = pl.GetPoint3dAt(0);
                Point3d p1 = pl.GetPoint3dAt(pl.NumberOfVertices - 1);

                // The end nearer the picked point becomes the chainage start, and a tie goes to
                // the first vertex. Example: with ends at (0,0) and (100,0) and a pick at (30,5),
                // the distances are about 30.4 and 70.2, so dir is 1.
                bool startIsFirstVertex = picked.DistanceTo(p0) <= picked.DistanceTo(p1);
                int dir = startIsFirstVertex ? 1 : -1;

                AxisStorage.MarkAxis(per.ObjectId, dir, tr);

                DocStateStorage.SetCurrentAxis(per.ObjectId, tr);

                // Every measured record is repointed to the new axis before RecalcAll runs, so the
                // recalculation sees this axis on all of them.
                foreach (ObjectId eId in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
                {
                    if (MeasuredStorage.TryReadMeasured(eId, tr, out var m))
                    {
                        m.AxisId = per.ObjectId;
                        MeasuredStorage.WriteMeasured(m, tr);
                    }
                }

                int recalcCount = RecalcService.RecalcAll(db, tr);

                tr.Commit();

                string startName = (dir == 1) ? "START" : "END";
                ed.WriteMessage($"\nОсь установлена. Начало пикетажа = {startName} выбранной полилинии. Пересчитано {recalcCount}.");
            }
        }

        [CommandMethod("PK_AXIS_RESET")]
        public void PK_AXIS_RESET()
        {
            if (!LicenseGuard.ValidateLicense()) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The dictionary is opened for write unconditionally. When no state record exists,
                // the loop below still runs.
                var dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                if (dict.Contains("PK_DOCSTATE"))
                {
                    var idState = dict.GetAt("PK_DOCSTATE");
                    var xrec = (Xrecord)tr.GetObject(idState, OpenMode.ForWrite);
                    xrec.Erase(true);
                }

                foreach (ObjectId id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
                {
                    if (MeasuredStorage.TryReadMeasured(id, tr, out var m))
                    {
                        // Each record loses its axis link but keeps its entity and callout, so
                        // PK_AXIS_SET or PK_AXIS_RELINK_AFTER_SPLIT can link it again.
                        m.AxisId = ObjectId.Null;
                        MeasuredStorage.WriteMeasured(m, tr);

                        // The return value is not checked. A null block just skips the callout
                        // update, and the zeroing result is discarded.
                        MeasuredStorage.TryOpenCalloutBlock(m, tr, OpenMode.ForRead, out var br);
                        if (br != null)
                        {
                            SignDataPicketWriter.TryZeroPicketAndClearAutoPreserveAxis(br, tr, out var _);
                        }
                    }
                }

                tr.Commit();
            }

            ed.WriteMessage("\nОсь сброшена. Пикетаж объектов обнулён.");
        }

        [CommandMethod("PK_ONE")]
        public void PK_ONE()
        {
            if (!LicenseGuard.ValidateLicense()) return;
            RunLinkOneOrRange(StationingMode.One);
        }

        [CommandMethod("PK_RANGE")]
        public void PK_RANGE()
        {
            if (!LicenseGuard.ValidateLicense()) return;
            RunLinkOneOrRange(StationingMode.Range);
        }

        private void RunLinkOneOrRange(StationingMode mode)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            var peo = new PromptEntityOptions("\nВыбери объект измерения (полилиния/отрезок) или сам блок знака: ");
            peo.SetRejectMessage("\nНужна полилиния, отрезок или блок знака.");
            // Passing false accepts derived classes as well.
            peo.AddAllowedClass(typeof(Polyline), false);
            peo.AddAllowedClass(typeof(Line), false);
            peo.AddAllowedClass(typeof(BlockReference), false);

            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Both checks return before anything is written, so leaving without Commit loses
                // nothing.
                if (!DocStateStorage.TryGetCurrentAxis(db, tr, out var axisId) || axisId.IsNull)
                {
                    ed.WriteMessage("\nТекущая ось не задана. Выполни PK_AXIS_SET.");
                    return;
                }
                if (!AxisStorage.IsAxis(axisId, tr))
                {
                    ed.WriteMessage("\nТекущая ось не найдена/не помечена. Выполни PK_AXIS_SET заново.");
                    return;
                }

                ObjectId entityId = ObjectId.Null;
                ObjectId calloutBlockId = ObjectId.Null;

                if (tr.GetObject(per.ObjectId, OpenMode.ForRead) is BlockReference selectedBr)
                {
                    // A picked block is resolved back to its entity through the existing measured
                    // records, and this is done only in single mode.
                    if (mode != StationingMode.One)
                    {
                        ed.WriteMessage("\nВыбор блока знака автоматически поддержан только для PK_ONE.");
                        return;
                    }

                    calloutBlockId = selectedBr.ObjectId;
                    entityId = FindLinkedCalloutEntityId(db, tr, selectedBr.ObjectId);

                    if (entityId.IsNull)
                    {
                        ed.WriteMessage("\nНе найдена выноска-полилиния для выбранного знака.");
                        return;
                    }
                }
                else
                {
                    entityId = per.ObjectId;

                    // For a measured entity, the callout block is asked for in a second prompt
                    // while the transaction stays open.
                    var peb = new PromptEntityOptions("\nВыбери блок-выноску (атрибут PK): ");
                    peb.SetRejectMessage("\nНужен блок (INSERT).");
                    peb.AddAllowedClass(typeof(BlockReference), false);

                    var per2 = ed.GetEntity(peb);
                    if (per2.Status != PromptStatus.OK) return;

                    calloutBlockId = per2.ObjectId;
                }

                // The link always uses the current axis, a step of 1.0 and the attribute tag PK.
                var m = new MeasuredRef
                {
                    EntityId = entityId,
                    AxisId = axisId,
                    Mode = mode,
                    StepMeters = 1.0,
                    CalloutBlockId = calloutBlockId,
                    AttrTag = "PK",
                };
                // The record is written before recalculation but kept only if RecalcOne succeeds,
                // since a failure returns before Commit.
                MeasuredStorage.WriteMeasured(m, tr);

                bool ok;
                string err;
                try { ok = RecalcService.RecalcOne(m, tr, out err); }
                catch (global::Autodesk.AutoCAD.Runtime.Exception ex) { ok = false; err = ex.Message; }

                if (!ok)
                {
                    ed.WriteMessage("\n" + err);
                    return;
                }

                tr.Commit();
            }

            ed.WriteMessage("\nОк. Записано в атрибут PK.");
        }

        /// <summary>
        /// The measured entity whose PK_MEASURED record names the callout block, else ObjectId.Null.
        /// </summary>
        private static ObjectId FindLinkedCalloutEntityId(Database db, Transaction tr, ObjectId blockId)
        {
            // Scans every measured record; when several name the same block, the first one found
            // is returned.
            foreach (ObjectId id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                if (MeasuredStorage.TryReadMeasured(id, tr, out var m) && m.CalloutBlockId == blockId)
                    return id;
            }
            return ObjectId.Null;
        }

        [CommandMethod("PK_AXIS_RELINK_AFTER_SPLIT")]
        public void PK_AXIS_RELINK_AFTER_SPLIT()
        {
            if (!LicenseGuard.ValidateLicense()) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var axes = AxisStorage.CollectAllAxes(db, tr);
                if (axes.Count < 1)
                {
                    ed.WriteMessage("\nОси не найдены.");
                    return;
                }

                // maxLen starts below zero, so even a zero-length axis can be chosen. The strict >
                // keeps the first of equally long axes. Example: axes of 120 and 80 units give the
                // 120 one.
                ObjectId longestAxisId = ObjectId.Null;
                double maxLen = -1.0;

                foreach (var axId in axes)
                {
                    Polyline pl = null;
                    try
                    {
                        // Null, invalid or erased ids and failed opens are skipped rather than
                        // aborting the command.
                        if (!axId.IsNull && axId.IsValid && !axId.IsErased)
                            pl = tr.GetObject(axId, OpenMode.ForRead, false) as Polyline;
                    }
                    catch (global::Autodesk.AutoCAD.Runtime.Exception)
                    {
                        pl = null;
                    }

                    if (pl == null) continue;

                    double len = pl.Length;
                    if (len > maxLen)
                    {
                        maxLen = len;
                        longestAxisId = axId;
                    }
                }

                if (longestAxisId.IsNull)
                {
                    ed.WriteMessage("\nНе удалось выбрать большую ось.");
                    return;
                }

                int relinkedCount = 0;
                foreach (var eId in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
                {
                    if (MeasuredStorage.TryReadMeasured(eId, tr, out var m))
                    {
                        // Only records whose axis link is dead are changed; records still pointing
                        // at a live axis keep it.
                        bool needsRelink = m.AxisId.IsNull || !m.AxisId.IsValid || m.AxisId.IsErased;
                        if (needsRelink)
                        {
                            m.AxisId = longestAxisId;
                            MeasuredStorage.WriteMeasured(m, tr);
                            relinkedCount++;
                        }
                    }
                }

                // The longest axis becomes current even when no record was relinked, and RecalcAll
                // is called whatever relinkedCount is.
                DocStateStorage.SetCurrentAxis(longestAxisId, tr);

                int recalcCount = RecalcService.RecalcAll(db, tr);

                tr.Commit();
                ed.WriteMessage($"\nRelink: перепривязано {relinkedCount}. Пересчитано {recalcCount}.");
            }
        }
    }
}
