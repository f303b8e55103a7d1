// Stand-in for the AutoCAD host program: opens a DXF drawing, loads the plug-ins as NETLOAD does,
// runs the command names typed at the "Befehl: " prompt and saves the drawing at the end of input,
// as QSAVE would. See README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Aufruf: AcadHost.exe ZEICHNUNG.dxf PLUGIN.dll...");
                return 1;
            }
            Document doc = Application.DocumentManager.Open(args[0]);

            List<IExtensionApplication> applications = new List<IExtensionApplication>();
            Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            Dictionary<MethodInfo, object> instances = new Dictionary<MethodInfo, object>();
            foreach (string plugin in args.Skip(1))
            {
                Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(plugin));
                foreach (ExtensionApplicationAttribute attribute in assembly.GetCustomAttributes<ExtensionApplicationAttribute>())
                {
                    IExtensionApplication application = (IExtensionApplication)Activator.CreateInstance(attribute.Type);
                    application.Initialize();
                    applications.Add(application);
                }
                // Only types named in a CommandClass attribute are searched for commands; AutoCAD
                // searches every exported type of an assembly that has none.
                foreach (CommandClassAttribute attribute in assembly.GetCustomAttributes<CommandClassAttribute>())
                {
                    // One instance per class, made at load, serves all calls; AutoCAD creates it
                    // per document on a command's first use.
                    object instance = Activator.CreateInstance(attribute.Type);
                    foreach (MethodInfo method in attribute.Type.GetMethods())
                    {
                        CommandMethodAttribute command = method.GetCustomAttribute<CommandMethodAttribute>();
                        if (command == null) continue;
                        commands[command.GlobalName] = method;
                        instances[method] = instance;
                    }
                }
            }

            while (true)
            {
                Console.Write("\nBefehl: ");
                string line = Console.ReadLine();
                if (line == null) break;
                line = line.Trim();
                if (line == "") continue;
                MethodInfo method;
                // Matches the global name only; a leading underscore, which AutoCAD accepts, is
                // not stripped.
                if (!commands.TryGetValue(line, out method))
                {
                    Console.Write("\nUnbekannter Befehl \"" + line + "\".");
                    continue;
                }
                try
                {
                    method.Invoke(instances[method], null);
                }
                catch (TargetInvocationException e)
                {
                    Console.Write("\nFehler in Befehl " + line + ": " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }
            }

            foreach (IExtensionApplication application in applications) application.Terminate();
            doc.Database.DxfOut(doc.Name, 16, false);
            Console.WriteLine();
            return 0;
        }
    }
}
