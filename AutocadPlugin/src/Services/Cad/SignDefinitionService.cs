/*
 * Finds or creates the block definition to use for a sign code. Resolve reuses the current
 * definition when its code matches and sharing it is allowed; otherwise it clones it, or looks up
 * a definition by name and ensures one through BlockService. CloneDefinitionAsUnique copies the
 * entities of a definition into a new block record under a name that is not yet in the block
 * table, and SignContentHistoryService uses it to save and restore variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutocadPlugin.Services.Cad
{
    public static class SignDefinitionService
    {
        public static ObjectId Resolve(Transaction tr, Database db, ObjectId currentId, string code)
        {
            string normalized = BlockService.GetDefinitionCode(code);
            if (string.IsNullOrWhiteSpace(normalized)) throw new ArgumentException("Пустой код знака.", nameof(code));

            bool isUnique = BlockService.IsPerInstanceBlockCode(normalized);
            BlockTableRecord current = currentId.IsNull || currentId.IsErased
                ? null
                : tr.GetObject(currentId, OpenMode.ForRead) as BlockTableRecord;
            if (current != null
                && string.Equals(BlockService.GetDefinitionCode(current.Name), normalized, StringComparison.OrdinalIgnoreCase))
            {
                // For a per-instance code the current definition is kept only if its name contains
                // "__" after the first character and at most one live reference uses it; otherwise
                // a clone is returned so that other references keep their content.
                if (!isUnique
                    || (current.Name.IndexOf("__", StringComparison.Ordinal) > 0
                        && !HasMultipleReferences(tr, current)))
                {
                    return currentId;
                }

                return CloneDefinitionAsUnique(tr, db, current, normalized);
            }

            // Per-instance codes get a name from MakeUniqueBlockName, while shared codes use the
            // normalized code itself as the name.
            string desiredName = isUnique ? BlockService.MakeUniqueBlockName(normalized) : normalized;
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // EnsureBlockDefinitionAs runs only when the name is missing, and a false result
            // throws; the next check throws if the table still lacks the name.
            if (!table.Has(desiredName) && !BlockService.EnsureBlockDefinitionAs(db, normalized, desiredName))
                throw new InvalidOperationException("Не найден DWG блока для кода: " + normalized);
            if (!table.Has(desiredName)) throw new InvalidOperationException("Определение блока не найдено: " + desiredName);
            return table[desiredName];
        }

        /// <summary>
        /// Collects references from GetBlockReferenceIds plus any BlockReference already opened in
        /// the transaction that points at def, then counts the distinct ones that are live and
        /// still point at def, stopping at the second.
        /// </summary>
        private static bool HasMultipleReferences(Transaction tr, BlockTableRecord def)
        {
            var ids = new HashSet<ObjectId>(def.GetBlockReferenceIds(false, true).Cast<ObjectId>());
            foreach (BlockReference br in tr.GetAllObjects().OfType<BlockReference>())
            {
                if (br.IsErased || br.ObjectId.IsNull) continue;
                if (br.BlockTableRecord == def.ObjectId) ids.Add(br.ObjectId);
            }

            int count = 0;
            foreach (var id in ids)
            {
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                var br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (br == null || br.IsErased || br.BlockTableRecord != def.ObjectId) continue;
                if (++count > 1)
                    return true;
            }

            return false;
        }

        internal static ObjectId CloneDefinitionAsUnique(Transaction tr, Database db, BlockTableRecord source, string code)
        {
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string name;
            // Keeps generating names until one is not present in the table.
            do { name = BlockService.MakeUniqueBlockName(code); } while (table.Has(name));

            table.UpgradeOpen();
            // Copies the origin, units, explodability and scaling; other properties of the source
            // record are not copied.
            var clone = new BlockTableRecord
            {
                Name = name,
                Origin = source.Origin,
                Units = source.Units,
                Explodable = source.Explodable,
                BlockScaling = source.BlockScaling
            };
            ObjectId newId = table.Add(clone);
            tr.AddNewlyCreatedDBObject(clone, add: true);

            // Deep-clones every entity of the source into the new record; an empty source gives an
            // empty record.
            var objectIds = new ObjectIdCollection(source.Cast<ObjectId>().ToArray());
            if (objectIds.Count > 0)
                using (var mapping = new IdMapping()) db.DeepCloneObjects(objectIds, newId, mapping, false);
            return newId;
        }
    }
}
