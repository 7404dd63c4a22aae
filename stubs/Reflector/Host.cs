// Stand-in for the decompiler program that hosts add-ins (namespace Reflector): the
// ApplicationManager hands out the host's services; command bars are items of a real Windows
// Forms menu on the host's main window, windows are real forms, messages are message boxes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Reflector.CodeModel;

namespace Reflector
{
    public interface IPackage
    {
        void Load(IServiceProvider serviceProvider);
        void Unload();
    }

    public interface IAssemblyBrowser { }
    public interface IConfigurationManager { }
    public interface ILanguageManager { }

    public interface ICommandBarItem { }
    public interface ICommandBarSeparator : ICommandBarItem { }
    public interface ICommandBarButton : ICommandBarItem { }

    public interface ICommandBarItemCollection
    {
        ICommandBarSeparator AddSeparator();
        ICommandBarButton AddButton(string text, EventHandler clickHandler);
        ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler);
        void Remove(ICommandBarItem item);
    }

    public interface ICommandBar { ICommandBarItemCollection Items { get; } }
    public interface ICommandBarCollection { ICommandBar this[string identifier] { get; } }
    public interface ICommandBarManager { ICommandBarCollection CommandBars { get; } }

    public interface IWindow
    {
        bool Visible { set; }
    }

    public interface IWindowCollection
    {
        IWindow Add(string identifier, Control content, string caption);
        IWindow this[string identifier] { get; }
    }

    public interface IWindowManager
    {
        IWindowCollection Windows { get; }
        void ShowMessage(string message);
    }

    /// <summary>
    /// The host's service provider. Its command bars are menus of the given main window; with no
    /// window, of a hidden one made when first asked for.
    /// </summary>
    public class ApplicationManager : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private Form mainWindow;

        public ApplicationManager(object mainWindow)
        {
            this.mainWindow = mainWindow as Form;
            var windowManager = new WindowManager();
            var assemblyManager = new AssemblyManager();
            services[typeof(IAssemblyManager)] = assemblyManager;
            services[typeof(IWindowManager)] = windowManager;
            services[typeof(IAssemblyBrowser)] = new AssemblyBrowser();
            services[typeof(IConfigurationManager)] = new ConfigurationManager();
            services[typeof(ITranslatorManager)] = new TranslatorManager();
            services[typeof(ILanguageManager)] = new LanguageManager();
        }

        public Form MainWindow
        {
            get { return mainWindow ?? (mainWindow = new Form { Text = "Reflector" }); }
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(ICommandBarManager) && !services.ContainsKey(serviceType))
                services[serviceType] = new CommandBarManager(MainWindow);
            object service;
            services.TryGetValue(serviceType, out service);
            return service;
        }

        sealed class AssemblyBrowser : IAssemblyBrowser { }
        sealed class ConfigurationManager : IConfigurationManager { }
        sealed class LanguageManager : ILanguageManager { }

        sealed class WindowManager : IWindowManager, IWindowCollection
        {
            private readonly Dictionary<string, IWindow> windows = new Dictionary<string, IWindow>();

            public IWindowCollection Windows { get { return this; } }

            /// <summary>Prints the message too, so that a host's console tells what was shown.</summary>
            public void ShowMessage(string message)
            {
                Console.WriteLine("message: " + message);
                MessageBox.Show(message, "Reflector");
            }

            public IWindow Add(string identifier, Control content, string caption)
            {
                var window = new Window(content, caption);
                windows[identifier] = window;
                return window;
            }

            public IWindow this[string identifier] { get { return windows[identifier]; } }
        }

        sealed class Window : IWindow
        {
            private readonly Form form;

            public Window(Control content, string caption)
            {
                form = new Form { Text = caption, ClientSize = new Size(Math.Max(content.Width, 400), Math.Max(content.Height, 300)) };
                content.Dock = DockStyle.Fill;
                form.Controls.Add(content);
                form.FormClosing += (s, e) => { e.Cancel = true; form.Hide(); };
            }

            public bool Visible
            {
                set { if (value) form.Show(); else form.Hide(); }
            }
        }

        sealed class CommandBarManager : ICommandBarManager, ICommandBarCollection
        {
            private readonly MenuStrip menu;

            public CommandBarManager(Form mainWindow)
            {
                menu = mainWindow.MainMenuStrip;
                if (menu == null)
                {
                    menu = new MenuStrip();
                    mainWindow.MainMenuStrip = menu;
                    mainWindow.Controls.Add(menu);
                }
            }

            public ICommandBarCollection CommandBars { get { return this; } }

            public ICommandBar this[string identifier]
            {
                get
                {
                    var item = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == identifier);
                    if (item == null)
                        menu.Items.Add(item = new ToolStripMenuItem(identifier));
                    return new CommandBar(item);
                }
            }
        }

        sealed class CommandBar : ICommandBar, ICommandBarItemCollection
        {
            private readonly ToolStripMenuItem menu;

            public CommandBar(ToolStripMenuItem menu) { this.menu = menu; }

            public ICommandBarItemCollection Items { get { return this; } }

            public ICommandBarSeparator AddSeparator()
            {
                var separator = new ToolStripSeparator();
                menu.DropDownItems.Add(separator);
                return new CommandBarItem(separator);
            }

            public ICommandBarButton AddButton(string text, EventHandler clickHandler) { return AddButton(text, null, clickHandler); }

            public ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler)
            {
                var button = new ToolStripMenuItem(text, image, clickHandler);
                menu.DropDownItems.Add(button);
                return new CommandBarItem(button);
            }

            public void Remove(ICommandBarItem item)
            {
                var commandBarItem = item as CommandBarItem;
                if (commandBarItem != null)
                    menu.DropDownItems.Remove(commandBarItem.Item);
            }
        }

        sealed class CommandBarItem : ICommandBarButton, ICommandBarSeparator
        {
            public CommandBarItem(ToolStripItem item) { Item = item; }
            public ToolStripItem Item { get; }
        }
    }
}
