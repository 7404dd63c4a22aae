/*
 * Drives the sequence-generator add-in through a host window and checks the files it writes. Click
 * compiles two small libraries into the input folder of a fresh working folder, writes the target
 * and ignore lists, points two environment variables at the input and output folders, loads the
 * package, clicks one Tools menu item, unloads, and returns the text of every output file. The
 * tests then read the factory source, PreprocessorOut.txt, Sequences.txt or Logging.txt from the
 * working folder. Because the working folder, environment variables and open forms are
 * process-wide, the tests run in the Serial collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Reflector;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class SeqGeneratorTests
    {
        /// <summary>
        /// Client.Run is the code the generator walks: a construction, literal arguments, a
        /// property set, read and compound set, a loop calling Add, a second Cart, a Coupon
        /// argument, a reused return value, the cart passed to another object, and finally a new
        /// assignment to c.
        /// </summary>
        const string Shop = @"namespace Shop {
            public class Order { public void Ship() { } }
            public class Coupon { public int Percent; }
            public class Cart {
                private int count;
                public void Add(string item, int n) { count += n; }
                public int Count { get { return count; } }
                public string Title { get; set; }
                public Order Checkout() { return new Order(); }
                public void Apply(Coupon coupon) { }
                public void Merge(int n, Order o) { }
            }
            public class Billing { public void Charge(Cart cart) { System.Console.WriteLine(cart.Count); } }
            public class Client {
                public void Run() {
                    Cart c = new Cart();
                    c.Add(""a"", 1);
                    c.Title = ""Daily"";
                    string t = c.Title;
                    c.Title += ""!"";
                    for (int i = 0; i < 3; i++) { c.Add(""b"", i); }
                    Cart other = new Cart();
                    other.Add(""z"", 9);
                    c.Apply(new Coupon());
                    Order o = c.Checkout();
                    c.Merge(5, o);
                    new Billing().Charge(c);
                    c = new Cart();
                    c.Add(""after"", 2);
                }
            } }";

        /// <summary>
        /// A second DLL whose StringBuilder is the one type used from outside the input folder,
        /// which the preprocess test expects alone in the external list.
        /// </summary>
        const string Util = @"namespace Util { public class Log { public void Write(string s) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(); sb.Append(s); System.Console.WriteLine(sb.ToString()); } } }";

        /// <summary>Loads the add-in into a host window with the input folder of two DLLs, and clicks one Tools item.</summary>
        static string Click(string item, string targetType)
        {
            // Enter makes a new temp folder the working folder, so the relative files written here
            // and by the add-in do not mix between tests.
            string dir = WorkFolder.Enter();
            string input = Path.Combine(dir, "in"), output = Path.Combine(dir, "out");
            Directory.CreateDirectory(input);
            Directory.CreateDirectory(output);
            File.Copy(Compiler.Compile(Shop, "Shop.dll"), Path.Combine(input, "Shop.dll"));
            File.Copy(Compiler.Compile(Util, "Util.dll"), Path.Combine(input, "Util.dll"));
            // Each list file has one header line starting with '#'; the target type is the only
            // entry, and the ignore list has none.
            File.WriteAllText("InpClasses.txt", "# target\n" + targetType + "\n");
            File.WriteAllText("IgnoreDLLs.txt", "# none\n");
            // Set on every Click, so the test that clears MSeqGen_DLLInput does not affect later
            // runs.
            Environment.SetEnvironmentVariable("MSeqGen_DLLInput", input);
            Environment.SetEnvironmentVariable("MSeqGen_FactoryOutput", output);
            var window = new Form();
            var packages = ReflectorHost.Program.Load(System.Reflection.Assembly.Load("MethodSeqGenerator"), new ApplicationManager(window));
            // Single throws if the menu or item is missing or appears twice, so a renamed entry
            // fails the test at once.
            var tools = window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Tools");
            tools.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
            packages.ForEach(p => p.Unload());
            window.Dispose();
            // Joins the output files with newlines; with no files the result is "", which the
            // unused-type test relies on.
            return string.Join("\n", Directory.GetFiles(output).Select(File.ReadAllText));
        }

        [Fact]
        public void PreprocessListsExternalAndInternalTypes()
        {
            Click("Preprocess DLLs", "Shop.Cart");
            string[] lines = File.ReadAllLines("PreprocessorOut.txt");
            int internals = Array.IndexOf(lines, "################Internal Classes################");
            Assert.Equal(new[] { "System.Text.StringBuilder" }, lines.Skip(1).Take(internals - 1));
            Assert.Contains("Shop.Cart", lines);
            Assert.Contains("Util.Log", lines);
        }

        [Fact]
        public void GenerateSequenceWritesTheMinimalSequenceOfTheTargetType()
        {
            string factory = Click("Generate Sequence", "Shop.Cart");
            // The factory text may hold several factory classes; start at Cart's and cut at its
            // first return to get the first sequence.
            string cart = factory.Substring(factory.IndexOf("class Cart_factory"));
            string first = cart.Substring(0, cart.IndexOf("return"));
            // The forward walk goes through the loop (its call one level deep) and on after it.
            Assert.Contains("Shop.Cart Cart_obj_0 = new Shop.Cart ();", first);
            Assert.Contains(".Add(string_obj_1,Int32_obj_2);// string(\"a\")", first);
            Assert.Contains("string(\"b\"),System.Int32(i),(Depth: 1)", first);
            Assert.Matches(@"Shop\.Order \w+ = Cart_obj_0\.Checkout\(\);", first);
            // An argument that reuses a return value adds no parameter to the factory.
            Assert.Matches(@"Cart_obj_0\.Merge\(Int32_obj_\d+,o\);", first);
            // ",)" would mean an empty last argument, as when a reused value is dropped without
            // its comma.
            Assert.DoesNotContain(",)", cart);
            // A property set is written as its assignment; a read is left out.
            Assert.Contains("Cart_obj_0.Title = \"Daily\";", first);
            Assert.Contains("Cart_obj_0.Title = cart.Title + \"!\";", first);
            // "= ;" would mean a property set written with an empty right side.
            Assert.DoesNotContain("= ;", cart);
            // Calls on another object, and those after the variable is assigned anew, are left out.
            Assert.DoesNotContain("\"z\"", first);
            Assert.DoesNotContain("Charge", first);
            Assert.DoesNotContain("\"after\"", first);
            // The other object's sequence and the one after the new assignment are the same one.
            Assert.Contains("//Sequence ID : 2, Frequency: 2", cart);
            // Coupon, met as an argument on the way, is searched in the next pass.
            Assert.Contains("public partial class Coupon_factory", factory);
            // Coupon's factory exists only because Coupon met as an argument was searched in a
            // second pass, which Logging.txt records.
            Assert.Contains("Shop.Coupon Coupon_obj_", factory);
            Assert.True(File.Exists("Sequences.txt"));
            Assert.Contains("Iteration Number: 2", File.ReadAllText("Logging.txt"));
        }

        [Fact]
        public void WithoutTheInputFolderLoadSaysSoAndUnloadHasNothingToRemove()
        {
            Environment.SetEnvironmentVariable("MSeqGen_DLLInput", null);
            var window = new Form();
            List<IPackage> packages = null;
            // Output.Of captures what Load prints on the console while it runs.
            using (ReflectorHostTests.CloseDialogs(window))
                Assert.Contains("MSeqGen_DLLInput is not set", Output.Of(() => packages = ReflectorHost.Program.Load(System.Reflection.Assembly.Load("MethodSeqGenerator"), new ApplicationManager(window))));
            // Passes as long as Unload on the returned packages does not throw.
            packages.ForEach(p => p.Unload());
            window.Dispose();
        }

        [Fact]
        public void GenerateSequenceForAnUnusedTypeWritesNoFactory()
        {
            // Shop.Nothing is not declared in Shop, so no factory file is written and Click
            // returns "".
            Assert.Equal("", Click("Generate Sequence", "Shop.Nothing"));
        }
    
        [Fact]
        public void GraphViewerShowsTheThreeNodeGraph()
        {
            var shown = new List<Microsoft.Msagl.Drawing.Graph>();
            // A Windows Forms timer ticks on the thread's message loop, so it keeps firing while
            // GraphViewer.Main shows its form.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // ToArray copies the list first, since closing a form changes
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    shown.AddRange(form.Controls.OfType<Microsoft.Msagl.GraphViewerGdi.GViewer>().Select(v => v.Graph));
                    form.Close();
                }
            };
            timer.Start();
            System.Reflection.Assembly.Load("MethodSeqGenerator").GetType("MethodSeqGenerator.GraphViewer").GetMethod("Main").Invoke(null, null);
            timer.Dispose();
            // Single requires exactly one viewer graph collected over all ticks.
            Assert.Equal(new[] { "A", "B", "C" }, shown.Single().Nodes.Select(n => n.Id));
        }
    }
}
