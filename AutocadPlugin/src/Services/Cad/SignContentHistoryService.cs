/*
 * Keeps, for each sign element id, the block definition it currently shows and the per-instance
 * variant definitions it has held. The data lives in an Xrecord in the extension dictionary of a
 * master block reference. Open parses that record into an in-memory map, Seed and Resolve change
 * the map as content switches, and Save or WriteHistory write it back; nothing is stored until one
 * of these is called. All reads and writes go through the Transaction given to Open, so the
 * service is only usable while that transaction is open. RemapElements copies entries under new
 * element ids onto another reference and clones per-instance definitions so the copies don't share
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutocadPlugin.Services.Cad
{
    /// <summary>
    /// Сохраняет для каждого знака фактическое содержимое.
    /// </summary>
    public sealed class SignContentHistoryService
    {
        /// <summary>
        /// Key of the Xrecord in the extension dictionary; WriteHistory writes under it, and Open
        /// and HasHistory look for it.
        /// </summary>
        private const string RecordName = "SOLREDOR_SIGN_CONTENT";
        /// <summary>
        /// Written as the first value with group code 70; Open rejects a record whose first value
        /// differs.
        /// </summary>
        private const short RecordVersion = 1;
        private readonly Transaction tr;
        private readonly BlockReference master;
        /// <summary>
        /// Element id to history; ids that differ only in case share one entry, both in memory and
        /// when a record is read back.
        /// </summary>
        private readonly Dictionary<string, ElementHistory> items = new Dictionary<string, ElementHistory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by a successful Open of a stored record or by any write; stays false when Open found
        /// no record.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Private: instances come from Open, or from RemapElements, which builds an empty one for
        /// its target.
        /// </summary>
        private SignContentHistoryService(Transaction transaction, BlockReference source)
        {
            tr = transaction;
            master = source;
        }

        /// <summary>
        /// Читает DWG-настоящее хранилище. Если оно отсутствует, восстановление становится неактивным.
        /// </summary>
        public static SignContentHistoryService Open(Transaction tr, BlockReference master)
        {
            if (tr == null) throw new ArgumentNullException("tr");
            if (master == null) throw new ArgumentNullException("master");
            var result = new SignContentHistoryService(tr, master);
            // No extension dictionary means no history, so an empty, uninitialized service is
            // returned instead of an error.
            if (master.ExtensionDictionary.IsNull) return result;
            // The last argument lets the dictionary be opened even when the master is erased.
            var rootDictionary = (DBDictionary)tr.GetObject(master.ExtensionDictionary, OpenMode.ForRead, master.IsErased);
            if (!rootDictionary.Contains(RecordName)) return result;
            var record = tr.GetObject(rootDictionary.GetAt(RecordName), OpenMode.ForRead, master.IsErased) as Xrecord;
            // The key exists but holds no Xrecord, which counts as corruption rather than as
            // missing history.
            if (record == null) throw Corrupt();
            using (ResultBuffer buffer = record.Data)
            {
                if (buffer == null) throw Corrupt();
                TypedValue[] values = buffer.AsArray();
                // Expected layout is one version value, then groups of four; for example, 9 values
                // are the version plus 2 groups, while 8 values fail the remainder check.
                if (values.Length < 1 || values[0].TypeCode != 70 || Convert.ToInt16(values[0].Value) != RecordVersion ||
                    (values.Length - 1) % 4 != 0)
                    throw Corrupt();
                for (int index = 1; index < values.Length; index += 4)
                {
                    // Each group holds the element id (1), the code (1), the kind (70) and the
                    // definition id (340), in the order AddItem writes them.
                    if (values[index].TypeCode != 1 || values[index + 1].TypeCode != 1 || values[index + 2].TypeCode != 70 ||
                        values[index + 3].TypeCode != 340 || !(values[index + 3].Value is ObjectId))
                        throw Corrupt();
                    string elementId = values[index].Value as string;
                    string code = values[index + 1].Value as string;
                    short kind = Convert.ToInt16(values[index + 2].Value);
                    // Kind 0 is the active content of the element, and kind 1 is a saved
                    // per-instance variant keyed by its code.
                    if (string.IsNullOrWhiteSpace(elementId) || string.IsNullOrWhiteSpace(code) || (kind != 0 && kind != 1))
                        throw Corrupt();
                    ElementHistory item = result.Get(elementId);
                    var identifier = (ObjectId)values[index + 3].Value;
                    if (kind == 0)
                    {
                        // A second kind-0 group for the same element is rejected, so every element
                        // has at most one active code.
                        if (item.Code != null) throw Corrupt();
                        item.Code = code;
                        item.DefinitionId = identifier;
                    }
                    else
                    {
                        // A repeated variant code for the same element, compared without regard to
                        // case, is rejected.
                        if (item.InstanceIds.ContainsKey(code)) throw Corrupt();
                        item.InstanceIds.Add(code, identifier);
                    }
                }
            }

            result.IsInitialized = true;
            return result;
        }

        /// <summary>
        /// Only checks that the key exists and does not validate the contents the way Open does;
        /// null arguments give false instead of an exception.
        /// </summary>
        internal static bool HasHistory(Transaction tr, BlockReference master)
        {
            if (tr == null || master == null || master.ExtensionDictionary.IsNull) return false;
            var dictionary = tr.GetObject(master.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            return dictionary != null && dictionary.Contains(RecordName);
        }

        /// <summary>
        /// Records the current definition for an element that is not tracked yet; tracked elements
        /// are left as they are, so stored history takes precedence. A null, invalid, erased or
        /// non-block id adds nothing.
        /// </summary>
        public void Seed(string elementId, ObjectId definitionId)
        {
            if (items.ContainsKey(elementId)) return;
            BlockTableRecord definition = OpenDefinition(definitionId);
            if (definition == null) return;
            ElementHistory item = Get(elementId);
            item.Code = BlockService.GetDefinitionCode(definition.Name);
            item.DefinitionId = definitionId;
        }

        /// <summary>
        /// Switches the element to requestedCode and returns the definition to use. Example: the
        /// element is active on per-instance "A" and a saved "B" variant exists; "A" is cloned into
        /// InstanceIds["A"], a clone of the "B" variant is returned, and the element becomes "B".
        /// </summary>
        public ObjectId Resolve(string elementId, string requestedCode)
        {
            string target = BlockService.GetDefinitionCode(requestedCode);
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentException("Пустой код знака.", "requestedCode");

            ElementHistory item = Get(elementId);
            BlockTableRecord content = OpenDefinition(item.DefinitionId);
            string contentCode = item.Code;
            bool targetIsActive = string.Equals(contentCode, target, StringComparison.OrdinalIgnoreCase);
            // Saves a copy of the active content only when the code actually changes; asking again
            // for the active code takes no copy.
            if (!targetIsActive && BlockService.IsPerInstanceBlockCode(contentCode))
            {
                // Active per-instance content whose definition is gone cannot be saved, so the
                // switch fails instead of losing it.
                if (content == null) throw Missing(contentCode);
                item.InstanceIds[contentCode] = SignDefinitionService.CloneDefinitionAsUnique(tr, master.Database, content, contentCode);
            }

            ObjectId selectedId;
            if (!targetIsActive && BlockService.IsPerInstanceBlockCode(target) && item.InstanceIds.TryGetValue(target, out selectedId))
            {
                BlockTableRecord variant = OpenDefinition(selectedId);
                // The saved variant must still exist and carry the target code; otherwise an
                // exception is thrown and no new content is substituted.
                if (variant == null || !string.Equals(BlockService.GetDefinitionCode(variant.Name), target, StringComparison.OrdinalIgnoreCase))
                    throw Missing(target);
                // A clone is returned, so the saved variant stays unreferenced and can be cloned
                // again on later switches.
                selectedId = SignDefinitionService.CloneDefinitionAsUnique(tr, master.Database, variant, target);
            }
            else
            {
                // Asking again for the active per-instance code after its definition vanished
                // fails instead of creating blank content.
                if (targetIsActive && content == null && BlockService.IsPerInstanceBlockCode(target)) throw Missing(target);
                // The current definition is passed only when the target is already active and
                // still exists; otherwise Null makes the call look up or create a definition by
                // code.
                selectedId = SignDefinitionService.Resolve(
                    tr, master.Database, targetIsActive && content != null ? content.ObjectId : ObjectId.Null, target);
            }
            // The entry changes only after every step above succeeds, although a variant saved at
            // the cloning step may already be in InstanceIds.
            item.Code = target;
            item.DefinitionId = selectedId;
            return selectedId;
        }

        public void Save()
        {
            WriteHistory(master);
        }

        /// <summary>
        /// Writes the whole map onto target and replaces the data of any existing record. The
        /// target must be live and in the master's database. Entries are sorted by element id and
        /// then by variant code, so the output does not depend on insertion order. An element with
        /// a blank Code writes only its variants.
        /// </summary>
        internal void WriteHistory(BlockReference target)
        {
            if (target == null || target.IsErased || target.Database != master.Database)
                throw new ArgumentException("Неверный новый хранитель истории знаков.", "target");
            var data = new List<TypedValue> { new TypedValue(70, RecordVersion) };
            foreach (var item in items.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(item.Value.Code))
                    AddItem(data, item.Key, item.Value.Code, 0, item.Value.DefinitionId);
                foreach (var variant in item.Value.InstanceIds.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    AddItem(data, item.Key, variant.Key, 1, variant.Value);
            }

            // The reference must be writable before an extension dictionary can be created on it.
            if (!target.IsWriteEnabled) target.UpgradeOpen();
            if (target.ExtensionDictionary.IsNull) target.CreateExtensionDictionary();
            var dictionary = (DBDictionary)tr.GetObject(target.ExtensionDictionary, OpenMode.ForRead);
            Xrecord record;
            if (dictionary.Contains(RecordName)) record = (Xrecord)tr.GetObject(dictionary.GetAt(RecordName), OpenMode.ForWrite);
            else
            {
                // The dictionary was opened for read; it is upgraded only when a new entry has to
                // be added.
                dictionary.UpgradeOpen();
                record = new Xrecord();
                dictionary.SetAt(RecordName, record);
                // Registers the new Xrecord so it is committed or rolled back together with the
                // transaction.
                tr.AddNewlyCreatedDBObject(record, true);
            }
            // Asks AutoCAD to translate the stored object ids when the record is cloned together
            // with its owner.
            record.XlateReferences = true;
            using (var buffer = new ResultBuffer(data.ToArray())) record.Data = buffer;
            IsInitialized = true;
        }

        /// <summary>
        /// For each old-to-new id pair, builds the target's entry from the old history, the
        /// selected definition, or both, then writes the target's record and returns new id to
        /// active definition. Pairs that have neither are skipped, and this service's own map is
        /// not changed.
        /// </summary>
        internal Dictionary<string, ObjectId> RemapElements(
            BlockReference target, IDictionary<string, string> elementIdMap, IDictionary<string, ObjectId> selectedByOldId)
        {
            if (target == null || elementIdMap == null) throw new ArgumentNullException(target == null ? "target" : "elementIdMap");
            var transferred = new SignContentHistoryService(tr, target);
            var replacements = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in elementIdMap)
            {
                ElementHistory source;
                ObjectId selectedId = ObjectId.Null;
                bool hasSource = items.TryGetValue(mapping.Key, out source);
                bool hasSelected = selectedByOldId != null && selectedByOldId.TryGetValue(mapping.Key, out selectedId);
                if (!hasSource && !hasSelected) continue;
                // The code comes from the history when there is one, otherwise from the selected
                // definition's name, which is empty if that definition can't be opened.
                string content = hasSource ? source.Code : Code(selectedId);
                // The selected definition wins only when its code matches. Example: the history
                // says "A" with D1 and the selected definition has code "B", so D1 is used.
                // Without history, the selected definition is used as given.
                ObjectId activeId = hasSelected && Matches(selectedId, content) ? selectedId :
                    (hasSource ? source.DefinitionId : selectedId);
                ElementHistory destination = transferred.Get(mapping.Value);
                destination.Code = content;
                // Per-instance definitions are cloned so the target doesn't share them with the
                // source; a definition that can't be opened throws.
                destination.DefinitionId = Resolve(activeId, content);
                replacements[mapping.Value] = destination.DefinitionId;
                if (hasSource)
                {
                    foreach (var variant in source.InstanceIds)
                        destination.InstanceIds[variant.Key] = Resolve(variant.Value, variant.Key);
                }
            }
            // The record is written onto the target only, and the master is left unchanged.
            transferred.Save();
            return replacements;
        }

        /// <summary>
        /// Returns the same id for shared codes or a new clone for per-instance codes; throws if
        /// the definition can't be opened.
        /// </summary>
        private ObjectId Resolve(ObjectId identifier, string code)
        {
            BlockTableRecord definition = OpenDefinition(identifier);
            if (definition == null) throw Missing(code);
            return BlockService.IsPerInstanceBlockCode(code)
                ? SignDefinitionService.CloneDefinitionAsUnique(tr, master.Database, definition, code) : identifier;
        }

        /// <summary>
        /// Returns an empty string, not null, when the definition can't be opened.
        /// </summary>
        private string Code(ObjectId identifier)
        {
            BlockTableRecord definition = OpenDefinition(identifier);
            return definition == null ? "" : BlockService.GetDefinitionCode(definition.Name);
        }

        private bool Matches(ObjectId identifier, string code)
        {
            return string.Equals(Code(identifier), BlockService.GetDefinitionCode(code), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the entry on first use, so Resolve on an unknown element starts from an empty
        /// entry; a blank id throws.
        /// </summary>
        private ElementHistory Get(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId)) throw new ArgumentException("Не задан идентификатор знака.", "elementId");
            ElementHistory item;
            if (!items.TryGetValue(elementId, out item)) items.Add(elementId, item = new ElementHistory());
            return item;
        }

        /// <summary>
        /// Null for a null, invalid or erased id or for a non-block object, so callers treat all of
        /// these as missing.
        /// </summary>
        private BlockTableRecord OpenDefinition(ObjectId identifier)
        {
            return !identifier.IsNull && identifier.IsValid && !identifier.IsErased
                ? tr.GetObject(identifier, OpenMode.ForRead) as BlockTableRecord : null;
        }

        /// <summary>
        /// Must keep the order and group codes that Open checks.
        /// </summary>
        private static void AddItem(List<TypedValue> data, string elementId, string code, short kind, ObjectId identifier)
        {
            data.Add(new TypedValue(1, elementId));
            data.Add(new TypedValue(1, code));
            data.Add(new TypedValue(70, kind));
            data.Add(new TypedValue(340, identifier));
        }

        private static InvalidOperationException Corrupt()
        {
            return new InvalidOperationException("История содержимого знаков повреждена или имеет неподдерживаемую версию. Изменение отменено.");
        }

        private static InvalidOperationException Missing(string code)
        {
            return new InvalidOperationException("Не найдено сохранённое содержимое знака " + code + ". Изменение отменено.");
        }

        /// <summary>
        /// Code and DefinitionId are the active content; InstanceIds holds saved per-instance
        /// variants keyed by code, ignoring case.
        /// </summary>
        private sealed class ElementHistory
        {
            public string Code;
            public ObjectId DefinitionId;
            public readonly Dictionary<string, ObjectId> InstanceIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
