// Stand-in for AutoCAD's .NET API: a drawing's database, its objects and transactions.
// Objects added in a transaction that is disposed without Commit are gone again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum ContentType { NoneContent, MTextContent }

    public enum AttachmentPoint { TopLeft = 1, MiddleCenter = 5 }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(long handle) { Handle = handle; }
        internal long Handle { get; }
        public bool Equals(ObjectId other) => Handle == other.Handle;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.GetHashCode();
        public override string ToString() => Handle.ToString("x");
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer
    {
        private readonly TypedValue[] _values;
        public ResultBuffer(params TypedValue[] values) { _values = values; }
        public TypedValue[] AsArray() => (TypedValue[])_values.Clone();
    }

    public sealed class Database
    {
        private static long _lastHandle;
        private readonly Dictionary<ObjectId, DBObject> _objects = new Dictionary<ObjectId, DBObject>();

        public Database()
        {
            ModelSpaceId = Add(new BlockTableRecord());
            MLeaderStyleDictionaryId = Add(new DBDictionary());
            TransactionManager = new TransactionManager(this);
        }

        internal ObjectId ModelSpaceId { get; }
        public ObjectId MLeaderStyleDictionaryId { get; }
        public TransactionManager TransactionManager { get; }

        internal ObjectId Add(DBObject obj)
        {
            obj.ObjectId = new ObjectId(Interlocked.Increment(ref _lastHandle));
            obj.Database = this;
            _objects.Add(obj.ObjectId, obj);
            return obj.ObjectId;
        }

        internal bool Contains(ObjectId id) => _objects.ContainsKey(id);

        internal DBObject Get(ObjectId id) =>
            _objects.TryGetValue(id, out DBObject obj) ? obj : throw new InvalidOperationException("No object " + id + " in this drawing");

        internal void Remove(ObjectId id) => _objects.Remove(id);
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() => new Transaction(_db);
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Database _db;
        private readonly List<ObjectId> _added = new List<ObjectId>();
        private bool _committed;

        internal Transaction(Database db) { _db = db; }

        /// <summary>
        /// The mode is ignored here, so an object opened ForRead can be changed freely; AutoCAD
        /// throws when an object opened for read is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => _db.Get(id);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add) _added.Add(obj.ObjectId);
        }

        public void Commit() => _committed = true;

        /// <summary>
        /// Disposing without Commit only removes the objects that were added, so changes to
        /// existing objects stay; AutoCAD's abort rolls those back too.
        /// </summary>
        public void Dispose()
        {
            if (!_committed)
                foreach (ObjectId id in _added) _db.Remove(id);
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }

    public sealed class HostApplicationServices
    {
        private HostApplicationServices() { }
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        /// <summary>
        /// This stub returns a fixed value, whereas AutoCAD returns the registry key of the running
        /// product.
        /// </summary>
        public string UserRegistryProductRootKey => @"Software\Autodesk\AutoCAD\R24.0\ACAD-4101:409";
    }

    public abstract class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
        internal Database Database { get; set; }
        /// <summary>
        /// Does nothing here; in AutoCAD it reopens a read-opened object for write.
        /// </summary>
        public void UpgradeOpen() { }
    }

    public abstract class Entity : DBObject { }

    /// <summary>Enumerates the ids of its entities in the order they were appended.</summary>
    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.Add(entity);
            _entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(Database.Contains).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> _entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name) => _entries.TryGetValue(name, out ObjectId id) && Database.Contains(id);

        public ObjectId GetAt(string name) => Contains(name) ? _entries[name] : throw new KeyNotFoundException(name);

        internal void SetAt(string name, ObjectId id) => _entries[name] = id;
    }

    public sealed class MLeaderStyle : DBObject
    {
        public bool EnableDogleg { get; set; }
        public double DoglegLength { get; set; }
        public double ArrowSize { get; set; }
        public double TextHeight { get; set; }

        public ObjectId PostMLeaderStyleToDb(Database db, string name)
        {
            ObjectId id = db.Add(this);
            ((DBDictionary)db.Get(db.MLeaderStyleDictionaryId)).SetAt(name, id);
            return id;
        }
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; }
        public Point3d Location { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        internal MText Copy() => (MText)MemberwiseClone();
    }

    public sealed class MLeader : Entity
    {
        private readonly List<List<Point3d>> _lines = new List<List<Point3d>>();
        private int _leaders;
        private MText _mText;

        public ObjectId MLeaderStyle { get; set; }
        public bool EnableDogleg { get; set; }
        public double DoglegLength { get; set; }
        public double ArrowSize { get; set; }
        public ContentType ContentType { get; set; }

        /// <summary>The getter hands back a copy: a change reaches the leader only when it is assigned back.</summary>
        public MText MText
        {
            get => _mText?.Copy();
            set => _mText = value?.Copy();
        }

        public int AddLeader() => _leaders++;

        /// <summary>
        /// leaderIndex is ignored here, whereas AutoCAD attaches the new line to that leader.
        /// </summary>
        public int AddLeaderLine(int leaderIndex)
        {
            _lines.Add(new List<Point3d>());
            return _lines.Count - 1;
        }

        public void AddFirstVertex(int leaderLineIndex, Point3d point) => _lines[leaderLineIndex].Insert(0, point);
        public void AddLastVertex(int leaderLineIndex, Point3d point) => _lines[leaderLineIndex].Add(point);
        public Point3d GetFirstVertex(int leaderLineIndex) => _lines[leaderLineIndex][0];
        public Point3d GetLastVertex(int leaderLineIndex) => _lines[leaderLineIndex][_lines[leaderLineIndex].Count - 1];
    }
}
