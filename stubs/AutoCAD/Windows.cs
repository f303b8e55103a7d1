// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.Windows.OpenFileDialog, which asks on the
// command line as AutoCAD does with FILEDIA=0. Written from what the plug-ins call; see README.
using System;
using System.IO;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags
        {
            DefaultIsFolder = 1,
            ForceDefaultFolder = 2
        }

        readonly string title;
        readonly string defaultFolder;

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            this.title = title;
            defaultFolder = (flags & OpenFileDialogFlags.DefaultIsFolder) != 0 ? defaultName : Path.GetDirectoryName(defaultName);
        }

        public string Filename { get; private set; }

        /// <summary>Writes "title: " and reads one line; an empty line or the end of input is Cancel; a
        /// relative name is taken in the default folder.</summary>
        public DialogResult ShowDialog()
        {
            Console.Write(title + ": ");
            string line = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(line)) return DialogResult.Cancel;
            Filename = Path.GetFullPath(Path.Combine(defaultFolder, line.Trim()));
            return DialogResult.OK;
        }
    }
}
