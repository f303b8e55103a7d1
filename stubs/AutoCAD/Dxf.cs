// Stand-in for AutoCAD's managed API: Database.DxfIn / DxfOut on an ASCII DXF subset (layers;
// LWPOLYLINE, HATCH, INSERT, POINT and MLINE entities with XDATA). Other sections, tables,
// entity types and group codes are skipped when reading. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        static double D(string value) { return double.Parse(value, Invariant); }

        public void DxfIn(string fileName, string logFilename)
        {
            string[] lines = File.ReadAllLines(fileName);
            List<KeyValuePair<int, string>> pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
                pairs.Add(new KeyValuePair<int, string>(int.Parse(lines[i].Trim(), Invariant), lines[i + 1].Trim()));
            Filename = Path.GetFullPath(fileName);

            string section = null;
            for (int start = 0; start < pairs.Count;)
            {
                int end = start + 1;
                while (end < pairs.Count && pairs[end].Key != 0) end++;
                List<KeyValuePair<int, string>> record = pairs.GetRange(start + 1, end - start - 1);
                string type = pairs[start].Value;
                if (type == "SECTION") section = record.Where(p => p.Key == 2).Select(p => p.Value).FirstOrDefault();
                else if (type == "ENDSEC") section = null;
                else if (section == "TABLES" && type == "LAYER") ReadLayer(record);
                else if (section == "ENTITIES") ReadEntity(type, record);
                start = end;
            }
        }

        void ReadLayer(List<KeyValuePair<int, string>> record)
        {
            string name = record.Where(p => p.Key == 2).Select(p => p.Value).FirstOrDefault();
            if (name == null) return;
            LayerTableRecord layer = (LayerTableRecord)(layers.Has(name) ? layers[name].Object : layers.Add(new LayerTableRecord { Name = name }).Object);
            // A negative 62 marks a layer that is off; the sign is dropped here, so the layer is
            // read and written back as on, where AutoCAD keeps it off.
            foreach (KeyValuePair<int, string> p in record.Where(p => p.Key == 62))
                layer.Color = Color.FromColorIndex(ColorMethod.ByAci, Math.Abs(short.Parse(p.Value, Invariant)));
        }

        void ReadEntity(string type, List<KeyValuePair<int, string>> record)
        {
            Entity entity;
            switch (type)
            {
                case "LWPOLYLINE": entity = new Polyline(); break;
                case "HATCH": entity = new Hatch(); break;
                case "INSERT": entity = new BlockReference(); break;
                case "POINT": entity = new DBPoint(new Point3d()); break;
                case "MLINE": entity = new Mline(); break;
                default: return;
            }
            Polyline polyline = entity as Polyline;
            Hatch hatch = entity as Hatch;
            Mline mline = entity as Mline;
            List<TypedValue> xdata = new List<TypedValue>();
            double x = 0, y = 0, z = 0, originX = 0;
            foreach (KeyValuePair<int, string> p in record)
            {
                int code = p.Key;
                string value = p.Value;
                // From the first 1001 on, every pair counts as XDATA; codes other than 1000, 1001,
                // 1040, 1070 and 1071, such as 1002 braces or 1010 points, are dropped, where
                // AutoCAD keeps them.
                if (xdata.Count > 0 || code == 1001)
                {
                    if (code == 1001 || code == 1000) xdata.Add(new TypedValue(code, value));
                    else if (code == 1040) xdata.Add(new TypedValue(code, D(value)));
                    else if (code == 1070) xdata.Add(new TypedValue(code, short.Parse(value, Invariant)));
                    else if (code == 1071) xdata.Add(new TypedValue(code, int.Parse(value, Invariant)));
                    continue;
                }
                // Vertices (10/20, 42) go to the polyline, or to the hatch's latest loop.
                Polyline vertexOwner = hatch != null ? hatch.Loops.LastOrDefault() : polyline;
                switch (code)
                {
                    case 8: entity.Layer = value; break;
                    case 6: entity.Linetype = value; break;
                    case 48: entity.LinetypeScale = D(value); break;
                    case 62:
                        short aci = short.Parse(value, Invariant);
                        entity.Color = aci == 256 ? Color.ByLayer : Color.FromColorIndex(ColorMethod.ByAci, aci);
                        break;
                    case 420: entity.Color = Color.FromTrueColor(int.Parse(value, Invariant)); break;
                    case 370: entity.LineWeight = (LineWeight)int.Parse(value, Invariant); break;
                    case 10: case 11: x = D(value); break;
                    case 30: case 31: z = D(value); break;
                    case 20: case 21:
                        y = D(value);
                        if (vertexOwner != null && code == 20)
                        {
                            vertexOwner.Vertices.Add(new Point2d(x, y));
                            vertexOwner.Bulges.Add(0);
                        }
                        if (mline != null && code == 21) mline.AppendSegment(new Point3d(x, y, 0));
                        break;
                    case 42:
                        if (vertexOwner != null && vertexOwner.Bulges.Count > 0) vertexOwner.Bulges[vertexOwner.Bulges.Count - 1] = D(value);
                        break;
                    case 70: if (polyline != null) polyline.Closed = (int.Parse(value, Invariant) & 1) == 1; break;
                    case 92: if (hatch != null) hatch.Loops.Add(new Polyline { Closed = true }); break;
                    case 2:
                        if (hatch != null) hatch.SetHatchPattern(hatch.PatternType, value);
                        if (entity is BlockReference) ((BlockReference)entity).Name = value;
                        if (mline != null) mline.Style = mlineStyles.Contains(value) ? mlineStyles.GetAt(value) : AddMlineStyle(value);
                        break;
                    case 76: if (hatch != null) hatch.SetHatchPattern((HatchPatternType)int.Parse(value, Invariant), hatch.PatternName); break;
                    case 41: if (hatch != null) hatch.PatternScale = D(value); break;
                    case 52: if (hatch != null) hatch.PatternAngle = D(value) * Math.PI / 180; break;
                    case 43: originX = D(value); break;
                    case 44: if (hatch != null) hatch.Origin = new Point2d(originX, D(value)); break;
                    case 40: if (mline != null) mline.Scale = D(value); break;
                    case 71: if (mline != null) mline.IsClosed = (int.Parse(value, Invariant) & 2) == 2; break;
                }
                if (mline != null && code == 31 && mline.Vertices.Count > 0)
                {
                    Point3d last = mline.Vertices[mline.Vertices.Count - 1];
                    mline.Vertices[mline.Vertices.Count - 1] = new Point3d(last.X, last.Y, z);
                }
            }
            // An INSERT keeps only its name and insertion point; its scale factors (41, 42, 43)
            // and rotation (50) are not read, unlike AutoCAD.
            if (entity is BlockReference) ((BlockReference)entity).Position = new Point3d(x, y, z);
            if (entity is DBPoint) ((DBPoint)entity).Position = new Point3d(x, y, z);
            if (entity.Layer != null && !layers.Has(entity.Layer)) layers.Add(new LayerTableRecord { Name = entity.Layer });
            modelSpace.AppendEntity(entity);
            if (xdata.Count > 0) entity.XData = new ResultBuffer(xdata.ToArray());
        }

        public void DxfOut(string fileName, int precision, bool saveThumbnailImage)
        {
            StringBuilder dxf = new StringBuilder();
            Action<int, object> pair = (code, value) =>
            {
                string text = value is double ? Math.Round((double)value, Math.Min(precision, 15)).ToString("R", Invariant)
                                              : Convert.ToString(value, Invariant);
                dxf.Append(code).Append('\n').Append(text).Append('\n');
            };
            Action<IEnumerable<Point2d>, IList<double>> vertices = (points, bulges) =>
            {
                int i = 0;
                foreach (Point2d point in points)
                {
                    pair(10, point.X);
                    pair(20, point.Y);
                    if (bulges[i++] != 0) pair(42, bulges[i - 1]);
                }
            };

            // Writes only the layer table and the entities, with no HEADER, BLOCKS or OBJECTS
            // section and no handles, all of which AutoCAD's DxfOut writes.
            pair(0, "SECTION"); pair(2, "TABLES");
            pair(0, "TABLE"); pair(2, "LAYER");
            foreach (ObjectId id in layers)
            {
                LayerTableRecord layer = (LayerTableRecord)id.Object;
                pair(0, "LAYER");
                pair(2, layer.Name);
                // A true-colour layer loses its colour here and is written as ACI 7; AutoCAD
                // writes a 420 value for it.
                pair(62, layer.Color.ColorMethod == ColorMethod.ByAci ? layer.Color.Value : 7);
            }
            pair(0, "ENDTAB"); pair(0, "ENDSEC");

            pair(0, "SECTION"); pair(2, "ENTITIES");
            foreach (Entity entity in ModelSpaceEntities)
            {
                pair(0, entity.DxfName);
                pair(8, entity.Layer);
                pair(6, entity.Linetype);
                pair(48, entity.LinetypeScale);
                // True colour goes out as 420 alone; AutoCAD also writes a 62 with the nearest
                // ACI.
                if (entity.Color.ColorMethod == ColorMethod.ByColor) pair(420, entity.Color.Value);
                else pair(62, entity.Color.Value);
                pair(370, (int)entity.LineWeight);

                Polyline polyline = entity as Polyline;
                Hatch hatch = entity as Hatch;
                Mline mline = entity as Mline;
                if (polyline != null)
                {
                    pair(90, polyline.Vertices.Count);
                    pair(70, polyline.Closed ? 1 : 0);
                    vertices(polyline.Vertices, polyline.Bulges);
                }
                if (hatch != null)
                {
                    pair(2, hatch.PatternName);
                    pair(76, (int)hatch.PatternType);
                    pair(41, hatch.PatternScale);
                    pair(52, hatch.PatternAngle * 180 / Math.PI);
                    pair(43, hatch.Origin.X);
                    pair(44, hatch.Origin.Y);
                    pair(91, hatch.Loops.Count);
                    foreach (Polyline loop in hatch.Loops)
                    {
                        // Each loop is written as a bare 92 and its 10/20/42 pairs, which DxfIn
                        // above reads back; AutoCAD writes the path's type flags and vertex or
                        // edge counts.
                        pair(92, 1);
                        vertices(loop.Vertices, loop.Bulges);
                    }
                }
                if (entity is BlockReference) pair(2, ((BlockReference)entity).Name);
                if (entity is BlockReference || entity is DBPoint)
                {
                    Point3d position = entity is DBPoint ? ((DBPoint)entity).Position : ((BlockReference)entity).Position;
                    pair(10, position.X); pair(20, position.Y); pair(30, position.Z);
                }
                if (mline != null)
                {
                    pair(2, ((MlineStyle)mline.Style.Object).Name);
                    pair(40, mline.Scale);
                    pair(71, mline.IsClosed ? 3 : 1);
                    pair(72, mline.Vertices.Count);
                    foreach (Point3d vertex in mline.Vertices)
                    {
                        pair(11, vertex.X); pair(21, vertex.Y); pair(31, vertex.Z);
                    }
                }
                ResultBuffer xdata = entity.XData;
                if (xdata != null)
                    foreach (TypedValue value in xdata) pair(value.TypeCode, value.Value);
            }
            pair(0, "ENDSEC");
            pair(0, "EOF");
            File.WriteAllText(fileName, dxf.ToString());
        }
    }
}
