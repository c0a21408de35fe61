/*
 * Collects every model-space block that has sign data, counts signs, groups (one per master) and
 * two kinds of conflict, and finds the masters whose block has no content history. Audit runs this
 * scan and throws away the transaction. Migrate also prepares each group without history in its
 * own nested transaction, then commits the outer one. PrepareGroup gives the group's members that
 * share an editable definition their own definition copies, then seeds one history entry per
 * member on the master block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AutocadPlugin.Domain;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Audits the signs' content histories, and prepares the groups that lack one: their history is seeded and
    /// editable definitions shared by several signs get copies of their own.
    /// </summary>
    public static class SignContentMigrationService
    {
        /// <summary>
        /// Pairs a sign block, opened read-only in the outer transaction, with its data.
        /// PrepareGroup reopens the block for write by its ObjectId.
        /// </summary>
        private sealed class Sign
        {
            public BlockReference Block;
            public SignData Data;
        }

        public static SignContentAuditReport Audit(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The transaction is disposed without a commit, so an audit leaves the drawing
                // unchanged.
                return Run(tr, db, false);
            }
        }

        public static SignContentAuditReport Migrate(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                SignContentAuditReport report = Run(tr, db, true);
                tr.Commit();
                return report;
            }
        }

        private static SignContentAuditReport Run(Transaction tr, Database db, bool migrate)
        {
            var report = new SignContentAuditReport();
            var signs = new List<Sign>();
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                SignData data;
                if (SignDataService.TryRead(tr, id, out data))
                    signs.Add(new Sign { Block = (BlockReference)tr.GetObject(id, OpenMode.ForRead), Data = data });
            }

            List<Sign> masters = signs.Where(s => s.Data.IsMaster).ToList();
            report.SignCount = signs.Count;
            report.GroupCount = masters.Count;
            // Counts the masters whose trimmed group id, compared without case, occurs more than
            // once. For example, ids "A", "a " and "B" give 2. Null and blank ids all fall into
            // the "" group.
            report.DuplicateIdentityGroups = masters
                .GroupBy(m => (m.Data.PostGroupId ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Sum(g => g.Count());
            // This counts definitions, not signs: a per-instance definition used by three signs
            // adds 1.
            report.SharedEditableDefinitions = signs
                .Where(s => BlockService.IsPerInstanceBlockCode(s.Block.Name))
                .GroupBy(s => s.Block.BlockTableRecord)
                .Count(g => g.Count() > 1);

            foreach (Sign master in masters.Where(m => !SignContentHistoryService.HasHistory(tr, m.Block)))
            {
                report.GroupsWithoutHistory++;
                if (!migrate) continue;
                // A throw skips the commit, so this group's changes are rolled back while earlier
                // groups keep theirs. The failure is counted and its message is stored with the
                // post group id.
                using (Transaction groupTr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        PrepareGroup(groupTr, db, master, signs);
                        groupTr.Commit();
                        report.MigratedGroups++;
                    }
                    catch (Exception ex)
                    {
                        report.FailedGroups++;
                        report.Errors.Add("Стойка " + master.Data.PostGroupId + ": " + ex.Message);
                    }
                }
            }
            return report;
        }

        /// <summary>Seeds the group's history, giving shared editable definitions their own copies first.</summary>
        private static void PrepareGroup(Transaction tr, Database db, Sign master, List<Sign> signs)
        {
            // Members are matched by trimmed group id compared without case, so the master is one
            // of them, and groups with duplicate ids are handled together.
            var members = signs.Where(s => string.Equals((s.Data.PostGroupId ?? "").Trim(), (master.Data.PostGroupId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            var block = (BlockReference)tr.GetObject(master.Block.ObjectId, OpenMode.ForWrite);
            SignContentHistoryService history = SignContentHistoryService.Open(tr, block);
            foreach (Sign member in members)
            {
                var memberBlock = (BlockReference)tr.GetObject(member.Block.ObjectId, OpenMode.ForWrite);
                string code = BlockService.GetDefinitionCode(memberBlock.Name);
                // Only a per-instance code whose definition is used by more than one scanned sign
                // is cloned, and the member is switched to the copy.
                if (BlockService.IsPerInstanceBlockCode(code) && signs.Count(s => s.Block.BlockTableRecord == memberBlock.BlockTableRecord) > 1)
                {
                    var shared = (BlockTableRecord)tr.GetObject(memberBlock.BlockTableRecord, OpenMode.ForRead);
                    memberBlock.BlockTableRecord = SignDefinitionService.CloneDefinitionAsUnique(tr, db, shared, code);
                }
                // The master is seeded under its own element id, and each slave under its own.
                // Each entry records the member's definition after any clone.
                history.Seed(member.Data.IsMaster ? master.Data.LayoutElementId : member.Data.LayoutElementId, memberBlock.BlockTableRecord);
            }
            // Nothing reaches the history store until every member has been seeded.
            history.Save();
        }
    }
}
