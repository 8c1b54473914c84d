// Stand-in for the video editor as a program: it does the host's part for the modules and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace CalsaVel.Lordedor.Host
{
    /// <summary>
    /// Usage: LordedorHost [--root folder] [--module assembly.dll]... [CommandName]
    /// Creates the host, loads every assembly beside the program (and those given) that uses the
    /// scripting API, initializes their ICustomCommandModule classes, raises AppInitialized,
    /// lists the commands and invokes the one named. A dock view the command loads is shown in a
    /// window; the program ends when no view or dialog is left open.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string root = null;
            string commandName = null;
            var modulePaths = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length)
                {
                    root = args[++i];
                }
                else if (args[i] == "--module" && i + 1 < args.Length)
                {
                    modulePaths.Add(Path.GetFullPath(args[++i]));
                }
                else
                {
                    commandName = args[i];
                }
            }

            var application = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var lordedor = new Lordedor(root);
            var views = new List<System.Windows.Forms.Form>();
            lordedor.DockViewLoaded += (sender, e) =>
            {
                var view = (DockableControlWPF)sender;
                var form = new System.Windows.Forms.Form { Text = view.DisplayName, Width = Math.Max(view.Width, 400), Height = Math.Max(view.Height, 300) };
                view.Dock = System.Windows.Forms.DockStyle.Fill;
                form.Controls.Add(view);
                form.FormClosed += (s, a) => views.Remove(form);
                views.Add(form);
                form.Show();
            };

            int exitCode = 0;
            application.Startup += (sender, e) =>
            {
                var commands = new List<CustomCommand>();
                foreach (ICustomCommandModule module in FindModules(modulePaths))
                {
                    module.InitializeModule(lordedor);
                    var moduleCommands = module.GetCustomCommands().Cast<CustomCommand>().ToList();
                    DomainManager.LordedorDomainManager.RegisterCommands(moduleCommands);
                    commands.AddRange(moduleCommands);
                }
                lordedor.OnAppInitialized();

                foreach (CustomCommand command in commands)
                {
                    command.ShowMenu();
                    Console.WriteLine(command.Category + "\t" + command.Name + "\t" + command.DisplayName + (command.Checked ? "\t(open)" : ""));
                }

                if (commandName != null && !DomainManager.LordedorDomainManager.InvokeCustomCmdByName(commandName))
                {
                    Console.Error.WriteLine("No module offers the command " + commandName);
                    exitCode = 1;
                }

                // The program ends once no view and no window (a module's dialog) is open.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                timer.Tick += (s, a) =>
                {
                    if (views.Count == 0 && application.Windows.Count == 0)
                    {
                        application.Shutdown();
                    }
                };
                timer.Start();
            };
            application.Run();
            return exitCode;
        }

        /// <summary>
        /// An instance of every public ICustomCommandModule class with a parameterless
        /// constructor in the assemblies that reference the scripting API.
        /// </summary>
        private static IEnumerable<ICustomCommandModule> FindModules(IEnumerable<string> extraPaths)
        {
            string apiName = typeof(ICustomCommandModule).Assembly.GetName().Name;
            var paths = Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Concat(extraPaths).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(path);
                }
                catch (Exception ex) when (ex is BadImageFormatException || ex is FileLoadException)
                {
                    continue;
                }
                if (!assembly.GetReferencedAssemblies().Any(name => name.Name == apiName))
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(type => type != null).ToArray();
                }
                foreach (Type type in types)
                {
                    if (typeof(ICustomCommandModule).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                    {
                        yield return (ICustomCommandModule)Activator.CreateInstance(type);
                    }
                }
            }
        }
    }
}
