// Does the decompiler program's part for an add-in:
//   ReflectorHost ADDIN
// creates an ApplicationManager on a main window, creates and loads each IPackage of the add-in
// assembly, and runs the window; closing it unloads them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Reflector;

namespace ReflectorHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ReflectorHost ADDIN");
                return 1;
            }
            var window = new Form { Text = "Reflector host: " + args[0], Width = 800, Height = 600 };
            List<IPackage> packages = Load(Assembly.LoadFrom(args[0]), new ApplicationManager(window));
            window.FormClosed += (s, e) => packages.ForEach(p => p.Unload());
            Application.Run(window);
            return 0;
        }

        /// <summary>Creates and loads each package of the add-in.</summary>
        public static List<IPackage> Load(Assembly addin, IServiceProvider serviceProvider)
        {
            var packages = addin.GetTypes()
                .Where(t => typeof(IPackage).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .Select(t => (IPackage)Activator.CreateInstance(t, true)).ToList();
            foreach (IPackage package in packages)
            {
                Console.WriteLine("loading " + package.GetType().FullName);
                package.Load(serviceProvider);
            }
            return packages;
        }
    }
}
