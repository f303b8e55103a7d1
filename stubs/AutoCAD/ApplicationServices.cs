// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.ApplicationServices (the document manager,
// modal dialogs, system variables). Written from what the plug-ins call; see README.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get { return Core.Application.DocumentManager; } }

        /// <summary>Shows the Windows Forms dialog for real.</summary>
        public static DialogResult ShowModalDialog(Form formToShow) { return formToShow.ShowDialog(); }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        /// <summary>Reads the DXF file into a new database and makes it the active document and the
        /// working database.</summary>
        public Document Open(string fileName)
        {
            Database database = new Database();
            database.DxfIn(fileName, null);
            MdiActiveDocument = new Document(database);
            HostApplicationServices.WorkingDatabase = database;
            return MdiActiveDocument;
        }
    }

    public class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        /// <summary>The drawing file's full path.</summary>
        public string Name { get { return Database.Filename; } }
        public Database Database { get; }
        public Editor Editor { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            object value;
            if (!systemVariables.TryGetValue(name, out value)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return value;
        }

        public static void SetSystemVariable(string name, object value) { systemVariables[name] = value; }
    }
}
