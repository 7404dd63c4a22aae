/*
 * Adds an eXpress button to the Reflector Tools bar whose click opens a window built around this
 * add-in, and offers RegTest_Click to compare an original and a modified build of one class. A run
 * loads the modified assembly, records every type except <Module>, and asks NewDifferenceFinder
 * for per-method diff spans and a modified-to-original method map. Each Main method then becomes
 * an instruction graph that receives its changed offsets. Every graph built in a run goes into one
 * dictionary and is also shown modally in a shared MSAGL viewer, and the collected graphs, types
 * and diff finder are finally handed to AssemblyGraphTraversal. Load must run first, since it
 * creates the graph dictionary and the viewer.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using DifferenceEngine;
using Microsoft.Msagl.Drawing;
using Reflector;
using Reflector.CodeModel;
using Reflector.Graph;
using Reflector.Graph.Graphs;
using RegressionTestingFramework.CFG;
using RegressionTestingFramework.Diff;
using System.IO;
using Microsoft.Msagl.GraphViewerGdi;


#endregion

namespace RegressionTestingFramework
{
    /// <summary>
    /// Implements IPackage; Load stores the host's service provider, which GetService and
    /// internalResolveAssembly read later.
    /// </summary>
    public class RegTestingAddin : IPackage
    {
        private ICommandBarButton _button;
        private ICommandBarSeparator _separator;
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Types of the modified assembly gathered by RegTest_Click, excluding &lt;Module&gt;;
        /// cleared at the start of each run and passed to AssemblyGraphTraversal.
        /// </summary>
        private List<ITypeDeclaration> modifiedTypes = new List<ITypeDeclaration>();
       

		
                                
        private ITranslatorManager translatorManager;
		private ICommandBarManager commandBarManager;
        private IWindowManager windowManager;
        private IAssemblyBrowser assemblyBrowser;
		private IConfigurationManager configurationManager;
		private IWindow wizardWindow;
		private ICommandBar assemblyCommandBar;
        private List<ICommandBarItem> commandBarItems;
        /// <summary>
        /// One instruction graph per method graphed in the current run, keyed by the method object;
        /// makeInstructionGraph uses Add, so graphing the same method object twice in one run
        /// throws.
        /// </summary>
        private Dictionary<IMethodDeclaration, InstructionGraph> instructionGraphs;
        /// <summary>
        /// Set by RegTest_Click from getReferenceAssemblies and only forwarded to
        /// AssemblyGraphTraversal.
        /// </summary>
        private HashSet<IAssembly> referredAssemblies;
        /// <summary>
        /// A single viewer reused by every graph window; each form borrows it and gives it back
        /// before the form is disposed.
        /// </summary>
        public GViewer graphViewer;
        
        public void Load(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            // The dictionary and the viewer are created here rather than at declaration, so
            // RegTest_Click, which clears the dictionary and uses the viewer, must not be called
            // before Load.
            instructionGraphs = new Dictionary<IMethodDeclaration, InstructionGraph>();
            graphViewer = new GViewer();
            AddButton();

        }
        /// <summary>
        /// Loads the assembly file, then builds and shows a graph for every method whose simple
        /// name matches, in every type whose name matches, so overloads each get their own window.
        /// The empty offset list passes no instruction as changed.
        /// </summary>
        public void drawGraphForMethod(IAssemblyManager assemblyManager, string assemblyPath, string typeName, string methodName)
        {
            // Load all the modules in the assemblies
            IAssembly modifiedAssembly = assemblyManager.LoadFile(assemblyPath);
            foreach (IModule module in modifiedAssembly.Modules)
            {//module -> loop through the typedefs to get the type
                foreach (ITypeDeclaration type in module.Types)
                {
                    // Names compare with exact, case-sensitive string equality; the same type name
                    // in several modules is matched in each.
                    if (type.Name.Equals(typeName))
                    {
                        
                        foreach (IMethodDeclaration method in type.Methods)
                        {
                           if (method.Name.Equals(methodName))
                            {
                                makeInstructionGraph(method, new Graph(), new List<int>());
                            }
                        }
                    }
                }
            }

        }
        public HashSet<IAssembly> getReferenceAssemblies(IAssembly assembly, int d)
        {d = 0;
            if (d <= 0)
                return new HashSet<IAssembly>();
            HashSet<IAssembly> helperList = new HashSet<IAssembly>();
            helperList.Add(assembly);
            while (d-- > 0)
            {
                // The size before the round lets the loop stop once a round adds no assembly that
                // was not already in the set.
                int count = helperList.Count;
                HashSet<IAssembly> newSet = new HashSet<IAssembly>();
                foreach (IAssembly current in helperList)
                {
                    if (current == null)
                        continue;
                    foreach (IModule module in current.Modules)
                    {
                        foreach (IAssemblyReference assRef in module.AssemblyReferences)
                        {
                            string path = assembly.Location;
                            string assemblyFileName = assembly.Name + ".dll";
                            // IndexOf returns -1 when the location does not contain the name plus
                            // .dll, and Substring then throws.
                            int index = path.IndexOf(assemblyFileName);
                            string folderLocation = path.Substring(0, index);
                            HashSet<string> referencePaths = GetReferencePathsFromFile("C:\\referencesPaths.txt");
                            // The starting assembly's folder, cut from its location at the file
                            // name, is searched along with the folders listed in the file.
                            referencePaths.Add(folderLocation);
                            IAssembly resolving = internalResolveAssembly(assRef.Name, referencePaths);
                            // When no file of that name is found in the folders, the reference's
                            // own Resolve is used; a null result still goes into the set and is
                            // skipped by the null check in the next round.
                            if (resolving == null)
                                resolving = assRef.Resolve();
                            newSet.Add(resolving);
                        }
                    }
                }

                foreach (IAssembly referencedAssembly in newSet)
                {
                    helperList.Add(referencedAssembly);
                }

                if (count == helperList.Count)
                    break;
            }
           
            // The starting assembly is dropped, so the result holds only other assemblies.
            helperList.Remove(assembly);
            return helperList;
        }
        /// <summary>
        /// Reads one folder per line; whitespace-only lines are skipped, other lines are kept
        /// untrimmed, and repeated lines collapse in the set. A missing file throws from the
        /// StreamReader constructor.
        /// </summary>
        private HashSet<string> GetReferencePathsFromFile(string fileLocation)
        {
            HashSet<string> result = new HashSet<string>();
            StreamReader reader = new StreamReader(fileLocation);
            string value;
            while ((value = reader.ReadLine()) != null)
            {
                if (value.Trim() != "")
                    result.Add(value);
            }
            reader.Close();
            return result;
        }
        
        /// <summary>
        /// Returns the first .dll whose file name equals the assembly name plus .dll, matched
        /// case-sensitively and loaded through the host's assembly manager, or null when no folder
        /// has it. The folders come from a HashSet, so insertion order does not decide which folder
        /// wins when several hold the same file, and a folder that does not exist makes GetFiles
        /// throw.
        /// </summary>
        private IAssembly internalResolveAssembly(string assemblyName, HashSet<string> directoriesToLook)
        {
            foreach (string folder in directoriesToLook)
            {
                var dir = new DirectoryInfo(folder);
                var files = dir.GetFiles("*.dll");
                foreach (var file in files)
                {
                    if (file.Name.Equals(assemblyName + ".dll"))
                    {
                        IAssemblyManager asu = this._serviceProvider.GetService(typeof(IAssemblyManager)) as IAssemblyManager;
                        return asu.LoadFile(file.DirectoryName + "\\" + file.Name);
                    }
                }
            }
            return null;
        }

		public void Unload()
		{
			
		}

        /// <summary>
        /// Runs one comparison. The assemblies for this run are loaded through the assembly manager
        /// of a new ApplicationManager, while NewDifferenceFinder receives the add-in's own
        /// provider. Every graph built along the way opens a modal window, so the call blocks until
        /// each one is closed.
        /// </summary>
        public void RegTest_Click(string originalAssemblyPath, string modifiedAssemblyPath, string classUnderTest, string PUTName, string outputFile)
        {
            IServiceProvider runServiceProvider = new ApplicationManager(null);
            // Each run starts without the types and graphs of an earlier one.
            modifiedTypes.Clear();
            instructionGraphs.Clear();
            IAssemblyManager assemblyManager = (IAssemblyManager)runServiceProvider.GetService(typeof(IAssemblyManager));
            IAssembly modifiedAssembly = assemblyManager.LoadFile(modifiedAssemblyPath);
            referredAssemblies = getReferenceAssemblies(modifiedAssembly, 1); // to store all the referred assemblies...
            // These calls graph methods chosen by name before the comparison, and each one blocks
            // on its own window.
            drawGraphForMethod(assemblyManager, modifiedAssemblyPath, "Parser", "ParseAttributeModifiers");
            ITypeDeclaration classUnderTestDecl = null;
            drawGraphForMethod(assemblyManager, modifiedAssemblyPath, "ExpressionParser", "ParseFactor");
            drawGraphForMethod(assemblyManager, originalAssemblyPath, "ExpressionParser", "ParseFactor");
            foreach (IModule module in modifiedAssembly.Modules)
            {
                foreach (ITypeDeclaration type in module.Types)
                {
                    if (type.Name.Equals("<Module>"))
                    {
                        continue;
                    }
                    // finding the type declration of the class we are testing...
                    if (type.Name.Equals(classUnderTest))
                    {
                        // Stays null when no type has the given name, and is then used as the key
                        // for the method lookups below.
                        classUnderTestDecl = type;
                    }
                    // store all the modified assembly types in a list...
                    modifiedTypes.Add(type);
                }
            }
            // instantiate a class finding differences between the two assemblies...
            NewDifferenceFinder diffFinder = new NewDifferenceFinder(originalAssemblyPath,
                modifiedAssemblyPath, classUnderTest, _serviceProvider);
            // all methods in the changed class in changed assembly...
            List<IMethodDeclaration> methodsInChangedClass = diffFinder.getMethodsInModifiedAssembly[classUnderTestDecl];
            // get the changes in the assembly :: between all the classes
            Dictionary<IMethodDeclaration, List<DiffResultSpan>> differences = diffFinder.Differences;
            // get the final modified assembly..
            IAssembly assembly = diffFinder.getAssembly;
            // Maps each method of the modified assembly to its counterpart in the original; the
            // diff spans below are looked up by the original method.
            Dictionary<IMethodDeclaration, IMethodDeclaration> mod2Orig = diffFinder.getMod2Orig;
            List<IMethodDeclaration> getMethodsInModifiedClass = diffFinder.getMethodsInModifiedAssembly[classUnderTestDecl];
            // just for the particular class in which we are making changes to...(Changed Class)
            foreach (IMethodDeclaration modifiedMethod in methodsInChangedClass)
            {
                /*
                 * only the main method is processed here,
                 * all other methods are skipped
                 */
                if (!(modifiedMethod.Name.Equals("Main") || modifiedMethod.Name.Equals("main")))
                {
                    continue;
                }
                    //create a list for all the offsets...
                    List<int> modOffsets = new List<int>();
                    //create an empty list for all the difference spans....
                    List<DiffResultSpan> diffResultSpanList = new List<DiffResultSpan>();
                    // method -> modifiedmethod, diff: is there any difference in that method or no...
                    
                    IMethodDeclaration origMethod = null;
                    //orig method could be the modifiedMethod
                    mod2Orig.TryGetValue(modifiedMethod, out origMethod);

                    // A Main method with no original counterpart ends the run with an exception.
                    if (origMethod == null)
                        throw new Exception("Orig Cannot be null here");

                    if (getMethodsInModifiedClass.Contains(modifiedMethod))
                    {
                        // TryGetValue overwrites the empty list with null when the original method
                        // has no entry, which the check below turns into an exception; a list that
                        // is found is converted into instruction offsets of the modified method.
                        differences.TryGetValue(origMethod, out diffResultSpanList);
                        // diff result span -> span, results... 
                        modOffsets = diffFinder.getModifiedOffsets(diffResultSpanList);
                    }

                    if (diffResultSpanList == null)
                        throw new Exception("Results Cannot be null here");
                    // the drawable graph for the method...
                    Microsoft.Msagl.Drawing.Graph g = new Graph(modifiedMethod.Name);

                    // The offsets go to InstructionGraphPopulator as the changed instructions of
                    // this graph.
                    makeInstructionGraph(modifiedMethod, g, modOffsets);

            }
            // Receives every graph built in this run, including those from drawGraphForMethod,
            // together with the collected types and referred assemblies; the instance is not kept
            // afterwards.
            AssemblyGraphTraversal traversal = new AssemblyGraphTraversal(instructionGraphs, modifiedTypes,
                diffFinder, referredAssemblies);

        }
        /// <summary>
        /// Builds the graph in two forms: the populator fills the MSAGL graph g for display and
        /// exposes its own Graph, which is stored in instructionGraphs under the method.
        /// </summary>
        private void makeInstructionGraph(IMethodDeclaration modifiedMethod, Microsoft.Msagl.Drawing.Graph g,
            List<int> changedInstructions)
        {
            // passing in the drawable graph...and the actual method...
            InstructionGraphPopulator graphPopulator = new InstructionGraphPopulator(g, modifiedMethod.Name, changedInstructions);
            // just building the graph....
            graphPopulator.BuildGraphFromMethod(modifiedMethod);
            // making a new dictionary of modified methods and the instruction graph...
            instructionGraphs.Add(modifiedMethod, graphPopulator.Graph); // Putting the whole stuff together...
            // The viewer is docked to fill a fresh form, with layout suspended while it is added.
            graphViewer.Graph = g;
            Form form = new Form();
            form.SuspendLayout();
            graphViewer.Dock = DockStyle.Fill;
            form.Controls.Add(graphViewer);
            form.ResumeLayout();
            // ShowDialog is modal, so every graph window must be closed before the next graph is
            // built. The shared viewer is taken out before the form is disposed.
            form.ShowDialog();
            form.Controls.Remove(graphViewer);
            form.Dispose();
        }

        /// <summary>
        /// Registers the eXpress window under a fixed key, passing the host provider and this
        /// add-in, then makes it visible; any exception from showing it is reported in a message
        /// box instead of being propagated.
        /// </summary>
        private void ProcessClick()
        {
            IAssemblyBrowser assemblyBrowser = this.GetService<IAssemblyBrowser>();
            IWindowManager windowManager = this.GetService<IWindowManager>();
            ICommandBarManager commandBarManager = this.GetService<ICommandBarManager>();
            IConfigurationManager configurationManager = this.GetService<IConfigurationManager>();
            IAssemblyManager assemblyManager = this.GetService<IAssemblyManager>();
            ILanguageManager languageManager = this.GetService<ILanguageManager>();
            ITranslatorManager translatorManager = this.GetService<ITranslatorManager>();
            this.windowManager = this.GetService<IWindowManager>();

            this.windowManager.Windows.Add("Reflector.SilverlightBrowser",
                new RegressionTestingFramework.ui.expressUI(_serviceProvider, this), "eXpress");


            try
            {
                this.windowManager.Windows["Reflector.SilverlightBrowser"].Visible = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Silverlight Browser Add-In", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
            }


        }

        /// <summary>
        /// Called from Load: puts a separator and the eXpress button on the Tools bar and wires the
        /// button to Button_Click, which calls ProcessClick.
        /// </summary>
        private void AddButton()
        {
            commandBarManager = (ICommandBarManager)this.GetService<ICommandBarManager>();
            _separator = commandBarManager.CommandBars["Tools"].Items.AddSeparator();
            _button = commandBarManager.CommandBars["Tools"].Items.AddButton("eXpress", new EventHandler(Button_Click));
        }

        /// <summary>
        /// Casts whatever the host provider returns for typeof(T); a service the host does not have
        /// comes back as null for interface types.
        /// </summary>
        private T GetService<T>()
        {
            return (T)_serviceProvider.GetService(typeof(T));
        }

        private void Button_Click(object sender, EventArgs e)
        {
            ProcessClick();
        }

    }
}
