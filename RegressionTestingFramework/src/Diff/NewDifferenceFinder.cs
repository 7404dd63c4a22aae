/*
 * Compares two builds of an assembly method by method and records where each method's instruction
 * list changed. The constructor loads both assemblies into per-type method lists. It pairs methods
 * whose type name, namespace, method name and parameter type strings match, diffs each pair's
 * instructions, and stores the resulting spans keyed by the original method. Every span that is
 * not NoChange gets an instruction offset in the modified method, which getModifiedOffsets later
 * collects. Construction ends by showing a message box for each paired method that has an added,
 * deleted or replaced span.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Reflector;
using Reflector.CodeModel;
using DifferenceEngine;
using System.Collections;
using RegressionTestingFramework;

namespace RegressionTestingFramework.Diff
{
    public class NewDifferenceFinder
    {
        /// <summary>
        /// Per-type method lists from the original assembly, filled in the constructor before
        /// pairing runs; the next field holds the same for the modified assembly.
        /// </summary>
        Dictionary<ITypeDeclaration, List<IMethodDeclaration>> methodsInOriginalAssembly = new Dictionary<ITypeDeclaration, List<IMethodDeclaration>>();
        Dictionary<ITypeDeclaration, List<IMethodDeclaration>> methodsInModifiedAssembly = new Dictionary<ITypeDeclaration, List<IMethodDeclaration>>();
        /// <summary>
        /// Original-to-modified pairing, filled together with mod2Orig as its inverse, so a method
        /// appears in at most one pair on either side.
        /// </summary>
        Dictionary<IMethodDeclaration, IMethodDeclaration> correspondingMethods = new Dictionary<IMethodDeclaration, IMethodDeclaration>();
        Dictionary<IMethodDeclaration, IMethodDeclaration> mod2Orig = new Dictionary<IMethodDeclaration, IMethodDeclaration>();
        /// <summary>
        /// Span list for the pair currently being processed in the constructor loop; a new list is
        /// created for each pair and then stored in differenceMap.
        /// </summary>
        private List<DiffResultSpan> differences = new List<DiffResultSpan>();
        /// <summary>
        /// Keyed by original method; a method's list is empty when both bodies are absent or when
        /// getDiff reported an error.
        /// </summary>
        Dictionary<IMethodDeclaration, List<DiffResultSpan>> differenceMap = new Dictionary<IMethodDeclaration, List<DiffResultSpan>>();
        /// <summary>
        /// Returns the last assembly loaded by getMethods, which after construction is the modified
        /// one.
        /// </summary>
        public IAssembly getAssembly { get { return assembly; } }
        public Dictionary<ITypeDeclaration, List<IMethodDeclaration>> getMethodsInModifiedAssembly { get { return methodsInModifiedAssembly; } }
        public Dictionary<IMethodDeclaration, List<DiffResultSpan>> Differences { get { return differenceMap; } }
        public Dictionary<IMethodDeclaration, IMethodDeclaration> getMod2Orig { get { return mod2Orig; } }
        public IAssembly assembly;// Use for Test Generation
        private string CUTName;
        private IServiceProvider _serviceProvider;
        private ITranslatorManager translatorManager;

        /// <summary>
        /// The steps run in a fixed order: both method maps must exist before pairing, and pairing
        /// must finish before any diff is taken.
        /// </summary>
        public NewDifferenceFinder(string originalAssembly, string modifiedAssembly, string mainClassName, IServiceProvider serviceProvider)
        {
            this.CUTName = mainClassName;

            this._serviceProvider = serviceProvider;

            methodsInOriginalAssembly = getMethods(originalAssembly, true);
            methodsInModifiedAssembly = getMethods(modifiedAssembly, false);
            getCorrespondingMethods();

            IMethodDeclaration modifiedMethod;
            ArrayList aDifferenceList;

            foreach (IMethodDeclaration methodInOrig in correspondingMethods.Keys)
            {
                correspondingMethods.TryGetValue(methodInOrig, out modifiedMethod);
                differences = new List<DiffResultSpan>();

                aDifferenceList = getDiff(methodInOrig, modifiedMethod);

                // A null result means getDiff already showed an error box, so the method is stored
                // with an empty span list.
                if (aDifferenceList != null)
                {
                    foreach (DiffResultSpan difference in aDifferenceList)
                    {
                        differences.Add(difference);
                    }
                }

                List<DiffResultSpan> d;
                differenceMap.TryGetValue(methodInOrig, out d);
                if (d == null)
                {
                    differenceMap.Add(methodInOrig, differences);
                }
            }
            findModifiedMethods();
        }

        /// <summary>
        /// Shows one message box per paired method that isModified reports as changed.
        /// </summary>
        private void findModifiedMethods()
        {
            foreach (IMethodDeclaration origMethod in differenceMap.Keys)
            {
                if (isModified(origMethod))
                    MessageBox.Show(origMethod.Name + " :: " + origMethod.DeclaringType + " Modified");
            }
        }

        /// <summary>
        /// True as soon as any span adds, deletes or replaces instructions; a list holding only
        /// NoChange spans, or an empty list, gives false.
        /// </summary>
        private bool isModified(IMethodDeclaration origMethod)
        {
            List<DiffResultSpan> differenceSpans;
            differenceMap.TryGetValue(origMethod, out differenceSpans);

            foreach (DiffResultSpan span in differenceSpans)
            {
                if (span.Status == DiffResultSpanStatus.AddDestination || span.Status == DiffResultSpanStatus.DeleteSource ||
                        span.Status == DiffResultSpanStatus.Replace)
                        return true;
            }
            return false;

        }
        
        /// <summary>
        /// Sample entry point that diffs two local builds for one class name and passes null as the
        /// service provider.
        /// </summary>
        public static void Main(string[] args)
        {
            string original = @"C:\Users\jdoe\VELBERO\Stack\Stack\obj\Debug\Stack.dll";
            string modified = @"C:\Users\jdoe\VELBERO\Stack\StackModified\obj\Debug\ModifiedStack.dll";
            string mainClass = "UIntStack";
            NewDifferenceFinder differenceFinder = new NewDifferenceFinder(original, modified, mainClass, null);
        }

        #region Assemble and Catagorize the Methods in Orig and Modified
        /// <summary>
        /// Matches types by name and namespace, then methods by name and by parameter types
        /// compared in order. Because every original type is checked against every modified type,
        /// the cost grows with the product of both type and method counts.
        /// </summary>
        public void getCorrespondingMethods()
        {
            foreach (ITypeDeclaration origMethodName in this.methodsInOriginalAssembly.Keys)
            {
                foreach (ITypeDeclaration modMethodName in this.methodsInModifiedAssembly.Keys)
                {
                    if (origMethodName.Name.Equals(modMethodName.Name) && origMethodName.Namespace.Equals(modMethodName.Namespace))
                    {
                        List<IMethodDeclaration> origMethods;
                        methodsInOriginalAssembly.TryGetValue(origMethodName, out origMethods);
                        List<IMethodDeclaration> modMethods;
                        methodsInModifiedAssembly.TryGetValue(modMethodName, out modMethods);
                        foreach (IMethodDeclaration methodOrig in origMethods)
                        {
                            foreach (IMethodDeclaration methodMod in modMethods)
                            {
                                if (methodOrig.Name.Equals(methodMod.Name) && AreArgsEqual(methodOrig.Parameters, methodMod.Parameters))
                                {
                                    // First match wins, so among several methods with the same
                                    // name and parameter types, each is paired at most once on
                                    // either side.
                                    if (!correspondingMethods.ContainsKey(methodOrig) && !mod2Orig.ContainsKey(methodMod))
                                    {
                                        correspondingMethods.Add(methodOrig, methodMod);
                                        mod2Orig.Add(methodMod, methodOrig);
                                    }

                                }


                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Compares parameter lists position by position using the string form of each parameter
        /// type. For example, (int, string) against (int) fails when the second list runs out at
        /// the second parameter.
        /// </summary>
        private bool AreArgsEqual(IParameterDeclarationCollection args1, IParameterDeclarationCollection args2)
        {
            var iterator1 = args1.GetEnumerator();
            var iterator2 = args2.GetEnumerator();

            while (iterator1.MoveNext())
            {
                IParameterDeclaration param1 = (IParameterDeclaration)iterator1.Current;
                IType paramType1 = param1.ParameterType;
                string paramTypeName1 = paramType1.ToString();

                if (!iterator2.MoveNext())
                    return false;

                IParameterDeclaration param2 = (IParameterDeclaration)iterator2.Current;

                IType paramType2 = param2.ParameterType;
                string paramTypeName2 = paramType2.ToString();

                if (!paramTypeName1.Equals(paramTypeName2))
                    return false;
            }

            // Leftover parameters in the second list also count as a mismatch, so (int) against
            // (int, string) is false.
            if (iterator2.MoveNext())
                return false;

            return true;
        }
        #endregion

        /// <summary>
        /// Builds a line-based diff of the two methods' instructions and returns the report's spans
        /// with modified-method offsets attached. It returns null after showing a message box on
        /// any error.
        /// </summary>
        public ArrayList getDiff(IMethodDeclaration origMethod, IMethodDeclaration modifiedMethod)
        {

                DiffList_TextFile origDiffList = null;
                DiffList_TextFile modDiffList = null;
                try
                { 
                    // Two methods without bodies count as identical and yield no spans, while a
                    // body on only one side is reported through the catch below.
                    if (origMethod.Body == null && modifiedMethod.Body == null)
                    {
                        return new ArrayList();
                    }
                    else if ((origMethod.Body == null && modifiedMethod.Body != null) || (origMethod.Body != null && modifiedMethod.Body == null))
                    {
                        throw new InvalidOperationException("One body null but not another");
                    }
                    // Each method is wrapped as a diffable list so the engine can compare them
                    // entry by entry.
                    origDiffList = new DiffList_TextFile(origMethod, false);
                    modDiffList = new DiffList_TextFile(modifiedMethod, false);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "File Error");
                    return null;
                }

                try
                {
                    double time = 0;
                    IDiffList original = origDiffList;
                    IDiffList modified = modDiffList;
                    DiffEngine de = new DiffEngine();
                    // SlowPerfect selects the engine's exhaustive matching level; the returned
                    // timing is not used further.
                    time = de.ProcessDiff(original, modified, DiffEngineLevel.SlowPerfect);
                    ArrayList rep = de.DiffReport();
                    rep = populateInstructionOffsetsInResults(rep, modifiedMethod);
                    return rep;
                }
                catch (Exception ex)
                {
                    string errorMsg = String.Format("{0}{1}{1}***STACK***{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                    MessageBox.Show(errorMsg, "Compare Error");
                    return null;
                }

        }

        /// <summary>
        /// Walks the spans in order and sets, for each one that is not NoChange, the offset of an
        /// instruction in the modified method. destinationOffset remembers the index just past the
        /// last span seen in the destination.
        /// </summary>
        private ArrayList populateInstructionOffsetsInResults(ArrayList rep, IMethodDeclaration method)
        {
            int sourceOffset = -1;
            int destinationOffset = 0;
            foreach (DiffResultSpan drs in rep)
            {
                if (drs.Status == DiffResultSpanStatus.NoChange)
                {
                    // For example, a NoChange span with DestIndex 0 and Length 3 sets this to 3,
                    // so a following deletion maps to the fourth instruction.
                    destinationOffset = drs.DestIndex + drs.Length;
                }
                else
                {
                    if (drs.Status == DiffResultSpanStatus.Replace)
                    {
                        destinationOffset = drs.DestIndex + drs.Length;
                        // Replaced and added spans map to the first modified instruction they
                        // cover.
                        sourceOffset = getOffsetFromLine(drs.DestIndex, method);
                    }
                    else if (drs.Status == DiffResultSpanStatus.AddDestination)
                    {
                        destinationOffset = drs.DestIndex + drs.Length;
                        sourceOffset = getOffsetFromLine(drs.DestIndex, method);
                    }
                    else if (drs.Status == DiffResultSpanStatus.DeleteSource)
                    {
                        // A deletion at the end of the method maps to its last instruction.
                        sourceOffset = getOffsetFromLine(Math.Min(destinationOffset, ((IMethodBody)method.Body).Instructions.Count - 1), method);
                    }
                    // The offset is stored on the span itself, and getModifiedOffsets later reads
                    // it back.
                    drs.setDestinationInstructionOffset(sourceOffset);
                }

            }
            return rep;
        }

        /// <summary>
        /// Returns the offset of the instruction at zero-based index lineNumber: index 0 gives the
        /// first instruction, index 2 the third, since the counter is compared before it is incremented.
        /// </summary>
        private int getOffsetFromLine(int lineNumber, IMethodDeclaration method)
        {
            IMethodBody body = (IMethodBody)method.Body;
            int l = 0;
            foreach (IInstruction ins in body.Instructions)
            {
                if (lineNumber == 0)
                    return ins.Offset;
                else if (l++ == lineNumber)
                    return ins.Offset;
            }
            // Reached only when the index is at or beyond the instruction count.
            throw new Exception("Incorrect Line Number Passed");
        }

        void WriteResults(DiffResultSpan resultSpan)
        {
            differences.Add(resultSpan);
        }

        private List<string> getNamesList(List<IMethodDeclaration> methods)
        {
            List<string> names = new List<string>();

            foreach (IMethodDeclaration m in methods)
            {
                names.Add(m.Name);
            }

            return names;
        }

        #region Get Methods and Sort them
        private Dictionary<ITypeDeclaration, List<IMethodDeclaration>> getMethods(String assemblyPath, bool isOriginal)
        {
            // Each call creates its own application manager to load the file.
            IServiceProvider serviceProvider = new ApplicationManager(null);
            IAssemblyManager assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));
            assembly = assemblyManager.LoadFile(assemblyPath);
            Console.WriteLine("Assembly: " + assembly);

            Dictionary<ITypeDeclaration, List<IMethodDeclaration>> typeMethods = new Dictionary<ITypeDeclaration, List<IMethodDeclaration>>();

            foreach (IModule module in assembly.Modules)
            {

                foreach (ITypeDeclaration type in module.Types)
                {
                    // Skips the module-level pseudo-type that holds no user methods.
                    if (type.Name.Equals("<Module>"))
                    {
                        continue;
                    }

                    foreach (IMethodDeclaration method in type.Methods)
                    {
                        List<IMethodDeclaration> methodList;
                        // Types without methods never get an entry, so they never take part in
                        // pairing.
                        if (!typeMethods.TryGetValue(type, out methodList))
                        {
                            methodList = new List<IMethodDeclaration>();
                            typeMethods.Add(type, methodList);
                        }
                        methodList.Add(method);

                    }

                }
            }
            // The assembly is unloaded once its declarations are collected into the dictionary.
            assemblyManager.Unload(assembly);

            return typeMethods;
        }
        #endregion
        /// <summary>
        /// Collects the stored instruction offset of every changed span in order, and may include
        /// repeats when several spans map to the same instruction.
        /// </summary>
        internal List<int> getModifiedOffsets(List<DiffResultSpan> results)
        {
            List<int> offsets = new List<int>();
            foreach (DiffResultSpan result in results)
            {
                if (result.Status != DiffResultSpanStatus.NoChange)
                    offsets.Add(result.getDestinationInstructionOffset());
            }
            return offsets;
        }

    } // End of Class
} // End of Namespace
