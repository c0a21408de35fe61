/*
 * Builds an in-memory tree of the drawing's axes from AxisStorage records, and answers which
 * records belong together when an axis is deleted or created. FromAxisInfos runs two passes. The
 * first pass turns main and IsAdditional records into MainRoadAxis and IndependentSecondaryAxis
 * nodes and indexes them by uid. The second pass turns IsSecondary records into
 * DependentAdditionalAxis nodes whose parent is looked up in that index. Find maps a stored record
 * to a node by uid, then by drawing ObjectId. The reset and sync queries return the axis's own
 * record followed by the records of its direct dependents, matched by normalized, case-insensitive
 * parent uid.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace StationingPlugin
{
    /// <summary>
    /// Дерево зависимостей осей одного чертежа.
    /// Внутренняя привязка остаётся по AxisUid; AxisId только для быстрого поиска на этом чертеже.
    /// </summary>
    public sealed class AxisDependencyGraph
    {
        /// <summary>
        /// The three lists keep the input order. EnumerateAll walks them as mains, then
        /// secondaries, then additionals, which is the order Find's ObjectId fallback tries them
        /// in.
        /// </summary>
        readonly List<MainRoadAxis> _mains = new List<MainRoadAxis>();
        readonly List<IndependentSecondaryAxis> _secondaries = new List<IndependentSecondaryAxis>();
        readonly List<DependentAdditionalAxis> _additionals = new List<DependentAdditionalAxis>();
        /// <summary>
        /// Uid index shared by all three kinds of axis. Keys compare case-insensitively, and the
        /// first axis registered for a uid keeps the slot.
        /// </summary>
        readonly Dictionary<string, RoadAxisBase> _byUid = new Dictionary<string, RoadAxisBase>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private, so instances come only from Build or FromAxisInfos.
        /// </summary>
        AxisDependencyGraph()
        {
        }

        public static AxisDependencyGraph Build(Database db, Transaction tr)
        {
            // Reads the axis records through the given transaction. The graph is a snapshot built
            // from them and does not change with later database edits.
            return FromAxisInfos(AxisStorage.CollectAxisInfos(db, tr));
        }

        public static AxisDependencyGraph FromAxisInfos(IEnumerable<AxisStorage.AxisInfo> infos)
        {
            AxisDependencyGraph graph = new AxisDependencyGraph();
            // Dependent records are held back until every main and secondary axis is registered,
            // so a dependent listed before its parent in the input still resolves.
            List<AxisStorage.AxisInfo> secondaryInfos = new List<AxisStorage.AxisInfo>();

            if (infos == null)
                infos = new List<AxisStorage.AxisInfo>();

            foreach (AxisStorage.AxisInfo info in infos)
            {
                if (info == null)
                    continue;

                RoadAxisBase axis = null;

                if (info.IsMain)
                {
                    axis = new MainRoadAxis(info);
                    graph._mains.Add((MainRoadAxis)axis);
                }
                else if (info.IsAdditional)
                {
                    // Records flagged IsAdditional become IndependentSecondaryAxis nodes. IsMain
                    // is tested first, so a record carrying both flags becomes a main axis.
                    axis = new IndependentSecondaryAxis(info);
                    graph._secondaries.Add((IndependentSecondaryAxis)axis);
                }
                else if (info.IsSecondary)
                {
                    secondaryInfos.Add(info);
                    continue;
                }

                // A record with none of the three flags leaves axis null and is dropped from the
                // graph.
                if (axis != null)
                    graph.Register(axis);
            }

            foreach (AxisStorage.AxisInfo info in secondaryInfos)
            {
                // This lookup can also hit dependents registered earlier in this loop. An unknown
                // or blank parent uid gives null, and the dependent is still added with an
                // unresolved parent.
                RoadAxisBase parent = graph.FindByUid(info.ParentUid);
                DependentAdditionalAxis secondary = new DependentAdditionalAxis(info, parent);
                graph._additionals.Add(secondary);
                graph.Register(secondary);

                // Only main and independent secondary parents get the dependent attached; a parent
                // that is itself a dependent gets nothing.
                MainRoadAxis mainParent = parent as MainRoadAxis;
                if (mainParent != null)
                    mainParent.AddDependent(secondary);

                IndependentSecondaryAxis secondaryParent = parent as IndependentSecondaryAxis;
                if (secondaryParent != null)
                    secondaryParent.AddDependent(secondary);
            }

            return graph;
        }

        public List<MainRoadAxis> MainAxes
        {
            // Returns a copy, so callers can change the list without touching the graph.
            get { return new List<MainRoadAxis>(_mains); }
        }

        public List<IndependentSecondaryAxis> SecondaryAxes
        {
            get { return new List<IndependentSecondaryAxis>(_secondaries); }
        }

        public List<DependentAdditionalAxis> AdditionalAxes
        {
            get { return new List<DependentAdditionalAxis>(_additionals); }
        }

        public RoadAxisBase Find(AxisStorage.AxisInfo info)
        {
            if (info == null)
                return null;

            // The uid is tried first. The ObjectId comparison is a fallback for records whose uid
            // is missing or not indexed.
            RoadAxisBase found = FindByUid(info.Uid);
            if (found != null)
                return found;

            foreach (RoadAxisBase candidate in EnumerateAll())
            {
                if (candidate.AxisId == info.AxisId)
                    return candidate;
            }

            return null;
        }

        public List<AxisStorage.AxisInfo> GetResetAxisInfos(AxisStorage.AxisInfo deletedAxis)
        {
            RoadAxisBase axis = Find(deletedAxis);
            if (axis != null)
                return GetResetAxisInfos(axis);

            // An axis not found in the graph is expanded from its own record's flags instead.
            return CollectWithDependents(deletedAxis);
        }

        public List<AxisStorage.AxisInfo> GetResetAxisInfos(RoadAxisBase deletedAxis)
        {
            List<AxisStorage.AxisInfo> result = new List<AxisStorage.AxisInfo>();
            if (deletedAxis == null || deletedAxis.Info == null)
                return result;

            result.Add(deletedAxis.Info);

            // Only main and independent secondary axes pull in dependents, and only one level
            // deep. Example: deleting main "A" with dependents whose ParentUid is "a" and "B"
            // returns the main record plus the "a" dependent's record.
            if (deletedAxis is MainRoadAxis || deletedAxis is IndependentSecondaryAxis)
            {
                string parentUid = deletedAxis.Uid;
                if (!string.IsNullOrWhiteSpace(parentUid))
                {
                    foreach (DependentAdditionalAxis dependent in _additionals)
                    {
                        if (UidEquals(dependent.ParentUid, parentUid))
                            result.Add(dependent.Info);
                    }
                }
            }

            return result;
        }

        public List<AxisStorage.AxisInfo> GetSyncAxisInfos(AxisStorage.AxisInfo createdAxis)
        {
            RoadAxisBase axis = Find(createdAxis);
            if (axis != null)
                return GetSyncAxisInfos(axis);

            return CollectWithDependents(createdAxis);
        }

        public List<AxisStorage.AxisInfo> GetSyncAxisInfos(RoadAxisBase createdAxis)
        {
            List<AxisStorage.AxisInfo> result = new List<AxisStorage.AxisInfo>();
            if (createdAxis == null || createdAxis.Info == null)
                return result;

            result.Add(createdAxis.Info);

            // This is the same selection rule as GetResetAxisInfos, so both queries return the
            // same list for the same axis.
            if (createdAxis is MainRoadAxis || createdAxis is IndependentSecondaryAxis)
            {
                string parentUid = createdAxis.Uid;
                if (!string.IsNullOrWhiteSpace(parentUid))
                {
                    foreach (DependentAdditionalAxis dependent in _additionals)
                    {
                        if (UidEquals(dependent.ParentUid, parentUid))
                            result.Add(dependent.Info);
                    }
                }
            }

            return result;
        }

        IEnumerable<RoadAxisBase> EnumerateAll()
        {
            foreach (MainRoadAxis axis in _mains)
                yield return axis;

            foreach (IndependentSecondaryAxis axis in _secondaries)
                yield return axis;

            foreach (DependentAdditionalAxis axis in _additionals)
                yield return axis;
        }

        List<AxisStorage.AxisInfo> CollectWithDependents(AxisStorage.AxisInfo parentInfo)
        {
            List<AxisStorage.AxisInfo> result = new List<AxisStorage.AxisInfo>();
            if (parentInfo == null)
                return result;

            result.Add(parentInfo);

            // These flags mirror the first pass of FromAxisInfos: IsMain and IsAdditional records
            // are the kinds that can own dependents.
            if (parentInfo.IsMain || parentInfo.IsAdditional)
            {
                string parentUid = AxisStorage.NormalizeAxisUid(parentInfo.Uid);
                if (!string.IsNullOrWhiteSpace(parentUid))
                {
                    foreach (DependentAdditionalAxis dependent in _additionals)
                    {
                        if (UidEquals(dependent.ParentUid, parentUid))
                            result.Add(dependent.Info);
                    }
                }
            }

            return result;
        }

        RoadAxisBase FindByUid(string uid)
        {
            // The uid is normalized before lookup. A null or blank result means no match rather
            // than an exception.
            uid = AxisStorage.NormalizeAxisUid(uid);
            if (string.IsNullOrWhiteSpace(uid))
                return null;

            RoadAxisBase result;
            if (_byUid.TryGetValue(uid, out result))
                return result;

            return null;
        }

        void Register(RoadAxisBase axis)
        {
            if (axis == null || string.IsNullOrWhiteSpace(axis.Uid))
                return;

            // A duplicate uid is ignored, so FindByUid keeps returning the first axis registered
            // under it.
            if (!_byUid.ContainsKey(axis.Uid))
                _byUid.Add(axis.Uid, axis);
        }

        static bool UidEquals(string left, string right)
        {
            // Both sides are normalized, then compared case-insensitively, like the keys of the
            // uid index.
            return string.Equals(
                AxisStorage.NormalizeAxisUid(left),
                AxisStorage.NormalizeAxisUid(right),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
