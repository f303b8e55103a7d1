// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.DatabaseServices, an in-memory drawing
// (model space, layers, Mline styles, entities with XDATA). Written from what the plug-ins call;
// see README. No undo, no rendering, no open-mode checks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum FindFileHint { Default }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15,
        LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35,
        LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    public enum DxfCode
    {
        Real = 40,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataReal = 1040
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject obj) { Object = obj; }

        internal DBObject Object { get; }

        public static ObjectId Null { get { return new ObjectId(); } }

        public RXClass ObjectClass { get { return RXObject.GetClass(Object.GetType()); } }
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> Items = new List<ObjectId>();

        public void Add(ObjectId id) { Items.Add(id); }
        public void Clear() { Items.Clear(); }
        public IEnumerator<ObjectId> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DBObjectCollection : IEnumerable<DBObject>
    {
        readonly List<DBObject> items = new List<DBObject>();

        internal void Add(DBObject obj) { items.Add(obj); }
        public IEnumerator<DBObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        readonly List<TypedValue> values;

        public ResultBuffer(params TypedValue[] values) { this.values = new List<TypedValue>(values); }

        public IEnumerator<TypedValue> GetEnumerator() { return values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        List<TypedValue> xdata = new List<TypedValue>();

        internal bool IsErased { get; private set; }

        public ObjectId ObjectId { get { return new ObjectId(this); } }

        public void UpgradeOpen() { }

        public void Erase() { IsErased = true; }

        /// <summary>All applications' data, each run starting with its 1001 entry; null when there is none.
        /// Setting it replaces the runs of the applications named in the new buffer; a name with nothing
        /// after it removes that application's data.</summary>
        public ResultBuffer XData
        {
            get { return xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray()); }
            // No check that the 1001 names are registered applications; AutoCAD throws
            // eRegAppIdNotFound for a name missing from the RegApp table.
            set
            {
                List<List<TypedValue>> runs = Runs(xdata).ToList();
                foreach (List<TypedValue> run in Runs(value))
                {
                    runs.RemoveAll(r => SameApplication(r, (string)run[0].Value));
                    if (run.Count > 1) runs.Add(run);
                }
                xdata = runs.SelectMany(r => r).ToList();
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            List<TypedValue> run = Runs(xdata).FirstOrDefault(r => SameApplication(r, applicationName));
            return run == null ? null : new ResultBuffer(run.ToArray());
        }

        static bool SameApplication(List<TypedValue> run, string applicationName)
        {
            return string.Equals((string)run[0].Value, applicationName, StringComparison.OrdinalIgnoreCase);
        }

        static IEnumerable<List<TypedValue>> Runs(IEnumerable<TypedValue> values)
        {
            List<TypedValue> run = null;
            foreach (TypedValue value in values)
            {
                if (value.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                {
                    if (run != null) yield return run;
                    run = new List<TypedValue>();
                }
                if (run != null) run.Add(value);
            }
            if (run != null) yield return run;
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>Null until set, or until the entity is appended and takes the current layer.</summary>
        public string Layer { get; set; }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public Color Color { get; set; } = Color.ByLayer;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        /// <summary>The DXF entity name, as selection filters and DxfOut name it.</summary>
        internal abstract string DxfName { get; }

        internal abstract IEnumerable<Point3d> ExtentPoints { get; }

        public Extents3d GeometricExtents
        {
            get
            {
                List<Point3d> points = ExtentPoints.ToList();
                if (points.Count == 0) throw new Exception(ErrorStatus.InvalidExtents);
                return new Extents3d(
                    new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                    new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
        }

        public Extents3d? Bounds
        {
            get
            {
                try { return GeometricExtents; }
                catch (Exception) { return null; }
            }
        }

        /// <summary>There is no screen: nothing to highlight.</summary>
        public void Highlight() { }

        /// <summary>
        /// Every entity type here but Hatch throws; AutoCAD explodes polylines, block references
        /// and Mlines into their parts.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new Exception(ErrorStatus.NotApplicable);
        }

        /// <summary>
        /// Sets the current layer only, from the working database; AutoCAD also applies the current
        /// colour, linetype, linetype scale and lineweight.
        /// </summary>
        public void SetDatabaseDefaults()
        {
            Layer = HostApplicationServices.WorkingDatabase.CurrentLayerName;
        }
    }

    public class Polyline : Entity
    {
        internal readonly List<Point2d> Vertices = new List<Point2d>();
        internal readonly List<double> Bulges = new List<double>();
        public bool Closed { get; set; }

        internal override string DxfName { get { return "LWPOLYLINE"; } }

        /// <summary>
        /// Vertices only: an arc segment that bulges past its end points is not counted, unlike
        /// AutoCAD's extents.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints
        {
            get { return Vertices.Select(v => new Point3d(v.X, v.Y, 0)); }
        }

        public int NumberOfVertices { get { return Vertices.Count; } }

        public Point3d GetPoint3dAt(int index) { return new Point3d(Vertices[index].X, Vertices[index].Y, 0); }

        public double GetBulgeAt(int index) { return Bulges[index]; }

        /// <summary>The arc from vertex index to the next; bulge = tan(included angle / 4), positive
        /// counter-clockwise.</summary>
        public CircularArc3d GetArcSegmentAt(int index)
        {
            Point2d start = Vertices[index];
            Point2d end = Vertices[(index + 1) % Vertices.Count];
            double bulge = Bulges[index];
            Vector2d chord = end - start;
            double length = Math.Sqrt(chord.X * chord.X + chord.Y * chord.Y);
            // The centre lies on the chord's perpendicular bisector, to the left for a positive bulge.
            double offset = (1 - bulge * bulge) / (4 * bulge);
            Point3d center = new Point3d(
                (start.X + end.X) / 2 - chord.Y * offset,
                (start.Y + end.Y) / 2 + chord.X * offset, 0);
            double radius = Math.Abs(length * (1 + bulge * bulge) / (4 * bulge));
            return new CircularArc3d(center, radius, new Point3d(start.X, start.Y, 0));
        }
    }

    public class Mline : Entity
    {
        internal readonly List<Point3d> Vertices = new List<Point3d>();

        internal override string DxfName { get { return "MLINE"; } }
        /// <summary>
        /// The vertex line only; the element offsets and scale that give an Mline its width in
        /// AutoCAD's extents are not added.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints { get { return Vertices; } }

        public ObjectId Style { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Scale { get; set; } = 1;
        public bool IsClosed { get; set; }

        public void AppendSegment(Point3d newVertex) { Vertices.Add(newVertex); }
    }

    public class MlineStyle : DBObject
    {
        public string Name { get; set; }
    }

    public class Hatch : Entity
    {
        /// <summary>The boundary loops, each a closed polyline.</summary>
        internal readonly List<Polyline> Loops = new List<Polyline>();

        internal override string DxfName { get { return "HATCH"; } }

        internal override IEnumerable<Point3d> ExtentPoints
        {
            get { return Loops.SelectMany(l => l.ExtentPoints); }
        }

        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public string PatternName { get; private set; } = "SOLID";
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public Point2d Origin { get; set; }

        public void SetHatchPattern(HatchPatternType patternType, string patternName)
        {
            PatternType = patternType;
            PatternName = patternName;
        }

        /// <summary>One closed polyline per loop; the stand-in draws no pattern lines.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (Polyline loop in Loops)
            {
                Polyline outline = new Polyline { Layer = Layer, Color = Color, LineWeight = LineWeight, Closed = true };
                outline.Vertices.AddRange(loop.Vertices);
                outline.Bulges.AddRange(loop.Bulges);
                entitySet.Add(outline);
            }
        }
    }

    public class BlockReference : Entity
    {
        internal override string DxfName { get { return "INSERT"; } }
        /// <summary>
        /// Extents and TransformBy use the insertion point alone; AutoCAD takes the extents from
        /// the block's contents, and its TransformBy also scales and rotates.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints { get { yield return Position; } }

        public string Name { get; internal set; } = "";
        public Point3d Position { get; internal set; }

        public void TransformBy(Matrix3d transform) { Position = Position.TransformBy(transform); }
    }

    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }

        internal override string DxfName { get { return "POINT"; } }
        internal override IEnumerable<Point3d> ExtentPoints { get { yield return Position; } }

        internal Point3d Position { get; set; }
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        internal readonly List<Entity> Entities = new List<Entity>();
        readonly Database database;
        DrawOrderTable drawOrder;

        internal BlockTableRecord(Database database) { this.database = database; }

        /// <summary>Walks the list by index, so appending or erasing during the walk is allowed.</summary>
        public IEnumerator<ObjectId> GetEnumerator()
        {
            for (int i = 0; i < Entities.Count; i++)
                if (!Entities[i].IsErased) yield return Entities[i].ObjectId;
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity.Layer == null) entity.Layer = database.CurrentLayerName;
            Entities.Add(entity);
            return entity.ObjectId;
        }

        public ObjectId DrawOrderTableId
        {
            get { return (drawOrder ?? (drawOrder = new DrawOrderTable(this))).ObjectId; }
        }
    }

    public class DrawOrderTable : DBObject
    {
        readonly BlockTableRecord owner;

        internal DrawOrderTable(BlockTableRecord owner) { this.owner = owner; }

        public void MoveAbove(ObjectIdCollection entityIds, ObjectId targetId)
        {
            List<Entity> moving = entityIds.Select(id => (Entity)id.Object).ToList();
            owner.Entities.RemoveAll(moving.Contains);
            owner.Entities.InsertRange(owner.Entities.IndexOf((Entity)targetId.Object) + 1, moving);
        }
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        SymbolTableRecord Find(string name)
        {
            return records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Has(string name) { return Find(name) != null; }

        public ObjectId this[string name]
        {
            get
            {
                SymbolTableRecord record = Find(name);
                if (record == null) throw new Exception(ErrorStatus.KeyNotFound);
                return record.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name)) throw new Exception(ErrorStatus.DuplicateRecordName);
            records.Add(value);
            return value.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class LayerTable : SymbolTable
    {
    }

    public class DBDictionary : DBObject
    {
        readonly Dictionary<string, DBObject> entries = new Dictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string entryName) { return entries.ContainsKey(entryName); }

        public ObjectId GetAt(string entryName)
        {
            DBObject entry;
            if (!entries.TryGetValue(entryName, out entry)) throw new Exception(ErrorStatus.KeyNotFound);
            return entry.ObjectId;
        }

        internal ObjectId SetAt(string entryName, DBObject value)
        {
            entries[entryName] = value;
            return value.ObjectId;
        }
    }

    public partial class Database
    {
        readonly BlockTableRecord modelSpace;
        readonly LayerTable layers = new LayerTable();
        readonly DBDictionary mlineStyles = new DBDictionary();

        /// <summary>A new drawing: model space, layer "0" (current) and Mline style "STANDARD" (current).</summary>
        internal Database()
        {
            modelSpace = new BlockTableRecord(this) { Name = "*Model_Space" };
            Clayer = layers.Add(new LayerTableRecord { Name = "0" });
            CmlstyleID = AddMlineStyle("STANDARD");
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public ObjectId LayerTableId { get { return layers.ObjectId; } }
        public ObjectId MLStyleDictionaryId { get { return mlineStyles.ObjectId; } }
        public ObjectId CurrentSpaceId { get { return modelSpace.ObjectId; } }
        public ObjectId Clayer { get; set; }
        public ObjectId CmlstyleID { get; set; }
        public string Filename { get; private set; } = "";
        public Point3d Extmin { get; private set; }
        public Point3d Extmax { get; private set; }

        internal string CurrentLayerName { get { return ((LayerTableRecord)Clayer.Object).Name; } }

        internal IEnumerable<Entity> ModelSpaceEntities { get { return modelSpace.Entities.Where(e => !e.IsErased); } }

        ObjectId AddMlineStyle(string name)
        {
            return mlineStyles.SetAt(name, new MlineStyle { Name = name });
        }

        /// <summary>Recomputes Extmin/Extmax from the model-space entities that have extents.</summary>
        public void UpdateExt(bool bestFit)
        {
            double[] min = { 1e20, 1e20, 1e20 }, max = { -1e20, -1e20, -1e20 };
            foreach (Entity entity in ModelSpaceEntities)
            {
                Extents3d? bounds = entity.Bounds;
                if (bounds == null) continue;
                Point3d lo = bounds.Value.MinPoint, hi = bounds.Value.MaxPoint;
                min = new[] { Math.Min(min[0], lo.X), Math.Min(min[1], lo.Y), Math.Min(min[2], lo.Z) };
                max = new[] { Math.Max(max[0], hi.X), Math.Max(max[1], hi.Y), Math.Max(max[2], hi.Z) };
            }
            Extmin = new Point3d(min[0], min[1], min[2]);
            Extmax = new Point3d(max[0], max[1], max[2]);
        }

        /// <summary>Leaves in the collection only the layers that nothing uses: no model-space entity,
        /// not "0", not the current layer.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            HashSet<string> used = new HashSet<string>(
                ModelSpaceEntities.Select(e => e.Layer), StringComparer.OrdinalIgnoreCase);
            used.Add("0");
            used.Add(CurrentLayerName);
            // Only model-space entities count as users; AutoCAD's Purge also keeps layers used
            // inside block definitions, in paper space or by other objects.
            ids.Items.RemoveAll(id => id.Object is LayerTableRecord && used.Contains(((LayerTableRecord)id.Object).Name));
        }

        /// <summary>Reads an .mln file found with FindFile and adds the style of that name that it defines.</summary>
        public void LoadMlineStyleFile(string name, string filename)
        {
            string path = HostApplicationServices.Current.FindFile(filename, this, FindFileHint.Default);
            string[] lines = File.ReadAllLines(path).Select(l => l.Trim()).ToArray();
            for (int i = 0; i + 2 < lines.Length; i++)
            {
                if (lines[i] == "MLSTYLE" && lines[i + 1] == "2" && string.Equals(lines[i + 2], name, StringComparison.OrdinalIgnoreCase))
                {
                    if (mlineStyles.Contains(name)) throw new Exception(ErrorStatus.DuplicateName);
                    // Only the style name is taken; the element offsets, colours and linetypes
                    // that the .mln file defines are not read, unlike AutoCAD.
                    AddMlineStyle(lines[i + 2]);
                    return;
                }
            }
            throw new Exception(ErrorStatus.InvalidInput);
        }
    }

    public class HostApplicationServices
    {
        /// <summary>The active document's database.</summary>
        public static Database WorkingDatabase { get; internal set; }

        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>The name as given if that file exists, else the same name in the drawing's folder,
        /// else in the current folder, as a full path.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            // Looks in these three places only; AutoCAD also searches its support file search
            // path.
            string name = Path.GetFileName(fileName);
            string[] candidates =
            {
                fileName,
                database == null || database.Filename == "" ? null : Path.Combine(Path.GetDirectoryName(database.Filename), name),
                Path.Combine(Directory.GetCurrentDirectory(), name)
            };
            foreach (string candidate in candidates)
                if (candidate != null && File.Exists(candidate)) return Path.GetFullPath(candidate);
            throw new Exception(ErrorStatus.FileNotFound);
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) { return db.CurrentSpaceId; }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
        public OpenCloseTransaction StartOpenCloseTransaction() { return new OpenCloseTransaction(); }
    }

    /// <summary>Objects live in memory, so a transaction hands out the objects themselves and has
    /// nothing to commit or undo.</summary>
    public class Transaction : IDisposable
    {
        /// <summary>
        /// Returns the object even when it is erased; AutoCAD throws eWasErased for an erased
        /// object unless openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.Object; }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return id.Object; }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Abort() { }
        public void Dispose() { }
    }

    public class OpenCloseTransaction : Transaction
    {
    }
}
