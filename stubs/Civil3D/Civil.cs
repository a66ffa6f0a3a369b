// Stand-in for Civil 3D (AeccDbMgd): a drawing's COGO points, kept as entities in its model space.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public sealed class CivilDocument
    {
        private readonly Database _db;
        private CivilDocument(Database db) { _db = db; }

        public static CivilDocument GetCivilDocument(Database db) => new CivilDocument(db);

        public CogoPointCollection CogoPoints => new CogoPointCollection(_db);
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public sealed class CogoPoint : Entity
    {
        public Point3d Location { get; internal set; }
    }

    /// <summary>Enumerates the ids of the drawing's COGO points in the order they were added.</summary>
    public sealed class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        internal CogoPointCollection(Database db) { _db = db; }

        /// <summary>
        /// useNextPointNumSetting is ignored here and the point gets no number; in Civil 3D it
        /// decides whether the next-point-number setting numbers the new point.
        /// </summary>
        public ObjectId Add(Point3d location, bool useNextPointNumSetting)
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForWrite);
                var point = new CogoPoint { Location = location };
                ObjectId id = ms.AppendEntity(point);
                tr.AddNewlyCreatedDBObject(point, true);
                tr.Commit();
                return id;
            }
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForRead);
                return ms.Where(id => tr.GetObject(id, OpenMode.ForRead) is CogoPoint).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
