using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Reflector;
using Reflector.CodeModel;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class ReflectorHostTests
    {
        /// <summary>
        /// Closes every open form but the host's own window, from a timer, while a modal window
        /// waits; the text of each message box closed is added to the messages.
        /// </summary>
        public static Timer CloseDialogs(Form keep = null, List<string> messages = null)
        {
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != keep && f.Visible).ToArray())
                {
                    var text = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (text != null && messages != null)
                        messages.Add((string)text.GetValue(form));
                    form.Close();
                }
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void Part014ItemShowsItsMessageAndUnloads()
        {
            var window = new Form();
            var packages = ReflectorHost.Program.Load(System.Reflection.Assembly.Load("SeqGenerator"), new ApplicationManager(window));
            ToolStripMenuItem tools = window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Tools");
            ToolStripItem item = tools.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Generate Sequence");
            using (CloseDialogs(window))
                Assert.Contains("message: Unloading HelloWorld!", Output.Of(() => item.PerformClick()));
            packages.ForEach(p => p.Unload());
            Assert.Empty(tools.DropDownItems);
            window.Dispose();
        }

        const string Source = @"namespace N {
            public interface IShape { int Area(); }
            public class A : System.Object {
                public int F(int x, string s) { if (x > 0) return G(x, s) + 1; return 0; }
                static int G(int y, string t) { return y; }
            } }";

        [Fact]
        public void LoadFileReadsTypesMethodsAndInstructions()
        {
            string path = Compiler.Compile(Source);
            var manager = (IAssemblyManager)new ApplicationManager(null).GetService(typeof(IAssemblyManager));
            IAssembly assembly = manager.LoadFile(path);
            Assert.Equal("Sample", assembly.Name);
            Assert.Equal(Path.GetFullPath(path), assembly.Location);
            var types = assembly.Modules.Single().Types;
            Assert.Equal(new[] { "<Module>", "IShape", "A" }, types.Select(t => t.Name));
            ITypeDeclaration a = types.Single(t => t.Name == "A");
            Assert.Equal("N", a.Namespace);
            Assert.True(types.Single(t => t.Name == "IShape").Interface);
            Assert.Equal("object", a.BaseType.ToString());
            IMethodDeclaration f = a.Methods.Single(m => m.Name == "F");
            Assert.Equal(new[] { "x int", "s string" }, f.Parameters.Select(p => p.Name + " " + p.ParameterType));
            Assert.Equal("int", f.ReturnType.Type.ToString());
            var instructions = ((IMethodBody)f.Body).Instructions;
            Assert.Equal(0, instructions[0].Offset);
            Assert.True(instructions.Zip(instructions.Skip(1), (i, j) => i.Offset < j.Offset).All(b => b));
            IInstruction call = instructions.Single(i => i.Code == System.Reflection.Emit.OpCodes.Call.Value);
            Assert.Equal("A.G(int, string)", call.Value + "");
            var conditional = typeof(System.Reflection.Emit.OpCodes).GetFields().Select(o => (System.Reflection.Emit.OpCode)o.GetValue(null))
                .Where(o => o.FlowControl == System.Reflection.Emit.FlowControl.Cond_Branch).Select(o => (int)(ushort)o.Value);
            IInstruction branch = instructions.First(i => conditional.Contains(i.Code));
            Assert.Contains(instructions, i => i.Offset == (int)branch.Value);
            manager.Unload(assembly);
            Assert.Equal("F", f.Name);
        }

        [Fact]
        public void DeclarationsOfOneFileAreEqualAcrossLoadsAndNotAcrossFiles()
        {
            string path = Compiler.Compile(Source);
            string other = Compiler.Compile(Source);
            Func<string, ITypeDeclaration> load = p => ((IAssemblyManager)new ApplicationManager(null).GetService(typeof(IAssemblyManager)))
                .LoadFile(p).Modules.Single().Types.Single(t => t.Name == "A");
            ITypeDeclaration first = load(path), second = load(path), third = load(other);
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            Assert.Equal(first.Methods[0], second.Methods[0]);
            Assert.NotEqual(first, third);
            Assert.NotEqual(first.Methods[0], third.Methods[0]);
        }
    }
}
