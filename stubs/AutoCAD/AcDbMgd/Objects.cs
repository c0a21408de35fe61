// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): database objects, XData, extension
// dictionaries, symbol tables, dictionaries and Xrecords, kept in memory; only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Text = 1, XRefPath = 1, AttributeTag = 2, ShapeName = 2, Real = 40, TxtSize = 40, Int16 = 70, Int32 = 90, Int64 = 160,
        Bool = 290, SoftPointerId = 330, HardPointerId = 340, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001,
        ExtendedDataControlString = 1002, ExtendedDataHandle = 1005, ExtendedDataReal = 1040, ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
        /// <summary>
        /// Frees nothing in this stub, while the host's ResultBuffer wraps native memory that
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class DBObject : IDisposable
    {
        Database _db;
        long _handle;
        internal long OwnerHandle;
        bool _erased;
        long _extensionDictionary;
        List<KeyValuePair<string, List<TypedValue>>> _xdata = new List<KeyValuePair<string, List<TypedValue>>>();

        internal void Attach(Database db, long handle, long owner) { _db = db; _handle = handle; OwnerHandle = owner; }
        internal void Detach() { _db = null; _handle = 0; OwnerHandle = 0; _extensionDictionary = 0; _erased = false; }

        public Database Database => _db;
        public ObjectId ObjectId => _db == null ? ObjectId.Null : new ObjectId(_db, _handle);
        public Handle Handle => new Handle(_handle);
        public ObjectId OwnerId => _db == null || OwnerHandle == 0 ? ObjectId.Null : new ObjectId(_db, OwnerHandle);
        public bool IsErased => _erased;
        public bool IsWriteEnabled { get; internal set; }
        internal bool Notifying { get; private set; }
        public ObjectId ExtensionDictionary => _extensionDictionary == 0 ? ObjectId.Null : new ObjectId(_db, _extensionDictionary);

        public void CreateExtensionDictionary()
        {
            if (_extensionDictionary != 0 && ExtensionDictionary.IsValid) return;
            var dict = new DBDictionary();
            _extensionDictionary = _db.Add(dict, ObjectId).Handle.Value;
            dict.IsWriteEnabled = false; // as the host: the new dictionary is closed, not left open for write
        }

        public void UpgradeOpen()
        {
            var top = _db?.TransactionManager.TopTransaction;
            if (Notifying) throw new AcRx.Exception(AcRx.ErrorStatus.WasNotifying);
            if (IsWriteEnabled) throw new AcRx.Exception(AcRx.ErrorStatus.WasOpenForWrite); // as the host: already open for write
            if (top != null) top.Track(this, true); else IsWriteEnabled = true;
        }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (_erased == erasing) return;
            _db?.TransactionManager.TopTransaction?.Track(this, true);
            _erased = erasing;
            Notifying = true;
            try { _db?.RaiseErased(this, erasing); }
            finally { Notifying = false; }
        }

        public ResultBuffer XData
        {
            get
            {
                if (_xdata.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var app in _xdata)
                {
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
                    foreach (var v in app.Value) rb.Add(v);
                }
                return rb;
            }
            set
            {
                // Neither this setter nor the others check that the object is open for write, and
                // the application names are not looked up in the RegApp table, while the host
                // throws on an object not open for write and on an unregistered application name.
                if (value == null) return;
                string app = null;
                var groups = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (TypedValue tv in value)
                {
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) { app = Convert.ToString(tv.Value); groups.Add(new KeyValuePair<string, List<TypedValue>>(app, new List<TypedValue>())); }
                    else if (app != null) groups[groups.Count - 1].Value.Add(tv);
                }
                foreach (var g in groups)
                {
                    int at = _xdata.FindIndex(p => string.Equals(p.Key, g.Key, StringComparison.OrdinalIgnoreCase));
                    if (at >= 0) _xdata.RemoveAt(at);
                    if (g.Value.Count > 0) _xdata.Insert(at >= 0 ? at : _xdata.Count, g);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var app = _xdata.FirstOrDefault(p => string.Equals(p.Key, applicationName, StringComparison.OrdinalIgnoreCase));
            if (app.Key == null) return null;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Key));
            foreach (var v in app.Value) rb.Add(v);
            return rb;
        }

        /// <summary>A copy of this object's state (collections copied too), not resident in any database.</summary>
        internal DBObject CopyState()
        {
            var copy = (DBObject)MemberwiseClone();
            copy._xdata = _xdata.Select(p => new KeyValuePair<string, List<TypedValue>>(p.Key, p.Value.ToList())).ToList();
            copy.CopyCollections();
            return copy;
        }

        protected virtual void CopyCollections() { }

        internal void RestoreFrom(DBObject snapshot)
        {
            for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(snapshot));
        }

        /// <summary>Called on a resident clone: copies what this object owns (extension dictionary, attributes).</summary>
        internal virtual void CloneOwnedFrom(DBObject original)
        {
            if (original.ExtensionDictionary.IsNull || !original.ExtensionDictionary.IsValid) return;
            CreateExtensionDictionary();
            ((DBDictionary)ExtensionDictionary.Target).CloneEntriesFrom((DBDictionary)original.ExtensionDictionary.Target);
        }

        /// <summary>
        /// Both do nothing in this stub, while in the host they close an object that was opened
        /// outside a transaction.
        /// </summary>
        public void Dispose() { }
        public void Close() { }
    }

    public sealed class Xrecord : DBObject
    {
        List<TypedValue> _data = new List<TypedValue>();
        public bool XlateReferences { get; set; }
        public ResultBuffer Data
        {
            get => new ResultBuffer(_data.ToArray());
            set => _data = value == null ? new List<TypedValue>() : value.AsArray().ToList();
        }
        protected override void CopyCollections() => _data = _data.ToList();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        SortedDictionary<string, long> _entries = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        protected override void CopyCollections() => _entries = new SortedDictionary<string, long>(_entries, StringComparer.OrdinalIgnoreCase);

        bool Live(long h) { var o = Database?.Find(h); return o != null && !o.IsErased; }

        public int Count => _entries.Count(p => Live(p.Value));
        public bool Contains(string key) => _entries.TryGetValue(key, out var h) && Live(h);
        public bool Contains(ObjectId id) => _entries.Values.Any(h => h == id.Handle.Value && Live(h));

        public ObjectId GetAt(string key)
        {
            if (!Contains(key)) throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, "Key not found: " + key);
            return new ObjectId(Database, _entries[key]);
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            var id = Database.Add(newValue, ObjectId);
            if (_entries.TryGetValue(searchKey, out var old) && old != id.Handle.Value && Live(old)) Database.Find(old).Erase();
            _entries[searchKey] = id.Handle.Value;
            return id;
        }

        public ObjectId Remove(string key)
        {
            var id = GetAt(key);
            _entries.Remove(key);
            return id;
        }

        public void Remove(ObjectId id)
        {
            foreach (var k in _entries.Where(p => p.Value == id.Handle.Value).Select(p => p.Key).ToList()) _entries.Remove(k);
        }

        internal void CloneEntriesFrom(DBDictionary source)
        {
            // A copied dictionary starts with the source's entries; they are replaced by copies, never shared.
            _entries.Clear();
            foreach (var entry in source)
            {
                var original = entry.Value.Target;
                var copy = original.CopyState();
                copy.Detach();
                SetAt(entry.Key, copy);
                copy.CloneOwnedFrom(original);
                if (copy is DBDictionary sub) sub.CloneEntriesFrom((DBDictionary)original);
            }
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            _entries.Where(p => Live(p.Value)).Select(p => new DBDictionaryEntry(p.Key, new ObjectId(Database, p.Value))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        List<long> _records = new List<long>();
        protected override void CopyCollections() => _records = _records.ToList();

        IEnumerable<SymbolTableRecord> Records =>
            _records.Select(h => Database.Find(h)).OfType<SymbolTableRecord>().Where(r => !r.IsErased);

        public bool Has(string key) => Records.Any(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        public bool Has(ObjectId id) => Records.Any(r => r.ObjectId == id);

        public ObjectId this[string key]
        {
            get
            {
                var rec = Records.FirstOrDefault(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
                if (rec == null) throw new AcRx.Exception(AcRx.ErrorStatus.KeyNotFound, "Key not found: " + key);
                return rec.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new AcRx.Exception(AcRx.ErrorStatus.DuplicateKey, "Duplicate record name: " + value.Name);
            var id = Database.Add(value, ObjectId);
            _records.Add(id.Handle.Value);
            return id;
        }

        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public sealed class LayerTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class BlockTable : SymbolTable { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public Autodesk.AutoCAD.Colors.Color Color { get; set; } = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1.0;
        public double ObliquingAngle { get; set; }
    }

    public enum BlockScaling { Any = 0, Uniform = 1 }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        List<long> _entities = new List<long>();
        long _drawOrder;

        protected override void CopyCollections() => _entities = _entities.ToList();
        internal void ClearEntities() => _entities.Clear();

        public Autodesk.AutoCAD.Geometry.Point3d Origin { get; set; }
        public UnitsValue Units { get; set; } = UnitsValue.Undefined;
        public bool Explodable { get; set; } = true;
        public BlockScaling BlockScaling { get; set; }
        public string Comments { get; set; } = "";
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// Fixed at false in this stub, while the host reports whether the block really comes from
        /// an external reference or is a dynamic block.
        /// </summary>
        public bool IsFromExternalReference => false;
        public bool IsDynamicBlock => false;
        public bool HasAttributeDefinitions => Entities.Any(e => e is AttributeDefinition);

        internal IEnumerable<DBObject> Entities => _entities.Select(h => Database.Find(h)).Where(o => o != null && !o.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Add(entity, ObjectId);
            _entities.Add(id.Handle.Value);
            return id;
        }

        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool includeErased)
        {
            var ids = new ObjectIdCollection();
            foreach (var br in Database.AllObjects.OfType<BlockReference>())
                if (br.BlockTableRecord == ObjectId && (includeErased || !br.IsErased) && !br.OwnerId.IsNull) ids.Add(br.ObjectId);
            return ids;
        }

        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrder == 0) _drawOrder = Database.Add(new DrawOrderTable(), ObjectId).Handle.Value;
                return new ObjectId(Database, _drawOrder);
            }
        }

        internal void MoveToBottom(ObjectIdCollection ids)
        {
            var moved = _entities.Where(h => ids.Contains(new ObjectId(Database, h))).ToList();
            _entities.RemoveAll(moved.Contains);
            _entities.InsertRange(0, moved);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DrawOrderTable : DBObject
    {
        BlockTableRecord Owner => (BlockTableRecord)OwnerId.Target;
        public void MoveToBottom(ObjectIdCollection ids) => Owner.MoveToBottom(ids);
    }
}
