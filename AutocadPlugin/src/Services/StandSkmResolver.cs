/*
 * Builds the "СКМ<base>.<NN>" option strings for a group made of one master shield and one or more
 * slave shields, reading everything from a JSON catalogue. The entry point maps each sign code to
 * a shape name through shapeRules, then looks the joined shapes up in standMap or standMapV2 and
 * reads the matching metal[group][size][wind] array. When those lookups fail, it estimates a
 * result from summed shield sizes or areas and a cross-section taken from catalogue samples, and
 * marks such options with " (расчёт)". For layouts with plates, reverse-side slaves, or both right
 * and below neighbours, it rebuilds the layout as a tree, finds the largest stacked shield sum,
 * and puts that number into the bases of the primary options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services
{
    /// <summary>
    /// Holds no fields; every call reads only the catalogue JObject, the labels and the slave list
    /// passed in, so results depend on nothing but the arguments.
    /// </summary>
    public static class StandSkmResolver
    {
        /// <summary>
        /// Returns an empty list for a null root, a catalogue without a stand section, a group with
        /// no slaves, or a null slave or slave with a blank code. Shape lookup failures fall back
        /// to the size-sum estimate. Layout merging is applied only when HasLayoutSlave finds
        /// plates, reverse slaves or mixed below and right placement.
        /// </summary>
        public static List<string> ResolveSkmOptionsForGroup(
            JObject root,
            string windZone,
            string masterSizeLabel,
            string masterCode,
            List<SlaveSpec> slaves,
            string masterShieldSize)
        {
            var result = new List<string>();
            if (root == null) return result;
            // GetStandRoot accepts either a root that carries standMap and metal itself, or one
            // that nests them under "stand".
            var stand = GetStandRoot(root);
            if (stand == null) return result;

            // The count includes the master, so a group with zero slaves gives 1 and returns
            // empty: a lone sign never gets options here.
            int shieldsCount = 1 + (slaves == null ? 0 : slaves.Count);
            if (shieldsCount <= 1) return result;
            var orderedShapes = new List<string>(shieldsCount);
            bool allShapesResolved = true;

            // orderedShapes keeps the master at index 0 and slaves[i] at index i + 1;
            // HasLayoutSlave and BuildLayoutNodes rely on this alignment.
            string masterShape = ResolveStandShape(stand, root, masterCode);
            if (string.IsNullOrWhiteSpace(masterShape))
                allShapesResolved = false;
            else
                orderedShapes.Add(masterShape);

            if (slaves != null)
            {
                foreach (var s in slaves)
                {
                    // A null slave or a slave without a code aborts the whole group with an empty
                    // list, unlike an unresolved shape, which only switches to the sum-based path
                    // below.
                    if (s == null || string.IsNullOrWhiteSpace(s.Code))
                        return new List<string>();

                    string shape = ResolveStandShape(stand, root, s.Code);
                    if (string.IsNullOrWhiteSpace(shape))
                        allShapesResolved = false;
                    else
                        orderedShapes.Add(shape);
                }
            }

            // Without a shape for every shield the "+"-joined key cannot be built, so options come
            // from size and area sums instead. In that branch the result is returned directly and
            // never merged with a layout calculation.
            if (!allShapesResolved || orderedShapes.Count != shieldsCount)
                return ResolveSkmOptionsBySum(root, stand, windZone, masterSizeLabel, masterShieldSize, slaves);

            // preferExactByGroupTotal is set when no slave sits to the right or on the reverse,
            // which makes ResolvePrimaryOptions try the literal shape-key group before the
            // signature match.
            bool hasLayoutSlave = HasLayoutSlave(slaves, orderedShapes);
            bool allSlavesBelow = AllSlavesBelow(slaves);
            var primary = ResolvePrimaryOptions(root, stand, windZone, masterSizeLabel, masterShieldSize, slaves, orderedShapes, allSlavesBelow);
            // A primary result with no options means neither table lookups nor the fallback
            // produced anything, so the group gets an empty list.
            if (primary == null || primary.Options.Count == 0)
                return new List<string>();
            if (!hasLayoutSlave)
                return primary.Options;

            // The layout calculation yields numbers only; they are combined with the bases of the
            // primary options, so a missing calculation simply keeps the primary options.
            var layoutCalc = ResolveLayoutCalculated(stand, windZone, masterSizeLabel, orderedShapes, slaves, masterShieldSize);
            if (layoutCalc == null || layoutCalc.Thicknesses.Count == 0)
                return primary.Options;

            // If every merged entry was dropped (for example because no primary option contains a
            // readable "СКМn." base), the primary options are returned as they are.
            var merged = MergeStandaloneFirst(primary, layoutCalc);
            return merged.Count > 0 ? merged : primary.Options;
        }

        /// <summary>
        /// Tries catalogue lookups in a fixed order and returns the first non-empty option list;
        /// only when all of them fail does it use the sum-based estimate and flag UsedFallback.
        /// </summary>
        private static SkmOptionsResult ResolvePrimaryOptions(
            JObject fullRoot,
            JObject stand,
            string windZone,
            string masterSizeLabel,
            string masterShieldSize,
            List<SlaveSpec> slaves,
            List<string> orderedShapes,
            bool preferExactByGroupTotal)
        {
            // Example: a circle master with a triangle slave gives "circle+triangle", the same
            // text the standMap arrays are compared against.
            string key = string.Join("+", orderedShapes.ToArray());
            string groupIdByArticles = ResolveGroupIdBySkmArticles(stand, key);

            // When all slaves are below, the group found by the literal key wins over the
            // standMapV2 signature match; otherwise the signature match comes first and the key
            // group is the second try.
            if (preferExactByGroupTotal)
            {
                var exactByThickness = GetFlatMetalOptions(stand, groupIdByArticles, masterSizeLabel, windZone, masterShieldSize, slaves);
                if (exactByThickness != null && exactByThickness.Count > 0)
                    return new SkmOptionsResult(exactByThickness, false);
            }

            string groupIdByShapes = ResolveGroupIdByShapes(stand, orderedShapes);
            List<string> byFlat = GetFlatMetalOptions(stand, groupIdByShapes, masterSizeLabel, windZone, masterShieldSize, slaves);
            if (byFlat != null && byFlat.Count > 0)
                return new SkmOptionsResult(byFlat, false);

            var byGroupIdArticles = GetFlatMetalOptions(stand, groupIdByArticles, masterSizeLabel, windZone, masterShieldSize, slaves);
            if (byGroupIdArticles != null && byGroupIdArticles.Count > 0)
                return new SkmOptionsResult(byGroupIdArticles, false);

            // UsedFallback = true makes MergeStandaloneFirst append " (расчёт)" to every merged
            // option.
            var fallback = ResolveSkmOptionsBySum(fullRoot, stand, windZone, masterSizeLabel, masterShieldSize, slaves);
            return new SkmOptionsResult(fallback, true);
        }

        /// <summary>
        /// Decides whether the layout needs the tree calculation: true when the master or any slave
        /// shape is a tab7 plate, any slave is REVERSE, or non-plate slaves appear both BELOW and
        /// RIGHT. Example: two non-plate BELOW slaves give false; one BELOW and one RIGHT give
        /// true.
        /// </summary>
        private static bool HasLayoutSlave(List<SlaveSpec> slaves, List<string> orderedShapes)
        {
            if (slaves == null || slaves.Count == 0 || orderedShapes == null || orderedShapes.Count == 0)
                return false;

            bool hasReverse = false;
            // A plate master alone is enough to turn the calculation on.
            bool hasPlate = IsTab7Shape(orderedShapes[0]);
            bool hasBelow = false;
            bool hasRight = false;
            for (int i = 0; i < slaves.Count; i++)
            {
                // orderedShapes[i + 1] belongs to slaves[i] because index 0 is the master. A
                // missing entry is treated as not a plate.
                bool isPlate = IsTab7Shape((i + 1) < orderedShapes.Count ? orderedShapes[i + 1] : null);
                if (isPlate)
                    hasPlate = true;

                var slave = slaves[i];
                string placement = SignLayoutPlacement.Normalize(slave == null ? null : slave.Placement);
                // isPlate is recorded before this check, so a REVERSE slave with a plate shape
                // still sets both flags.
                if (placement == "REVERSE")
                {
                    hasReverse = true;
                    continue;
                }

                // Plates do not count towards the BELOW/RIGHT mix; only real shields do.
                if (isPlate)
                    continue;

                if (placement == "BELOW")
                    hasBelow = true;
                else if (placement == "RIGHT")
                    hasRight = true;
            }

            return hasPlate || hasReverse || (hasBelow && hasRight);
        }

        /// <summary>
        /// Returns true when no slave's normalized placement is RIGHT or REVERSE; any other value,
        /// including whatever Normalize gives for a null slave, counts as below. An empty or null
        /// list returns false.
        /// </summary>
        private static bool AllSlavesBelow(List<SlaveSpec> slaves)
        {
            if (slaves == null || slaves.Count == 0)
                return false;

            foreach (var slave in slaves)
            {
                string placement = SignLayoutPlacement.Normalize(slave == null ? null : slave.Placement);
                if (placement == "RIGHT" || placement == "REVERSE")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Produces the number or numbers to merge into the primary bases: either coefficients read
        /// from the catalogue for the column's shapes, or a computed min/max pair. Returns null
        /// when the tree is empty or the best column has no positive size.
        /// </summary>
        private static SkmCountsResult ResolveLayoutCalculated(
            JObject stand,
            string windZone,
            string masterSizeLabel,
            List<string> orderedShapes,
            List<SlaveSpec> slaves,
            string masterShieldSize)
        {
            var nodes = BuildLayoutNodes(orderedShapes, slaves, masterShieldSize);
            if (nodes.Count == 0)
                return null;

            // The path set starts empty and uses the same case-insensitive comparison as node ids,
            // so cycle detection matches parent lookup.
            var subtree = CalculateLayoutSubtree(nodes[0], nodes, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            if (subtree == null || subtree.Total <= 0 || subtree.ShieldSizes.Count == 0)
                return null;

            List<int> sums;
            // The catalogue pair lookup is tried only for a plate-free column with at least two
            // shields; its numbers are taken as exact, so UsedFallbackCounts stays false.
            if (!subtree.HasPlate && subtree.ShieldShapes.Count >= 2)
            {
                var byStandMapPair = TryResolveByStandMapPair(stand, subtree.ShieldShapes, masterSizeLabel, windZone);
                if (byStandMapPair != null && byStandMapPair.Count > 0)
                    return new SkmCountsResult(byStandMapPair, false);
            }

            // Computed sums are flagged as fallback, which adds " (расчёт)" to every merged
            // option.
            sums = BuildCalcSums(subtree.ShieldSizes);
            if (sums.Count <= 0)
                return null;

            return new SkmCountsResult(sums, true);
        }

        /// <summary>
        /// Turns the master and slaves into a flat list of ShieldNode with parent links, ready for
        /// CalculateLayoutSubtree. The root is always element 0, and every non-root node ends up
        /// with a parent id that exists in the list.
        /// </summary>
        private static List<ShieldNode> BuildLayoutNodes(List<string> orderedShapes, List<SlaveSpec> slaves, string masterShieldSize)
        {
            var result = new List<ShieldNode>();
            if (orderedShapes == null || orderedShapes.Count == 0)
                return result;

            var takenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The root gets the fixed id "__root__" and OrderIndex 1, so default slave order
            // indexes start at 2 and AppendPlatesBetween can compare against it.
            var root = new ShieldNode
            {
                NodeId = "__root__",
                ParentId = "",
                Placement = "ROOT",
                Shape = orderedShapes[0],
                ShieldSize = masterShieldSize,
                OrderIndex = 1,
                IsRoot = true,
                IsPlate = IsTab7Shape(orderedShapes[0]),
                IsReverse = false
            };
            result.Add(root);
            takenIds.Add(root.NodeId);

            if (slaves != null)
            {
                for (int i = 0; i < slaves.Count; i++)
                {
                    var slave = slaves[i];
                    if (slave == null)
                        continue;

                    // A slave without ElementId gets a positional id: the first slave (i = 0)
                    // becomes "__slave_2", matching its default OrderIndex.
                    string elementId = string.IsNullOrWhiteSpace(slave.ElementId)
                        ? "__slave_" + (i + 2)
                        : slave.ElementId.Trim();
                    string uniqueElementId = elementId;
                    string prefix = elementId;
                    int attempt = 1;
                    // Duplicate ids get a numeric suffix: two slaves with id "A" become "A" and
                    // "A_2", a third becomes "A_3". Children whose ParentId is "A" attach to the
                    // first one.
                    while (takenIds.Contains(uniqueElementId))
                    {
                        attempt++;
                        uniqueElementId = prefix + "_" + attempt;
                    }
                    takenIds.Add(uniqueElementId);

                    // The shape index is i + 1 even when earlier null slaves were skipped, so each
                    // node keeps the shape resolved for its own slave.
                    string shape = (i + 1) < orderedShapes.Count ? orderedShapes[i + 1] : null;
                    string placement = SignLayoutPlacement.Normalize(slave.Placement);
                    result.Add(new ShieldNode
                    {
                        NodeId = uniqueElementId,
                        ParentId = (slave.ParentElementId ?? "").Trim(),
                        Placement = placement,
                        Shape = shape,
                        ShieldSize = slave.ShieldSize,
                        OrderIndex = slave.OrderIndex > 0 ? slave.OrderIndex : (i + 2),
                        IsRoot = false,
                        IsPlate = IsTab7Shape(shape),
                        IsReverse = placement == "REVERSE"
                    });
                }
            }

            // Ids are gathered only after every node exists, so a slave may name a parent that
            // appears later in the list.
            var nodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in result)
                nodeIds.Add(node.NodeId);

            foreach (var node in result)
            {
                if (node.IsRoot)
                    continue;
                // Blank or unknown parents are reattached to the root. Parent links between slaves
                // can still form a loop; CalculateLayoutSubtree and HasShieldBelow stop on it
                // through their path sets.
                if (string.IsNullOrWhiteSpace(node.ParentId) || !nodeIds.Contains(node.ParentId))
                    node.ParentId = root.NodeId;
            }

            return result;
        }

        /// <summary>
        /// Returns the largest total reachable from this node: its own size, a RIGHT child's
        /// subtree instead of it, or own size plus in-between plates plus a BELOW child's subtree.
        /// Example: master 900 with a BELOW slave 600 and a RIGHT slave 700 gives max(900, 700, 900
        /// + 600) = 1500.
        /// </summary>
        private static ShieldTotals CalculateLayoutSubtree(ShieldNode node, List<ShieldNode> allNodes, HashSet<string> path)
        {
            // Reverse nodes contribute nothing, and neither does anything attached beneath them.
            if (node == null || allNodes == null || node.IsReverse)
                return new ShieldTotals();

            // A node already on the current path means a parent loop; it yields empty totals
            // instead of recursing forever.
            if (path.Contains(node.NodeId))
                return new ShieldTotals();

            path.Add(node.NodeId);

            var own = new ShieldTotals();
            // A plate counts as its own size only when a real shield eventually hangs below it
            // through BELOW links; a plate at the bottom of a column adds nothing.
            bool plateAboveShield = node.IsPlate && HasShieldBelow(node, allNodes, path);
            if ((!node.IsPlate || plateAboveShield))
            {
                // ParseShieldSizeToInt takes the first digit run, so a size like "900x600" counts
                // as 900.
                int ownSize = ParseShieldSizeToInt(node.ShieldSize);
                if (ownSize > 0)
                {
                    own.Total = ownSize;
                    own.ShieldSizes.Add(node.ShieldSize);
                    // Plates set HasPlate but never add a shape, which keeps
                    // ResolveLayoutCalculated from using the catalogue pair lookup for plate
                    // columns.
                    if (node.IsPlate)
                        own.HasPlate = true;
                    else if (!string.IsNullOrWhiteSpace(node.Shape))
                        own.ShieldShapes.Add(node.Shape);
                }
            }

            // best starts as a copy so that replacing it with a child's totals never changes own,
            // which the BELOW loop still needs.
            var best = own.Clone();
            // A RIGHT child's whole subtree competes with own rather than adding to it. Example:
            // own 900 and a RIGHT subtree of 1200 give 1200.
            foreach (var child in GetChildren(node, allNodes))
            {
                if (child.IsReverse)
                    continue;

                if (SignLayoutPlacement.Normalize(child.Placement) != "RIGHT")
                    continue;

                var childSubtree = CalculateLayoutSubtree(child, allNodes, path);
                // The strict comparison keeps the earlier result on ties, so an equal RIGHT
                // subtree does not replace own.
                if (childSubtree != null && childSubtree.Total > best.Total)
                    best = childSubtree;
            }

            // BELOW children are stacked: each is added to a fresh copy of own, never to a RIGHT
            // winner or another BELOW branch.
            foreach (var child in GetChildren(node, allNodes))
            {
                if (child.IsReverse)
                    continue;

                if (SignLayoutPlacement.Normalize(child.Placement) != "BELOW")
                    continue;

                var childSubtree = CalculateLayoutSubtree(child, allNodes, path);
                var combined = own.Clone();
                // Plates placed between this node and the BELOW child in order are added before
                // the child's subtree.
                AppendPlatesBetween(combined, node, child, allNodes);
                AppendSubtree(combined, childSubtree);
                if (combined.Total > best.Total)
                    best = combined;
            }

            // The node leaves the path on return so a sibling branch may visit it again; only the
            // current chain blocks revisits.
            path.Remove(node.NodeId);
            return best;
        }

        /// <summary>
        /// Lists the non-root nodes whose ParentId equals the parent's id (case-insensitive),
        /// ordered by OrderIndex. List.Sort is not stable, so nodes with equal OrderIndex may come
        /// back in any order.
        /// </summary>
        private static List<ShieldNode> GetChildren(ShieldNode parent, List<ShieldNode> allNodes)
        {
            var result = new List<ShieldNode>();
            if (parent == null || allNodes == null)
                return result;

            foreach (var node in allNodes)
            {
                if (node == null || node.IsRoot)
                    continue;
                if (!string.Equals(node.ParentId ?? "", parent.NodeId ?? "", StringComparison.OrdinalIgnoreCase))
                    continue;
                result.Add(node);
            }

            result.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));

            return result;
        }

        /// <summary>
        /// True when a non-reverse BELOW child is a real shield, or a BELOW plate has one further
        /// down. Children already on the path are skipped, so a parent loop ends the search instead
        /// of recursing.
        /// </summary>
        private static bool HasShieldBelow(
            ShieldNode parent,
            List<ShieldNode> allNodes,
            HashSet<string> path)
        {
            if (parent == null || allNodes == null)
                return false;

            foreach (var child in GetChildren(parent, allNodes))
            {
                if (child == null || child.IsReverse)
                    continue;
                if (path.Contains(child.NodeId))
                    continue;
                if (SignLayoutPlacement.Normalize(child.Placement) != "BELOW")
                    continue;
                if (child.IsPlate)
                {
                    // The plate joins the path only for its own nested search and is removed
                    // afterwards, leaving the caller's path as it was.
                    path.Add(child.NodeId);
                    bool nested = HasShieldBelow(child, allNodes, path);
                    path.Remove(child.NodeId);
                    if (nested)
                        return true;

                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the plates that share the parent with the BELOW child and have an OrderIndex
        /// strictly between the parent's and the child's. Example: parent 1, plate 2, below child 3
        /// adds the plate; a plate with index 4 does not. The plate's own placement is not checked
        /// here.
        /// </summary>
        private static void AppendPlatesBetween(
            ShieldTotals target,
            ShieldNode parent,
            ShieldNode belowNode,
            List<ShieldNode> allNodes)
        {
            if (target == null || parent == null || belowNode == null || allNodes == null)
                return;

            foreach (var child in allNodes)
            {
                if (child == null || !child.IsPlate || child.IsReverse)
                    continue;
                if (!string.Equals(child.ParentId ?? "", parent.NodeId ?? "", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (child.OrderIndex <= parent.OrderIndex || child.OrderIndex >= belowNode.OrderIndex)
                    continue;

                // Plates without a positive leading number are left out instead of cancelling the
                // column.
                int size = ParseShieldSizeToInt(child.ShieldSize);
                if (size <= 0)
                    continue;

                target.Total += size;
                target.ShieldSizes.Add(child.ShieldSize);
                target.HasPlate = true;
            }
        }

        /// <summary>
        /// Adds the source totals and lists onto the target; the source object itself is not
        /// changed.
        /// </summary>
        private static void AppendSubtree(ShieldTotals target, ShieldTotals source)
        {
            if (target == null || source == null)
                return;

            target.Total += source.Total;
            target.HasPlate = target.HasPlate || source.HasPlate;
            target.ShieldShapes.AddRange(source.ShieldShapes);
            target.ShieldSizes.AddRange(source.ShieldSizes);
        }

        /// <summary>
        /// Looks the column's shape key up in standMap and reads the coefficients ("СКМ3.40" gives
        /// 40) from that group's metal array for the given size and wind zone. Returns null rather
        /// than an empty list when nothing usable is found.
        /// </summary>
        private static List<int> TryResolveByStandMapPair(
            JObject stand,
            List<string> orderedShapes,
            string masterSizeLabel,
            string windZone)
        {
            if (stand == null || orderedShapes == null || orderedShapes.Count < 2)
                return null;

            string key = string.Join("+", orderedShapes.ToArray());
            string groupId = ResolveGroupIdBySkmArticles(stand, key);
            // Groups whose id starts with "21/" are skipped, because their arrays are handled by
            // scaling elsewhere.
            if (string.IsNullOrWhiteSpace(groupId) || IsSkmSectionKey(groupId))
                return null;

            var arr = stand["metal"]?[groupId]?[masterSizeLabel]?[windZone] as JArray;
            if (arr == null)
                return null;

            var result = new List<int>();
            // Entries without a "СКМn.NN" match or with a zero coefficient are dropped.
            foreach (var s in arr.Values<string>())
            {
                int total = ExtractSkmCoefficient(s);
                if (total > 0)
                    result.Add(total);
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Any size without a positive number cancels the whole calculation.
        /// </summary>
        private static List<int> BuildCalcSums(List<string> shieldSizes)
        {
            // Worked example: sizes "900" and "600" give 1500; min = ceil((1500 + 2200) / 100) =
            // 37, rounded to 40; max = ceil((1500 + 2700) / 100) = 42, rounded to 45; result [40,
            // 45].
            var result = new List<int>();
            if (shieldSizes == null || shieldSizes.Count == 0)
                return result;

            int sum = 0;
            foreach (var size in shieldSizes)
            {
                int part = ParseShieldSizeToInt(size);
                if (part <= 0)
                    return new List<int>();
                sum += part;
            }

            int min = CeilToStep5((int)Math.Ceiling(((double)sum + 1500.0 + 700.0) / 100.0));
            int max = CeilToStep5((int)Math.Ceiling(((double)sum + 2000.0 + 700.0) / 100.0));
            result.Add(min);
            result.Add(max);
            return result;
        }

        /// <summary>
        /// Builds one option per position by taking the base from the primary option and the number
        /// from the layout calculation. Example: primary ["СКМ3.40", "СКМ4.45"] with layout [50]
        /// gives "СКМ3.50" and "СКМ4.50".
        /// </summary>
        private static List<string> MergeStandaloneFirst(SkmOptionsResult primary, SkmCountsResult layoutCalc)
        {
            var result = new List<string>();
            if (primary == null || layoutCalc == null || primary.Options.Count == 0 || layoutCalc.Thicknesses.Count == 0)
                return result;

            // The shorter list repeats its last element, so both lists may have different lengths
            // without going out of range.
            int count = Math.Max(primary.Options.Count, layoutCalc.Thicknesses.Count);
            bool forceCalculated = primary.UsedFallback || layoutCalc.UsedFallbackCounts;
            for (int i = 0; i < count; i++)
            {
                string primaryText = primary.Options[Math.Min(i, primary.Options.Count - 1)];
                string skm = ExtractSkmBase(primaryText);
                // Primary options without a readable "СКМn." base are skipped, which can leave the
                // result empty.
                if (string.IsNullOrWhiteSpace(skm))
                    continue;

                int layoutTotal = layoutCalc.Thicknesses[Math.Min(i, layoutCalc.Thicknesses.Count - 1)];
                string combined = FormatSkmOption(skm, layoutTotal);
                if (string.IsNullOrWhiteSpace(combined))
                    continue;

                // The suffix is added when either side used a fallback or the primary text itself
                // already carried a calculation marker.
                if (forceCalculated || IsCalculatedOption(primaryText))
                    combined += " (расчёт)";

                // Duplicates are dropped case-insensitively, so positions that produce the same
                // string collapse into one.
                if (!ContainsSkmOption(result, combined))
                    result.Add(combined);
            }

            return result;
        }

        /// <summary>
        /// Case-insensitive membership test in which null entries and a null option compare as
        /// empty strings.
        /// </summary>
        private static bool ContainsSkmOption(List<string> options, string option)
        {
            if (options == null)
                return false;

            foreach (var item in options)
            {
                if (string.Equals(item ?? "", option ?? "", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the key is blank or the metal array is missing, and a possibly empty
        /// list otherwise; callers treat both as no result. "21/" keys are rescaled to the group's
        /// total size; other keys return the stored strings trimmed, blanks removed.
        /// </summary>
        private static List<string> GetFlatMetalOptions(
            JObject stand,
            string key,
            string masterSizeLabel,
            string windZone,
            string masterShieldSize,
            List<SlaveSpec> slaves)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            var arr = stand["metal"]?[key]?[masterSizeLabel]?[windZone] as JArray;
            if (arr == null)
                return null;

            if (IsSkmSectionKey(key))
                return ScaleSkmMasterOptions(arr, masterShieldSize, slaves);

            var result = new List<string>();
            foreach (var value in arr.Values<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                    result.Add(value.Trim());
            }

            return result;
        }

        private static bool IsSkmSectionKey(string key)
        {
            return !string.IsNullOrWhiteSpace(key)
                && key.StartsWith("21/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the bases of the first two stored options and replaces their numbers with min/max
        /// computed from the summed leading numbers of all shield sizes. Example: tokens
        /// ["СКМ3.40", "СКМ4.45"] and sizes 900 + 600 give "СКМ3.40" and "СКМ4.45"; a single token
        /// reuses its base for both.
        /// </summary>
        private static List<string> ScaleSkmMasterOptions(JArray source, string masterShieldSize, List<SlaveSpec> slaves)
        {
            var result = new List<string>();

            var tokens = new List<string>();
            if (source != null)
            {
                foreach (var token in source.Values<string>())
                {
                    if (!string.IsNullOrWhiteSpace(token))
                        tokens.Add(token.Trim());
                }
            }

            if (tokens.Count == 0)
                return result;

            // A master size without a leading positive number gives an empty result.
            int totalSize = ParseShieldSizeToInt(masterShieldSize);
            if (totalSize <= 0)
                return result;

            if (slaves != null)
            {
                foreach (var slave in slaves)
                {
                    int size = ParseShieldSizeToInt(slave == null ? null : slave.ShieldSize);
                    // One unreadable slave size cancels the whole scaling rather than being
                    // skipped.
                    if (size <= 0)
                        return new List<string>();
                    totalSize += size;
                }
            }

            int min = CeilToStep5((int)Math.Ceiling(((double)totalSize + 1500.0 + 700.0) / 100.0));
            int max = CeilToStep5((int)Math.Ceiling(((double)totalSize + 2000.0 + 700.0) / 100.0));

            string baseMin = ExtractSkmBase(tokens[0]);
            string baseMax = tokens.Count > 1 ? ExtractSkmBase(tokens[1]) : baseMin;

            // If the first stored option has no readable base, nothing is returned even when a
            // second option does have one.
            if (string.IsNullOrWhiteSpace(baseMin))
                return result;

            if (string.IsNullOrWhiteSpace(baseMax))
                baseMax = baseMin;

            result.Add(FormatSkmOption(baseMin, min));
            result.Add(FormatSkmOption(baseMax, max));
            return result;
        }

        /// <summary>
        /// Estimate used when table lookups fail: the group's total area picks a cross-section from
        /// catalogue samples, and that cross-section becomes the base of a min/max pair computed
        /// from leading size numbers. Every option it returns carries " (расчёт)".
        /// </summary>
        private static List<string> ResolveSkmOptionsBySum(
            JObject root,
            JObject stand,
            string windZone,
            string masterSizeLabel,
            string masterShieldSize,
            List<SlaveSpec> slaves)
        {
            var result = new List<string>();

            int shieldsCount = 1 + (slaves == null ? 0 : slaves.Count);
            if (shieldsCount <= 1)
                return result;

            // Area here comes from full dimensions ("900x600" gives 540000), unlike the scaling
            // step, which uses only the leading number.
            double totalArea = ParseDimensionsToSquareMillimeters(masterShieldSize);
            if (totalArea <= 0)
                return result;

            if (slaves != null)
            {
                foreach (var slave in slaves)
                {
                    double size = ParseDimensionsToSquareMillimeters(slave == null ? null : slave.ShieldSize);
                    if (size <= 0)
                        return new List<string>();
                    totalArea += size;
                }
            }

            // Zero means no candidate was usable, and the method returns empty.
            int crossSection = SelectSkmCrossSection(CollectSkmCandidates(root, stand, windZone, masterSizeLabel), shieldsCount, totalArea);
            if (crossSection <= 0)
                return result;

            // Example: cross-section 4 with sizes 900 and 600 gives "СКМ4.40 (расчёт)" and
            // "СКМ4.45 (расчёт)".
            foreach (var option in ScaleSkmMasterOptions(crossSection.ToString(), masterShieldSize, slaves))
            {
                if (string.IsNullOrWhiteSpace(option))
                    continue;

                result.Add(option.Trim() + " (расчёт)");
            }

            return result;
        }

        /// <summary>
        /// Gathers (part count, total area, cross-section) samples from two sources: every
        /// multi-code entry of standMap paired with its group's largest base number, and the
        /// standEstimated samples.
        /// </summary>
        private static List<SampleThickness> CollectSkmCandidates(JObject root, JObject stand, string windZone, string masterSizeLabel)
        {
            var candidates = new List<SampleThickness>();

            var standMap = stand["standMap"] as JObject;
            if (standMap != null)
            {
                foreach (var property in standMap.Properties())
                {
                    string groupId = property.Name;
                    // The group's cross-section is the largest base found in its metal array for
                    // this size and wind zone; groups without such an array are skipped.
                    int crossSection = GetMaxCrossSectionFromStandMap(stand["metal"]?[groupId]?[masterSizeLabel]?[windZone] as JArray);
                    if (crossSection <= 0)
                        continue;

                    var arr = property.Value as JArray;
                    if (arr == null)
                        continue;

                    foreach (var option in arr.Values<string>())
                    {
                        if (string.IsNullOrWhiteSpace(option))
                            continue;

                        // Each standMap entry is a "+"-joined list of codes; single-code entries
                        // are ignored because samples need at least two shields.
                        var codes = option.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                        if (codes.Length < 2)
                            continue;

                        // SumSkmDimensions returns 0 when any code lacks a size for this label,
                        // and then the entry is skipped.
                        double area = SumSkmDimensions(root, codes, masterSizeLabel);
                        if (area <= 0)
                            continue;

                        candidates.Add(new SampleThickness(codes.Length, area, crossSection));
                    }
                }
            }

            AppendCalculatedStandCandidates(root, candidates, windZone);
            return candidates;
        }

        /// <summary>
        /// Among candidates with at least as many parts as the group, returns the cross-section of
        /// the smallest area that still reaches the target. If none reaches it, returns the largest
        /// cross-section among the eligible candidates, or 0 when none is eligible.
        /// </summary>
        private static int SelectSkmCrossSection(List<SampleThickness> candidates, int shieldCount, double targetArea)
        {
            if (candidates == null || candidates.Count == 0 || targetArea <= 0)
                return 0;

            int exactMatch = 0;
            double bestArea = double.MaxValue;
            int fallback = 0;
            foreach (var candidate in candidates)
            {
                if (candidate.PartCount < shieldCount)
                    continue;
                if (candidate.Area <= 0 || candidate.Thickness <= 0)
                    continue;

                // The fallback tracks the largest cross-section among all eligible candidates,
                // whatever their area.
                if (candidate.Thickness > fallback)
                    fallback = candidate.Thickness;

                if (candidate.Area < targetArea)
                    continue;

                // Strict comparison: with equal areas the first candidate in the list keeps its
                // cross-section.
                if (candidate.Area < bestArea)
                {
                    bestArea = candidate.Area;
                    exactMatch = candidate.Thickness;
                }
            }

            // Example: target 1.0e6 and candidates (0.8e6, 3), (1.2e6, 4), (1.5e6, 5) give 4; with
            // only (0.8e6, 3) it gives 3.
            return exactMatch > 0 ? exactMatch : fallback;
        }

        /// <summary>
        /// Reads root.standEstimated.samples; each sample needs an items array of at least two
        /// parsable dimensions and a positive thicknessByWind value for the zone.
        /// </summary>
        private static void AppendCalculatedStandCandidates(JObject root, List<SampleThickness> candidates, string windZone)
        {
            var samples = root?["standEstimated"]?["samples"] as JArray;
            if (candidates == null || samples == null)
                return;

            foreach (JToken raw in samples)
            {
                var sample = raw as JObject;
                if (sample == null)
                    continue;

                var items = sample["items"] as JArray;
                if (items == null || items.Count < 2)
                    continue;

                double area = 0;
                int count = 0;
                foreach (var token in items.Values<string>())
                {
                    double size = ParseDimensionsToSquareMillimeters(token);
                    // One unparsable item invalidates the whole sample instead of shrinking it.
                    if (size <= 0)
                    {
                        area = 0;
                        break;
                    }

                    area += size;
                    count++;
                }

                if (area <= 0 || count < 2)
                    continue;

                int crossSection = GetMaxThicknessByWindZone(sample["thicknessByWind"] as JObject, windZone);
                if (crossSection <= 0)
                    continue;

                candidates.Add(new SampleThickness(count, area, crossSection));
            }
        }

        /// <summary>
        /// Despite the name, returns the first positive integer found in lookup-key order, not a
        /// maximum; 0 when no key matches.
        /// </summary>
        private static int GetMaxThicknessByWindZone(JObject map, string windZone)
        {
            if (map == null)
                return 0;

            foreach (var key in NormalizeWindZoneLookupKeys(windZone))
            {
                var value = map[key];
                if (value != null && int.TryParse(value.ToString(), out var parsed) && parsed > 0)
                    return parsed;
            }

            return 0;
        }

        private static string[] NormalizeWindZoneLookupKeys(string windZone)
        {
            // The input is upper-cased, so "Ia" and "ia" both become "IA". The JObject lookup by
            // name is case-sensitive, which is why several spellings are tried.
            var value = (windZone ?? "").Trim().ToUpperInvariant();
            if (value == "IA")
                return new[] { "1A", "Ia", "IA" };
            if (value == "I")
                return new[] { "1", "I" };
            if (value == "II")
                return new[] { "2", "II" };
            if (value == "III")
                return new[] { "3", "III" };
            if (value == "IV")
                return new[] { "4", "IV" };
            if (value == "1A")
                return new[] { "1A", "Ia", "IA" };
            // Any other zone is looked up only in upper-cased form, e.g. "v" as "V"; null becomes
            // "".
            return new[] { value };
        }

        /// <summary>
        /// Returns the largest base number among "СКМn." entries; entries without a base are
        /// ignored and an empty or null array gives 0.
        /// </summary>
        private static int GetMaxCrossSectionFromStandMap(JArray windArr)
        {
            int max = 0;
            if (windArr == null)
                return max;

            foreach (var token in windArr.Values<string>())
            {
                if (int.TryParse(ExtractSkmBase(token), out var value))
                {
                    if (value > max)
                        max = value;
                }
            }

            return max;
        }

        /// <summary>
        /// Same min/max calculation as the array overload, but both options use the single base
        /// passed in.
        /// </summary>
        private static List<string> ScaleSkmMasterOptions(string skmBase, string masterShieldSize, List<SlaveSpec> slaves)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(skmBase))
                return result;

            int totalSize = ParseShieldSizeToInt(masterShieldSize);
            if (totalSize <= 0)
                return result;

            if (slaves != null)
            {
                foreach (var slave in slaves)
                {
                    int size = ParseShieldSizeToInt(slave == null ? null : slave.ShieldSize);
                    if (size <= 0)
                        return new List<string>();
                    totalSize += size;
                }
            }

            int min = CeilToStep5((int)Math.Ceiling(((double)totalSize + 1500.0 + 700.0) / 100.0));
            int max = CeilToStep5((int)Math.Ceiling(((double)totalSize + 2000.0 + 700.0) / 100.0));

            result.Add(FormatSkmOption(skmBase, min));
            result.Add(FormatSkmOption(skmBase, max));
            return result;
        }

        /// <summary>
        /// Sums the area of each code's shield size for this size label; any blank code or missing
        /// size makes the whole sum 0.
        /// </summary>
        private static double SumSkmDimensions(JObject root, string[] codes, string masterSizeLabel)
        {
            if (root == null || codes == null || codes.Length == 0)
                return 0;

            double sum = 0;
            foreach (var raw in codes)
            {
                var code = (raw ?? "").Trim();
                if (code.Length == 0)
                    return 0;

                double size;
                size = ParseDimensionsToSquareMillimeters(ResolveSkmSize(root, code, masterSizeLabel));
                if (size <= 0)
                    return 0;

                sum += size;
            }

            return sum;
        }

        /// <summary>
        /// Returns the shield dimension string of the first roadToSize entry in root.single[code]
        /// whose sizeId equals the mapped label, in document order; null when none matches or the
        /// entry is empty.
        /// </summary>
        private static string ResolveSkmSize(JObject root, string skmCode, string masterSizeLabel)
        {
            if (root == null || string.IsNullOrWhiteSpace(skmCode))
                return null;

            string sizeId = MapSizeLabelToSizeId(masterSizeLabel);
            var roadToSize = (root["single"]?[skmCode] as JObject)?["roadToSize"] as JObject;
            if (roadToSize == null)
                return null;

            foreach (var kv in roadToSize.Properties())
            {
                var item = kv.Value as JObject;
                if (item == null)
                    continue;

                if (!string.Equals(((string)item["sizeId"] ?? "").Trim(), sizeId, StringComparison.OrdinalIgnoreCase))
                    continue;

                var shield = ((string)item["shield"] ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(shield))
                    return shield;
            }

            return null;
        }

        private static string MapSizeLabelToSizeId(string sizeLabel)
        {
            var value = (sizeLabel ?? "").Trim().ToUpperInvariant();
            if (value == "I") return "1";
            if (value == "II") return "2";
            if (value == "III") return "3";
            if (value == "IV") return "4";
            return value;
        }

        /// <summary>
        /// Converts a size text to an area. Rectangles are recognised first, then a letter plus a
        /// number, then a bare number; text without any number gives 0.
        /// </summary>
        private static double ParseDimensionsToSquareMillimeters(string dimensions)
        {
            if (string.IsNullOrWhiteSpace(dimensions))
                return 0;

            // Cyrillic х/Х, '*' and '×' are all turned into 'x', so "900х600", "900*600" and
            // "900×600" parse alike.
            var raw = dimensions.Trim().Replace('х', 'x').Replace('Х', 'x').Replace('*', 'x').Replace('×', 'x');

            // Прямоугольник: ширина x высота
            var rectMatch = Regex.Match(raw, @"(\d+(?:[.,]\d+)?)\s*x\s*(\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase);
            // Example: "900x600" gives 540000; a zero side gives 0 rather than trying the other
            // patterns.
            if (rectMatch.Success)
            {
                double w = ParseDimension(rectMatch.Groups[1].Value);
                double h = ParseDimension(rectMatch.Groups[2].Value);
                if (w <= 0 || h <= 0)
                    return 0;
                return w * h;
            }

            // Круг/треугольник: D-600 / A-450
            var shapeMatch = Regex.Match(raw, @"([A-Za-zА-Яа-я])\s*[-=]?\s*(\d+(?:[.,]\d+)?)");
            // Example: "D-600" or "Д-600" gives π·600²/4 ≈ 282743; "A-450" (Latin or Cyrillic)
            // gives √3·450²/4 ≈ 87685; any other letter, e.g. "B-500", gives 250000.
            if (shapeMatch.Success)
            {
                var shape = shapeMatch.Groups[1].Value.ToUpperInvariant();
                double d = ParseDimension(shapeMatch.Groups[2].Value);
                if (d <= 0)
                    return 0;

                if (shape == "D" || shape == "Д")
                    return Math.PI * d * d / 4;
                if (shape == "A" || shape == "А")
                    return (Math.Sqrt(3) * d * d) / 4;

                // По умолчанию считаем квадрат.
                return d * d;
            }

            // A bare number is treated as a square side: "700" gives 490000.
            var numberMatch = Regex.Match(raw, @"(\d+(?:[.,]\d+)?)");
            if (numberMatch.Success)
            {
                double d = ParseDimension(numberMatch.Groups[1].Value);
                if (d <= 0)
                    return 0;
                return d * d;
            }

            return 0;
        }

        /// <summary>
        /// Accepts a comma or a dot as decimal separator and parses with the invariant culture, so
        /// "1,5" gives 1.5; unparsable text gives 0.
        /// </summary>
        private static double ParseDimension(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            double parsed;
            if (!double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return 0;

            return parsed;
        }

        /// <summary>
        /// Returns the name of the first standMap property, in document order, whose array holds
        /// the key (trimmed, case-insensitive); null when none does.
        /// </summary>
        private static string ResolveGroupIdBySkmArticles(JObject stand, string articlesKey)
        {
            if (stand == null || string.IsNullOrWhiteSpace(articlesKey))
                return null;

            var map = stand["standMap"] as JObject;
            if (map == null)
                return null;

            foreach (var prop in map.Properties())
            {
                if (!(prop.Value is JArray arr))
                    continue;

                foreach (var raw in arr.Values<string>())
                {
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;

                    if (string.Equals(raw.Trim(), articlesKey, StringComparison.OrdinalIgnoreCase))
                        return prop.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a sign code into the shape name used by standMap keys and standMapV2 rules. Codes
        /// 1.3.1 and 1.3.2 have fixed shapes; "7." codes always give one of the tab7 shapes; other
        /// codes use shapeRules, with aliases collapsed and null when no rule matches.
        /// </summary>
        private static string ResolveStandShape(JObject stand, JObject root, string signCode)
        {
            var code = (signCode ?? "").Trim();
            if (code.Length == 0)
                return null;

            if (string.Equals(code, "1.3.1", StringComparison.OrdinalIgnoreCase))
                return "sign_1_3_1";
            if (string.Equals(code, "1.3.2", StringComparison.OrdinalIgnoreCase))
                return "sign_1_3_2";

            if (code.StartsWith("7.", StringComparison.OrdinalIgnoreCase))
            {
                // For "7." codes a shapeRules result is accepted only when it is one of the three
                // known tab7 names; otherwise the stand's tab7 lists decide.
                var tab7Shape = ResolveShapeByCode(root, code);
                if (!string.IsNullOrWhiteSpace(tab7Shape))
                {
                    var cleanedShape = tab7Shape.Trim().ToLowerInvariant();
                    if (cleanedShape == "tab7_h2")
                        return "tab7_h2";
                    if (cleanedShape == "tab7_sq")
                        return "tab7_sq";
                    if (cleanedShape == "tab7_h")
                        return "tab7_h";
                }

                // The vertical list is checked before the square list, and a code found in
                // neither, or a stand without tab7, gets "tab7_h".
                var tab7 = stand["tab7"] as JObject;
                if (tab7 != null)
                {
                    var vertical = tab7["vertical"] as JArray;
                    var square = tab7["square"] as JArray;
                    if (JArrayContains(vertical, code))
                        return "tab7_h";
                    if (JArrayContains(square, code))
                        return "tab7_sq";
                    return "tab7_h";
                }

                return "tab7_h";
            }

            var shape = ResolveShapeByCode(root, code);
            if (string.IsNullOrWhiteSpace(shape))
                return null;

            shape = shape.Trim().ToLowerInvariant();
            // Names starting with "rectangle" are kept whole, so ShapeMatches can compare them by
            // prefix.
            if (shape.StartsWith("rectangle"))
                return shape;

            // Known aliases collapse to one name, e.g. "circle_iv" to "circle"; an unknown name is
            // returned lower-cased.
            if (shape == "rect") return "rect";
            if (shape == "circle_iv" || shape == "circle") return "circle";
            if (shape == "triangle_iv" || shape == "triangle") return "triangle";
            if (shape == "sign_1_31_4_5" || shape == "square") return "square";
            if (shape == "hexagon") return "hexagon";
            if (shape == "rhombus") return "rhombus";
            return shape;
        }

        /// <summary>
        /// Compares the value as given against each trimmed, non-blank item, ignoring case.
        /// </summary>
        private static bool JArrayContains(JArray arr, string value)
        {
            if (arr == null)
                return false;

            foreach (var item in arr.Values<string>())
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                if (string.Equals(item.Trim(), value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the groupId of the first standMapV2 record, in array order, whose rules match
        /// the shape signature; records without a groupId are skipped.
        /// </summary>
        private static string ResolveGroupIdByShapes(JObject stand, List<string> shapes)
        {
            var map = stand?["standMapV2"] as JArray;
            if (map == null || shapes == null || shapes.Count == 0)
                return null;

            var signature = BuildAssemblySignature(shapes);

            foreach (var raw in map)
            {
                var rec = raw as JObject;
                if (rec == null)
                    continue;

                var groupId = rec["groupId"] != null ? rec["groupId"].ToString().Trim() : null;
                if (string.IsNullOrWhiteSpace(groupId))
                    continue;

                if (!MatchesAssemblySignature(signature, rec))
                    continue;

                return groupId;
            }

            return null;
        }

        /// <summary>
        /// Splits normalized shapes into plate shapes (tab7 prefix) and main shapes, keeping
        /// duplicates so that counts can be compared.
        /// </summary>
        private static ShapeSet BuildAssemblySignature(List<string> shapes)
        {
            var result = new ShapeSet();
            if (shapes == null)
                return result;

            foreach (var raw in shapes)
            {
                var shape = NormalizeShapeValue(raw);
                if (string.IsNullOrWhiteSpace(shape))
                    continue;

                if (IsTab7Shape(shape))
                    result.PlateShapes.Add(shape);
                else
                    result.MainShapes.Add(shape);
            }

            return result;
        }

        /// <summary>
        /// Main shapes must match as a multiset. The plates object is then checked in turn: missing
        /// means no plates allowed, count limits the number, shapes demands an exact multiset, and
        /// allowedShapes is a whitelist.
        /// </summary>
        private static bool MatchesAssemblySignature(ShapeSet signature, JObject rec)
        {
            if (!MultisetEquals(ReadStringArray(rec["mainShapes"] as JArray), signature.MainShapes))
                return false;

            var plates = rec["plates"] as JObject;
            if (plates == null)
                return signature.PlateShapes.Count == 0;

            // An absent or non-integer count reads as -1 and is not checked; "count": 0 requires a
            // plate-free group.
            int count = ReadInt(plates["count"], -1);
            if (count >= 0 && signature.PlateShapes.Count != count)
                return false;

            // An empty "shapes" array still counts as present and then demands zero plates.
            var shapes = ReadStringArray(plates["shapes"] as JArray);

            // Если шейпы явно зафиксированы в правиле, требуем точное совпадение.
            // Иначе allowedShapes проверяем как белый список.
            if (shapes.Count > 0 || plates["shapes"] is JArray)
                return MultisetEquals(shapes, signature.PlateShapes);

            // With no allowedShapes list, any plates pass once the count check above is satisfied.
            var allowedShapes = ReadStringArray(plates["allowedShapes"] as JArray);
            if (allowedShapes.Count > 0)
            {
                foreach (var shape in signature.PlateShapes)
                {
                    bool matched = false;
                    foreach (var allowed in allowedShapes)
                    {
                        if (ShapeMatches(allowed, shape))
                        {
                            matched = true;
                            break;
                        }
                    }

                    if (!matched)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Values are trimmed, lower-cased and stripped of blanks, so rule entries compare like
        /// resolved shapes.
        /// </summary>
        private static List<string> ReadStringArray(JArray arr)
        {
            var result = new List<string>();
            if (arr == null)
                return result;

            foreach (var raw in arr.Values<string>())
            {
                var normalized = NormalizeShapeValue(raw);
                if (!string.IsNullOrWhiteSpace(normalized))
                    result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Parses the token's text as an int, e.g. 3 or "3" gives 3; null or non-numeric text gives
        /// the fallback.
        /// </summary>
        private static int ReadInt(JToken token, int fallback)
        {
            if (token == null)
                return fallback;

            int value;
            if (!int.TryParse(token.ToString(), out value))
                return fallback;

            return value;
        }

        /// <summary>
        /// Pairs each left entry with an unused right entry for which ShapeMatches(left, right)
        /// holds, taking the first such entry. Counts must be equal. Example: ["rectangle_h",
        /// "circle"] against ["circle", "rectangle_h2"] is true.
        /// </summary>
        private static bool MultisetEquals(List<string> left, List<string> right)
        {
            if (left == null || right == null)
                return false;

            if (left.Count != right.Count)
                return false;

            var used = new bool[right.Count];
            foreach (var item in left)
            {
                bool found = false;
                for (int i = 0; i < right.Count; i++)
                {
                    if (used[i])
                        continue;

                    if (!ShapeMatches(item, right[i]))
                        continue;

                    used[i] = true;
                    found = true;
                    break;
                }

                if (!found)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Asymmetric: left acts as the pattern. "rectangle_h" and "rectangle_v" match any right
        /// starting with them, and "tab7_rect" matches "tab7_h" or "tab7_h2", but not the other way
        /// round.
        /// </summary>
        private static bool ShapeMatches(string left, string right)
        {
            left = NormalizeShapeValue(left);
            right = NormalizeShapeValue(right);

            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;

            if (left == "rectangle_h")
                return right.StartsWith("rectangle_h", StringComparison.OrdinalIgnoreCase);

            if (left == "rectangle_v")
                return right.StartsWith("rectangle_v", StringComparison.OrdinalIgnoreCase);

            return left == "tab7_rect" && (right == "tab7_h" || right == "tab7_h2");
        }

        /// <summary>
        /// Checks for the "tab7" prefix after normalizing; blank or null gives false.
        /// </summary>
        private static bool IsTab7Shape(string shape)
        {
            shape = NormalizeShapeValue(shape);
            if (string.IsNullOrWhiteSpace(shape))
                return false;

            return shape.StartsWith("tab7", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for blank input, otherwise the value trimmed and lower-cased.
        /// </summary>
        private static string NormalizeShapeValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns the name of the first shapeRules property, in document order, whose rule does
        /// not exclude the code and matches it by exact value or prefix; null when none does.
        /// </summary>
        private static string ResolveShapeByCode(JObject root, string signCode)
        {
            var rules = root?["shapeRules"] as JObject;
            if (rules == null || string.IsNullOrWhiteSpace(signCode))
                return null;

            string code = signCode.Trim();

            foreach (var prop in rules.Properties())
            {
                var rule = prop.Value as JObject;
                if (rule == null)
                    continue;

                if (IsExcludedCode(code, rule))
                    continue;

                if (MatchesCode(code, rule))
                    return prop.Name;
            }

            return null;
        }

        /// <summary>
        /// Rounds a positive value up to the next multiple of 5: 37 gives 40, 40 stays 40, and 0 or
        /// less gives 0.
        /// </summary>
        private static int CeilToStep5(int value)
        {
            if (value <= 0)
                return 0;

            int rem = value % 5;
            return rem == 0 ? value : value + (5 - rem);
        }

        /// <summary>
        /// Returns the digits between "СКМ" and the first dot, e.g. "СКМ 3.40" gives "3"; text
        /// without a dot after the digits gives null.
        /// </summary>
        private static string ExtractSkmBase(string option)
        {
            if (string.IsNullOrWhiteSpace(option))
                return null;

            var m = Regex.Match(option.Trim(), @"СКМ\s*([0-9]+)\.");
            if (!m.Success)
                return null;

            return m.Groups[1].Value;
        }

        /// <summary>
        /// Returns the digits after the dot as an int: "СКМ3.40" gives 40, "СКМ3.05" gives 5; no
        /// match or overflow gives 0.
        /// </summary>
        private static int ExtractSkmCoefficient(string option)
        {
            if (string.IsNullOrWhiteSpace(option))
                return 0;

            var m = Regex.Match(option.Trim(), @"СКМ\s*[0-9]+\.(\d+)");
            if (!m.Success)
                return 0;

            int value;
            if (!int.TryParse(m.Groups[1].Value, out value))
                return 0;

            return value;
        }

        /// <summary>
        /// Detects the calculation marker by the substring "расч", case-insensitively, anywhere in
        /// the option.
        /// </summary>
        private static bool IsCalculatedOption(string option)
        {
            return !string.IsNullOrWhiteSpace(option)
                && option.IndexOf("расч", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds "СКМ&lt;base&gt;.&lt;NN&gt;" with at least two digits: ("3", 5) gives "СКМ3.05",
        /// ("3", 120) gives "СКМ3.120"; negative totals become "00".
        /// </summary>
        private static string FormatSkmOption(string skm, int total)
        {
            if (string.IsNullOrWhiteSpace(skm))
                return null;

            if (total < 0)
                total = 0;

            return "СКМ" + skm.Trim() + "." + total.ToString("00");
        }

        /// <summary>
        /// Expects a non-null root; both standMap and metal must be present at the same level for
        /// that level to be used.
        /// </summary>
        private static JObject GetStandRoot(JObject root)
        {
            if (root["standMap"] != null && root["metal"] != null)
                return root;

            var stand = root["stand"] as JObject;
            if (stand != null && stand["standMap"] != null && stand["metal"] != null)
                return stand;

            return null;
        }

        /// <summary>
        /// One sample for cross-section selection: how many shields it has, their total area, and
        /// the cross-section base that sample uses.
        /// </summary>
        private struct SampleThickness
        {
            public readonly int PartCount;
            public readonly double Area;
            public readonly int Thickness;

            public SampleThickness(int partCount, double area, int thickness)
            {
                PartCount = partCount;
                Area = area;
                Thickness = thickness;
            }
        }

        /// <summary>
        /// Option strings from ResolvePrimaryOptions; a null list becomes empty so callers can read
        /// Count without checks. UsedFallback marks the sum-based estimate.
        /// </summary>
        private sealed class SkmOptionsResult
        {
            public readonly List<string> Options;
            public readonly bool UsedFallback;

            public SkmOptionsResult(List<string> options, bool usedFallback)
            {
                Options = options ?? new List<string>();
                UsedFallback = usedFallback;
            }
        }

        /// <summary>
        /// Numbers for MergeStandaloneFirst; UsedFallbackCounts is true when they were computed
        /// from sizes rather than read from the catalogue.
        /// </summary>
        private sealed class SkmCountsResult
        {
            public readonly List<int> Thicknesses;
            public readonly bool UsedFallbackCounts;

            public SkmCountsResult(List<int> thicknesses, bool usedFallbackCounts)
            {
                Thicknesses = thicknesses ?? new List<int>();
                UsedFallbackCounts = usedFallbackCounts;
            }
        }

        /// <summary>
        /// Mutable node of the layout tree; BuildLayoutNodes may rewrite ParentId to the root id
        /// after construction.
        /// </summary>
        private sealed class ShieldNode
        {
            public string NodeId;
            public string ParentId;
            public string Placement;
            public string Shape;
            public string ShieldSize;
            /// <summary>
            /// Position among siblings; GetChildren sorts by it and AppendPlatesBetween uses it to
            /// find plates between a parent and its BELOW child.
            /// </summary>
            public int OrderIndex;
            public bool IsRoot;
            public bool IsPlate;
            public bool IsReverse;
        }

        /// <summary>
        /// Running totals for one column of the layout: the summed size, whether a plate is
        /// included, and the shapes and size strings that went into the sum.
        /// </summary>
        private sealed class ShieldTotals
        {
            public int Total;
            public bool HasPlate;
            public readonly List<string> ShieldShapes = new List<string>();
            public readonly List<string> ShieldSizes = new List<string>();

            /// <summary>
            /// Copies the lists so that branches built from one node's own totals never write into
            /// each other.
            /// </summary>
            public ShieldTotals Clone()
            {
                var copy = new ShieldTotals();
                copy.Total = Total;
                copy.HasPlate = HasPlate;
                copy.ShieldShapes.AddRange(ShieldShapes);
                copy.ShieldSizes.AddRange(ShieldSizes);
                return copy;
            }
        }

        /// <summary>
        /// Shape signature of a group, with plate shapes kept apart from main shapes for standMapV2
        /// matching.
        /// </summary>
        private sealed class ShapeSet
        {
            public readonly List<string> MainShapes = new List<string>();
            public readonly List<string> PlateShapes = new List<string>();
        }

        /// <summary>
        /// True when the code equals an excludeExact entry or starts with an excludePrefix entry,
        /// ignoring case; entries are trimmed and blanks skipped.
        /// </summary>
        private static bool IsExcludedCode(string code, JObject rule)
        {
            var excludeExact = rule["excludeExact"] as JArray;
            if (excludeExact != null)
            {
                foreach (var item in excludeExact.Values<string>())
                {
                    if (string.IsNullOrWhiteSpace(item))
                        continue;

                    if (string.Equals(code, item.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            var excludePrefix = rule["excludePrefix"] as JArray;
            if (excludePrefix != null)
            {
                foreach (var item in excludePrefix.Values<string>())
                {
                    if (string.IsNullOrWhiteSpace(item))
                        continue;

                    if (code.StartsWith(item.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the code equals an exact entry or starts with a prefix entry, ignoring case; a
        /// rule with neither list never matches.
        /// </summary>
        private static bool MatchesCode(string code, JObject rule)
        {
            var exact = rule["exact"] as JArray;
            if (exact != null)
            {
                foreach (var item in exact.Values<string>())
                {
                    if (string.IsNullOrWhiteSpace(item))
                        continue;

                    if (string.Equals(code, item.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            var prefix = rule["prefix"] as JArray;
            if (prefix != null)
            {
                foreach (var item in prefix.Values<string>())
                {
                    if (string.IsNullOrWhiteSpace(item))
                        continue;

                    if (code.StartsWith(item.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first run of digits as an int: "900x600" gives 900, "D-600" gives 600; no
        /// digits or a run too large for int gives 0.
        /// </summary>
        private static int ParseShieldSizeToInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            var digits = Regex.Match(value, @"(\d+)");
            if (!digits.Success)
                return 0;

            int result;
            return int.TryParse(digits.Groups[1].Value, out result) ? result : 0;
        }
    }
}
