using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace Tests
{
    /// <summary>One DXF record of a saved drawing: its type and its group code / value pairs.</summary>
    public class Rec
    {
        public string Type;
        public List<KeyValuePair<int, string>> Pairs = new List<KeyValuePair<int, string>>();
        public string this[int code] { get { return Pairs.Where(p => p.Key == code).Select(p => p.Value).FirstOrDefault(); } }
        public double Num(int code) { return Nums(code)[0]; }
        public List<double> Nums(int code) { return All(code).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToList(); }
        public List<string> All(int code) { return Pairs.Where(p => p.Key == code).Select(p => p.Value).ToList(); }
    }

    /// <summary>Runs the host runner in this process, as a user runs it: a drawing that the test writes,
    /// the plug-ins, the typed lines on standard input; dialogs are answered by a Windows Forms timer.</summary>
    public static class Host
    {
        public static readonly string WinPostDwgExport = typeof(win_postdwgexport.MyCommands).Assembly.Location;
        public static readonly string DwgExportPost = typeof(dwgexport_post.MyCommands).Assembly.Location;

        /// <summary>Captions of the message boxes that were closed during the last run.</summary>
        public static List<string> MessageBoxes = new List<string>();

        /// <summary>A new folder holding drawing.dxf with the given layers and entities, each
        /// written as space-separated group codes and values.</summary>
        public static string Drawing(string entities, string layers = "")
        {
            string folder = Path.Combine(Path.GetTempPath(), "acadtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string dxf = "0 SECTION 2 TABLES 0 TABLE 2 LAYER " + layers + " 0 ENDTAB 0 ENDSEC 0 SECTION 2 ENTITIES " + entities + " 0 ENDSEC 0 EOF";
            string path = Path.Combine(folder, "drawing.dxf");
            File.WriteAllText(path, string.Join("\n", dxf.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) + "\n");
            return path;
        }

        /// <summary>Starts the host; answer is called with each dialog form that opens, message boxes
        /// are closed. Returns what the command line showed.</summary>
        public static string Run(string drawing, string input, Action<Form> answer, params string[] plugins)
        {
            MessageBoxes.Clear();
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible) continue;
                    if (form is win_postdwgexport.frmSchraffPlanauswahl)
                    {
                        answer(form);
                        continue;
                    }
                    MessageBoxes.Add(form.Text);
                    form.Close();
                }
            };
            timer.Start();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                AcadHost.Program.Main(new[] { drawing }.Concat(plugins).ToArray());
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                timer.Dispose();
            }
            return output.ToString();
        }

        /// <summary>Runs with the given culture as the current one, e.g. de-DE with its decimal comma.</summary>
        public static void InCulture(string name, Action run)
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(name);
            try
            {
                run();
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Chooses the plan, ticks the named check boxes and clicks OK.</summary>
        public static Action<Form> Choose(string plan, params string[] ticks)
        {
            return form =>
            {
                Find<ListBox>(form, "lstPlanauswahl").SelectedItem = plan;
                foreach (string tick in ticks) Find<CheckBox>(form, tick).Checked = true;
                Find<Button>(form, "btnOK").PerformClick();
            };
        }

        public static List<Rec> Of(string drawing, string type)
        {
            return Read(drawing).Where(r => r.Type == type).ToList();
        }

        public static List<Rec> Read(string path)
        {
            string[] lines = File.ReadAllLines(path);
            List<Rec> records = new List<Rec>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim());
                if (code == 0) records.Add(new Rec { Type = lines[i + 1] });
                else records.Last().Pairs.Add(new KeyValuePair<int, string>(code, lines[i + 1]));
            }
            return records;
        }
    }
}
