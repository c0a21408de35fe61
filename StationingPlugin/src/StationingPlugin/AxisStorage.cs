/*
 * Stores and reads road-axis metadata on AutoCAD entities through two Xrecords in each entity's
 * extension dictionary. "PK_AXIS" is the live marker that makes an entity an axis.
 * "PK_AXIS_HISTORY" outlives unmarking and lets a re-marked axis recover its road category, uid
 * and traffic settings. Marking writes go through the full MarkAxis overload, which normalizes
 * each value, fills blanks from the stored records and then rewrites both records; the shorter
 * overloads and the setters only supply defaults or the axis's current values. Readers parse the
 * flat key/value lists back into AxisInfo, collectors scan model space in drawing order, and
 * NormalizeAxisIdentities enforces drawing-wide uniqueness, all inside a caller-supplied
 * Transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Cad;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;

namespace StationingPlugin
{
    public static partial class AxisStorage
    {
        /// <summary>
        /// These texts are written into the records and compared case-insensitively on read. If one
        /// is changed, stored axes read back as the default kind (MAIN), the default mode (TWO_WAY)
        /// or no direction.
        /// </summary>
        public const string KindMain = "MAIN";
        public const string KindSecondary = "SECONDARY";
        public const string KindAdditional = "ADDITIONAL";
        public const string TrafficTwoWay = "TWO_WAY";
        public const string TrafficOneWay = "ONE_WAY";
        public const string TrafficToStart = "TO_START";
        public const string TrafficToEnd = "TO_END";

        /// <summary>
        /// In-memory snapshot of one axis's PK_AXIS record, as built by TryReadAxisInfo. Changing
        /// its fields writes nothing until the values are passed back through MarkAxis.
        /// </summary>
        public sealed class AxisInfo
        {
            public ObjectId AxisId;
            /// <summary>
            /// Always +1 or -1 once read; any other stored number is replaced by 1.
            /// </summary>
            public int DirSign;
            public string Kind;
            public string Name;
            public string RoadCategory;
            /// <summary>
            /// Either a 20-character upper-case letter/digit string or empty, per NormalizeAxisUid.
            /// </summary>
            public string Uid;
            /// <summary>
            /// A normalized letter such as "a" or "b7", or empty; it is used only by ADDITIONAL
            /// axes.
            /// </summary>
            public string Letter;
            public string RoadName;
            /// <summary>
            /// MarkAxis and NormalizeAxisIdentities clear this for ADDITIONAL axes, and
            /// NormalizeAxisIdentities also clears it for the kept main axis.
            /// </summary>
            public string ParentUid;
            /// <summary>
            /// ONE_WAY or TWO_WAY after normalization; TrafficDirection is TO_START, TO_END or
            /// empty.
            /// </summary>
            public string TrafficMode;
            public string TrafficDirection;

            public bool IsMain
            {
                // Comparison ignores case. A Kind set by hand to null or to unknown text makes all
                // three flags false.
                get { return string.Equals(Kind, KindMain, StringComparison.OrdinalIgnoreCase); }
            }

            public bool IsSecondary
            {
                get { return string.Equals(Kind, KindSecondary, StringComparison.OrdinalIgnoreCase); }
            }

            public bool IsAdditional
            {
                get { return string.Equals(Kind, KindAdditional, StringComparison.OrdinalIgnoreCase); }
            }

            /// <summary>
            /// Sort key among the non-main axes: the number a dependent axis is named by ("1", "2", ...),
            /// else int.MaxValue.
            /// </summary>
            public int AdditionalIndex
            {
                get
                {
                    // Name " 3 " gives 3. A de-duplicated name such as "1(1)", or a blank name,
                    // does not parse and sorts last with int.MaxValue.
                    int index;
                    return int.TryParse((Name ?? "").Trim(), out index) ? index : int.MaxValue;
                }
            }

            public string HandleString
            {
                // Empty for a null id; otherwise the handle's hexadecimal text.
                get { return AxisId.IsNull ? "" : AxisId.Handle.ToString(); }
            }

            public string DisplayName
            {
                get
                {
                    // A secondary axis shows its trimmed name, or its handle when the name is
                    // blank.
                    if (IsSecondary)
                    {
                        return "Доп. ось: " + (string.IsNullOrWhiteSpace(Name) ? HandleString : Name.Trim());
                    }

                    if (IsAdditional)
                    {
                        // The letter is normalized again here, so an invalid stored letter such as
                        // "bb" drops out of the title. The road name is appended only when
                        // present.
                        string letter = NormalizeAxisLetter(Letter);
                        string title = "Независимая ось";
                        if (!string.IsNullOrWhiteSpace(letter))
                        {
                            title += ": " + letter;
                        }
                        if (!string.IsNullOrWhiteSpace(RoadName))
                        {
                            title += " — " + RoadName.Trim();
                        }
                        return title;
                    }

                    // Any kind that is neither secondary nor additional gets the main label,
                    // including null or unknown text.
                    return "Главная";
                }
            }
        }

        /// <summary>
        /// The overloads form a chain: each one adds a parameter with an empty default until the
        /// twelve-argument version does the work. An empty uid or category means "reuse history or
        /// generate".
        /// </summary>
        public static void MarkAxis(ObjectId axisId, int dirSign, Transaction tr)
        {
            MarkAxis(axisId, dirSign, KindMain, "", tr);
        }

        public static void MarkAxis(ObjectId axisId, int dirSign, string kind, string name, Transaction tr)
        {
            MarkAxis(axisId, dirSign, kind, name, "", tr);
        }

        public static void MarkAxis(ObjectId axisId, int dirSign, string kind, string name, string roadCategory, Transaction tr)
        {
            MarkAxis(axisId, dirSign, kind, name, roadCategory, tr, "");
        }

        public static void MarkAxis(ObjectId axisId, int dirSign, string kind, string name, string roadCategory, Transaction tr, string axisUid)
        {
            MarkAxis(axisId, dirSign, kind, name, roadCategory, tr, axisUid, "", "", "");
        }

        public static void MarkAxis(
            ObjectId axisId,
            int dirSign,
            string kind,
            string name,
            string roadCategory,
            Transaction tr,
            string axisUid,
            string axisLetter,
            string roadName,
            string parentAxisUid)
        {
            // Null traffic arguments, unlike empty ones, tell the full overload to keep the axis's
            // current or historical traffic settings.
            MarkAxis(axisId, dirSign, kind, name, roadCategory, tr, axisUid, axisLetter, roadName, parentAxisUid, null, null);
        }

        /// <summary>
        /// Normalizes every value and fills blanks from what the entity already stores, then
        /// overwrites both records. Null traffic arguments mean keep the stored settings; empty
        /// strings mean reset to TWO_WAY with no direction.
        /// </summary>
        public static void MarkAxis(
            ObjectId axisId,
            int dirSign,
            string kind,
            string name,
            string roadCategory,
            Transaction tr,
            string axisUid,
            string axisLetter,
            string roadName,
            string parentAxisUid,
            string trafficMode,
            string trafficDirection)
        {
            // Any sign other than -1 or 1, for example 0 or 2, is stored as 1.
            if (dirSign != -1 && dirSign != 1)
            {
                dirSign = 1;
            }

            // Null or unknown kinds become MAIN here, and that result decides the branch below.
            kind = NormalizeAxisKind(kind);
            name = (name ?? "").Trim();
            axisLetter = NormalizeAxisLetter(axisLetter);
            roadName = (roadName ?? "").Trim();
            parentAxisUid = NormalizeAxisUid(parentAxisUid);

            // Per-kind rules: a main axis gets the default name when its name is blank. A
            // secondary axis defaults to name "1" and carries no letter or road name. An
            // ADDITIONAL axis is named by its letter and has no parent, so a letter like "bb" that
            // normalizes to empty leaves the name empty.
            if (string.Equals(kind, KindMain, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(name))
            {
                name = "Главная";
            }
            else if (string.Equals(kind, KindSecondary, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = "1";
                }
                axisLetter = "";
                roadName = "";
            }
            else if (string.Equals(kind, KindAdditional, StringComparison.OrdinalIgnoreCase))
            {
                name = axisLetter;
                parentAxisUid = "";
            }

            string existingKind;
            string existingName;
            string existingRoadCategory;
            string existingAxisUid;
            // These reads take the stored values before the records are rewritten below, so they
            // reflect the axis as it was before this call.
            bool hasHistory = TryReadAxisHistory(axisId, tr, out existingKind, out existingName, out existingRoadCategory, out existingAxisUid);
            string existingTrafficMode;
            string existingTrafficDirection;
            bool hasTrafficHistory = TryReadAxisHistoryTrafficSettings(axisId, tr, out existingTrafficMode, out existingTrafficDirection);
            AxisInfo currentInfo;
            bool hasCurrentInfo = TryReadAxisInfo(axisId, tr, out currentInfo);
            // A blank category falls back to the history. Normalization then turns a still-blank
            // or unrecognized value into "2".
            if (string.IsNullOrWhiteSpace(roadCategory) && hasHistory)
            {
                roadCategory = existingRoadCategory;
            }
            roadCategory = NormalizeRoadCategory(roadCategory);

            // Uid precedence is the caller's value, then the history's. If the result is not a
            // valid 20-character uid, a fresh one is generated and checked against the drawing's
            // other axes; a valid uid passed in is not checked for duplicates here.
            if (string.IsNullOrWhiteSpace(axisUid) && hasHistory)
            {
                axisUid = existingAxisUid;
            }
            axisUid = NormalizeAxisUid(axisUid);
            if (string.IsNullOrWhiteSpace(axisUid))
            {
                axisUid = EnsureUniqueAxisUid(axisId.Database, tr, axisUid, axisId);
            }

            // Traffic fallback order: the live PK_AXIS record, then the history, then TWO_WAY with
            // no direction.
            if (trafficMode == null)
            {
                trafficMode = hasCurrentInfo ? currentInfo.TrafficMode : (hasTrafficHistory ? existingTrafficMode : TrafficTwoWay);
            }
            if (trafficDirection == null)
            {
                trafficDirection = hasCurrentInfo ? currentInfo.TrafficDirection : (hasTrafficHistory ? existingTrafficDirection : "");
            }
            trafficMode = NormalizeTrafficMode(trafficMode);
            trafficDirection = NormalizeTrafficDirection(trafficDirection);

            // Unlike the reading helpers, this open is not wrapped. A failure to open, or an id
            // that is not an Entity, reaches the caller as an exception.
            Entity axis = (Entity)tr.GetObject(axisId, OpenMode.ForWrite);

            // The record holds two header strings ("AXIS", "1") followed by key/value pairs.
            // Readers find keys by scanning, so the order of the pairs does not matter, but each
            // key must be immediately followed by its value.
            XRecordHelpers.WriteExtensionRecord(axis, "PK_AXIS", new[]
            {
                XRecordHelpers.CreateStringValue("AXIS"),
                XRecordHelpers.CreateStringValue("1"),
                XRecordHelpers.CreateStringValue("AxisDirSign"), XRecordHelpers.CreateIntValue(dirSign),
                XRecordHelpers.CreateStringValue("AxisKind"), XRecordHelpers.CreateStringValue(kind),
                XRecordHelpers.CreateStringValue("AxisName"), XRecordHelpers.CreateStringValue(name),
                XRecordHelpers.CreateStringValue("AxisRoadCategory"), XRecordHelpers.CreateStringValue(roadCategory),
                XRecordHelpers.CreateStringValue("AxisUid"), XRecordHelpers.CreateStringValue(axisUid),
                XRecordHelpers.CreateStringValue("AxisLetter"), XRecordHelpers.CreateStringValue(axisLetter),
                XRecordHelpers.CreateStringValue("AxisRoadName"), XRecordHelpers.CreateStringValue(roadName),
                XRecordHelpers.CreateStringValue("AxisParentUid"), XRecordHelpers.CreateStringValue(parentAxisUid),
                XRecordHelpers.CreateStringValue("AxisTrafficMode"), XRecordHelpers.CreateStringValue(trafficMode),
                XRecordHelpers.CreateStringValue("AxisTrafficDirection"), XRecordHelpers.CreateStringValue(trafficDirection)
            });

            // The history keeps only kind, name, category, uid and traffic. It survives
            // UnmarkAxis, which lets a later MarkAxis recover those values.
            SaveAxisHistory(axisId, kind, name, roadCategory, axisUid, trafficMode, trafficDirection, tr);
        }

        /// <summary>
        /// Does nothing for invalid ids or unmarked entities, or when the normalized category is
        /// unchanged (for example "II" against a stored "2"). Otherwise it re-marks the axis with
        /// all its other current values, and the ten-argument overload keeps its traffic settings.
        /// </summary>
        public static void SetAxisRoadCategory(ObjectId axisId, string roadCategory, Transaction tr)
        {
            if (axisId.IsNull || !axisId.IsValid)
            {
                return;
            }

            AxisInfo info;
            if (!TryReadAxisInfo(axisId, tr, out info))
            {
                return;
            }

            string normalizedCategory = NormalizeRoadCategory(roadCategory);
            if (AxisTextsEqual(NormalizeRoadCategory(info.RoadCategory), normalizedCategory))
            {
                return;
            }

            MarkAxis(axisId, info.DirSign, info.Kind, info.Name, normalizedCategory, tr, info.Uid, info.Letter, info.RoadName, info.ParentUid);
        }

        /// <summary>
        /// Returns false and writes nothing for an invalid or unmarked axis, or for ONE_WAY without
        /// a TO_START or TO_END direction. TWO_WAY keeps whatever normalized direction was given.
        /// </summary>
        public static bool SetAxisTrafficSettings(ObjectId axisId, string trafficMode, string trafficDirection, Transaction tr)
        {
            if (axisId.IsNull || !axisId.IsValid)
            {
                return false;
            }

            AxisInfo info;
            if (!TryReadAxisInfo(axisId, tr, out info) || info == null)
            {
                return false;
            }

            string normalizedMode = NormalizeTrafficMode(trafficMode);
            string normalizedDirection = NormalizeTrafficDirection(trafficDirection);
            if (string.Equals(normalizedMode, TrafficOneWay, StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(normalizedDirection))
            {
                return false;
            }

            MarkAxis(
                axisId,
                info.DirSign,
                info.Kind,
                info.Name,
                info.RoadCategory,
                tr,
                info.Uid,
                info.Letter,
                info.RoadName,
                info.ParentUid,
                normalizedMode,
                normalizedDirection);
            return true;
        }

        /// <summary>
        /// NormalizeRoadCategory never returns blank. So once a history record is read this returns
        /// true, with "2" when the history held no recognizable category.
        /// </summary>
        public static bool TryReadAxisHistoryRoadCategory(ObjectId axisId, Transaction tr, out string roadCategory)
        {
            roadCategory = "";
            string kind;
            string name;
            string axisUid;
            if (!TryReadAxisHistory(axisId, tr, out kind, out name, out roadCategory, out axisUid))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(roadCategory);
        }

        /// <summary>
        /// Defaults are TWO_WAY and no direction. The result is true only when at least one of the
        /// two traffic keys is present, so a history record lacking both keys reports false even
        /// though it exists.
        /// </summary>
        public static bool TryReadAxisHistoryTrafficSettings(ObjectId axisId, Transaction tr, out string trafficMode, out string trafficDirection)
        {
            trafficMode = TrafficTwoWay;
            trafficDirection = "";
            if (axisId.IsNull || !axisId.IsValid)
            {
                return false;
            }

            Entity axis;
            if (!TryOpenEntityWithXData(axisId, tr, OpenMode.ForRead, out axis))
            {
                return false;
            }

            TypedValue[] data;
            if (!XRecordHelpers.TryReadExtensionRecord(axis, "PK_AXIS_HISTORY", out data))
            {
                return false;
            }

            bool found = false;
            // Treats every Text entry as a possible key and reads the entry after it as its value.
            // Stopping one short of the end keeps i + 1 in range.
            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i].TypeCode != (short)DxfCode.Text)
                {
                    continue;
                }

                string key = data[i].Value as string;
                if (key == "AxisTrafficMode")
                {
                    // A non-string value yields null here, and the normalization below turns it
                    // into the default.
                    trafficMode = data[i + 1].Value as string;
                    found = true;
                }
                else if (key == "AxisTrafficDirection")
                {
                    trafficDirection = data[i + 1].Value as string;
                    found = true;
                }
            }

            trafficMode = NormalizeTrafficMode(trafficMode);
            trafficDirection = NormalizeTrafficDirection(trafficDirection);
            return found;
        }

        /// <summary>
        /// Convenience form that discards the uid.
        /// </summary>
        public static bool TryReadAxisHistory(ObjectId axisId, Transaction tr, out string kind, out string name, out string roadCategory)
        {
            string uid;
            return TryReadAxisHistory(axisId, tr, out kind, out name, out roadCategory, out uid);
        }

        /// <summary>
        /// Returns true whenever a history record exists, even if it holds none of the keys.
        /// Missing values come back normalized: kind MAIN, category "2", and an empty name and uid.
        /// </summary>
        public static bool TryReadAxisHistory(ObjectId axisId, Transaction tr, out string kind, out string name, out string roadCategory, out string axisUid)
        {
            kind = "";
            name = "";
            roadCategory = "";
            axisUid = "";
            if (axisId.IsNull || !axisId.IsValid)
            {
                return false;
            }

            Entity axis;
            if (!TryOpenEntityWithXData(axisId, tr, OpenMode.ForRead, out axis))
            {
                return false;
            }

            TypedValue[] data;
            if (!XRecordHelpers.TryReadExtensionRecord(axis, "PK_AXIS_HISTORY", out data))
            {
                return false;
            }

            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i].TypeCode != (short)DxfCode.Text)
                {
                    continue;
                }

                string key = data[i].Value as string;
                if (key == null)
                {
                    continue;
                }

                // Reading data[i + 1] stays in range because the loop stops at the second-to-last
                // entry.
                object value = data[i + 1].Value;
                if (key == "AxisKind")
                {
                    kind = value as string;
                }
                else if (key == "AxisName")
                {
                    name = value as string;
                }
                else if (key == "AxisRoadCategory")
                {
                    roadCategory = value as string;
                }
                else if (key == "AxisUid")
                {
                    axisUid = value as string;
                }
            }

            kind = NormalizeAxisKind(kind);
            roadCategory = NormalizeRoadCategory(roadCategory);
            name = name ?? "";
            axisUid = NormalizeAxisUid(axisUid);
            return true;
        }

        /// <summary>
        /// Replaces the whole history record with normalized values. It is silently skipped if the
        /// entity cannot be opened for write.
        /// </summary>
        private static void SaveAxisHistory(ObjectId axisId, string kind, string name, string roadCategory, string axisUid, string trafficMode, string trafficDirection, Transaction tr)
        {
            if (axisId.IsNull || !axisId.IsValid)
            {
                return;
            }

            Entity axis;
            if (!TryOpenEntityWithXData(axisId, tr, OpenMode.ForWrite, out axis))
            {
                return;
            }

            XRecordHelpers.WriteExtensionRecord(axis, "PK_AXIS_HISTORY", new[]
            {
                XRecordHelpers.CreateStringValue("AxisKind"), XRecordHelpers.CreateStringValue(NormalizeAxisKind(kind)),
                XRecordHelpers.CreateStringValue("AxisName"), XRecordHelpers.CreateStringValue((name ?? "").Trim()),
                XRecordHelpers.CreateStringValue("AxisRoadCategory"), XRecordHelpers.CreateStringValue(NormalizeRoadCategory(roadCategory)),
                XRecordHelpers.CreateStringValue("AxisUid"), XRecordHelpers.CreateStringValue(NormalizeAxisUid(axisUid)),
                XRecordHelpers.CreateStringValue("AxisTrafficMode"), XRecordHelpers.CreateStringValue(NormalizeTrafficMode(trafficMode)),
                XRecordHelpers.CreateStringValue("AxisTrafficDirection"), XRecordHelpers.CreateStringValue(NormalizeTrafficDirection(trafficDirection))
            });
        }

        /// <summary>
        /// Erases only the PK_AXIS Xrecord, so IsAxis and the collectors stop seeing the entity
        /// while its PK_AXIS_HISTORY stays for a later MarkAxis. Does nothing when there is no
        /// extension dictionary or no marker.
        /// </summary>
        public static void UnmarkAxis(ObjectId axisId, Transaction tr)
        {
            if (axisId.IsNull || !axisId.IsValid)
            {
                return;
            }

            var axis = tr.GetObject(axisId, OpenMode.ForRead, false) as Entity;
            if (axis == null || axis.ExtensionDictionary.IsNull)
            {
                return;
            }

            var dict = (DBDictionary)tr.GetObject(axis.ExtensionDictionary, OpenMode.ForRead, false);
            if (!dict.Contains("PK_AXIS"))
            {
                return;
            }

            // The dictionary was opened for read to check membership; it is upgraded only when
            // there is something to erase.
            dict.UpgradeOpen();
            var xr = (Xrecord)tr.GetObject(dict.GetAt("PK_AXIS"), OpenMode.ForWrite, false);
            xr.Erase(true);
        }
        /// <summary>
        /// Runs the full identity normalization first, then returns the main axis chosen by
        /// TryGetMainAxis, or ObjectId.Null when the drawing has none.
        /// </summary>
        public static ObjectId NormalizeMainAxes(Database db, Transaction tr)
        {
            NormalizeAxisIdentities(db, tr);

            ObjectId mainAxisId;
            if (TryGetMainAxis(db, tr, out mainAxisId))
            {
                return mainAxisId;
            }

            return ObjectId.Null;
        }

        public static int NormalizeAxisIdentities(Database db, Transaction tr)
        {
            return NormalizeAxisIdentities(db, tr, null);
        }

        /// <summary>
        /// Enforces one main axis, unique uids, unique secondary names and unique additional
        /// letters, and rewrites only axes whose values differ. The returned count is not an axis
        /// count: one axis can add up to three, for a new uid, a demotion and a rewrite.
        /// </summary>
        public static int NormalizeAxisIdentities(Database db, Transaction tr, Func<AxisInfo, string> demotedMainNameProvider)
        {
            if (db == null || tr == null)
            {
                return 0;
            }

            // Taken once; decisions below use this snapshot plus the used-value sets, while
            // changes go to the drawing through MarkAxis.
            List<AxisInfo> infos = CollectAxisInfos(db, tr);
            if (infos.Count == 0)
            {
                return 0;
            }

            int changed = 0;
            ObjectId selectedMainId = ObjectId.Null;
            ObjectId currentId;
            AxisInfo currentInfo;
            // The main axis to keep is the document's current axis if it is marked main, otherwise
            // the first main axis in drawing order. TryGetMainAxis uses the same rule, so the two
            // agree.
            if (DocStateStorage.TryGetCurrentAxis(db, tr, out currentId) &&
                !currentId.IsNull &&
                currentId.IsValid &&
                TryReadAxisInfo(currentId, tr, out currentInfo) &&
                currentInfo != null &&
                currentInfo.IsMain)
            {
                selectedMainId = currentId;
            }
            if (selectedMainId.IsNull)
            {
                AxisInfo firstMain = infos.FirstOrDefault(item => item != null && item.IsMain);
                if (firstMain != null)
                {
                    selectedMainId = firstMain.AxisId;
                }
            }

            // Case-insensitive sets of values claimed by earlier axes in drawing order. The first
            // axis holding a uid, name or letter keeps it, and later ones are changed.
            HashSet<string> usedUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedSecondaryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedAdditionalLetters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (AxisInfo info in infos)
            {
                if (info == null)
                {
                    continue;
                }

                // --- Уникальность Uid ---
                string uid = NormalizeAxisUid(info.Uid);
                // A blank, invalid or repeated uid is replaced. EnsureUniqueAxisUid checks the
                // fresh uid against the uids stored in the drawing, not against usedUids.
                if (string.IsNullOrWhiteSpace(uid) || usedUids.Contains(uid))
                {
                    uid = EnsureUniqueAxisUid(db, tr, "", info.AxisId);
                    changed++;
                }
                usedUids.Add(uid);

                string kind = NormalizeAxisKind(info.Kind);
                string name = (info.Name ?? "").Trim();
                string roadCategory = NormalizeRoadCategory(info.RoadCategory);
                string letter = NormalizeAxisLetter(info.Letter);
                string roadName = (info.RoadName ?? "").Trim();
                string parentUid = NormalizeAxisUid(info.ParentUid);

                // Every main axis other than the selected one becomes secondary. For example, with
                // "1" already used and no provider, a demoted axis is named "1(1)".
                if (info.IsMain && info.AxisId != selectedMainId)
                {
                    // Лишняя «Главная» — понижаем в Доп. ось.
                    kind = KindSecondary;
                    // The optional provider lets the caller choose the demoted axis's name; a null
                    // or blank answer falls back to "1".
                    string requested = demotedMainNameProvider != null
                        ? demotedMainNameProvider(info)
                        : "";
                    name = MakeUniqueSecondaryName(string.IsNullOrWhiteSpace(requested) ? "1" : requested, usedSecondaryNames);
                    usedSecondaryNames.Add(name);
                    letter = "";
                    roadName = "";
                    changed++;
                }
                else if (string.Equals(kind, KindSecondary, StringComparison.OrdinalIgnoreCase))
                {
                    // Secondary names share one set with demoted mains. Two secondaries both named
                    // "2" become "2" and "2(1)".
                    name = MakeUniqueSecondaryName(string.IsNullOrWhiteSpace(name) ? "1" : name, usedSecondaryNames);
                    usedSecondaryNames.Add(name);
                    letter = "";
                    roadName = "";
                }
                else if (string.Equals(kind, KindAdditional, StringComparison.OrdinalIgnoreCase))
                {
                    // An invalid or repeated letter is replaced by the first free one from
                    // GetNextAdditionalLetter, and the name is forced to match the letter.
                    letter = MakeUniqueAdditionalLetter(letter, usedAdditionalLetters);
                    usedAdditionalLetters.Add(letter);
                    name = letter;
                    parentUid = "";
                }
                else
                {
                    // MAIN
                    kind = KindMain;
                    // Only the selected main axis reaches this branch: NormalizeAxisKind maps
                    // every unknown kind to MAIN, and the other mains were demoted above. It keeps
                    // its road name but loses its letter and parent.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = "Главная";
                    }
                    letter = "";
                    parentUid = "";
                }

                // The comparison trims and ignores case, so differences in casing or whitespace
                // alone do not cause a rewrite. A regenerated uid always does.
                if (!AxisTextsEqual(info.Uid, uid) ||
                    !AxisTextsEqual(info.Kind, kind) ||
                    !AxisTextsEqual(info.Name, name) ||
                    !AxisTextsEqual(info.RoadCategory, roadCategory) ||
                    !AxisTextsEqual(info.Letter, letter) ||
                    !AxisTextsEqual(info.RoadName, roadName) ||
                    !AxisTextsEqual(info.ParentUid, parentUid))
                {
                    // The ten-argument overload passes null traffic values, so each axis keeps its
                    // traffic settings through normalization.
                    MarkAxis(info.AxisId, info.DirSign, kind, name, roadCategory, tr, uid, letter, roadName, parentUid);
                    changed++;
                }
            }

            // Records the kept main axis as the document's current axis, even if it already was.
            if (!selectedMainId.IsNull && selectedMainId.IsValid)
            {
                DocStateStorage.SetCurrentAxis(selectedMainId, tr);
            }

            return changed;
        }
        /// <summary>
        /// True only for a live entity carrying the PK_AXIS record; a history record alone does not
        /// count.
        /// </summary>
        public static bool IsAxis(ObjectId axisId, Transaction tr)
        {
            return IsAxis(axisId, tr, false);
        }

        /// <summary>
        /// With openErased true, an erased entity that still carries the marker also counts.
        /// </summary>
        public static bool IsAxis(ObjectId axisId, Transaction tr, bool openErased)
        {
            Entity obj;
            if (!TryOpenEntityWithXData(axisId, tr, OpenMode.ForRead, out obj, openErased))
            {
                return false;
            }

            return XRecordHelpers.HasExtensionRecord(obj, "PK_AXIS");
        }

        /// <summary>
        /// Defaults to 1. Returns true for any marked axis even when the AxisDirSign key is
        /// missing, leaving the sign at 1. Int and short values are accepted; any other value type,
        /// or any number other than -1, reads as 1.
        /// </summary>
        public static bool TryGetDirSign(ObjectId axisId, Transaction tr, out int dirSign)
        {
            dirSign = 1;
            if (axisId.IsNull || !axisId.IsValid)
            {
                return false;
            }

            Entity axis;
            if (!TryOpenEntityWithXData(axisId, tr, OpenMode.ForRead, out axis))
            {
                return false;
            }

            TypedValue[] data;
            if (!XRecordHelpers.TryReadExtensionRecord(axis, "PK_AXIS", out data))
            {
                return false;
            }

            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i].TypeCode == (short)DxfCode.Text &&
                    (data[i].Value as string) == "AxisDirSign")
                {
                    int parsedDirSign = 1;
                    object val = data[i + 1].Value;
                    if (val is int) parsedDirSign = (int)val;
                    else if (val is short) parsedDirSign = (short)val;

                    dirSign = (parsedDirSign == -1) ? -1 : 1;
                    return true;
                }
            }

            return true;
        }
        /// <summary>
        /// Builds an AxisInfo from the PK_AXIS record. Returns false for invalid ids, for entities
        /// that cannot be opened or are erased, and for unmarked entities.
        /// </summary>
        public static bool TryReadAxisInfo(ObjectId axisId, Transaction tr, out AxisInfo info)
        {
            return TryReadAxisInfo(axisId, tr, false, out info);
        }

        public static bool TryReadAxisInfo(ObjectId axisId, Transaction tr, bool openErased, out AxisInfo info)
        {
            info = null;
            if (axisId.IsNull || !axisId.IsValid)
            {
                return false;
            }

            Entity axis;
            if (!TryOpenEntityWithXData(axisId, tr, OpenMode.ForRead, out axis, openErased))
            {
                return false;
            }

            TypedValue[] data;
            if (!XRecordHelpers.TryReadExtensionRecord(axis, "PK_AXIS", out data))
            {
                return false;
            }

            // Defaults for any key missing from the record: sign 1, kind MAIN, empty texts,
            // TWO_WAY.
            int dir = 1;
            string kind = KindMain;
            string name = "";
            string roadCategory = "";
            string uid = "";
            string letter = "";
            string roadName = "";
            string parentUid = "";
            string trafficMode = TrafficTwoWay;
            string trafficDirection = "";

            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i].TypeCode != (short)DxfCode.Text)
                {
                    continue;
                }

                string key = data[i].Value as string;
                if (key == null)
                {
                    continue;
                }

                object value = data[i + 1].Value;
                if (key == "AxisDirSign")
                {
                    // Convert accepts the int or short the writer stores as well as numeric
                    // strings. A value it cannot convert becomes 1, and a null value converts to
                    // 0, which the check below turns into 1.
                    try { dir = Convert.ToInt32(value); }
                    catch { dir = 1; }
                }
                else if (key == "AxisKind")
                {
                    kind = value as string;
                }
                else if (key == "AxisName")
                {
                    name = value as string;
                }
                else if (key == "AxisRoadCategory")
                {
                    roadCategory = value as string;
                }
                else if (key == "AxisUid")
                {
                    uid = value as string;
                }
                else if (key == "AxisLetter")
                {
                    letter = value as string;
                }
                else if (key == "AxisRoadName")
                {
                    roadName = value as string;
                }
                else if (key == "AxisParentUid")
                {
                    parentUid = value as string;
                }
                else if (key == "AxisTrafficMode")
                {
                    trafficMode = value as string;
                }
                else if (key == "AxisTrafficDirection")
                {
                    trafficDirection = value as string;
                }
            }

            // Catches values such as 0 or 5 that converted but are not a valid sign.
            if (dir != -1 && dir != 1)
            {
                dir = 1;
            }

            // Name and RoadName are only null-guarded, not trimmed. The other fields go through
            // the same normalizers MarkAxis uses.
            info = new AxisInfo
            {
                AxisId = axisId,
                DirSign = dir,
                Kind = NormalizeAxisKind(kind),
                Name = name ?? "",
                RoadCategory = NormalizeRoadCategory(roadCategory),
                Uid = NormalizeAxisUid(uid),
                Letter = NormalizeAxisLetter(letter),
                RoadName = roadName ?? "",
                ParentUid = NormalizeAxisUid(parentUid),
                TrafficMode = NormalizeTrafficMode(trafficMode),
                TrafficDirection = NormalizeTrafficDirection(trafficDirection)
            };
            return true;
        }

        /// <summary>
        /// The live marked axes of model space, in drawing order.
        /// </summary>
        public static List<ObjectId> CollectAllAxes(Database db, Transaction tr)
        {
            List<ObjectId> result = new List<ObjectId>();
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                // Erased ids are skipped before opening, and IsAxis also rejects entities that
                // fail to open.
                if (!id.IsErased && IsAxis(id, tr))
                {
                    result.Add(id);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps drawing order; axes whose record cannot be read are left out.
        /// </summary>
        public static List<AxisInfo> CollectAxisInfos(Database db, Transaction tr)
        {
            List<AxisInfo> list = new List<AxisInfo>();
            List<ObjectId> ids = CollectAllAxes(db, tr);
            foreach (ObjectId id in ids)
            {
                AxisInfo info;
                if (TryReadAxisInfo(id, tr, out info))
                {
                    list.Add(info);
                }
            }
            return list;
        }

        private static bool TryOpenEntityWithXData(ObjectId objectId, Transaction tr, OpenMode mode, out Entity entity)
        {
            return TryOpenEntityWithXData(objectId, tr, mode, out entity, false);
        }

        /// <summary>
        /// Returns false rather than throwing in these cases: a null transaction, an invalid id, an
        /// erased id (unless openErased), an AutoCAD exception while opening, or an object that is
        /// not an Entity.
        /// </summary>
        private static bool TryOpenEntityWithXData(ObjectId objectId, Transaction tr, OpenMode mode, out Entity entity, bool openErased)
        {
            entity = null;
            if (tr == null || objectId.IsNull || !objectId.IsValid || (!openErased && objectId.IsErased))
            {
                return false;
            }

            try
            {
                entity = tr.GetObject(objectId, mode, openErased) as Entity;
                // Checks erasure again after opening so that, without openErased, only live
                // entities are returned.
                return entity != null && (openErased || !entity.ObjectId.IsErased);
            }
            catch (AcadException)
            {
                return false;
            }
        }

        /// <summary>
        /// Same selection rule as NormalizeAxisIdentities: the current axis if it is marked main,
        /// otherwise the first main axis in drawing order. Returns false when no axis is main.
        /// </summary>
        public static bool TryGetMainAxis(Database db, Transaction tr, out ObjectId axisId)
        {
            axisId = ObjectId.Null;

            ObjectId currentId;
            AxisInfo currentInfo;
            if (DocStateStorage.TryGetCurrentAxis(db, tr, out currentId) &&
                !currentId.IsNull &&
                currentId.IsValid &&
                TryReadAxisInfo(currentId, tr, out currentInfo) &&
                currentInfo != null &&
                currentInfo.IsMain)
            {
                axisId = currentId;
                return true;
            }

            List<AxisInfo> infos = CollectAxisInfos(db, tr);
            foreach (AxisInfo info in infos)
            {
                if (info != null && info.IsMain)
                {
                    axisId = info.AxisId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Delegates entirely to the handle parser; the result is not checked to be an axis.
        /// </summary>
        public static ObjectId TryGetAxisIdFromHandle(Database db, string handleHex)
        {
            return XRecordHelpers.ParseHandle(db, handleHex);
        }

        /// <summary>
        /// Linear scan in drawing order that returns the first axis whose uid matches. Returns
        /// ObjectId.Null for no match, or for a uid that does not normalize to 20 letters or
        /// digits.
        /// </summary>
        public static ObjectId TryGetAxisIdByUid(Database db, Transaction tr, string axisUid)
        {
            string normalizedUid = NormalizeAxisUid(axisUid);
            if (db == null || tr == null || string.IsNullOrWhiteSpace(normalizedUid))
            {
                return ObjectId.Null;
            }

            foreach (AxisInfo info in CollectAxisInfos(db, tr))
            {
                if (info == null)
                {
                    continue;
                }

                if (AxisTextsEqual(info.Uid, normalizedUid))
                {
                    return info.AxisId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Never returns null; a null from the helper becomes an empty string.
        /// </summary>
        public static string HandleToString(Transaction tr, ObjectId id)
        {
            return XRecordHelpers.GetHandleString(tr, id) ?? "";
        }
        /// <summary>
        /// Anything other than SECONDARY or ADDITIONAL becomes MAIN, including null, empty or
        /// unknown text.
        /// </summary>
        private static string NormalizeAxisKind(string kind)
        {
            if (string.Equals(kind, KindSecondary, StringComparison.OrdinalIgnoreCase))
            {
                return KindSecondary;
            }
            if (string.Equals(kind, KindAdditional, StringComparison.OrdinalIgnoreCase))
            {
                return KindAdditional;
            }
            return KindMain;
        }

        /// <summary>
        /// Keeps only letters and digits, takes the first 20 and upper-cases them; fewer than 20
        /// gives "". Example: "ab-cd" filters to "abcd" and yields "", while a 32-character hex
        /// string is cut to its first 20.
        /// </summary>
        public static string NormalizeAxisUid(string axisUid)
        {
            string value = (axisUid ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            char[] filtered = value.Where(ch => char.IsLetterOrDigit(ch)).Take(20).ToArray();
            if (filtered.Length != 20)
            {
                return "";
            }

            return new string(filtered).ToUpperInvariant();
        }

        /// <summary>
        /// The first 20 of the 32 hex digits of a new GUID, upper-cased, so NormalizeAxisUid
        /// accepts it unchanged.
        /// </summary>
        public static string GenerateAxisUid()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant();
        }

        /// <summary>
        /// Normalizes the requested uid, generating one if it is invalid, then regenerates while an
        /// axis other than ownerAxisId holds it. It stops after 100 regenerations and returns the
        /// last candidate as is. Each check rescans every axis in the drawing.
        /// </summary>
        public static string EnsureUniqueAxisUid(Database db, Transaction tr, string axisUid, ObjectId ownerAxisId)
        {
            string uid = NormalizeAxisUid(axisUid);
            if (string.IsNullOrWhiteSpace(uid))
            {
                uid = GenerateAxisUid();
            }

            int safety = 0;
            while (IsAxisUidUsed(db, tr, uid, ownerAxisId) && safety++ < 100)
            {
                uid = GenerateAxisUid();
            }

            return uid;
        }

        /// <summary>
        /// Skipping the owner means an axis keeping its own uid does not count as a clash.
        /// </summary>
        private static bool IsAxisUidUsed(Database db, Transaction tr, string axisUid, ObjectId ownerAxisId)
        {
            string normalizedUid = NormalizeAxisUid(axisUid);
            if (db == null || tr == null || string.IsNullOrWhiteSpace(normalizedUid))
            {
                return false;
            }

            foreach (AxisInfo info in CollectAxisInfos(db, tr))
            {
                if (info == null || info.AxisId == ownerAxisId)
                {
                    continue;
                }

                if (AxisTextsEqual(info.Uid, normalizedUid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the trimmed request when it is free, otherwise appends "(n)" with the smallest
        /// free n from 1. With "1" and "1(1)" used, "1" becomes "1(2)". Comparison ignores case,
        /// and a blank request counts as "1".
        /// </summary>
        public static string MakeUniqueSecondaryName(string requestedName, IEnumerable<string> existingNames)
        {
            HashSet<string> used = new HashSet<string>(existingNames ?? new string[0], StringComparer.OrdinalIgnoreCase);
            string baseName = (requestedName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "1";
            }
            if (!used.Contains(baseName))
            {
                return baseName;
            }

            int number = 1;
            string candidate;
            do
            {
                candidate = baseName + "(" + number.ToString() + ")";
                number++;
            }
            while (used.Contains(candidate));
            return candidate;
        }

        /// <summary>
        /// Lower-cases and cuts to four characters, then requires a letter a–z optionally followed
        /// by a positive number; leading zeros are dropped. Examples: "B07" gives "b7" and "c12345"
        /// gives "c123", while "b0", "bb" and "1a" give "".
        /// </summary>
        public static string NormalizeAxisLetter(string axisLetter)
        {
            string value = (axisLetter ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            if (value.Length > 4)
            {
                value = value.Substring(0, 4);
            }

            char first = value[0];
            if (first < 'a' || first > 'z')
            {
                return "";
            }

            if (value.Length == 1)
            {
                return value;
            }

            string suffix = value.Substring(1);
            if (!suffix.All(char.IsDigit))
            {
                return "";
            }

            int suffixValue;
            if (!int.TryParse(suffix, out suffixValue) || suffixValue < 1)
            {
                return "";
            }

            return first.ToString() + suffixValue.ToString();
        }

        /// <summary>
        /// Returns the normalized request if it is valid and not taken, otherwise the first free
        /// letter from GetNextAdditionalLetter. Existing letters are normalized first, so "B" in
        /// the list blocks "b".
        /// </summary>
        public static string MakeUniqueAdditionalLetter(string requestedLetter, IEnumerable<string> existingLetters)
        {
            HashSet<string> used = new HashSet<string>(
                (existingLetters ?? new string[0])
                    .Select(NormalizeAxisLetter)
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);

            string normalized = NormalizeAxisLetter(requestedLetter);
            if (!string.IsNullOrWhiteSpace(normalized) && !used.Contains(normalized))
            {
                return normalized;
            }

            return GetNextAdditionalLetter(used);
        }

        /// <summary>
        /// Tries a–z, then a1–z1, a2–z2 and so on. With "a" and "b" used the result is "c"; with
        /// all of a–z used it is "a1". Falls back to "a" only after 1000 passes.
        /// </summary>
        public static string GetNextAdditionalLetter(IEnumerable<string> existingLetters)
        {
            HashSet<string> used = new HashSet<string>(
                (existingLetters ?? new string[0])
                    .Select(NormalizeAxisLetter)
                    .Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);

            for (int pass = 0; pass < 1000; pass++)
            {
                for (char letter = 'a'; letter <= 'z'; letter++)
                {
                    string candidate = pass == 0 ? letter.ToString() : letter + pass.ToString();
                    if (!used.Contains(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return "a";
        }

        /// <summary>
        /// Null and whitespace-only values count as empty, so null equals "" here.
        /// </summary>
        private static bool AxisTextsEqual(string left, string right)
        {
            return string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts Roman or Arabic categories 1–5 to the Arabic digit and maps the two repair
        /// spellings and "1R" to "1R". Anything else, including blank, becomes "2". Example: " iv "
        /// becomes "IV", then "4".
        /// </summary>
        public static string NormalizeRoadCategory(string roadCategory)
        {
            string value = (roadCategory ?? "").Trim().ToUpperInvariant();
            if (value == "I") return "1";
            if (value == "I (РЕМ)" || value == "I (REM)" || value == "1R") return "1R";
            if (value == "II") return "2";
            if (value == "III") return "3";
            if (value == "IV") return "4";
            if (value == "V") return "5";
            if (value == "1" || value == "2" || value == "3" || value == "4" || value == "5") return value;
            return "2";
        }

        /// <summary>
        /// Only ONE_WAY is kept; anything else, including null, becomes TWO_WAY.
        /// </summary>
        public static string NormalizeTrafficMode(string trafficMode)
        {
            string value = (trafficMode ?? "").Trim().ToUpperInvariant();
            return value == TrafficOneWay ? TrafficOneWay : TrafficTwoWay;
        }

        /// <summary>
        /// Unrecognized or blank input becomes "", meaning no direction.
        /// </summary>
        public static string NormalizeTrafficDirection(string trafficDirection)
        {
            string value = (trafficDirection ?? "").Trim().ToUpperInvariant();
            if (value == TrafficToStart)
            {
                return TrafficToStart;
            }
            if (value == TrafficToEnd)
            {
                return TrafficToEnd;
            }
            return "";
        }

        /// <summary>
        /// Removes the PK_AXIS marker from every main axis except the given one, leaving their
        /// history records. The axis list is collected before any removal.
        /// </summary>
        private static void UnmarkOtherMainAxes(Database db, Transaction tr, ObjectId exceptAxisId)
        {
            foreach (var info in CollectAxisInfos(db, tr))
            {
                if (info == null || !info.IsMain || info.AxisId == exceptAxisId)
                {
                    continue;
                }

                UnmarkAxis(info.AxisId, tr);
            }
        }
    }
}
