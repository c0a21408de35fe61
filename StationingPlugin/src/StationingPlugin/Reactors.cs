/*
 * Watches the active drawing through database and command events and keeps measured objects (signs
 * bound to axes) in step with their axes. Each command runs the same cycle. CommandWillStart
 * records the normalized command name and sets flags that decide which edits get tracked.
 * ObjectModified, ObjectErased and ObjectAppended then fill the shared id sets. CommandEnded,
 * CommandCancelled or CommandFailed consume those sets and reset them. At command end the tracked
 * ids are sorted into axes and measured objects, orphaned objects are rebound, and dependents are
 * recalculated inside one transaction. When JOIN or PEDIT has merged axes, one surviving axis
 * identity is chosen and written onto the new polyline. Services in a separately loaded assembly
 * are reached by reflection, and each such call absorbs its own failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using PicketPlugin;

namespace StationingPlugin
{
    public static partial class Reactors
    {
        /// <summary>
        /// Ids reported by ObjectModified during a command. At command end it is copied to a local
        /// list, emptied, and then refilled with the measured objects that need recalculation, so
        /// its meaning changes halfway through DocOnCommandEnded.
        /// </summary>
        static readonly HashSet<ObjectId> Modified = new HashSet<ObjectId>();
        /// <summary>
        /// Ids appended to the database while identity normalization is scheduled (COPY, PASTECLIP,
        /// PASTEORIG). They are handed to the normalization service when the command ends.
        /// </summary>
        static readonly HashSet<ObjectId> Copied = new HashSet<ObjectId>();
        /// <summary>
        /// First point, last point and length of each axis erased during JOIN or PEDIT, captured as
        /// it is erased. After the command these snapshots are matched against the surviving
        /// polyline.
        /// </summary>
        static readonly List<AxisEndpoints> JoinedAxisLineage = new List<AxisEndpoints>();
        /// <summary>
        /// Normalized uids of every axis reset because an axis was erased. Compared without regard
        /// to case. At command end they drive removal of that axis's traffic markers.
        /// </summary>
        static readonly HashSet<string> ResetAxisUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static Document _doc;
        static Database _database;
        static bool _attached;
        /// <summary>
        /// Set while DocOnCommandEnded processes a command. All event handlers that check it ignore
        /// the edits that processing makes itself.
        /// </summary>
        static bool _executing;
        /// <summary>
        /// While set, ObjectModified and ObjectErased record nothing, and CommandEnded takes its
        /// short copy branch instead of recalculating.
        /// </summary>
        static bool _copyPending;
        static bool _undoPending;
        /// <summary>
        /// Set when a main axis is among the modified objects, which makes the end-of-command pass
        /// rebind orphaned measured objects to the current axis.
        /// </summary>
        static bool _recalcScheduled;
        static bool _cancelPending;
        /// <summary>
        /// Gates DatabaseOnObjectAppended, so Copied only grows during the commands that create new
        /// objects.
        /// </summary>
        static bool _normalizeScheduled;
        /// <summary>
        /// Marks that a JOIN or PEDIT is running, so the erase handler records lineage instead of
        /// resetting dependents.
        /// </summary>
        static bool _polylineEditPending;
        /// <summary>
        /// Normalized name of the running command, read by the erase handler to confirm it is still
        /// inside a polyline edit.
        /// </summary>
        static string _currentCommand = "";

        /// <summary>
        /// Geometry snapshot of an axis taken when it is erased. The polyline is opened as erased
        /// to read it, and the snapshot is later scored against the joined polyline.
        /// </summary>
        sealed class AxisEndpoints
        {
            public AxisStorage.AxisInfo Axis;
            public Point2d StartPoint;
            public Point2d EndPoint;
            public double Length;
        }

        /// <summary>
        /// One possible identity for a joined axis. IsMainSource is true only for the info already
        /// stored on the joined polyline, and that entry has no Endpoints. Entries built from
        /// erased axes carry their snapshot.
        /// </summary>
        sealed class AxisCandidate
        {
            public AxisStorage.AxisInfo Axis;
            public AxisEndpoints Endpoints;
            public bool IsMainSource;
        }

        /// <summary>
        /// Detaches first, so handlers are never subscribed twice and state from a previous
        /// document is dropped. With no active document or database it returns while _attached is
        /// still false.
        /// </summary>
        public static void AttachToCurrentDocument()
        {
            Detach();
            _doc = AcApp.DocumentManager.MdiActiveDocument;
            if (_doc == null) return;
            _database = _doc.Database;
            if (_database == null) return;
            _database.ObjectModified += DatabaseOnObjectModified;
            _database.ObjectErased += DatabaseOnObjectErased;
            _database.ObjectAppended += DatabaseOnObjectAppended;
            _doc.CommandWillStart += DocOnCommandWillStart;
            _doc.CommandEnded += DocOnCommandEnded;
            _doc.CommandCancelled += DocOnCommandCancelled;
            _doc.CommandFailed += DocOnCommandFailed;
            _attached = true;
        }

        /// <summary>
        /// Does nothing unless attached, so state is only reset for an attached session.
        /// Unsubscribe errors are swallowed so the reset below always runs.
        /// </summary>
        public static void Detach()
        {
            if (!_attached) return;
            try
            {
                if (_database != null) _database.ObjectModified -= DatabaseOnObjectModified;
                if (_database != null) _database.ObjectErased -= DatabaseOnObjectErased;
                if (_database != null) _database.ObjectAppended -= DatabaseOnObjectAppended;
                if (_doc != null) _doc.CommandWillStart -= DocOnCommandWillStart;
                if (_doc != null) _doc.CommandEnded -= DocOnCommandEnded;
                if (_doc != null) _doc.CommandCancelled -= DocOnCommandCancelled;
                if (_doc != null) _doc.CommandFailed -= DocOnCommandFailed;
            }
            catch
            {
            }
            Modified.Clear();
            Copied.Clear();
            JoinedAxisLineage.Clear();
            ResetAxisUids.Clear();
            _attached = false;
            _executing = false;
            _copyPending = false;
            _undoPending = false;
            _recalcScheduled = false;
            _cancelPending = false;
            _normalizeScheduled = false;
            _polylineEditPending = false;
            _currentCommand = "";
            _doc = null;
            _database = null;
        }

        static void DocOnCommandWillStart(object sender, CommandEventArgs e)
        {
            // Names are upper-cased and stripped of leading underscores and dots. For example
            // "_.join" becomes "JOIN", which matches the forms used by the Is*Command checks.
            var cmd = (e.GlobalCommandName ?? "").ToUpperInvariant();
            cmd = cmd.TrimStart('_', '.');
            _currentCommand = cmd;
            // Does not return, so JOIN or PEDIT still reaches the checks below. None of those
            // match it.
            if (IsPolylineEditCommand(cmd))
            {
                _polylineEditPending = true;
                // Lineage from an earlier command is discarded, so only axes erased by this
                // command are considered.
                JoinedAxisLineage.Clear();
            }

            // The sign scaling command runs with tracking suppressed, and its end takes the copy
            // branch, so its own edits trigger no recalculation.
            if (IsSignCoreCommand(cmd))
            {
                _copyPending = true;
                return;
            }
            // Undo-type commands also set _copyPending, which silences the modify and erase
            // handlers. Their end discards everything gathered.
            if (cmd == "U" || cmd == "UNDO" || cmd == "OOPS")
            {
                _undoPending = true;
                _copyPending = true;
                return;
            }
            if (cmd == "COPY" || cmd == "COPYCLIP" || cmd == "PASTECLIP" || cmd == "PASTEORIG" || cmd == "COPYBASE")
            {
                // Only these three commands create new objects in this drawing. COPYCLIP and
                // COPYBASE are suppressed but schedule no identity normalization. CUTCLIP is not
                // here: it erases what it cuts, and that erase is handled as any other.
                if (cmd == "COPY" || cmd == "PASTECLIP" || cmd == "PASTEORIG")
                {
                    _normalizeScheduled = true;
                    Copied.Clear();
                }
                _copyPending = true;
                return;
            }
        }

        static void DocOnCommandEnded(object sender, CommandEventArgs e)
        {
            // After an undo, the drawing already holds the earlier state, so all gathered ids and
            // flags are dropped without any recalculation.
            if (_undoPending)
            {
                Modified.Clear();
                _copyPending = false;
                _undoPending = false;
                _recalcScheduled = false;
                _normalizeScheduled = false;
                Copied.Clear();
                _polylineEditPending = false;
                JoinedAxisLineage.Clear();
                ResetAxisUids.Clear();
                _currentCommand = "";
                return;
            }

            // Copy-type commands and sign scaling end here. Normalization runs only for the
            // commands that scheduled it, while Copied still holds the appended ids.
            if (_copyPending)
            {
                if (_normalizeScheduled)
                {
                    ApplyAxisIdentityAfterCopy();
                }
                Modified.Clear();
                _copyPending = false;
                _recalcScheduled = false;
                _normalizeScheduled = false;
                Copied.Clear();
                _polylineEditPending = false;
                JoinedAxisLineage.Clear();
                ResetAxisUids.Clear();
                _currentCommand = "";
                return;
            }

            // The plugin's own axis commands end with their modifications discarded, so they
            // trigger no recalculation of dependents.
            if (IsCoreCommand(e.GlobalCommandName))
            {
                Modified.Clear();
                _recalcScheduled = false;
                _cancelPending = false;
                _polylineEditPending = false;
                JoinedAxisLineage.Clear();
                ResetAxisUids.Clear();
                _currentCommand = "";
                return;
            }

            // Guards against re-entry if a nested command ends while this pass is still running.
            if (_executing) return;

            try
            {
                if (_database == null || _doc == null) return;
                _executing = true;
                var cmd = (e.GlobalCommandName ?? "").ToUpperInvariant();
                // Runs before the transaction is opened. Its result is reported only on the early
                // paths that go through RefreshSignsAfterCommand.
                var signsProcessed = ProcessDeletedSignObjects();

                using (var tr = _database.TransactionManager.StartTransaction())
                {
                    var recalculated = 0;
                    var hasCurrentAxis = false;
                    // The stored current axis counts only if it opens as a non-erased polyline
                    // that is still marked as an axis. Any failure to open it counts as no current
                    // axis.
                    if (DocStateStorage.TryGetCurrentAxis(_database, tr, out ObjectId currentAxisId) && !currentAxisId.IsNull)
                    {
                        try
                        {
                            if (tr.GetObject(currentAxisId, OpenMode.ForRead, false) is Polyline currentAxis
                                && !currentAxis.IsErased
                                && AxisStorage.IsAxis(currentAxisId, tr))
                            {
                                hasCurrentAxis = true;
                            }
                        }
                        catch
                        {
                            hasCurrentAxis = false;
                        }
                    }

                    // Snapshot, then clear. The loop below reads the snapshot while
                    // CollectDependentMeasured and the sign check add measured objects into
                    // Modified.
                    var modified = Modified.ToList();
                    Modified.Clear();
                    // A JOIN or PEDIT merge can write a new current axis, so the check is
                    // repeated. Measured objects it rebinds are already in Modified and get
                    // recalculated below.
                    if (ReconcileKnownAxisLineage(_database, tr, cmd, modified))
                    {
                        hasCurrentAxis = TryFindCurrentAxis(_database, tr);
                        _recalcScheduled = false;
                    }

                    var signsTouched = false;
                    // Sorts each modified id. Measured block references mark signs as touched.
                    // Axes queue their dependent measured objects, and a main axis schedules a
                    // rebind. Other objects carrying measured data are queued directly. A failure
                    // on one id skips only that id.
                    foreach (var id in modified)
                    {
                        try
                        {
                            if (id.IsNull || !id.IsValid || id.IsErased)
                            {
                                continue;
                            }

                            var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (ent == null)
                            {
                                continue;
                            }

                            var br = ent as BlockReference;
                            if (br != null && IsMeasuredEntity(br, tr))
                            {
                                signsTouched = true;
                            }

                            // An axis's own geometry change reaches its dependents only through
                            // CollectDependentMeasured, which queues every measured object bound
                            // to an axis synced with it.
                            if (AxisStorage.IsAxis(id, tr))
                            {
                                AxisStorage.AxisInfo axisInfo;
                                if (AxisStorage.TryReadAxisInfo(id, tr, out axisInfo))
                                {
                                    CollectDependentMeasured(_database, tr, axisInfo);
                                    if (axisInfo.IsMain)
                                    {
                                        _recalcScheduled = true;
                                    }
                                }
                            }
                            else if (IsSignObject(ent, tr))
                            {
                                Modified.Add(id);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Read after the loop because the loop is what fills Modified with measured
                    // objects.
                    var hasMeasured = Modified.Count > 0;
                    var mainAxisChanged = _recalcScheduled;
                    // Nothing needs recalculating: commit and only refresh the sign-related
                    // services for the raw modified ids.
                    if (!hasMeasured && !mainAxisChanged)
                    {
                        tr.Commit();
                        RefreshSignsAfterCommand(cmd, modified.ToArray(), signsTouched, signsProcessed);
                        return;
                    }

                    // With no valid current axis, only the document's current-axis state is
                    // cleared (see ResetMeasuredObjectsForMissingAxis), and nothing is
                    // recalculated.
                    if (!hasCurrentAxis)
                    {
                        ResetMeasuredObjectsForMissingAxis(_database, tr);
                        tr.Commit();
                        RefreshTrafficMarkersAndCleanup(modified.Concat(Modified).Distinct().ToArray());
                        _doc.Editor.WriteMessage("\nPK: текущая ось потеряна, текущая привязка очищена.");
                        return;
                    }

                    // Measured objects whose axis id is null, invalid or erased are pointed at the
                    // current axis before recalculation.
                    if (mainAxisChanged)
                    {
                        RebindMeasuredToCurrentAxis(_database, tr);
                    }

                    // Reached when only a main axis changed. The rebind above is committed without
                    // recalculating anything.
                    if (!hasMeasured)
                    {
                        tr.Commit();
                        RefreshSignsAfterCommand(cmd, modified.ToArray(), signsTouched, signsProcessed);
                        return;
                    }

                    // Roots join the raw modified ids and the measured ids, with duplicates
                    // removed. They are what the label, composite and traffic marker services
                    // refresh.
                    var roots = modified.Concat(Modified).Distinct().ToArray();
                    foreach (var id in Modified)
                    {
                        MeasuredRef state;
                        if (!MeasuredStorage.TryReadMeasured(id, tr, out state))
                        {
                            continue;
                        }

                        // An object still pointing at a dead axis triggers a full rebind, then its
                        // state is re-read. It is skipped if it is still unbound, for example when
                        // no current axis is marked.
                        if (state.AxisId.IsNull || !state.AxisId.IsValid || state.AxisId.IsErased)
                        {
                            RebindMeasuredToCurrentAxis(_database, tr);
                            if (!MeasuredStorage.TryReadMeasured(id, tr, out state)
                                || state.AxisId.IsNull || !state.AxisId.IsValid || state.AxisId.IsErased)
                            {
                                continue;
                            }
                        }

                        // Only AutoCAD runtime exceptions are swallowed here. Any other exception
                        // reaches the outer catch, and the using block then disposes the
                        // transaction uncommitted, which rolls back every change of this pass.
                        try
                        {
                            string error;
                            if (RecalcService.RecalcOne(state, tr, out error))
                            {
                                recalculated++;
                            }
                        }
                        catch (AcException)
                        {
                        }
                    }

                    // Called before Commit because it opens objects through the same transaction.
                    var hasNonText = HasNonTextModified(tr);
                    tr.Commit();
                    _doc.Editor.WriteMessage(string.Format("\nPK: пересчитано {0}.", recalculated));
                    // After ERASE, label rebuild and composite refresh are skipped. Traffic
                    // markers and cleanup for reset axes still run below.
                    if ((hasNonText || signsTouched) && cmd != "ERASE")
                    {
                        PurgeDeletedSignObjects(roots);
                    }
                    if (cmd != "ERASE")
                    {
                        var updated = RefreshCompositeSigns(roots);
                        if (updated > 0)
                        {
                            _doc.Editor.WriteMessage(string.Format("\n[RS] АПП обновлено: {0}.", updated));
                        }
                    }
                    RefreshTrafficMarkersAndCleanup(roots);
                }
            }
            catch
            {
            }
            finally
            {
                // Runs on every exit of the try, including the early returns, so state never leaks
                // into the next command. _executing is released last.
                Modified.Clear();
                _recalcScheduled = false;
                _cancelPending = false;
                _polylineEditPending = false;
                JoinedAxisLineage.Clear();
                ResetAxisUids.Clear();
                _currentCommand = "";
                _executing = false;
            }
        }

        /// <summary>
        /// Short path used when nothing was recalculated. The label rebuild needs only touched
        /// signs and not ERASE. The composite and traffic refreshes run before the messages are
        /// written.
        /// </summary>
        static void RefreshSignsAfterCommand(string cmd, ObjectId[] roots, bool signsTouched, bool signsProcessed)
        {
            if (signsTouched && cmd != "ERASE")
            {
                PurgeDeletedSignObjects(roots);
            }

            var updated = cmd == "ERASE" ? 0 : RefreshCompositeSigns(roots);
            RefreshTrafficMarkersAndCleanup(roots);
            if (updated > 0)
            {
                _doc.Editor.WriteMessage(string.Format("\n[RS] АПП обновлено: {0}.", updated));
            }
            if (signsProcessed)
            {
                _doc.Editor.WriteMessage("\n[RS] Стойка знаков обновлена после удаления.");
            }
        }

        static void DocOnCommandCancelled(object sender, CommandEventArgs e)
        {
            // Cancelled commands never reach ProcessDeletedSignObjects, so captured deletion data
            // is discarded instead.
            CleanupCommandState();
        }

        static void DocOnCommandFailed(object sender, CommandEventArgs e)
        {
            CleanupCommandState();
        }

        /// <summary>
        /// Unlike the end-of-command branches, this also discards the deletion capture and releases
        /// _executing.
        /// </summary>
        static void CleanupCommandState()
        {
            DiscardDeletedSignCapture();
            Modified.Clear();
            Copied.Clear();
            JoinedAxisLineage.Clear();
            ResetAxisUids.Clear();
            _copyPending = false;
            _undoPending = false;
            _recalcScheduled = false;
            _cancelPending = false;
            _normalizeScheduled = false;
            _polylineEditPending = false;
            _currentCommand = "";
            _executing = false;
        }

        static void DatabaseOnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            // Erases made by this class itself, or by copy, undo and sign-scale commands, are not
            // tracked.
            if (_executing) return;
            if (_copyPending) return;

            if (_database == null) return;
            // A false Erased flag means the object is being unerased, which needs no handling.
            if (!e.Erased) return;

            try
            {
                var id = e.DBObject.ObjectId;
                if (id.IsNull || !id.IsValid) return;
                // Every erased object is offered to the deletion service before the axis check, so
                // sign deletions are captured even when no axis is involved.
                CaptureDeletedSignObjectBeforeErase(id);

                using (var tr = _database.TransactionManager.StartTransaction())
                {
                    // Reads the axis info of the object being erased. Anything that is not an axis
                    // ends here.
                    if (!AxisStorage.TryReadAxisInfo(id, tr, true, out var axisInfo))
                    {
                        tr.Commit();
                        return;
                    }

                    // During JOIN or PEDIT an erased axis is taken to be merging, not
                    // disappearing. Its geometry is kept for ReconcileKnownAxisLineage and its
                    // dependents are not reset.
                    if (_polylineEditPending && IsPolylineEditCommand(_currentCommand))
                    {
                        if (TryBuildKnownAxisLineage(axisInfo, tr, out var lineageInfo))
                        {
                            JoinedAxisLineage.Add(lineageInfo);
                        }
                        // The erased id is taken out of the modify queue so the end-of-command
                        // loop does not process it.
                        Modified.Remove(id);
                        tr.Commit();
                        return;
                    }

                    _cancelPending = true;
                    Modified.Remove(id);
                    _recalcScheduled = false;
                    // Every axis the dependency graph resets along with this one is recorded, so
                    // its traffic markers are removed at command end. Uids that normalize to blank
                    // are skipped.
                    foreach (var info in AxisDependencyGraph.Build(_database, tr).GetResetAxisInfos(axisInfo))
                    {
                        var uid = AxisStorage.NormalizeAxisUid(info?.Uid ?? "");
                        if (!string.IsNullOrWhiteSpace(uid))
                        {
                            ResetAxisUids.Add(uid);
                        }
                    }
                    // Clears the current axis if this was a main axis, and unbinds matching
                    // measured objects. They become orphans for a later rebind.
                    ResetMeasuredObjectsForAxis(_database, tr, axisInfo);
                    tr.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true at the first queued id that opens as something other than DBText or MText.
        /// Ids that fail to open are skipped, and an empty queue gives false.
        /// </summary>
        static bool HasNonTextModified(Transaction tr)
        {
            foreach (var id in Modified)
            {
                try
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead, false);
                    if (obj == null)
                    {
                        continue;
                    }

                    if (obj is DBText || obj is MText)
                    {
                        continue;
                    }

                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        static bool IsSignObject(Entity ent, Transaction tr)
        {
            return Cad.MeasuredXRecordReader.HasMeasuredData(ent, tr);
        }

        /// <summary>
        /// Two storage formats are accepted: the SOLREDOR_SIGN XData, or a DATA entry under
        /// ODD_SIGN_DATA in the extension dictionary. Errors reading the first fall back to the
        /// second.
        /// </summary>
        static bool IsMeasuredEntity(BlockReference br, Transaction tr)
        {
            // Either argument being null answers false before any storage is read.
            if (br == null || tr == null) return false;

            try
            {
                if (br.GetXDataForApplication("SOLREDOR_SIGN") != null)
                {
                    return true;
                }
            }
            catch
            {
                // fall back to the extension dictionary check
            }

            try
            {
                // Without an extension dictionary the second format cannot be present.
                if (br.ExtensionDictionary.IsNull) return false;
                var dict = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead);
                if (!dict.Contains("ODD_SIGN_DATA")) return false;
                var data = (DBDictionary)tr.GetObject(dict.GetAt("ODD_SIGN_DATA"), OpenMode.ForRead);
                return data.Contains("DATA");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds sign labels through the other assembly, found among the loaded assemblies by
        /// simple name without regard to case. If it is absent, nothing happens.
        /// </summary>
        static void PurgeDeletedSignObjects(ObjectId[] roots = null)
        {
            try
            {
                if (_database == null)
                {
                    return;
                }

                var signAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                if (signAssembly == null)
                {
                    return;
                }

                var servicesType = signAssembly.GetType("AutocadPlugin.Services.Cad.SignLabelService", false);
                if (servicesType == null)
                {
                    return;
                }

                var rebuildForChanged = servicesType.GetMethod(
                    "RebuildForChangedObjects",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database), typeof(ObjectId[]) },
                    null);

                // The targeted rebuild is used only when it exists and there are roots. Otherwise
                // the whole drawing is rebuilt.
                if (rebuildForChanged != null && roots != null && roots.Length > 0)
                {
                    rebuildForChanged.Invoke(null, new object[] { _database, roots });
                    return;
                }

                var rebuildAll = servicesType.GetMethod(
                    "RebuildAll",
                    BindingFlags.Public | BindingFlags.Static);
                if (rebuildAll == null)
                {
                    return;
                }

                // RebuildAll is called with just the database when it takes one parameter.
                // Otherwise it gets a second argument of 1.0.
                var p = rebuildAll.GetParameters();
                if (p.Length == 1)
                {
                    rebuildAll.Invoke(null, new object[] { _database });
                    return;
                }
                rebuildAll.Invoke(null, new object[] { _database, 1.0 });
            }
            catch
            {
                // Do not break axis lifecycle because of label rebuild issues.
            }
        }

        /// <summary>
        /// Returns the count reported by the composite service, or 0 when the roots are empty, the
        /// service or method cannot be found, the result is not an int, or the call fails.
        /// </summary>
        static int RefreshCompositeSigns(ObjectId[] roots)
        {
            try
            {
                if (_database == null || roots == null || roots.Length == 0)
                {
                    return 0;
                }

                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                var type = assembly?.GetType("AutocadPlugin.Services.Cad.CompositeBlockPlacementService", false);
                var method = type?.GetMethod(
                    "RefreshForChangedObjects",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database), typeof(ObjectId[]) },
                    null);
                if (method == null)
                {
                    return 0;
                }

                var result = method.Invoke(null, new object[] { _database, roots });
                // Only an int result is trusted as a count, so a method returning anything else
                // reports 0.
                return result is int count ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same lookup and result rules as RefreshCompositeSigns, but against the traffic marker
        /// service. Callers ignore the count.
        /// </summary>
        static int RefreshTrafficMarkers(ObjectId[] roots)
        {
            try
            {
                if (_database == null || roots == null || roots.Length == 0)
                {
                    return 0;
                }

                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                var type = assembly?.GetType("AutocadPlugin.Services.Cad.SignTrafficMarkerService", false);
                var method = type?.GetMethod(
                    "RefreshForChangedObjects",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database), typeof(ObjectId[]) },
                    null);
                if (method == null)
                {
                    return 0;
                }

                var result = method.Invoke(null, new object[] { _database, roots });
                return result is int count ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Refreshes markers for the changed roots first, then removes markers tied to axes reset
        /// during this command.
        /// </summary>
        static void RefreshTrafficMarkersAndCleanup(ObjectId[] roots)
        {
            if (roots != null && roots.Length != 0)
            {
                RefreshTrafficMarkers(roots);
            }

            if (ResetAxisUids.Count > 0)
            {
                CleanupDeletedAxisTrafficMarkers(ResetAxisUids.ToArray());
            }
        }

        /// <summary>
        /// Removes traffic markers for the given axis uids in two places: the traffic marker
        /// service, then the composite placement service. Either may be absent. An exception in the
        /// first skips the second, since both share one try.
        /// </summary>
        static void CleanupDeletedAxisTrafficMarkers(string[] removedAxisUids)
        {
            try
            {
                if (_database == null || removedAxisUids == null || removedAxisUids.Length == 0)
                {
                    return;
                }

                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                if (assembly == null)
                {
                    return;
                }

                var trafficType = assembly.GetType("AutocadPlugin.Services.Cad.SignTrafficMarkerService", false);
                var trafficCleanup = trafficType?.GetMethod(
                    "RemoveForAxisUids",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database), typeof(string[]) },
                    null);

                trafficCleanup?.Invoke(null, new object[] { _database, removedAxisUids });

                var compositeType = assembly.GetType("AutocadPlugin.Services.Cad.CompositeBlockPlacementService", false);
                var compositeCleanup = compositeType?.GetMethod(
                    "RemoveTrafficMarkersForAxisUids",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database), typeof(string[]) },
                    null);

                compositeCleanup?.Invoke(null, new object[] { _database, removedAxisUids });
            }
            catch
            {
                // Best-effort cleanup; never break axis lifecycle handling.
            }
        }

        /// <summary>
        /// Looks up CaptureErased by name only and passes the database and the erased id. Returns
        /// true only when the service returns boolean true. The erase handler ignores the result.
        /// </summary>
        static bool CaptureDeletedSignObjectBeforeErase(ObjectId id)
        {
            try
            {
                if (_database == null) return false;

                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                if (assembly == null) return false;

                var type = assembly.GetType("AutocadPlugin.Services.Cad.SignDeletionReactorService", false);
                if (type == null) return false;

                var method = type.GetMethod(
                    "CaptureErased",
                    BindingFlags.Public | BindingFlags.Static);
                if (method == null) return false;

                var result = method.Invoke(null, new object[] { _database, id });
                return result is bool captured && captured;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the deletion service act on what CaptureDeletedSignObjectBeforeErase gathered.
        /// Returns true only when the service returns boolean true.
        /// </summary>
        static bool ProcessDeletedSignObjects()
        {
            try
            {
                if (_database == null) return false;

                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                if (assembly == null) return false;

                var type = assembly.GetType("AutocadPlugin.Services.Cad.SignDeletionReactorService", false);
                if (type == null) return false;

                var method = type.GetMethod(
                    "ProcessPending",
                    BindingFlags.Public | BindingFlags.Static);
                if (method == null) return false;

                var processed = method.Invoke(null, new object[] { _database });
                return processed is bool result && result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called only on cancel or failure. Requires the exact DiscardPending(Database) signature.
        /// </summary>
        static void DiscardDeletedSignCapture()
        {
            try
            {
                if (_database == null) return;

                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                if (assembly == null) return;

                var type = assembly.GetType("AutocadPlugin.Services.Cad.SignDeletionReactorService", false);
                var method = type?.GetMethod(
                    "DiscardPending",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database) },
                    null);
                method?.Invoke(null, new object[] { _database });
            }
            catch
            {
                // Best-effort cleanup for temporary XData captured by SignDeletionReactorService.
            }
        }

        /// <summary>
        /// Prefers NormalizeAfterPaste(Database, ObjectId[]) with the ids appended during the
        /// command. Otherwise it calls any public static method of that name with the database
        /// alone.
        /// </summary>
        static void ApplyAxisIdentityAfterCopy()
        {
            try
            {
                if (_database == null) return;
                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "AutocadPlugin", StringComparison.OrdinalIgnoreCase));
                var type = assembly?.GetType("AutocadPlugin.Services.Cad.AxisIdentityNormalizationService", false);
                var method = type?.GetMethod(
                    "NormalizeAfterPaste",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Database), typeof(ObjectId[]) },
                    null);
                if (method != null)
                {
                    method.Invoke(null, new object[] { _database, Copied.ToArray() });
                    return;
                }

                method = type?.GetMethod(
                    "NormalizeAfterPaste",
                    BindingFlags.Public | BindingFlags.Static);
                method?.Invoke(null, new object[] { _database });
            }
            catch (Exception ex)
            {
                try
                {
                    // Exceptions thrown inside a reflected method arrive wrapped, so the inner
                    // exception's message is reported when there is one.
                    var inner = ex.InnerException ?? ex;
                    _doc?.Editor.WriteMessage($"\n[SolreDor] Не удалось отделить скопированные знаки: {inner.Message}");
                }
                catch
                {
                }
            }
        }

        static void DatabaseOnObjectModified(object sender, ObjectEventArgs e)
        {
            // Duplicate notifications for the same object collapse in the set, so one id is
            // processed once per command.
            if (_executing) return;
            if (_copyPending) return;
            try
            {
                var id = e.DBObject.ObjectId;
                if (id.IsNull || !id.IsValid) return;
                Modified.Add(id);
            }
            catch
            {
            }
        }

        static void DatabaseOnObjectAppended(object sender, ObjectEventArgs e)
        {
            // Not gated by _executing, so appends made during end-of-command processing would also
            // be collected if normalization were scheduled.
            if (!_normalizeScheduled) return;
            try
            {
                var id = e.DBObject.ObjectId;
                if (id.IsNull || !id.IsValid) return;
                Copied.Add(id);
            }
            catch
            {
            }
        }

        static bool IsCoreCommand(string name)
        {
            // Trims whitespace and leading underscores and dots before comparing. For example "
            // _rs_axis_main" counts as a core command.
            name = (name ?? "").Trim().TrimStart('_', '.').ToUpperInvariant();
            return name == "RS_AXIS_MAIN" || name == "RS_AXIS_SECONDARY" || name == "RS_AXIS_ADDITIONAL";
        }

        static bool IsSignCoreCommand(string name)
        {
            name = (name ?? "").Trim().TrimStart('_', '.').ToUpperInvariant();
            return name == "RS_SIGN_SCALE";
        }

        static bool IsPolylineEditCommand(string name)
        {
            name = (name ?? "").Trim().TrimStart('_', '.').ToUpperInvariant();
            // Accepts the command names JOIN and PEDIT as well as the short forms J and PE.
            return name == "JOIN" || name == "J" || name == "PEDIT" || name == "PE";
        }

        /// <summary>
        /// Called from the erase handler, so the axis is read with erased objects allowed. Fails if
        /// the polyline has fewer than two vertices.
        /// </summary>
        static bool TryBuildKnownAxisLineage(AxisStorage.AxisInfo info, Transaction tr, out AxisEndpoints lineage)
        {
            lineage = null;
            if (info == null || tr == null)
            {
                return false;
            }

            Point2d start;
            Point2d end;
            double length;
            if (!TryReadAxisBasis(info.AxisId, tr, true, out start, out end, out length))
            {
                return false;
            }

            lineage = new AxisEndpoints
            {
                Axis = info,
                StartPoint = start,
                EndPoint = end,
                Length = length
            };
            return true;
        }

        /// <summary>
        /// Reads the first and last vertex and the total length. On any failure the outputs stay at
        /// the origin and zero and false is returned.
        /// </summary>
        static bool TryReadAxisBasis(ObjectId axisId, Transaction tr, bool openErased, out Point2d start, out Point2d end, out double length)
        {
            start = Point2d.Origin;
            end = Point2d.Origin;
            length = 0;
            if (axisId.IsNull || !axisId.IsValid || tr == null)
            {
                return false;
            }

            try
            {
                var line = tr.GetObject(axisId, OpenMode.ForRead, openErased) as Polyline;
                if (line == null || line.NumberOfVertices < 2)
                {
                    return false;
                }
                start = line.GetPoint2dAt(0);
                end = line.GetPoint2dAt(line.NumberOfVertices - 1);
                length = line.Length;
                return true;
            }
            catch (AcException)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts only a non-erased id that opens as a polyline. AutoCAD exceptions while opening
        /// give false.
        /// </summary>
        static bool TryOpenAxis(ObjectId axisId, Transaction tr, out Polyline axis)
        {
            axis = null;
            if (tr == null || axisId.IsNull || !axisId.IsValid || axisId.IsErased)
            {
                return false;
            }

            try
            {
                axis = tr.GetObject(axisId, OpenMode.ForRead, false) as Polyline;
                return axis != null && !axis.ObjectId.IsErased;
            }
            catch (AcException)
            {
                return false;
            }
        }

        /// <summary>
        /// Repeats the current-axis check from DocOnCommandEnded. It is used after a merge may have
        /// changed the stored current axis.
        /// </summary>
        static bool TryFindCurrentAxis(Database db, Transaction tr)
        {
            if (db == null || tr == null)
            {
                return false;
            }

            if (!DocStateStorage.TryGetCurrentAxis(db, tr, out var currentAxisId) || currentAxisId.IsNull)
            {
                return false;
            }

            try
            {
                if (tr.GetObject(currentAxisId, OpenMode.ForRead, false) is Polyline poly && !poly.IsErased && AxisStorage.IsAxis(currentAxisId, tr))
                {
                    return true;
                }
            }
            catch (AcException)
            {
                return false;
            }

            return false;
        }

        static bool ReconcileKnownAxisLineage(Database db, Transaction tr, string commandName, List<ObjectId> modifiedIds)
        {
            // Works only for a JOIN or PEDIT that erased at least one axis. Every other command
            // leaves axis identity alone.
            if (!_polylineEditPending || !IsPolylineEditCommand(commandName) || JoinedAxisLineage.Count == 0)
            {
                return false;
            }

            // The surviving polyline must be among the modified ids and must contain the erased
            // axes' endpoints. Without such a polyline nothing is merged.
            ObjectId joinedAxisId = FindJoinedAxis(db, tr, modifiedIds, JoinedAxisLineage);
            if (joinedAxisId.IsNull)
            {
                return false;
            }

            var candidates = new List<AxisCandidate>();
            foreach (var lineage in JoinedAxisLineage)
            {
                if (lineage == null || lineage.Axis == null)
                {
                    continue;
                }

                candidates.Add(new AxisCandidate
                {
                    Axis = lineage.Axis,
                    Endpoints = lineage,
                    IsMainSource = false
                });
            }

            // The joined polyline may still carry its own axis info. That info competes with the
            // erased axes for the surviving identity.
            AxisStorage.AxisInfo joinedInfo;
            if (AxisStorage.TryReadAxisInfo(joinedAxisId, tr, out joinedInfo) && joinedInfo != null)
            {
                candidates.Add(new AxisCandidate
                {
                    Axis = joinedInfo,
                    Endpoints = null,
                    IsMainSource = true
                });
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            var primary = ChooseKnownLineageAxis(candidates);
            if (primary == null || primary.Axis == null)
            {
                return false;
            }

            // When an erased axis wins, its old direction is projected onto the new polyline.
            // Example: an axis with DirSign 1 from (0,0) to (100,0), joined into a polyline drawn
            // from (100,0) to (-50,0), projects to distances 100 and 0, so the sign becomes -1.
            int overlapDirSign = primary.Axis.DirSign;
            if (primary.Endpoints != null && TryOpenAxis(joinedAxisId, tr, out var joinedAxis))
            {
                overlapDirSign = ScoreCandidateMatchesLineage(joinedAxis, primary.Endpoints);
            }

            // Writes the chosen identity onto the joined polyline, then reads it back so the
            // checks below use exactly what was stored.
            MarkAxisStorage(joinedAxisId, overlapDirSign, primary.Axis, tr);
            if (!AxisStorage.TryReadAxisInfo(joinedAxisId, tr, out var storedTarget) || storedTarget == null)
            {
                return false;
            }
            // A surviving main axis becomes the document's current axis.
            if (storedTarget.IsMain)
            {
                DocStateStorage.SetCurrentAxis(joinedAxisId, tr);
            }

            var mergedUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects the uids of every merged identity except the survivor's. Secondary axes
            // pointing at those uids are moved to the survivor.
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate.Axis == null)
                {
                    continue;
                }

                string uid = AxisStorage.NormalizeAxisUid(candidate.Axis.Uid);
                if (string.IsNullOrWhiteSpace(uid) || string.Equals(uid, AxisStorage.NormalizeAxisUid(storedTarget.Uid), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                mergedUids.Add(uid);
            }

            SyncSecondaryAxesForParent(db, tr, storedTarget, mergedUids);
            AttachAllMeasuredObjectsToAxis(db, tr, joinedAxisId, storedTarget, candidates);

            // The merge already rebinds and queues the affected measured objects, so no separate
            // main-axis rebind is needed.
            _recalcScheduled = false;
            _cancelPending = false;
            return true;
        }

        /// <summary>
        /// The polyline a JOIN or PEDIT left: among the modified ids, the one on which most ends of the
        /// erased axes lie (the longest on a tie), else ObjectId.Null.
        /// </summary>
        static ObjectId FindJoinedAxis(Database db, Transaction tr, List<ObjectId> modifiedIds, List<AxisEndpoints> lineages)
        {
            // Starting at score 0 means a polyline touching none of the erased ends can never be
            // chosen.
            ObjectId best = ObjectId.Null;
            int bestScore = 0;
            double bestLength = 0;
            foreach (ObjectId id in modifiedIds)
            {
                ConsiderJoinedAxisCandidate(id, tr, lineages, ref best, ref bestScore, ref bestLength);
            }
            return best;
        }

        /// <summary>
        /// Measured objects whose axis is gone are bound to the current axis. Modified is left as it is,
        /// since a caller walks it.
        /// </summary>
        static void RebindMeasuredToCurrentAxis(Database db, Transaction tr)
        {
            if (!DocStateStorage.TryGetCurrentAxis(db, tr, out var current) || current.IsNull || !AxisStorage.IsAxis(current, tr))
            {
                return;
            }

            foreach (ObjectId id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                // Only objects whose stored axis id is null, invalid or erased are rewritten.
                // Objects with a live axis keep it.
                if (MeasuredStorage.TryReadMeasured(id, tr, out var m)
                    && (m.AxisId.IsNull || !m.AxisId.IsValid || m.AxisId.IsErased))
                {
                    m.AxisId = current;
                    MeasuredStorage.WriteMeasured(m, tr);
                }
            }
        }

        /// <summary>
        /// Replaces the current best when the candidate scores higher. On an equal score the longer
        /// polyline wins, with a 1e-6 margin. A length that cannot be read counts as 0.
        /// </summary>
        static void ConsiderJoinedAxisCandidate(
            ObjectId candidate,
            Transaction tr,
            List<AxisEndpoints> lineages,
            ref ObjectId best,
            ref int bestScore,
            ref double bestLength)
        {
            if (candidate.IsNull || !candidate.IsValid || candidate.IsErased)
            {
                return;
            }

            if (!TryOpenAxis(candidate, tr, out var candidateGeometry))
            {
                return;
            }

            int score = ScoreEndpointsOnAxis(candidateGeometry, lineages);
            if (score <= 0)
            {
                return;
            }

            double candidateLength = 0;
            try
            {
                candidateLength = candidateGeometry.Length;
            }
            catch (AcException)
            {
                candidateLength = 0;
            }

            if (score > bestScore || (score == bestScore && candidateLength > bestLength + 1e-6))
            {
                bestScore = score;
                bestLength = candidateLength;
                best = candidate;
            }
        }

        /// <summary>
        /// Each erased axis adds 2 for each end lying within 1.0 drawing unit of the polyline, plus
        /// 3 when both ends do, for at most 7 per axis. Example: two erased axes fully covered give
        /// 14, while touching one end of one axis gives 2.
        /// </summary>
        static int ScoreEndpointsOnAxis(Polyline axis, List<AxisEndpoints> lineages)
        {
            if (axis == null || lineages == null)
            {
                return 0;
            }

            int score = 0;
            foreach (var lineage in lineages)
            {
                if (lineage == null)
                {
                    continue;
                }

                bool startOnAxis = IsPointOnAxis(axis, lineage.StartPoint, 1.0);
                bool endOnAxis = IsPointOnAxis(axis, lineage.EndPoint, 1.0);
                if (startOnAxis)
                {
                    score += 2;
                }
                if (endOnAxis)
                {
                    score += 2;
                }
                if (startOnAxis && endOnAxis)
                {
                    score += 3;
                }
            }

            return score;
        }

        /// <summary>
        /// Lifts the 2D point to z = 0 and measures to the closest point on the polyline without
        /// extending it. The point is on the axis when that distance is within the tolerance.
        /// </summary>
        static bool IsPointOnAxis(Polyline axis, Point2d point, double tolerance)
        {
            if (axis == null)
            {
                return false;
            }

            try
            {
                var p3d = new Point3d(point.X, point.Y, 0);
                var closest = axis.GetClosestPointTo(p3d, false);
                return closest.DistanceTo(p3d) <= tolerance;
            }
            catch (AcException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the candidates of the highest level (main 3, additional 2, secondary 1, other 0).
        /// For example, joining a main axis to a secondary keeps the main without asking. A tie at
        /// the top level is settled by the user.
        /// </summary>
        static AxisCandidate ChooseKnownLineageAxis(List<AxisCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            int topLevel = candidates.Max(c => GetAxisLevel(c.Axis));
            var topCandidates = candidates.Where(c => GetAxisLevel(c.Axis) == topLevel).ToList();
            if (topCandidates.Count == 1)
            {
                return topCandidates[0];
            }

            return PromptAxisCandidate(topCandidates);
        }

        static int GetAxisLevel(AxisStorage.AxisInfo axis)
        {
            if (axis == null)
            {
                return 0;
            }

            if (axis.IsMain)
            {
                return 3;
            }

            if (axis.IsAdditional)
            {
                return 2;
            }

            if (axis.IsSecondary)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Lists the tied candidates numbered from 1 and asks for a number in 1 to count,
        /// defaulting to 1. Without an editor, or when the prompt is cancelled or fails, the first
        /// candidate is used.
        /// </summary>
        static AxisCandidate PromptAxisCandidate(List<AxisCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            var editor = _doc != null ? _doc.Editor : null;
            if (editor == null)
            {
                return candidates[0];
            }

            editor.WriteMessage("\nСоединены оси одного уровня. Выберите, какая ось сохранит имя и данные:");
            for (int i = 0; i < candidates.Count; i++)
            {
                editor.WriteMessage("\n{0}. {1}", i + 1, DescribeCandidate(candidates[i]));
            }

            var options = new PromptIntegerOptions("\nНомер оси")
            {
                AllowNegative = false,
                AllowZero = false,
                LowerLimit = 1,
                UpperLimit = candidates.Count,
                DefaultValue = 1
            };

            var result = editor.GetInteger(options);
            if (result.Status == PromptStatus.OK && result.Value >= 1 && result.Value <= candidates.Count)
            {
                return candidates[result.Value - 1];
            }

            return candidates[0];
        }

        /// <summary>
        /// Shows the display name, followed by the handle in brackets when there is one.
        /// </summary>
        static string DescribeCandidate(AxisCandidate candidate)
        {
            if (candidate == null || candidate.Axis == null)
            {
                return "ось";
            }

            string text = candidate.Axis.DisplayName;
            string handle = candidate.Axis.HandleString;
            if (!string.IsNullOrWhiteSpace(handle))
            {
                text = text + " [" + handle + "]";
            }

            return text;
        }

        /// <summary>
        /// Returns a direction, 1 or -1, not a score. The old start-to-end order, flipped when
        /// DirSign is not 1, is compared with distances along the new polyline. If a projection
        /// fails, the stored DirSign is returned.
        /// </summary>
        static int ScoreCandidateMatchesLineage(Polyline candidate, AxisEndpoints lineage)
        {
            if (candidate == null || lineage == null || lineage.Axis == null)
            {
                return 1;
            }

            var fromPoint = lineage.Axis.DirSign == 1 ? lineage.StartPoint : lineage.EndPoint;
            var toPoint = lineage.Axis.DirSign == 1 ? lineage.EndPoint : lineage.StartPoint;

            double fromDistance;
            double toDistance;
            if (!TryProjectPointToAxis(candidate, fromPoint, out fromDistance) ||
                !TryProjectPointToAxis(candidate, toPoint, out toDistance))
            {
                return lineage.Axis.DirSign;
            }

            return toDistance >= fromDistance ? 1 : -1;
        }

        /// <summary>
        /// Gives the distance along the polyline to the point on it closest to the given point,
        /// which lets two points be ordered along the axis.
        /// </summary>
        static bool TryProjectPointToAxis(Polyline axis, Point2d point, out double distanceAtPoint)
        {
            distanceAtPoint = 0;
            if (axis == null)
            {
                return false;
            }

            try
            {
                var p3d = new Point3d(point.X, point.Y, 0);
                var closest = axis.GetClosestPointTo(p3d, false);
                distanceAtPoint = axis.GetDistAtPoint(closest);
                return true;
            }
            catch (AcException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the axis record in one of three shapes. Main keeps only uid, category and road
        /// name. Additional passes its letter in two positions along with its road name. Anything
        /// else is written as SECONDARY with its name and parent uid.
        /// </summary>
        static void MarkAxisStorage(ObjectId axisId, int dirSign, AxisStorage.AxisInfo info, Transaction tr)
        {
            if (info == null)
            {
                return;
            }

            if (info.IsMain)
            {
                AxisStorage.MarkAxis(axisId, dirSign, "MAIN", "", info.RoadCategory, tr, info.Uid, "", info.RoadName, "");
            }
            else if (info.IsAdditional)
            {
                AxisStorage.MarkAxis(axisId, dirSign, "ADDITIONAL", info.Letter, info.RoadCategory, tr, info.Uid, info.Letter, info.RoadName, "");
            }
            else
            {
                AxisStorage.MarkAxis(axisId, dirSign, "SECONDARY", info.Name, info.RoadCategory, tr, info.Uid, "", "", info.ParentUid);
            }
        }

        static void SyncSecondaryAxesForParent(Database db, Transaction tr, AxisStorage.AxisInfo parent, HashSet<string> mergedParentUids)
        {
            if (db == null || tr == null || parent == null || mergedParentUids == null || mergedParentUids.Count == 0) return;
            // Only main and additional axes have secondary children, so other parents return at
            // once.
            if (!parent.IsMain && !parent.IsAdditional) return;

            string parentUid = AxisStorage.NormalizeAxisUid(parent.Uid);
            if (string.IsNullOrWhiteSpace(parentUid)) return;

            foreach (var child in AxisStorage.CollectAxisInfos(db, tr))
            {
                // Secondaries whose parent uid is one of the merged uids are re-marked with the
                // survivor's uid as parent. Their measured dependents are queued for
                // recalculation.
                if (child == null || child.AxisId == parent.AxisId || !child.IsSecondary) continue;
                string childParentUid = AxisStorage.NormalizeAxisUid(child.ParentUid);
                if (string.IsNullOrWhiteSpace(childParentUid)) continue;
                if (!mergedParentUids.Contains(childParentUid)) continue;

                AxisStorage.MarkAxis(child.AxisId, child.DirSign, "SECONDARY", child.Name, child.RoadCategory, tr,
                    child.Uid, "", "", parentUid);

                AxisStorage.AxisInfo childInfo;
                if (AxisStorage.TryReadAxisInfo(child.AxisId, tr, out childInfo))
                {
                    CollectDependentMeasured(db, tr, childInfo);
                }
            }
        }

        /// <summary>
        /// Moves every measured object bound to any merged axis onto the joined polyline. Each
        /// one's callout is rewritten and it is queued in Modified, so it is recalculated later in
        /// the same command-end pass.
        /// </summary>
        static void AttachAllMeasuredObjectsToAxis(
            Database db,
            Transaction tr,
            ObjectId axisId,
            AxisStorage.AxisInfo targetAxis,
            List<AxisCandidate> mergedAxes)
        {
            if (db == null || tr == null || targetAxis == null || mergedAxes == null || mergedAxes.Count == 0)
            {
                return;
            }

            foreach (var id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                if (!MeasuredStorage.TryReadMeasured(id, tr, out var state))
                {
                    continue;
                }

                // br is used only when non-null. A missing callout still lets the stored axis id
                // decide the match.
                MeasuredStorage.TryOpenCalloutBlock(state, tr, OpenMode.ForRead, out var br);
                string bindingHandle = "";
                string bindingName = "";
                string bindingUid = "";
                string bindingParentUid = "";
                var hasBinding = br != null
                    && SignDataPicketWriter.TryReadAxisBinding(br, tr,
                        out bindingHandle,
                        out bindingName,
                        out bindingUid,
                        out bindingParentUid);

                if (!MatchesMergedAxis(state, hasBinding, bindingHandle, bindingName, bindingUid, mergedAxes))
                {
                    continue;
                }

                state.AxisId = axisId;
                MeasuredStorage.WriteMeasured(state, tr);

                if (br != null)
                {
                    string calloutError;
                    // Callouts of a main axis are switched to main and cleared. Other targets get
                    // the survivor's handle, name, uid and kind written into the binding.
                    if (targetAxis.IsMain)
                    {
                        SignDataPicketWriter.TrySwitchToMainAndClearAuto(br, tr, out calloutError);
                    }
                    else
                    {
                        SignDataPicketWriter.TrySetAxisBindingAndZero(br, tr,
                            SafeAxisHandle(targetAxis),
                            SafeAxisName(targetAxis),
                            targetAxis.Uid ?? "",
                            targetAxis.Kind ?? "",
                            out calloutError);
                    }
                }

                Modified.Add(id);
            }
        }

        /// <summary>
        /// For each candidate, tests the stored axis id, then the binding uid, then the binding
        /// handle, then the binding name, and returns true at the first hit. Binding fields count
        /// only when the binding was read. Names are trimmed and compared without regard to case.
        /// </summary>
        static bool MatchesMergedAxis(
            MeasuredRef state,
            bool hasBinding,
            string bindingHandle,
            string bindingName,
            string bindingUid,
            List<AxisCandidate> mergedAxes)
        {
            if (mergedAxes == null)
            {
                return false;
            }

            string normalizedBindingUid = AxisStorage.NormalizeAxisUid(bindingUid);
            foreach (var candidate in mergedAxes)
            {
                if (candidate == null || candidate.Axis == null)
                {
                    continue;
                }

                var axis = candidate.Axis;
                if (state != null && state.AxisId == axis.AxisId)
                {
                    return true;
                }

                if (!hasBinding)
                {
                    continue;
                }

                string axisUid = AxisStorage.NormalizeAxisUid(axis.Uid);
                if (!string.IsNullOrWhiteSpace(normalizedBindingUid)
                    && !string.IsNullOrWhiteSpace(axisUid)
                    && string.Equals(normalizedBindingUid, axisUid, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(bindingHandle)
                    && string.Equals(bindingHandle.Trim(), axis.HandleString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(bindingName)
                    && !string.IsNullOrWhiteSpace(axis.Name)
                    && string.Equals(bindingName.Trim(), axis.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Queues every measured object bound to any axis the dependency graph syncs with the given
        /// one. An object qualifies by its stored axis id, or by the uid in its callout binding.
        /// </summary>
        static void CollectDependentMeasured(Database db, Transaction tr, AxisStorage.AxisInfo axisInfo)
        {
            if (db == null || tr == null || axisInfo == null)
            {
                return;
            }

            var axisIds = new HashSet<ObjectId>();
            var axisUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in AxisDependencyGraph.Build(db, tr).GetSyncAxisInfos(axisInfo))
            {
                if (info == null)
                {
                    continue;
                }

                if (!info.AxisId.IsNull && info.AxisId.IsValid && !info.AxisId.IsErased)
                {
                    axisIds.Add(info.AxisId);
                }

                string uid = AxisStorage.NormalizeAxisUid(info.Uid);
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    axisUids.Add(uid);
                }
            }

            // No live ids and no uids means nothing can be bound, so the full scan over measured
            // objects is skipped.
            if (axisIds.Count == 0 && axisUids.Count == 0)
            {
                return;
            }

            foreach (var id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                if (!MeasuredStorage.TryReadMeasured(id, tr, out var state))
                {
                    continue;
                }

                if (!state.AxisId.IsNull && axisIds.Contains(state.AxisId))
                {
                    Modified.Add(id);
                    continue;
                }

                if (axisUids.Count != 0
                    && MeasuredStorage.TryOpenCalloutBlock(state, tr, OpenMode.ForRead, out var br)
                    && SignDataPicketWriter.TryReadAxisBinding(br, tr, out _, out _, out var bindingUid, out _)
                    && axisUids.Contains(AxisStorage.NormalizeAxisUid(bindingUid)))
                {
                    Modified.Add(id);
                }
            }
        }

        /// <summary>
        /// Passes straight through to ResetMeasuredObjectsForAxis.
        /// </summary>
        static void ResetAxisDependents(Database db, Transaction tr, AxisStorage.AxisInfo axisInfo)
        {
            ResetMeasuredObjectsForAxis(db, tr, axisInfo);
        }

        static void ResetMeasuredObjectsForAxis(Database db, Transaction tr, AxisStorage.AxisInfo axisInfo)
        {
            if (axisInfo == null)
            {
                return;
            }

            // Erasing a main axis also clears the document's current axis.
            if (axisInfo.IsMain)
            {
                DocStateStorage.Clear(db, tr);
            }

            var resetAxes = ResolveResetAxes(db, tr, axisInfo);
            foreach (var id in MeasuredStorage.CollectAllMeasuredEntities(db, tr))
            {
                if (!MeasuredStorage.TryReadMeasured(id, tr, out var state))
                {
                    continue;
                }

                MeasuredStorage.TryOpenCalloutBlock(state, tr, OpenMode.ForRead, out var br);
                string bindingHandle = "";
                string bindingName = "";
                string bindingUid = "";
                string bindingParentUid = "";
                var hasBinding = br != null
                    && SignDataPicketWriter.TryReadAxisBinding(br, tr,
                        out bindingHandle,
                        out bindingName,
                        out bindingUid,
                        out bindingParentUid);

                // Each matching object has its callout binding rewritten to the matched axis, with
                // empty handle and name for a main axis. Its stored axis id is then set to null,
                // which RebindMeasuredToCurrentAxis later treats as an orphan.
                if (!TryMatchResetMeasured(state, hasBinding, bindingHandle, bindingName, bindingUid, resetAxes, out var match))
                {
                    continue;
                }

                if (br != null)
                {
                    string calloutError;
                    SignDataPicketWriter.TrySetAxisBindingAndZero(br, tr,
                        SafeAxisHandle(match),
                        SafeAxisName(match),
                        match?.Uid ?? "",
                        match?.Kind ?? "SECONDARY",
                        out calloutError);
                }

                state.AxisId = ObjectId.Null;
                MeasuredStorage.WriteMeasured(state, tr);
            }
        }

        static List<AxisStorage.AxisInfo> ResolveResetAxes(Database db, Transaction tr, AxisStorage.AxisInfo axisInfo)
        {
            return AxisDependencyGraph.Build(db, tr).GetResetAxisInfos(axisInfo);
        }

        /// <summary>
        /// Unlike MatchesMergedAxis, a binding that has a uid is judged by that uid alone for each
        /// axis, without trying handle or name. Handle and name are compared without trimming.
        /// </summary>
        static bool TryMatchResetMeasured(
            MeasuredRef state,
            bool hasBinding,
            string bindingHandle,
            string bindingName,
            string bindingUid,
            IEnumerable<AxisStorage.AxisInfo> resetAxes,
            out AxisStorage.AxisInfo match)
        {
            match = null;
            if (resetAxes == null)
            {
                return false;
            }

            foreach (var axis in resetAxes)
            {
                if (axis == null)
                {
                    continue;
                }

                if (state != null && state.AxisId.Equals(axis.AxisId))
                {
                    match = axis;
                    return true;
                }

                if (hasBinding)
                {
                    if (!string.IsNullOrWhiteSpace(bindingUid))
                    {
                        if (!string.Equals(AxisStorage.NormalizeAxisUid(bindingUid), AxisStorage.NormalizeAxisUid(axis.Uid), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        match = axis;
                        return true;
                    }

                    var axisHandle = axis.HandleString;
                    var axisName = axis.Name ?? "";
                    bool handleMatches = !string.IsNullOrWhiteSpace(bindingHandle)
                        && string.Equals(bindingHandle, axisHandle, StringComparison.OrdinalIgnoreCase);
                    bool nameMatches = !string.IsNullOrWhiteSpace(bindingName)
                        && !string.IsNullOrWhiteSpace(axisName)
                        && string.Equals(bindingName, axisName, StringComparison.OrdinalIgnoreCase);

                    if (handleMatches || nameMatches)
                    {
                        match = axis;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A main axis, or no axis, yields an empty handle, so bindings to a main axis never store
        /// one. SafeAxisName applies the same rule to the name.
        /// </summary>
        static string SafeAxisHandle(AxisStorage.AxisInfo axis)
        {
            if (axis == null || axis.IsMain)
            {
                return "";
            }

            return axis.HandleString;
        }

        static string SafeAxisName(AxisStorage.AxisInfo axis)
        {
            if (axis == null || axis.IsMain)
            {
                return "";
            }

            return axis.Name ?? "";
        }

        /// <summary>
        /// Clears only the document's current-axis state. Measured objects are left as they are.
        /// </summary>
        static void ResetMeasuredObjectsForMissingAxis(Database db, Transaction tr)
        {
            DocStateStorage.Clear(db, tr);
        }

        /// <summary>
        /// With no axis info it falls back to clearing the document state alone.
        /// </summary>
        static void ResetMeasuredObjectsForAxisOrClear(Database db, Transaction tr, AxisStorage.AxisInfo axisInfo)
        {
            if (axisInfo == null)
            {
                ResetMeasuredObjectsForMissingAxis(db, tr);
                return;
            }

            ResetMeasuredObjectsForAxis(db, tr, axisInfo);
        }

        /// <summary>
        /// Resolves by uid, then handle, then name. A non-blank uid decides alone, even when no
        /// axis is found. A handle naming a live entity that is not an allowed axis ends the search
        /// with ObjectId.Null. Only a dead or blank handle falls through to the name search, which
        /// returns the first allowed axis with that trimmed name.
        /// </summary>
        static ObjectId ResolveResetTargetAxis(Database db, Transaction tr, string handle, string name, string uid, string commandName)
        {
            string normalizedResetUid = AxisStorage.NormalizeAxisUid(uid);
            if (!string.IsNullOrWhiteSpace(normalizedResetUid))
            {
                return AxisStorage.TryGetAxisIdByUid(db, tr, normalizedResetUid);
            }

            var handleText = (handle ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(handleText))
            {
                ObjectId byHandle = AxisStorage.TryGetAxisIdFromHandle(db, handleText);
                AxisStorage.AxisInfo info;
                if (!byHandle.IsNull && byHandle.IsValid && AxisStorage.TryReadAxisInfo(byHandle, tr, out info) && info != null
                    && IsCommandAllowed(info, commandName))
                {
                    return byHandle;
                }

                if (IsLiveEntity(tr, byHandle))
                {
                    return ObjectId.Null;
                }
            }

            var nameText = (name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nameText))
            {
                return ObjectId.Null;
            }

            foreach (var info in AxisStorage.CollectAxisInfos(db, tr))
            {
                if (info == null)
                {
                    continue;
                }

                if (!IsCommandAllowed(info, commandName))
                {
                    continue;
                }

                if (string.Equals((info.Name ?? "").Trim(), nameText, StringComparison.OrdinalIgnoreCase))
                {
                    return info.AxisId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// "ADDITIONAL" admits only additional axes and "SECONDARY" only secondary ones. A main
        /// axis is never admitted.
        /// </summary>
        static bool IsCommandAllowed(AxisStorage.AxisInfo info, string commandName)
        {
            if (info == null)
            {
                return false;
            }

            var normalized = (commandName ?? "").Trim();
            if (string.Equals(normalized, "ADDITIONAL", StringComparison.OrdinalIgnoreCase))
            {
                return info.IsAdditional;
            }

            if (string.Equals(normalized, "SECONDARY", StringComparison.OrdinalIgnoreCase))
            {
                return info.IsSecondary;
            }

            // Для остальных вызовов: либо вторичная, либо доп. ось.
            return info.IsSecondary || info.IsAdditional;
        }

        /// <summary>
        /// True only for a valid, non-erased id that opens as an entity. AutoCAD exceptions give
        /// false.
        /// </summary>
        static bool IsLiveEntity(Transaction tr, ObjectId id)
        {
            if (tr == null || id.IsNull || !id.IsValid || id.IsErased)
            {
                return false;
            }

            try
            {
                var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                return ent != null && !ent.ObjectId.IsErased;
            }
            catch (AcException)
            {
                return false;
            }
        }
    }
}
