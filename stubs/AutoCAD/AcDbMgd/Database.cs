// Stand-in of the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing database with
// handles, ObjectIds, symbol tables, dictionaries, transactions and events; only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// In-memory copy of the host drawing database. Objects live in a handle-keyed dictionary and
    /// are reached through ObjectIds, and nested transactions snapshot every opened object so that
    /// Dispose without Commit restores it; only the members this project calls are present.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        readonly Database _db;
        readonly long _handle;
        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => _db == null;
        public Database Database => _db;
        public Handle Handle => new Handle(_handle);
        internal DBObject Target => _db?.Find(_handle);
        public bool IsValid => Target != null;
        public bool IsErased => Target?.IsErased ?? false;
        /// <summary>
        /// The host also counts an object as effectively erased when one of its owners is erased;
        /// this stub looks only at the object itself.
        /// </summary>
        public bool IsEffectivelyErased => IsErased;
        public DBObject GetObject(OpenMode mode) => _db.TransactionManager.TopTransaction.GetObject(this, mode);
        public bool Equals(ObjectId other) => ReferenceEquals(_db, other._db) && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _handle + ")";
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; }
        public bool Erased { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        long _nextHandle = 1;

        public Database() : this(true, true) { }

        /// <summary>
        /// The noDocument argument is ignored here; without buildDefaultDrawing the database has no
        /// tables until ReadDwgFile builds them.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefault();
        }

        void BuildDefault()
        {
            BlockTableId = Add(new BlockTable(), ObjectId.Null);
            LayerTableId = Add(new LayerTable(), ObjectId.Null);
            RegAppTableId = Add(new RegAppTable(), ObjectId.Null);
            TextStyleTableId = Add(new TextStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
            var blocks = (BlockTable)Find(BlockTableId.Handle.Value);
            CurrentSpaceId = blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            Clayer = ((LayerTable)Find(LayerTableId.Handle.Value)).Add(new LayerTableRecord { Name = "0" });
            ((RegAppTable)Find(RegAppTableId.Handle.Value)).Add(new RegAppTableRecord { Name = "ACAD" });
            Textstyle = ((TextStyleTable)Find(TextStyleTableId.Handle.Value)).Add(new TextStyleTableRecord { Name = "Standard" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; private set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;
        public string Filename { get; private set; } = "";

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        internal DBObject Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;
        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        /// <summary>Makes the object resident: gives it a handle and an owner, and tells the open transaction.</summary>
        internal ObjectId Add(DBObject obj, ObjectId owner)
        {
            if (obj.Database == this && obj.Handle.Value != 0) { obj.OwnerHandle = owner.Handle.Value; return obj.ObjectId; }
            long h = _nextHandle++;
            obj.Attach(this, h, owner.Handle.Value);
            _objects[h] = obj;
            TransactionManager.TopTransaction?.NoteCreated(obj);
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj) => _objects.Remove(obj.Handle.Value);
        internal void RaiseAppended(DBObject obj) => ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

        /// <summary>
        /// Both createIfNotFound and identifier are ignored: any handle not already in the
        /// dictionary throws.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "Unknown handle " + objHandle);
        }

        /// <summary>Reads a drawing file. The project ships blank placeholder drawings, which read as empty drawings.</summary>
        public void ReadDwgFile(string fileName, FileShare shareOption, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new AcRx.Exception(AcRx.ErrorStatus.FileNotFound, "File not found: " + fileName);
            if (BlockTableId.IsNull) BuildDefault();
            Filename = fileName;
        }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) =>
            ReadDwgFile(fileName, FileShare.Read, allowCPConversion, password);

        /// <summary>Defines (or redefines) block <paramref name="blockName"/> from the model space of <paramref name="dataBase"/>.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            using (var tr = TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(BlockTableId, OpenMode.ForWrite);
                BlockTableRecord btr;
                if (bt.Has(blockName)) btr = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForWrite);
                else
                {
                    btr = new BlockTableRecord { Name = blockName };
                    bt.Add(btr);
                    tr.AddNewlyCreatedDBObject(btr, true);
                }
                foreach (ObjectId old in btr.Cast<ObjectId>().ToList()) old.Target.Erase();
                var source = (BlockTableRecord)dataBase.Find(SymbolUtilityServices.GetBlockModelSpaceId(dataBase).Handle.Value);
                foreach (ObjectId id in source)
                {
                    var copy = (Entity)id.Target.CopyState();
                    copy.Detach();
                    btr.AppendEntity(copy);
                    copy.CloneOwnedFrom(id.Target);
                    tr.AddNewlyCreatedDBObject(copy, true);
                }
                tr.Commit();
                return btr.ObjectId;
            }
        }

        /// <summary>
        /// The deferXlation argument is ignored; ownerless copies, symbol table records and
        /// entities are the only cases handled, and a record whose name already exists in the
        /// target table is mapped to that record instead of copied.
        /// </summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation) =>
            CloneInto(identifiers, id, mapping);

        static void CloneInto(ObjectIdCollection identifiers, ObjectId ownerId, IdMapping mapping)
        {
            var target = ownerId.Database;
            var owner = ownerId.Target;
            foreach (ObjectId source in identifiers)
            {
                var original = source.Target;
                var copy = original.CopyState();
                copy.Detach();
                ObjectId newId;
                if (owner is BlockTableRecord btr) newId = btr.AppendEntity((Entity)copy);
                else if (owner is SymbolTable table && copy is SymbolTableRecord rec)
                {
                    if (table.Has(rec.Name)) { mapping.Set(source, table[rec.Name]); continue; }
                    newId = table.Add(rec);
                    if (rec is BlockTableRecord blockCopy && original is BlockTableRecord blockSource)
                    {
                        blockCopy.ClearEntities();
                        foreach (ObjectId child in blockSource) blockCopy.AppendEntity((Entity)Detached(child.Target.CopyState()));
                    }
                }
                else newId = target.Add(copy, ownerId);
                copy.CloneOwnedFrom(original);
                target.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(copy, true);
                mapping.Set(source, newId);
            }
        }

        static DBObject Detached(DBObject o) { o.Detach(); return o; }

        /// <summary>
        /// Empty here, so disposing a database frees nothing and its objects stay reachable through
        /// existing ObjectIds.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        readonly Dictionary<ObjectId, ObjectId> _map = new Dictionary<ObjectId, ObjectId>();
        internal void Set(ObjectId key, ObjectId value) => _map[key] = value;
        public IdPair this[ObjectId key] => new IdPair(key, _map[key]);
        public bool Contains(ObjectId key) => _map.ContainsKey(key);
        public IEnumerator<IdPair> GetEnumerator() => _map.Select(p => new IdPair(p.Key, p.Value)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db)
        {
            var bt = (BlockTable)db.Find(db.BlockTableId.Handle.Value);
            return bt[BlockTableRecord.ModelSpace];
        }
    }

    public sealed class TransactionManager
    {
        readonly Database _db;
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[Stack.Count - 1];
        public Transaction StartTransaction() { var t = new Transaction(this, _db); Stack.Add(t); return t; }
    }

    /// <summary>
    /// Commit keeps the changes (and raises ObjectModified for objects opened for write when the outermost
    /// transaction commits); Dispose without Commit puts every object this transaction touched back as it was.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly TransactionManager _manager;
        readonly Database _db;
        readonly Dictionary<DBObject, DBObject> _snapshots = new Dictionary<DBObject, DBObject>();
        readonly List<DBObject> _opened = new List<DBObject>();
        readonly List<DBObject> _written = new List<DBObject>();
        readonly List<DBObject> _created = new List<DBObject>();
        bool _done;

        internal Transaction(TransactionManager manager, Database db) { _manager = manager; _db = db; }

        public TransactionManager TransactionManager => _manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new AcRx.Exception(AcRx.ErrorStatus.NullObjectId);
            var obj = id.Target;
            if (obj == null) throw new AcRx.Exception(AcRx.ErrorStatus.InvalidInput, "Object not found " + id);
            if (obj.IsErased && !openErased) throw new AcRx.Exception(AcRx.ErrorStatus.WasErased);
            var owner = id.Database.TransactionManager.TopTransaction ?? this;
            owner.Track(obj, mode == OpenMode.ForWrite);
            return obj;
        }

        internal void Track(DBObject obj, bool write)
        {
            // As the host: an object cannot be opened for write while it sends its own erase notification.
            if (write && obj.Notifying) throw new AcRx.Exception(AcRx.ErrorStatus.WasNotifying);
            if (!_snapshots.ContainsKey(obj) && !_created.Contains(obj))
            {
                _snapshots[obj] = obj.CopyState();
                _opened.Add(obj);
            }
            if (write)
            {
                obj.IsWriteEnabled = true;
                if (!_written.Contains(obj)) _written.Add(obj);
            }
        }

        internal void NoteCreated(DBObject obj)
        {
            if (!_created.Contains(obj)) _created.Add(obj);
            obj.IsWriteEnabled = true;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) return;
            NoteCreated(obj);
            obj.Database?.RaiseAppended(obj);
        }

        public DBObjectCollection GetAllObjects()
        {
            var all = new DBObjectCollection();
            foreach (var o in _opened.Concat(_created)) all.Add(o);
            return all;
        }

        public void Commit()
        {
            if (_done) return;
            _done = true;
            _manager.Stack.Remove(this);
            var outer = _manager.TopTransaction;
            if (outer != null)
            {
                foreach (var pair in _snapshots)
                    if (!outer._snapshots.ContainsKey(pair.Key) && !outer._created.Contains(pair.Key)) { outer._snapshots[pair.Key] = pair.Value; outer._opened.Add(pair.Key); }
                foreach (var o in _created) if (!outer._created.Contains(o)) outer._created.Add(o);
                foreach (var o in _written) if (!outer._written.Contains(o)) outer._written.Add(o);
                return;
            }
            foreach (var o in _opened.Concat(_created)) o.IsWriteEnabled = false;
            foreach (var o in _written.ToList())
                if (!_created.Contains(o) && o.Database != null) _db.RaiseModified(o);
        }

        public void Abort()
        {
            if (_done) return;
            _done = true;
            _manager.Stack.Remove(this);
            foreach (var o in _created) { o.Database?.Remove(o); o.IsWriteEnabled = false; }
            foreach (var pair in _snapshots) { pair.Key.RestoreFrom(pair.Value); pair.Key.IsWriteEnabled = false; }
        }

        public void Dispose() => Abort();
    }

    public class DBObjectCollection : IEnumerable, IDisposable
    {
        readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public int Add(DBObject obj) { _items.Add(obj); return _items.Count - 1; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public class ObjectIdCollection : IEnumerable, IDisposable
    {
        readonly List<ObjectId> _items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _items.AddRange(ids); }
        public int Count => _items.Count;
        public ObjectId this[int index] => _items[index];
        public int Add(ObjectId id) { _items.Add(id); return _items.Count - 1; }
        public bool Contains(ObjectId id) => _items.Contains(id);
        public void Remove(ObjectId id) => _items.Remove(id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }
}
