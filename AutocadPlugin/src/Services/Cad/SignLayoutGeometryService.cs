/*
 * Computes where each block of a composite sign goes: a master item plus slave items, each sized
 * from its block definition's geometry. BuildPlan turns the master and every slave, in OrderIndex
 * order, into plan items. LayoutCompositePlan then sets their positions and code-label placement.
 * Items that are neither plates nor REVERSE form rows: a RIGHT placement joins the current row and
 * any other placement starts a new row below. A REVERSE item sits beside its parent, and plates
 * hang in columns under their parent. The arithmetic treats X as an item's horizontal centre and Y
 * as its lower edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    public static class SignLayoutGeometryService
    {
        /// <summary>
        /// Gap in millimetres between stacked rows and between a parent and each plate below it;
        /// converted to drawing units and multiplied by signScale before use.
        /// </summary>
        private const double BaseGapMm = 1.0;
        /// <summary>
        /// Horizontal gap in millimetres between neighbouring members of one row, converted and
        /// scaled like the other gaps.
        /// </summary>
        private const double PlateGapMm = 2.0;
        /// <summary>
        /// Horizontal gap in millimetres between an item's right edge and the left edge of its
        /// REVERSE item.
        /// </summary>
        private const double CodeLabelGapMm = 0.5;

        public static SignLayoutPlan BuildPlan(
            Transaction tr,
            Database db,
            ObjectId masterDefinitionId,
            SignData masterData,
            double signScale,
            IDictionary<string, ObjectId> resolvedDefinitions = null)
        {
            // The three required arguments are checked first; a null masterDefinitionId is allowed
            // and simply yields the fallback size in CreatePlanItem.
            if (tr == null) throw new ArgumentNullException("tr");
            if (db == null) throw new ArgumentNullException("db");
            if (masterData == null) throw new ArgumentNullException("masterData");

            SignLayoutRules.Normalize(masterData);
            var plan = new SignLayoutPlan();
            // The master always gets placement ROOT, OrderIndex 1 and an empty parent, whatever
            // masterData says about its placement.
            SignLayoutPlanItem masterItem = CreatePlanItem(
                tr,
                db,
                masterDefinitionId,
                masterData.LayoutElementId,
                string.Empty,
                "ROOT",
                masterData.Code,
                1,
                true,
                signScale);
            // Items are keyed by ElementId, so a later slave with the same id as an earlier item
            // replaces it in the plan.
            plan.Items[masterItem.ElementId] = masterItem;

            foreach (SlaveSpec slave in masterData.Slaves.OrderBy(s => s.OrderIndex))
            {
                ObjectId definitionId = ObjectId.Null;
                string slaveCode = NormalizeBlockName(slave.Code);
                // When the caller supplies resolved definitions, every slave must have a non-null
                // entry under its ElementId, or the whole plan fails with an exception naming the
                // slave code.
                if (resolvedDefinitions != null)
                {
                    if (!resolvedDefinitions.TryGetValue(slave.ElementId, out definitionId) || definitionId.IsNull)
                    {
                        throw new InvalidOperationException("Не определён блок знака: " + slaveCode);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(slaveCode))
                {
                    try
                    {
                        definitionId = FindBlockDefinitionByName(tr, db, slaveCode);
                        // Only when the name is not yet in the block table is BlockService asked
                        // to create it, and the id is read back only if that call reports success.
                        if (definitionId.IsNull && BlockService.EnsureBlockDefinition(db, slaveCode))
                        {
                            definitionId = BlockService.GetBlockDefinitionId(db, slaveCode);
                        }
                    }
                    catch
                    {
                        // Any failure during lookup or creation is swallowed, so the slave still
                        // gets a plan item, sized by the 600 mm fallback.
                        definitionId = ObjectId.Null;
                    }
                }

                SignLayoutPlanItem item = CreatePlanItem(
                    tr,
                    db,
                    definitionId,
                    slave.ElementId,
                    slave.ParentElementId,
                    slave.Placement,
                    slaveCode,
                    slave.OrderIndex,
                    false,
                    signScale);
                plan.Items[item.ElementId] = item;
            }

            // Layout runs only after every item exists, because row widths and plate columns need
            // the sizes of all members at once.
            LayoutCompositePlan(plan, masterData, db, signScale);
            return plan;
        }

        /// <summary>
        /// Answers, without building a plan, whether an element's code label goes on the left,
        /// mirroring the rules LayoutCompositePlan applies.
        /// </summary>
        public static bool IsCodeLabelOnLeft(SignData masterData, string elementId)
        {
            if (masterData == null || string.IsNullOrWhiteSpace(elementId)) return false;
            SignLayoutRules.Normalize(masterData);

            // An element that is the parent of any REVERSE slave always has its label on the left,
            // matching the override in the layout loop.
            if ((masterData.Slaves ?? new List<SlaveSpec>()).Any(s =>
                s != null &&
                SignLayoutPlacement.Normalize(s.Placement) == "REVERSE" &&
                string.Equals(s.ParentElementId ?? "", elementId, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // Rebuilds the row sequence from the master and the slaves that are neither plates nor
            // REVERSE, using the same RIGHT-joins-current-row rule as BuildRowGroups.
            var rows = new List<Tuple<string, string>>();
            rows.Add(Tuple.Create(masterData.LayoutElementId, "ROOT"));
            foreach (SlaveSpec slave in masterData.Slaves.OrderBy(s => s.OrderIndex))
            {
                if (SignLayoutRules.IsPlateCode(slave.Code)) continue;
                if (SignLayoutPlacement.Normalize(slave.Placement) == "REVERSE") continue;
                rows.Add(Tuple.Create(slave.ElementId, SignLayoutPlacement.Normalize(slave.Placement)));
            }

            var rowElements = new List<List<string>>();
            rowElements.Add(new List<string> { masterData.LayoutElementId });
            for (int i = 1; i < rows.Count; i++)
            {
                if (rows[i].Item2 == "RIGHT")
                {
                    rowElements[rowElements.Count - 1].Add(rows[i].Item1);
                }
                else
                {
                    rowElements.Add(new List<string> { rows[i].Item1 });
                }
            }

            foreach (var row in rowElements)
            {
                int pos = row.FindIndex(id => string.Equals(id, elementId, StringComparison.OrdinalIgnoreCase));
                if (pos < 0) continue;
                // Only the first member of a row with two or more members is on the left; a lone
                // member or any later member is not.
                return row.Count > 1 && pos == 0;
            }

            // An element that is in no row may be a plate: a GROUP_BELOW plate never has a left
            // label, while any other plate inherits the answer from its parent, recursively up the
            // chain.
            var plateSlave = SignLayoutRules.FindByElementId(masterData, elementId);
            if (plateSlave != null && SignLayoutRules.IsPlateCode(plateSlave.Code))
            {
                if (SignLayoutRules.IsGroupPlate(plateSlave))
                {
                    return false;
                }
                return IsCodeLabelOnLeft(masterData, plateSlave.ParentElementId);
            }

            return false;
        }

        /// <summary>
        /// Assigns X, Y and label placement to every plan item in place; BuildPlan calls it once,
        /// after all sizes are known.
        /// </summary>
        private static void LayoutCompositePlan(SignLayoutPlan plan, SignData masterData, Database db, double signScale)
        {
            // Example: in a drawing whose INSUNITS is metres and with signScale 2, baseGap is 1 /
            // 1000 * 2 = 0.002.
            double baseGap = GetModelLengthMm(db, BaseGapMm) * signScale;
            double plateGap = GetModelLengthMm(db, PlateGapMm) * signScale;
            double codeGap = GetModelLengthMm(db, CodeLabelGapMm) * signScale;
            List<SignLayoutPlanItem> ordered = plan.Items.Values.OrderBy(i => i.OrderIndex).ToList();
            List<SignLayoutPlanItem> roots = ordered.Where(i => !i.IsPlate && !i.IsReverse).ToList();
            List<PlacementGroup> rowGroups = BuildRowGroups(roots);
            // Maps each parent id to its single REVERSE child; if a parent has several, only the
            // one with the lowest OrderIndex is kept and the others are never positioned here.
            Dictionary<string, SignLayoutPlanItem> reverseByParent = ordered
                .Where(i => i.IsReverse && !string.IsNullOrWhiteSpace(i.ParentElementId))
                .GroupBy(i => i.ParentElementId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(i => i.OrderIndex).First(),
                    StringComparer.OrdinalIgnoreCase);
            List<SignLayoutPlanItem> plates = ordered
                .Where(IsStandalonePlate)
                .OrderBy(i => i.OrderIndex)
                .ToList();
            // Plates that are not GROUP_BELOW hang under their parent; siblings are ordered by
            // plate code through SignLayoutRules, then by OrderIndex, which sets their
            // top-to-bottom order in the column.
            Dictionary<string, List<SignLayoutPlanItem>> platesByParent = ordered
                .Where(i => i.IsPlate && !IsStandalonePlate(i) && !string.IsNullOrWhiteSpace(i.ParentElementId))
                .GroupBy(i => i.ParentElementId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(i => i.Code, new PlateCodeComparer())
                        .ThenBy(i => i.OrderIndex)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);

            double previousRowBottom = 0.0;
            double previousRowX = 0.0;
            bool firstRow = true;
            foreach (PlacementGroup row in rowGroups)
            {
                // previousRowX is only ever set from rowX, so every row is centred on X = 0.
                double rowX = firstRow ? 0.0 : previousRowX;
                double rowHeight = row.Items.Count == 0 ? 0.0 : row.Items.Max(i => i.Height);
                // The first row's Y is 0; each later row goes baseGap below the lowest point of
                // the previous row, including its plate columns, and then down by the tallest
                // member's height.
                double rowTopY = firstRow ? 0.0 : (previousRowBottom - baseGap - rowHeight);

                var slots = new List<ItemSlot>();
                foreach (SignLayoutPlanItem item in row.Items)
                {
                    SignLayoutPlanItem reverse;
                    reverseByParent.TryGetValue(item.ElementId, out reverse);
                    double plateWidth = GetWidestPlateWidth(item.ElementId, platesByParent);
                    // A member's horizontal extent is the wider of itself and the widest plate
                    // anywhere under it, both centred on the member. Example: item width 600 with
                    // an 800 plate gives extents -400 to 400.
                    double memberLeft = Math.Min(-item.Width * 0.5, -plateWidth * 0.5);
                    double memberRight = Math.Max(item.Width * 0.5, plateWidth * 0.5);
                    if (reverse != null)
                    {
                        // A REVERSE item widens only the right side. Continuing the example with a
                        // reverse width of 400 and codeGap 0.5, the right extent becomes max(400,
                        // 300 + 0.5 + 400) = 700.5.
                        memberRight = Math.Max(memberRight, (item.Width * 0.5) + codeGap + reverse.Width);
                    }

                    slots.Add(new ItemSlot { Item = item, ReverseItem = reverse, LeftExtent = memberLeft, RightExtent = memberRight });
                }

                // With exactly three members, the middle one is pinned to rowX and its neighbours
                // are pushed out by their own extents. Example: middle extents -300..300, left
                // right extent 250 and gap 2 give left X = -300 - 2 - 250 = -552.
                if (slots.Count == 3)
                {
                    slots[1].Item.X = rowX;
                    slots[0].Item.X = rowX + slots[1].LeftExtent - plateGap - slots[0].RightExtent;
                    slots[2].Item.X = rowX + slots[1].RightExtent + plateGap - slots[2].LeftExtent;
                }
                else
                {
                    // Otherwise the members are packed left to right and the whole span is centred
                    // on rowX. Example: two members of -300..300 with gap 2 give a total of 1202,
                    // a cursor of -601, and X values -301 and 301.
                    double total = slots.Sum(w => w.RightExtent - w.LeftExtent);
                    if (slots.Count > 1) total += plateGap * (slots.Count - 1);
                    double cursor = rowX - (total * 0.5);
                    foreach (ItemSlot slot in slots)
                    {
                        slot.Item.X = cursor - slot.LeftExtent;
                        cursor += slot.RightExtent - slot.LeftExtent + plateGap;
                    }
                }

                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot = slots[i];
                    SignLayoutPlanItem item = slot.Item;
                    // All members of a row share one Y, so members of different heights line up on
                    // their lower edges.
                    item.Y = rowTopY;
                    // Default labels: with two or more members, the first is on the left
                    // (BelowLeft), the last is BelowRight and any middle ones are BelowCenter; a
                    // lone member gets BelowRight.
                    item.CodeLabelOnLeft = slots.Count > 1 && i == 0;
                    item.CodeLabelPlacement = GetVerticalCodeLabelPlacement(slots.Count, i);
                    // A REVERSE item overrides the defaults: the parent's label moves to its lower
                    // left, and the reverse item sits codeGap to the right of the parent's edge,
                    // on the same Y, with its label at BelowRight.
                    if (slot.ReverseItem != null)
                    {
                        item.CodeLabelOnLeft = true;
                        item.CodeLabelPlacement = SignCodeLabelPlacement.BelowLeft;
                        slot.ReverseItem.X = item.X + (item.Width * 0.5) + codeGap + (slot.ReverseItem.Width * 0.5);
                        slot.ReverseItem.Y = rowTopY;
                        slot.ReverseItem.CodeLabelOnLeft = false;
                        slot.ReverseItem.CodeLabelPlacement = SignCodeLabelPlacement.BelowRight;
                    }
                }

                double rowBottom = rowTopY;
                foreach (SignLayoutPlanItem item in row.Items)
                {
                    // Plate columns are laid out after the row's X and label values are final,
                    // because plates copy both from their parent.
                    rowBottom = Math.Min(rowBottom, LayoutPlateColumn(plan, item, platesByParent, baseGap));
                }

                previousRowBottom = rowBottom;
                previousRowX = rowX;
                firstRow = false;
            }

            // Standalone plates go last, since they are centred on the finished horizontal span of
            // all rows.
            AppendStandalonePlates(plates, roots, baseGap);

            // When a one-member row is followed by a row with several members, counting REVERSE
            // items, the single item's label moves above it, centred. This runs after plate
            // columns copied label settings, so only the item itself changes.
            for (int i = 1; i < rowGroups.Count; i++)
            {
                PlacementGroup previous = rowGroups[i - 1];
                PlacementGroup current = rowGroups[i];
                if (GetGroupMemberCount(previous, reverseByParent) != 1 || GetGroupMemberCount(current, reverseByParent) <= 1) continue;

                SignLayoutPlanItem previousItem = previous.Items[0];
                previousItem.CodeLabelOnLeft = false;
                previousItem.CodeLabelPlacement = SignCodeLabelPlacement.AboveCenter;
            }
        }

        /// <summary>
        /// Stacks GROUP_BELOW plates downward from the lowest root Y, each centred on the combined
        /// left-to-right span of all root items; with fewer than two roots the plates are left as
        /// created.
        /// </summary>
        private static void AppendStandalonePlates(
            List<SignLayoutPlanItem> plates,
            List<SignLayoutPlanItem> roots,
            double gap)
        {
            if (plates == null || plates.Count == 0 || roots == null || roots.Count < 2) return;
            double left = roots.Min(i => i.X - (i.Width * 0.5));
            double right = roots.Max(i => i.X + (i.Width * 0.5));
            double centerX = (left + right) * 0.5;
            // Starts from the lowest root Y and ignores any plate columns hanging beneath the
            // roots.
            double topY = roots.Min(i => i.Y);

            foreach (SignLayoutPlanItem plate in plates)
            {
                plate.X = centerX;
                plate.Y = topY - gap - plate.Height;
                plate.CodeLabelOnLeft = false;
                plate.CodeLabelPlacement = SignCodeLabelPlacement.BelowCenter;
                // Each plate becomes the new reference, so the next one lands gap below it.
                topY = plate.Y;
            }
        }

        private static SignCodeLabelPlacement GetVerticalCodeLabelPlacement(int memberCount, int index)
        {
            // Example with four members: indexes 0, 1, 2, 3 map to BelowLeft, BelowCenter,
            // BelowCenter, BelowRight.
            if (memberCount <= 1) return SignCodeLabelPlacement.BelowRight;
            if (index <= 0) return SignCodeLabelPlacement.BelowLeft;
            if (index >= memberCount - 1) return SignCodeLabelPlacement.BelowRight;
            return SignCodeLabelPlacement.BelowCenter;
        }

        /// <summary>
        /// Counts a row's visible members: each item plus one more for each item that has a REVERSE
        /// child, so one sign with its reverse counts as 2.
        /// </summary>
        private static int GetGroupMemberCount(PlacementGroup group, Dictionary<string, SignLayoutPlanItem> reverseByParent)
        {
            if (group == null) return 0;
            int count = group.Items.Count;
            foreach (SignLayoutPlanItem item in group.Items)
            {
                if (item != null && reverseByParent.ContainsKey(item.ElementId))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Roots arrive sorted by OrderIndex; the first always opens a row whatever its placement,
        /// RIGHT appends to the open row, and any other placement opens a new row.
        /// </summary>
        private static List<PlacementGroup> BuildRowGroups(List<SignLayoutPlanItem> roots)
        {
            var result = new List<PlacementGroup>();
            if (roots == null || roots.Count == 0) return result;

            PlacementGroup current = new PlacementGroup();
            current.Items.Add(roots[0]);
            result.Add(current);

            for (int i = 1; i < roots.Count; i++)
            {
                SignLayoutPlanItem root = roots[i];
                if (SignLayoutPlacement.Normalize(root.Placement) == "RIGHT")
                {
                    current.Items.Add(root);
                    continue;
                }

                current = new PlacementGroup { ParentId = root.ParentElementId };
                current.Items.Add(root);
                result.Add(current);
            }

            return result;
        }

        /// <summary>
        /// Recursively stacks a parent's plates below it and returns the lowest Y reached; with no
        /// plates it returns the parent's own Y.
        /// </summary>
        private static double LayoutPlateColumn(
            SignLayoutPlan plan,
            SignLayoutPlanItem parent,
            Dictionary<string, List<SignLayoutPlanItem>> platesByParent,
            double gap)
        {
            if (parent == null) return 0.0;
            List<SignLayoutPlanItem> plates;
            if (!platesByParent.TryGetValue(parent.ElementId, out plates) || plates.Count == 0)
            {
                return parent.Y;
            }

            double nextTop = parent.Y;
            foreach (SignLayoutPlanItem plate in plates)
            {
                plate.X = parent.X;
                // Each plate's own sub-column is laid out before the next sibling, so the sibling
                // starts below the whole sub-column, not just below the plate.
                plate.Y = nextTop - gap - plate.Height;
                plate.CodeLabelOnLeft = parent.CodeLabelOnLeft;
                // Plates take their parent's label settings, except that a label above the parent
                // becomes one below the plate.
                plate.CodeLabelPlacement = parent.CodeLabelPlacement == SignCodeLabelPlacement.AboveCenter
                    ? SignCodeLabelPlacement.BelowCenter
                    : parent.CodeLabelPlacement;
                nextTop = LayoutPlateColumn(plan, plate, platesByParent, gap);
            }

            return nextTop;
        }

        /// <summary>
        /// The result is the largest plate width anywhere in the sub-tree, used as horizontal
        /// extent.
        /// </summary>
        private static double GetWidestPlateWidth(string parentElementId, Dictionary<string, List<SignLayoutPlanItem>> platesByParent)
        {
            List<SignLayoutPlanItem> plates;
            // With no plates under this id the width is 0, so the caller's extents fall back to
            // the item's own half width.
            if (!platesByParent.TryGetValue(parentElementId, out plates) || plates.Count == 0)
            {
                return 0.0;
            }

            double widest = 0.0;
            foreach (SignLayoutPlanItem plate in plates)
            {
                widest = Math.Max(widest, plate.Width);
                widest = Math.Max(widest, GetWidestPlateWidth(plate.ElementId, platesByParent));
            }

            return widest;
        }

        /// <summary>
        /// GROUP_BELOW plates are taken out of parent columns and stacked under the whole composite
        /// by AppendStandalonePlates.
        /// </summary>
        private static bool IsStandalonePlate(SignLayoutPlanItem item)
        {
            return item != null && item.IsPlate && SignLayoutPlacement.Normalize(item.Placement) == "GROUP_BELOW";
        }

        private static SignLayoutPlanItem CreatePlanItem(
            Transaction tr,
            Database db,
            ObjectId definitionId,
            string elementId,
            string parentElementId,
            string placement,
            string code,
            int orderIndex,
            bool isMaster,
            double signScale)
        {
            double widthMm;
            double heightMm;
            GetDefinitionExtentsMm(tr, definitionId, out widthMm, out heightMm);
            // A missing or zero-size definition gets 600 mm per side, converted to drawing units;
            // signScale is applied to both measured and fallback sizes.
            if (widthMm <= 0.000001)
            {
                widthMm = GetModelLengthMm(db, 600.0);
            }
            if (heightMm <= 0.000001)
            {
                heightMm = GetModelLengthMm(db, 600.0);
            }

            string normalizedPlacement = isMaster ? "ROOT" : SignLayoutPlacement.Normalize(placement);
            return new SignLayoutPlanItem
            {
                ElementId = string.IsNullOrWhiteSpace(elementId) ? SignLayoutRules.NewElementId() : elementId,
                ParentElementId = parentElementId ?? string.Empty,
                Placement = normalizedPlacement,
                Code = code ?? string.Empty,
                OrderIndex = orderIndex,
                IsMaster = isMaster,
                IsPlate = SignLayoutRules.IsPlateCode(code),
                IsReverse = normalizedPlacement == "REVERSE",
                Width = widthMm * signScale,
                Height = heightMm * signScale,
                CodeLabelPlacement = SignCodeLabelPlacement.BelowRight,
                BlockDefinitionId = definitionId
            };
        }

        /// <summary>
        /// Measures a block definition's drawing-unit bounding box in X and Y; returns 0 by 0 for a
        /// null, invalid or erased id, for a non-block object or on any error.
        /// </summary>
        private static void GetDefinitionExtentsMm(Transaction tr, ObjectId definitionId, out double width, out double height)
        {
            width = 0.0;
            height = 0.0;
            if (definitionId.IsNull || !definitionId.IsValid || definitionId.IsErased) return;

            try
            {
                var btr = tr.GetObject(definitionId, OpenMode.ForRead, false) as BlockTableRecord;
                if (btr == null) return;

                var fullBounds = new ExtentsAccumulator();
                var signBounds = new ExtentsAccumulator();
                foreach (ObjectId entityId in btr)
                {
                    var entity = tr.GetObject(entityId, OpenMode.ForRead, false) as Entity;
                    // Erased and invisible entities do not count toward the size.
                    if (entity == null || entity.IsErased || !entity.Visible) continue;
                    try
                    {
                        Extents3d ext = entity.GeometricExtents;
                        fullBounds.Include(ext);
                        // Text, MText and attribute definitions count only toward the full bounds,
                        // so labels do not widen the measured sign.
                        if (!IsLabelEntity(entity))
                        {
                            signBounds.Include(ext);
                        }
                    }
                    catch
                    {
                    }
                }

                if (!fullBounds.HasExtents) return;
                // The sign-only bounds are used when any non-label entity exists, and each axis
                // falls back to the full bounds if its sign-only size is effectively zero.
                ExtentsAccumulator selectedBounds = signBounds.HasExtents ? signBounds : fullBounds;
                width = selectedBounds.Width > 0.000001 ? selectedBounds.Width : fullBounds.Width;
                height = selectedBounds.Height > 0.000001 ? selectedBounds.Height : fullBounds.Height;
            }
            catch
            {
                width = 0.0;
                height = 0.0;
            }
        }

        private static bool IsLabelEntity(Entity entity)
        {
            return entity is DBText || entity is MText || entity is AttributeDefinition;
        }

        private static ObjectId FindBlockDefinitionByName(Transaction tr, Database db, string name)
        {
            if (tr == null || db == null || string.IsNullOrWhiteSpace(name)) return ObjectId.Null;
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            if (bt == null || !bt.Has(name)) return ObjectId.Null;
            return bt[name];
        }

        /// <summary>
        /// Converts a millimetre length to drawing units from INSUNITS: metres divide by 1000 and
        /// centimetres by 10; every other unit, or a failure reading it, returns the value
        /// unchanged.
        /// </summary>
        private static double GetModelLengthMm(Database db, double millimeters)
        {
            try
            {
                if (db.Insunits == UnitsValue.Meters)
                {
                    return millimeters / 1000.0;
                }
                if (db.Insunits == UnitsValue.Centimeters)
                {
                    return millimeters / 10.0;
                }
            }
            catch
            {
            }
            return millimeters;
        }

        /// <summary>
        /// Keeps only the text before the first space, after turning non-breaking spaces into
        /// spaces and trimming. Example: "A1 extra" becomes "A1".
        /// </summary>
        private static string NormalizeBlockName(string code)
        {
            string normalized = (code ?? "").Replace('\u00A0', ' ').Trim();
            int sep = normalized.IndexOf(' ');
            if (sep > 0) normalized = normalized.Substring(0, sep);
            return normalized;
        }

        private sealed class PlacementGroup
        {
            public string ParentId;
            public readonly List<SignLayoutPlanItem> Items = new List<SignLayoutPlanItem>();
        }

        /// <summary>
        /// Holds one row member together with its optional REVERSE item and its horizontal extents
        /// relative to the member's centre X.
        /// </summary>
        private sealed class ItemSlot
        {
            public SignLayoutPlanItem Item;
            public SignLayoutPlanItem ReverseItem;
            public double LeftExtent;
            public double RightExtent;
        }

        private sealed class ExtentsAccumulator
        {
            /// <summary>
            /// Sentinel starting values are replaced by the first Include; HasExtents keeps Width
            /// and Height at 0 until then.
            /// </summary>
            private double _minX = double.MaxValue;
            private double _maxX = double.MinValue;
            private double _minY = double.MaxValue;
            private double _maxY = double.MinValue;

            public bool HasExtents { get; private set; }
            public double Width
            {
                get { return HasExtents ? Math.Max(0.0, _maxX - _minX) : 0.0; }
            }
            public double Height
            {
                get { return HasExtents ? Math.Max(0.0, _maxY - _minY) : 0.0; }
            }

            public void Include(Extents3d ext)
            {
                _minX = Math.Min(_minX, ext.MinPoint.X);
                _maxX = Math.Max(_maxX, ext.MaxPoint.X);
                _minY = Math.Min(_minY, ext.MinPoint.Y);
                _maxY = Math.Max(_maxY, ext.MaxPoint.Y);
                HasExtents = true;
            }
        }

        /// <summary>
        /// Adapts SignLayoutRules.ComparePlateCodes to IComparer so LINQ OrderBy can sort sibling
        /// plates by code.
        /// </summary>
        private sealed class PlateCodeComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                return SignLayoutRules.ComparePlateCodes(x, y);
            }
        }
    }
}
