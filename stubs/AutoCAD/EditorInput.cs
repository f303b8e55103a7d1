// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.EditorInput (the command line, written to
// standard output, and selection of model-space entities). Written from what the plug-ins call;
// see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        readonly Document document;

        internal Editor(Document document) { this.document = document; }

        /// <summary>Writes to standard output, formatted only when arguments are given.</summary>
        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);
        }

        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            ObjectId[] ids = document.Database.ModelSpaceEntities.Where(filter.Matches).Select(e => e.ObjectId).ToArray();
            return new PromptSelectionResult(ids);
        }

        /// <summary>There is no screen: the view does not change.</summary>
        public void SetCurrentView(ViewTableRecord value) { }

        public Matrix3d CurrentUserCoordinateSystem { get { return Matrix3d.Identity; } }
    }

    public class SelectionFilter
    {
        readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value) { values = value; }

        /// <summary>Code 0 is the DXF entity name, code 8 the layer; every pair must match.</summary>
        internal bool Matches(Entity entity)
        {
            return values.All(v =>
                (v.TypeCode == 0 && string.Equals(entity.DxfName, (string)v.Value, StringComparison.OrdinalIgnoreCase)) ||
                (v.TypeCode == 8 && string.Equals(entity.Layer, (string)v.Value, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public enum PromptStatus { OK, Error }

    public class PromptSelectionResult
    {
        /// <summary>As in AutoCAD, a selection that finds nothing has Status Error.</summary>
        internal PromptSelectionResult(ObjectId[] ids)
        {
            Status = ids.Length > 0 ? PromptStatus.OK : PromptStatus.Error;
            Value = ids.Length > 0 ? new SelectionSet(ids) : null;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }

        public ObjectId[] GetObjectIds() { return (ObjectId[])ids.Clone(); }

        public IEnumerator<SelectedObject> GetEnumerator()
        {
            return ids.Select(id => new SelectedObject(id)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }

        public ObjectId ObjectId { get; }
    }
}
