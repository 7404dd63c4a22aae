/*
 * Loads the SeqGenerator package into a bare host window through ReflectorHost, clicks its Tools
 * menu item while a timer closes any dialog it opens, then unloads every package and checks that
 * the menu item is gone.
 */
using System.Linq;
using System.Windows.Forms;
using Reflector;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class ReflectorHostTests
    {
        /// <summary>
        /// Closes every open form but the host's own window, from a timer, while a modal window
        /// waits.
        /// </summary>
        public static Timer CloseDialogs(Form keep = null)
        {
            // A Windows Forms timer ticks on the UI thread's message loop, which keeps running
            // while a modal dialog waits, so the tick can close that dialog.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is copied with ToArray before any form is closed, because closing a
                // form changes the collection being looped over.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != keep && f.Visible).ToArray())
                    form.Close();
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void SeqGeneratorItemShowsItsMessageAndUnloads()
        {
            var window = new Form();
            var packages = ReflectorHost.Program.Load(System.Reflection.Assembly.Load("SeqGenerator"), new ApplicationManager(window));
            ToolStripMenuItem tools = window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Tools");
            ToolStripItem item = tools.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Generate Sequence");
            // Disposing the timer at the end of the using stops it from closing later windows.
            using (CloseDialogs(window))
                Assert.Contains("message: Unloading HelloWorld!", Output.Of(() => item.PerformClick()));
            packages.ForEach(p => p.Unload());
            // Unloading has to take the package's item off the Tools menu, so the menu ends up
            // empty.
            Assert.Empty(tools.DropDownItems);
            window.Dispose();
        }
    }
}
