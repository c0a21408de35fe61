/*
 * Cleans up a sign master and its list of slave elements into a consistent tree, then builds
 * display rows and applies move and delete edits to that tree. Normalize is the core pass: it
 * filters and re-identifies the slaves, then walks them in OrderIndex order. During the walk it
 * chains full faces to the face before them, attaches plates and reverse faces to an existing
 * face, and drops or demotes entries that break the placement rules. BuildRows, MoveFace and
 * DeleteElement each call Normalize before they read the data. MoveFace and DeleteElement then
 * edit OrderIndex, Placement or the master's own fields and run Normalize again so parent links
 * are rebuilt from the new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutocadPlugin.Domain
{
    public static class SignHierarchyService
    {
        /// <summary>
        /// Mutates master in place and reassigns master.Slaves to a new list. It is idempotent in
        /// shape: running it on its own output keeps the same faces, parents and placements.
        /// </summary>
        public static void Normalize(SignData master)
        {
            if (master == null) return;

            // A record that is not a master gets an id if it lacks one, cannot keep the ROOT
            // placement, and loses all slaves, so the rest of the method handles only masters.
            if (!master.IsMaster)
            {
                if (String.IsNullOrWhiteSpace(master.LayoutElementId))
                    master.LayoutElementId = SignLayoutRules.NewElementId();
                String placement = SignLayoutPlacement.Normalize(master.LayoutPlacement);
                master.LayoutPlacement = placement == "ROOT" ? "BELOW" : placement;
                master.Slaves = new List<SlaveSpec>();
                return;
            }

            // A missing master id is derived from PostGroupId with order 1, the same scheme
            // EnsureUniqueElementIds uses for slaves with their own OrderIndex.
            if (String.IsNullOrWhiteSpace(master.LayoutElementId))
                master.LayoutElementId = SignLayoutRules.CreateLegacyElementId(master.PostGroupId, 1);
            master.LayoutParentElementId = "";
            master.LayoutPlacement = "ROOT";

            // Slaves without a Code are discarded here for good, because master.Slaves is replaced
            // by the filtered list.
            if (master.Slaves == null) master.Slaves = new List<SlaveSpec>();
            master.Slaves = master.Slaves
                .Where(x => x != null && !String.IsNullOrWhiteSpace(x.Code))
                .OrderBy(x => x.OrderIndex)
                .ToList();

            // Must run before the id sets are built, since those sets assume every slave has a
            // distinct non-blank ElementId that differs from the master id.
            EnsureUniqueElementIds(master);

            // On RM post types reverse faces are not allowed at all, and every remaining non-plate
            // slave is forced to RIGHT further down.
            Boolean rmPost = SignLayoutRules.IsRmPostType(master.PostType);
            if (rmPost)
            {
                master.Slaves.RemoveAll(x => x != null && SignLayoutPlacement.Normalize(x.Placement) == "REVERSE");
            }

            // previousFaceId is the last full face placed so far and starts at the master.
            // processedFaceIds holds faces already placed. knownFaceIds also holds faces that come
            // later, so a plate or reverse may point forward to them.
            String previousFaceId = master.LayoutElementId;
            HashSet<String> processedFaceIds = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            processedFaceIds.Add(master.LayoutElementId);
            HashSet<String> knownFaceIds = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            knownFaceIds.Add(master.LayoutElementId);
            foreach (SlaveSpec item in master.Slaves.Where(IsFullFace))
            {
                if (item != null && !String.IsNullOrWhiteSpace(item.ElementId)) knownFaceIds.Add(item.ElementId);
            }
            // reverseParents records faces that already carry a reverse, which limits each face to
            // one reverse.
            HashSet<String> reverseParents = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            // Counts consecutive RIGHT faces ending at previousFaceId. A value of 1 means the
            // previous face is the master or was placed BELOW.
            Int32 horizontalChain = 1;
            List<SlaveSpec> kept = new List<SlaveSpec>();
            foreach (SlaveSpec current in master.Slaves.OrderBy(x => x.OrderIndex))
            {
                if (current == null) continue;
                Boolean plate = SignLayoutRules.IsPlateCode(current.Code);
                String placement = SignLayoutPlacement.Normalize(current.Placement);
                // Plates never advance previousFaceId, so the next face still chains to the last
                // real face. A plain plate keeps its parent only if that parent is a known face
                // other than itself. Otherwise it hangs under the previous face.
                if (plate)
                {
                    Boolean group = placement == "GROUP_BELOW";
                    current.Placement = group ? "GROUP_BELOW" : "BELOW";
                    if (group)
                    {
                        current.ParentElementId = master.LayoutElementId;
                    }
                    else if (!IsValidKnownFace(current.ParentElementId, current.ElementId, knownFaceIds))
                    {
                        current.ParentElementId = previousFaceId;
                    }
                    kept.Add(current);
                    continue;
                }

                // A reverse stays a reverse only on a face that has no reverse yet, and only in
                // one of two cases. Case one: the face is the previous face and is not in a
                // horizontal run. Case two: the reverse names a known face that is not yet
                // processed. Example: M, A(BELOW), R with no parent leads to parent A, chain 1, so
                // R stays on A. If A were RIGHT, the chain would be 2 and R would become a BELOW
                // face. A second reverse on A also becomes BELOW.
                if (placement == "REVERSE" && !rmPost)
                {
                    Boolean rawParentKnown = IsValidKnownFace(current.ParentElementId, current.ElementId, knownFaceIds);
                    String parent = rawParentKnown ? current.ParentElementId : previousFaceId;
                    Boolean parentAvailable = IsValidProcessedFace(parent, current.ElementId, processedFaceIds);
                    Boolean firstRealParent = !String.IsNullOrWhiteSpace(parent) &&
                                              !reverseParents.Contains(parent) &&
                                              ((parentAvailable &&
                                                horizontalChain == 1 &&
                                                String.Equals(parent, previousFaceId, StringComparison.OrdinalIgnoreCase)) ||
                                               (rawParentKnown && !parentAvailable));
                    if (firstRealParent)
                    {
                        current.ParentElementId = parent;
                        current.Placement = "REVERSE";
                        reverseParents.Add(parent);
                        kept.Add(current);
                        continue;
                    }
                    placement = "BELOW";
                }

                // RM posts lay every face out in one horizontal row.
                if (rmPost)
                {
                    placement = "RIGHT";
                }

                // Putting a face to the RIGHT of a face that has a reverse removes that reverse
                // from kept, so it disappears from master.Slaves entirely. The parent is also
                // freed for a later reverse.
                if (placement == "RIGHT" && reverseParents.Contains(previousFaceId))
                {
                    kept.RemoveAll(x => x != null &&
                                        SignLayoutPlacement.Normalize(x.Placement) == "REVERSE" &&
                                        String.Equals(x.ParentElementId ?? "", previousFaceId ?? "", StringComparison.OrdinalIgnoreCase));
                    reverseParents.Remove(previousFaceId);
                }

                // Any placement other than RIGHT, including unknown values, becomes BELOW, and
                // every face is chained to the face before it.
                current.Placement = placement == "RIGHT" ? "RIGHT" : "BELOW";
                current.ParentElementId = previousFaceId;
                kept.Add(current);
                previousFaceId = current.ElementId;
                processedFaceIds.Add(current.ElementId);
                // For example, RIGHT, RIGHT, BELOW gives chain values 2, 3, 1.
                horizontalChain = current.Placement == "RIGHT" ? horizontalChain + 1 : 1;
            }

            // Group plate fixes need the final face placements, and display ordering needs the
            // final parents, so these steps must run in this order.
            NormalizeGroupPlateRules(master, kept);
            master.Slaves = OrderForDisplay(master, kept);
            SignLayoutRules.CompactOrders(master.Slaves);
        }

        /// <summary>
        /// Rows come out as the master, the master's dependents, then each full face followed by
        /// its dependents, and finally group plates. Only full faces and the master are main rows
        /// for moving.
        /// </summary>
        public static List<SignHierarchyRow> BuildRows(SignData master)
        {
            Normalize(master);
            List<SignHierarchyRow> rows = new List<SignHierarchyRow>();
            if (master == null) return rows;

            rows.Add(new SignHierarchyRow
            {
                IsMaster = true,
                IsDependent = false,
                DisplayOrder = 1,
                IndentLevel = 0,
                ElementId = master.LayoutElementId,
                Code = master.Code ?? "",
                Size = master.Size ?? "",
                ShieldSize = master.ShieldSize ?? "",
                ParentElementId = "",
                Placement = "ROOT",
                Slave = null
            });

            // Master dependents are listed right after the master row, even though OrderForDisplay
            // stores them after all faces.
            AddDependentRows(rows, master.Slaves, master.LayoutElementId);

            foreach (SlaveSpec face in (master.Slaves ?? new List<SlaveSpec>())
                         .Where(IsFullFace)
                         .OrderBy(x => x.OrderIndex)
                         .ToList())
            {
                rows.Add(ToRow(face, false, 0));
                AddDependentRows(rows, master.Slaves, face.ElementId);
            }

            foreach (SlaveSpec group in (master.Slaves ?? new List<SlaveSpec>())
                         .Where(SignLayoutRules.IsGroupPlate)
                         .OrderBy(x => x.OrderIndex))
            {
                rows.Add(ToRow(group, true, 1));
            }

            // Move flags are computed only after every row exists, because they depend on the
            // position of each main row.
            ApplyMoveFlags(rows);
            return rows;
        }

        /// <summary>
        /// Only the sign of delta matters: any negative value moves one step up and any positive
        /// value moves one step down. Returns false when there is no neighbour in that direction.
        /// </summary>
        public static Boolean MoveFace(SignData master, String elementId, Int32 delta)
        {
            Normalize(master);
            if (master == null || String.IsNullOrWhiteSpace(elementId) || delta == 0) return false;

            List<String> faces = GetFullFaceIds(master);
            Int32 index = faces.FindIndex(x => String.Equals(x, elementId, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return false;
            Int32 swapWith = index + (delta < 0 ? -1 : 1);
            if (swapWith < 0 || swapWith >= faces.Count) return false;

            // The master is face 0 and has no OrderIndex to swap, so a move involving it promotes
            // the other face to master. The old master becomes a slave that takes the promoted
            // face's order and placement.
            if (index == 0 || swapWith == 0)
            {
                String promotedId = index == 0 ? faces[swapWith] : faces[index];
                SlaveSpec promoted = FindSlave(master, promotedId);
                if (promoted == null) return false;
                PromoteSlaveToMaster(master, promoted, true);
                Normalize(master);
                return true;
            }

            SlaveSpec a = FindSlave(master, faces[index]);
            SlaveSpec b = FindSlave(master, faces[swapWith]);
            if (a == null || b == null) return false;

            // Swapping both order and placement keeps the layout shape by position: with faces M,
            // A(RIGHT), B(BELOW), moving B up gives M, B(RIGHT), A(BELOW). Normalize then
            // re-chains the parents.
            Int32 order = a.OrderIndex;
            a.OrderIndex = b.OrderIndex;
            b.OrderIndex = order;
            String placement = a.Placement;
            a.Placement = b.Placement;
            b.Placement = placement;
            Normalize(master);
            return true;
        }

        /// <summary>
        /// deleteWholeGroup is set only when the master is deleted and no full face remains to
        /// replace it. In that case all slaves, including group plates, are cleared.
        /// </summary>
        public static Boolean DeleteElement(SignData master, String elementId, out Boolean deleteWholeGroup)
        {
            deleteWholeGroup = false;
            Normalize(master);
            if (master == null || String.IsNullOrWhiteSpace(elementId)) return false;

            if (String.Equals(master.LayoutElementId ?? "", elementId, StringComparison.OrdinalIgnoreCase))
            {
                // The master's plates and reverses are removed first. The promotion below moves
                // every remaining child of the old id to the new master.
                RemoveDependents(master.Slaves, master.LayoutElementId);
                SlaveSpec nextMaster = (master.Slaves ?? new List<SlaveSpec>())
                    .Where(IsFullFace)
                    .OrderBy(x => x.OrderIndex)
                    .FirstOrDefault();
                if (nextMaster == null)
                {
                    master.Slaves.Clear();
                    deleteWholeGroup = true;
                    return true;
                }
                PromoteSlaveToMaster(master, nextMaster, false);
                Normalize(master);
                return true;
            }

            SlaveSpec removed = FindSlave(master, elementId);
            if (removed == null) return false;

            // These values are captured before removal because the removed object is no longer in
            // the list afterwards.
            Boolean wasFullFace = IsFullFace(removed);
            String removedPlacement = removed.Placement;
            Int32 removedOrder = removed.OrderIndex;
            RemoveDependents(master.Slaves, removed.ElementId);
            master.Slaves.RemoveAll(x => x != null && String.Equals(x.ElementId ?? "", removed.ElementId ?? "", StringComparison.OrdinalIgnoreCase));

            // The next face after a deleted face inherits its placement, so the row or column
            // shape stays the same. Example: deleting A(RIGHT) from M, A, B(BELOW) leaves B as
            // RIGHT.
            if (wasFullFace)
            {
                SlaveSpec next = master.Slaves.Where(IsFullFace)
                    .Where(x => x.OrderIndex > removedOrder)
                    .OrderBy(x => x.OrderIndex)
                    .FirstOrDefault();
                if (next != null) next.Placement = removedPlacement;
            }

            Normalize(master);
            return true;
        }

        /// <summary>
        /// Removes every strict dependent hanging under parentElementId, directly or through other
        /// strict dependents, but keeps the parent itself. Full faces and group plates are never
        /// removed here.
        /// </summary>
        public static void RemoveDependents(List<SlaveSpec> slaves, String parentElementId)
        {
            if (slaves == null || String.IsNullOrWhiteSpace(parentElementId)) return;
            HashSet<String> removeIds = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            removeIds.Add(parentElementId);
            Boolean changed;
            // Repeats until a whole pass adds nothing, so chains are found whatever their order in
            // the list.
            do
            {
                changed = false;
                foreach (SlaveSpec item in slaves)
                {
                    if (item == null) continue;
                    if (String.IsNullOrWhiteSpace(item.ElementId) || removeIds.Contains(item.ElementId)) continue;
                    if (!removeIds.Contains(item.ParentElementId)) continue;
                    if (!IsStrictDependent(item)) continue;
                    removeIds.Add(item.ElementId);
                    changed = true;
                }
            } while (changed);
            // The parent was seeded only to start the search and must survive the RemoveAll.
            removeIds.Remove(parentElementId);
            slaves.RemoveAll(x => x != null && removeIds.Contains(x.ElementId));
        }

        /// <summary>
        /// A strict dependent belongs to exactly one parent and is deleted with it: any plate other
        /// than a group plate, or any reverse face.
        /// </summary>
        public static Boolean IsStrictDependent(SlaveSpec slave)
        {
            return slave != null && ((SignLayoutRules.IsPlateCode(slave.Code) && !SignLayoutRules.IsGroupPlate(slave)) ||
                                     SignLayoutPlacement.Normalize(slave.Placement) == "REVERSE");
        }

        public static Boolean HasGroupPlate(SignData master)
        {
            return master != null && (master.Slaves ?? new List<SlaveSpec>()).Any(SignLayoutRules.IsGroupPlate);
        }

        /// <summary>
        /// True only when the candidate is already the single plate in the slave list, matched by
        /// reference or by id. In addition, every full face must be laid out in one RIGHT row.
        /// </summary>
        public static Boolean CanUseGroupPlate(SignData master, SlaveSpec candidate)
        {
            if (master == null || candidate == null || !SignLayoutRules.IsPlateCode(candidate.Code)) return false;
            List<SlaveSpec> plates = (master.Slaves ?? new List<SlaveSpec>()).Where(x => x != null && SignLayoutRules.IsPlateCode(x.Code)).ToList();
            if (plates.Count == 1 && (ReferenceEquals(plates[0], candidate) ||
                (!String.IsNullOrWhiteSpace(plates[0].ElementId) &&
                 String.Equals(plates[0].ElementId, candidate.ElementId, StringComparison.OrdinalIgnoreCase))))
                return HasSingleHorizontalFaceRow(master, master.Slaves);
            return false;
        }

        /// <summary>
        /// Full faces form the main chain of the sign: every non-plate slave that is not a reverse.
        /// </summary>
        public static Boolean IsFullFace(SlaveSpec slave)
        {
            return slave != null && !SignLayoutRules.IsPlateCode(slave.Code) &&
                   SignLayoutPlacement.Normalize(slave.Placement) != "REVERSE";
        }

        /// <summary>
        /// Tolerates a null slave by producing a blank row with DisplayOrder 0.
        /// </summary>
        private static SignHierarchyRow ToRow(SlaveSpec slave, Boolean dependent, Int32 indent)
        {
            SignHierarchyRow row = new SignHierarchyRow();
            row.IsMaster = false;
            row.IsDependent = dependent;
            row.DisplayOrder = slave == null ? 0 : slave.OrderIndex;
            row.IndentLevel = indent;
            row.ElementId = slave == null ? "" : slave.ElementId;
            row.Code = slave == null ? "" : slave.Code ?? "";
            row.Size = slave == null ? "" : slave.Size ?? "";
            row.ShieldSize = slave == null ? "" : slave.ShieldSize ?? "";
            row.ParentElementId = slave == null ? "" : slave.ParentElementId ?? "";
            row.Placement = slave == null ? "" : SignLayoutPlacement.Normalize(slave.Placement);
            row.Slave = slave;
            return row;
        }

        /// <summary>
        /// Reverse faces come before plates. Plates are sorted by ComparePlateCodes and then by
        /// OrderIndex, matching AddStrictDependentsForOrder so rows and list order agree.
        /// </summary>
        private static void AddDependentRows(List<SignHierarchyRow> rows, List<SlaveSpec> slaves, String parentId)
        {
            if (rows == null || slaves == null || String.IsNullOrWhiteSpace(parentId)) return;
            foreach (SlaveSpec child in slaves
                         .Where(IsStrictDependent)
                         .Where(x => String.Equals(x.ParentElementId ?? "", parentId ?? "", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(x => SignLayoutPlacement.Normalize(x.Placement) == "REVERSE" ? 0 : 1)
                         .ThenBy(x => x.Code, new PlateCodeComparer())
                         .ThenBy(x => x.OrderIndex)
                         .ToList())
            {
                rows.Add(ToRow(child, true, 1));
            }
        }

        /// <summary>
        /// Only main rows can move. The master row cannot move up, and the last main row cannot
        /// move down. Example: with M, A, B, A can move both ways and B only up.
        /// </summary>
        private static void ApplyMoveFlags(List<SignHierarchyRow> rows)
        {
            List<SignHierarchyRow> mainRows = rows.Where(x => x != null && !x.IsDependent).ToList();
            for (Int32 i = 0; i < mainRows.Count; i++)
            {
                mainRows[i].CanMoveUp = i > 0 && !mainRows[i].IsMaster;
                mainRows[i].CanMoveDown = i < mainRows.Count - 1;
            }
        }

        /// <summary>
        /// Index 0 is always the master id, which MoveFace relies on to detect moves that involve
        /// the master.
        /// </summary>
        private static List<String> GetFullFaceIds(SignData master)
        {
            List<String> ids = new List<String>();
            if (master == null) return ids;
            ids.Add(master.LayoutElementId);
            ids.AddRange((master.Slaves ?? new List<SlaveSpec>()).Where(IsFullFace).OrderBy(x => x.OrderIndex).Select(x => x.ElementId));
            return ids;
        }

        /// <summary>
        /// Swaps identity by copying the promoted slave's code, sizes and id onto the master
        /// record. The promoted slave's own children already point to that id, so they follow it
        /// without being touched.
        /// </summary>
        private static void PromoteSlaveToMaster(SignData master, SlaveSpec promoted, Boolean keepOldMasterAsSlave)
        {
            if (master == null || promoted == null) return;
            String oldCode = master.Code ?? "";
            String oldSize = master.Size ?? "";
            String oldShield = master.ShieldSize ?? "";
            String oldId = master.LayoutElementId;
            String promotedId = promoted.ElementId;
            String promotedPlacement = SignLayoutPlacement.Normalize(promoted.Placement);

            master.Code = promoted.Code;
            master.Size = promoted.Size;
            master.ShieldSize = promoted.ShieldSize;
            master.LayoutElementId = promotedId;
            master.Slaves.Remove(promoted);

            foreach (SlaveSpec item in master.Slaves)
            {
                if (item == null) continue;
                Boolean wasChild = String.Equals(item.ParentElementId ?? "", oldId ?? "", StringComparison.OrdinalIgnoreCase);
                // When the old master stays as a slave, its plates and reverses keep pointing at
                // the old id and move with it. Its faces and other children are re-pointed to the
                // new master.
                if (wasChild && keepOldMasterAsSlave && IsStrictDependent(item)) continue;
                if (wasChild) item.ParentElementId = promotedId;
            }

            // The old master takes the promoted slave's slot. Normalize later recomputes its
            // parent from the chain.
            if (keepOldMasterAsSlave)
            {
                master.Slaves.Add(new SlaveSpec
                {
                    OrderIndex = promoted.OrderIndex,
                    ElementId = oldId,
                    Code = oldCode,
                    Size = oldSize,
                    ShieldSize = oldShield,
                    ParentElementId = promotedId,
                    Placement = promotedPlacement == "ROOT" ? "BELOW" : promotedPlacement
                });
            }
        }

        private static SlaveSpec FindSlave(SignData master, String elementId)
        {
            if (master == null || String.IsNullOrWhiteSpace(elementId)) return null;
            return (master.Slaves ?? new List<SlaveSpec>())
                .FirstOrDefault(x => x != null && String.Equals(x.ElementId ?? "", elementId ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike IsValidKnownFace, this accepts only faces already placed earlier in the current
        /// walk.
        /// </summary>
        private static Boolean IsValidProcessedFace(String parentId, String selfId, HashSet<String> processedFaceIds)
        {
            return !String.IsNullOrWhiteSpace(parentId) &&
                   !String.Equals(parentId, selfId, StringComparison.OrdinalIgnoreCase) &&
                   processedFaceIds != null &&
                   processedFaceIds.Contains(parentId);
        }

        private static Boolean IsValidKnownFace(String parentId, String selfId, HashSet<String> knownFaceIds)
        {
            return !String.IsNullOrWhiteSpace(parentId) &&
                   !String.Equals(parentId, selfId, StringComparison.OrdinalIgnoreCase) &&
                   knownFaceIds != null &&
                   knownFaceIds.Contains(parentId);
        }

        /// <summary>
        /// A group plate may attach to the master only when it is the only plate of any kind and
        /// the faces form one horizontal row. Otherwise every group plate is set to BELOW under the
        /// last face, or under the master when there are no faces.
        /// </summary>
        private static void NormalizeGroupPlateRules(SignData master, List<SlaveSpec> slaves)
        {
            if (master == null || slaves == null) return;
            List<SlaveSpec> groupPlates = slaves.Where(SignLayoutRules.IsGroupPlate).ToList();
            if (groupPlates.Count == 0) return;

            Int32 plateCount = slaves.Count(x => x != null && SignLayoutRules.IsPlateCode(x.Code));
            Boolean canGroup = groupPlates.Count == 1 && plateCount == 1 &&
                               HasSingleHorizontalFaceRow(master, slaves);
            if (canGroup)
            {
                groupPlates[0].ParentElementId = master.LayoutElementId;
                return;
            }

            String anchorId = master.LayoutElementId;
            SlaveSpec lastFace = slaves.Where(IsFullFace).OrderBy(x => x.OrderIndex).LastOrDefault();
            if (lastFace != null) anchorId = lastFace.ElementId;
            foreach (SlaveSpec groupPlate in groupPlates)
            {
                groupPlate.Placement = "BELOW";
                groupPlate.ParentElementId = anchorId;
            }
        }

        /// <summary>
        /// Example: M, A(RIGHT), B(RIGHT) gives true. If B is BELOW, the result is false, and with
        /// no faces it is also false.
        /// </summary>
        private static Boolean HasSingleHorizontalFaceRow(SignData master, IEnumerable<SlaveSpec> slaves)
        {
            if (master == null || slaves == null) return false;
            List<SlaveSpec> faces = slaves.Where(IsFullFace).OrderBy(x => x.OrderIndex).ToList();
            return faces.Count >= 1 && faces.All(x => SignLayoutPlacement.Normalize(x.Placement) == "RIGHT");
        }

        private sealed class PlateCodeComparer : IComparer<String>
        {
            public Int32 Compare(String x, String y)
            {
                return SignLayoutRules.ComparePlateCodes(x, y);
            }
        }

        /// <summary>
        /// Requires master.Slaves to be non-null. The master id is seeded first, so a slave that
        /// reuses it gets a fresh id. Placements are normalized here in place.
        /// </summary>
        private static void EnsureUniqueElementIds(SignData master)
        {
            HashSet<String> ids = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            ids.Add(master.LayoutElementId);
            foreach (SlaveSpec item in master.Slaves)
            {
                if (item == null) continue;
                if (String.IsNullOrWhiteSpace(item.ElementId))
                    item.ElementId = SignLayoutRules.CreateLegacyElementId(master.PostGroupId, item.OrderIndex);
                // A loop rather than a single check, in case a new id also collides.
                while (ids.Contains(item.ElementId))
                    item.ElementId = SignLayoutRules.NewElementId();
                ids.Add(item.ElementId);
                item.Placement = SignLayoutPlacement.Normalize(item.Placement);
            }
        }

        /// <summary>
        /// Builds the stored order: each face followed by its strict dependents, then the master's
        /// dependents, then anything still unplaced, such as group plates, by OrderIndex.
        /// </summary>
        private static List<SlaveSpec> OrderForDisplay(SignData master, List<SlaveSpec> slaves)
        {
            if (slaves == null) return new List<SlaveSpec>();
            List<SlaveSpec> result = new List<SlaveSpec>();
            HashSet<String> emitted = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (SlaveSpec face in slaves.Where(IsFullFace).OrderBy(x => x.OrderIndex))
            {
                result.Add(face);
                emitted.Add(face.ElementId);
                AddStrictDependentsForOrder(result, emitted, slaves, face.ElementId);
            }
            AddStrictDependentsForOrder(result, emitted, slaves, master.LayoutElementId);
            foreach (SlaveSpec item in slaves.OrderBy(x => x.OrderIndex))
            {
                if (item == null) continue;
                if (!emitted.Contains(item.ElementId))
                {
                    result.Add(item);
                    emitted.Add(item.ElementId);
                }
            }
            return result;
        }

        /// <summary>
        /// The emitted set prevents a slave from being added twice when it is reached through more
        /// than one path.
        /// </summary>
        private static void AddStrictDependentsForOrder(List<SlaveSpec> result, HashSet<String> emitted, List<SlaveSpec> slaves, String parentId)
        {
            foreach (SlaveSpec child in slaves
                         .Where(IsStrictDependent)
                         .Where(x => String.Equals(x.ParentElementId ?? "", parentId ?? "", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(x => SignLayoutPlacement.Normalize(x.Placement) == "REVERSE" ? 0 : 1)
                         .ThenBy(x => x.Code, new PlateCodeComparer())
                         .ThenBy(x => x.OrderIndex)
                         .ToList())
            {
                if (child != null && !emitted.Contains(child.ElementId))
                {
                    result.Add(child);
                    emitted.Add(child.ElementId);
                }
            }
        }
    }
}
