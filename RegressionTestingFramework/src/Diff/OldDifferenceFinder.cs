/*
 * Compares one named class between an original and a modified assembly, method by method. The
 * constructor runs the whole pipeline in order: it loads each assembly and collects the class's
 * methods, then splits off added and deleted methods by name. Next it pairs the remaining methods
 * by name and parameter string, diffs each pair with DiffEngine, tags each changed span with an
 * instruction offset in the modified method, and lists as modified each method with a changed
 * span. The name maps filled while collecting are read by the added and deleted searches, so that
 * order matters.
 */
using System;

using System.Collections.Generic;



using Reflector;

using Reflector.CodeModel;


using DifferenceEngine;

using System.Windows.Forms;

using System.Collections;


using Reflector.CodeModel.Memory;

using System.IO;




namespace RegressionTestingFramework.Diff

{
    public class OldDifferenceFinder

    {



        /// <summary>
        /// Compared with type.Name in every module; types with other names are skipped.
        /// </summary>
        private String CUTName;


        /// <summary>
        /// Set by each getMethods call, so after construction it refers to the modified assembly,
        /// which getMethods has already passed to Unload.
        /// </summary>
        public IAssembly assembly;

        private IServiceProvider _serviceProvider;

        private ITranslatorManager translatorManager;


        public IAssembly  getAssembly

        {

            get { return assembly; }

        }

        private List<IMethodDeclaration> methodsInOriginalClass=new List<IMethodDeclaration>();

        private List<IMethodDeclaration> methodsInModifiedClass=new List<IMethodDeclaration>();



        public List<IMethodDeclaration> getMethodsInModifiedClass

        {

            get { return methodsInModifiedClass; }

        }
        private List<IMethodDeclaration> addedMethods=new List<IMethodDeclaration>();

        private List<IMethodDeclaration> deletedMethods=new List<IMethodDeclaration>();

        private List<IMethodDeclaration> modifiedMethods=new List<IMethodDeclaration>();



        /// <summary>
        /// Maps a method name to its declaration; with overloads, only the last declaration read
        /// under a name is kept, since getMethods assigns by indexer.
        /// </summary>
        private Dictionary<String, IMethodDeclaration> originalMethodNameMapping = new Dictionary<String, IMethodDeclaration>();

        private Dictionary<String, IMethodDeclaration> modifiedMethodNameMapping = new Dictionary<String, IMethodDeclaration>();



        private Dictionary<IMethodDeclaration, IMethodDeclaration> correspondingMethods = new Dictionary<IMethodDeclaration, IMethodDeclaration>();

        private Dictionary<IMethodDeclaration, IMethodDeclaration> mod2Orig = new Dictionary<IMethodDeclaration, IMethodDeclaration>();




        /// <summary>
        /// The constructor replaces this with a fresh list for each method pair and stores that
        /// list in differenceMap, so each map entry keeps its own list.
        /// </summary>
        private List<DiffResultSpan> differences = new List<DiffResultSpan>();

        /// <summary>
        /// Diff spans keyed by original method; a pair whose diff failed maps to an empty list.
        /// </summary>
        private Dictionary<IMethodDeclaration, List<DiffResultSpan>> differenceMap = new Dictionary<IMethodDeclaration, List<DiffResultSpan>>();



        public List<IMethodDeclaration> getAddedMethods

        {

            get { return addedMethods; }

            set { addedMethods = value; }

        }



        public List<IMethodDeclaration> getDeletedMethods

        {

            get { return deletedMethods; }

            set { deletedMethods = value;  }

        }

        public List<IMethodDeclaration> getModifiedMethods

        {

            get { return modifiedMethods; }

        }



        public Dictionary<IMethodDeclaration, List<DiffResultSpan>> Differences

        {

            get { return differenceMap; }

        }



        public Dictionary<IMethodDeclaration, IMethodDeclaration> getMod2Orig

        {

            get { return mod2Orig; }

        }



        public OldDifferenceFinder(String originalAssembly, String modifiedAssembly,String classUnderTestName, IServiceProvider serviceProvider)

        {

            this.CUTName = classUnderTestName;

            this._serviceProvider = serviceProvider;


            methodsInOriginalClass = getMethods(originalAssembly, true);

            methodsInModifiedClass = getMethods(modifiedAssembly, false);



            // Both name maps must already be filled here, since the added and deleted searches
            // look declarations up by name.
            addedMethods = findAddedMethods();

            deletedMethods = findDeletedMethods();



            // Overloads share a name, so methods are paired by their parameters too.
            getCorrespondingMethods();

            // Only paired methods are diffed, so added and deleted methods get no entry in
            // differenceMap.
            foreach (IMethodDeclaration origMethod in this.correspondingMethods.Keys)

            {

                String name = origMethod.Name;

                IMethodDeclaration modMethod;

                this.correspondingMethods.TryGetValue(origMethod,out modMethod);

                differences = new List<DiffResultSpan>();

                // getDiff returns null on failure, and the method then has no spans.
                ArrayList spans = getDiff(origMethod, modMethod);

                if (spans != null)
                foreach (DiffResultSpan drs in spans)

                {

                    differences.Add(drs);

                }



                List<DiffResultSpan> existing;



                this.differenceMap.TryGetValue(origMethod,out existing);

                // Keeps the first list if a method were already mapped, so Add is never called
                // with a duplicate key.
                if (existing == null)

                {

                    this.differenceMap.Add(origMethod, differences);

                }







            }



            // Runs last because it reads the spans stored in differenceMap above.
            findModifiedMethods();



        }



        /// <summary>
        /// Adds each original method whose spans hold a change to modifiedMethods and shows a modal
        /// message box for each one, so construction waits for the user whenever methods differ.
        /// </summary>
        private void findModifiedMethods()

        {

            foreach (IMethodDeclaration origMethod in this.differenceMap.Keys)

            {

                List<DiffResultSpan> results;

                this.differenceMap.TryGetValue(origMethod, out results);

                if (isModified(origMethod))

                {

                    this.modifiedMethods.Add(origMethod);

                    MessageBox.Show(origMethod.Name + " Modified");

                }



            }

        }



        /// <summary>
        /// Returns true on the first Replace, DeleteSource or AddDestination span; a method whose
        /// spans are all NoChange, or that has no spans, counts as unmodified.
        /// </summary>
        private bool isModified(IMethodDeclaration origMethod)

        {

            List<DiffResultSpan> drsa;



            this.differenceMap.TryGetValue(origMethod, out drsa);

            String name = origMethod.Name;


            foreach (DiffResultSpan drs in drsa)

            {

                if (drs.Status == DiffResultSpanStatus.Replace || drs.Status == DiffResultSpanStatus.DeleteSource || drs.Status == DiffResultSpanStatus.AddDestination)

                {

                    return true;

                }

            }

            return false;

        }



        /// <summary>
        /// Checks each original method against each modified one, so 20 and 25 methods mean 500
        /// comparisons. Each match is recorded in both directions.
        /// </summary>
        public void getCorrespondingMethods()

        {


            foreach (IMethodDeclaration origMethod in this.methodsInOriginalClass)

            {

                foreach (IMethodDeclaration modifiedMethod in methodsInModifiedClass)

                {

                    // Name and parameter types must both match, so overloads are told apart.
                    if (origMethod.Name.Equals(modifiedMethod.Name) && CFG.Utils.getMethodParams(origMethod).Equals(CFG.Utils.getMethodParams(modifiedMethod)))

                    {

                        this.correspondingMethods.Add(origMethod, modifiedMethod);

                        this.mod2Orig.Add(modifiedMethod, origMethod);

                    }

                }

            }


        }



        /// <summary>
        /// Turns both methods into DiffList_TextFile inputs and runs DiffEngine at the SlowPerfect
        /// level, then has populateInstructionOffsetsInResults fill the offsets on the returned
        /// spans. A failure in either stage shows a message box and returns null.
        /// </summary>
        public ArrayList getDiff(IMethodDeclaration origMethod, IMethodDeclaration modifiedMethod)

        {

            IMethodDeclaration unmodMethodDecl = origMethod;

            DiffList_TextFile tfA = null;

            DiffList_TextFile tfB = null;

            try

            {

                tfA = new DiffList_TextFile(origMethod, false);

                tfB = new DiffList_TextFile(modifiedMethod, false);



            }

            catch (Exception e)

            {

                MessageBox.Show(e.Message, "File Error");

                return null;

            }





            try

            {

                double fTimeProcessDiff = 0;

                DiffEngine de = new DiffEngine();

                fTimeProcessDiff = de.ProcessDiff(tfA, tfB, DiffEngineLevel.SlowPerfect);

                ArrayList rep = de.DiffReport();

                rep = populateInstructionOffsetsInResults(rep, modifiedMethod);

                return rep;

            }

            catch (Exception ex)

            {

                string errMsg = String.Format("{0}{1}{1}***STACK***{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);

                MessageBox.Show(errMsg, "Compare Error");

            }

            return null;

        }

 

        /// <summary>
        /// Walks the spans in order, keeping destinationOffset as the instruction index just past
        /// the last span seen in the modified method. A changed span takes the IL offset of its
        /// first destination instruction; a DeleteSource span has no destination, so it takes the
        /// index where the deletion falls. Example: NoChange at DestIndex 0 with Length 3 sets
        /// destinationOffset to 3. A following DeleteSource then maps to index 3, or to index 2,
        /// the last instruction, if the method has only 3.
        /// </summary>
        private ArrayList populateInstructionOffsetsInResults(ArrayList rep, IMethodDeclaration method)

        {

            int insnOffset=-1;

            int destinationOffset = 0;

            foreach (DiffResultSpan resultSpan in rep)

            {

                if (resultSpan.Status == DiffResultSpanStatus.NoChange)

                {

                    destinationOffset = resultSpan.DestIndex + resultSpan.Length;

                }

                else if (resultSpan.Status == DiffResultSpanStatus.Replace)

                {

                    destinationOffset = resultSpan.DestIndex + resultSpan.Length;

                    insnOffset = getOffsetFromLine(resultSpan.DestIndex, method);

                }

                else if (resultSpan.Status == DiffResultSpanStatus.AddDestination)

                {

                    destinationOffset = resultSpan.DestIndex + resultSpan.Length;

                    insnOffset = getOffsetFromLine(resultSpan.DestIndex, method);

                }



                else if (resultSpan.Status ==DiffResultSpanStatus.DeleteSource)

                {

                    // A deletion at the end of the method maps to its last instruction.
                    insnOffset = getOffsetFromLine(Math.Min(destinationOffset, ((IMethodBody)method.Body).Instructions.Count - 1), method);

                }

                if (resultSpan.Status != DiffResultSpanStatus.NoChange)

                {

                    resultSpan.setDestinationInstructionOffset(insnOffset);

                }





            }





            return rep;

        }



        /// <summary>
        /// Maps a zero-based instruction index to that instruction's IL offset by counting through
        /// the body; an index past the end throws. With instructions at offsets 0, 1 and 6, index 2
        /// gives 6.
        /// </summary>
        private int getOffsetFromLine(int lineNumber, IMethodDeclaration method)

        {

            IMethodBody mb = (IMethodBody) method.Body;

            int i=0;

            foreach (IInstruction instruction in mb.Instructions)

            {

                if (i++ == lineNumber)

                {

                    return instruction.Offset;

                }

            }

            throw new Exception("Incorrect Line Number Passed");



        }



        private void WriteResults(DiffResultSpan resultSpan)

        {

            this.differences.Add(resultSpan);

        }





        /// <summary>
        /// Works by name only, so a new overload of an existing name is not counted as added. An
        /// added name contributes the single declaration the name map kept for it, appended to the
        /// addedMethods field itself.
        /// </summary>
        private List<IMethodDeclaration> findAddedMethods()

        {


            List<string> oldList = getNamesList(methodsInOriginalClass);

            List<string> newList = getNamesList(methodsInModifiedClass);



            foreach (string name in newList)

            {

                if (!oldList.Contains(name))

                {

                    IMethodDeclaration added;

                    modifiedMethodNameMapping.TryGetValue(name, out added);

                    addedMethods.Add(added);

                }

            }



            return addedMethods;

        }



        /// <summary>
        /// Does the same over the original names, looking declarations up in
        /// originalMethodNameMapping.
        /// </summary>
        private List<IMethodDeclaration> findDeletedMethods()

        {

            List<string> oldList = getNamesList(methodsInOriginalClass);

            List<string> newList = getNamesList(methodsInModifiedClass);



            foreach (string name in oldList)

            {

                if (!newList.Contains(name))

                {

                    IMethodDeclaration deleted;

                    originalMethodNameMapping.TryGetValue(name, out deleted);

                    deletedMethods.Add(deleted);

                }

            }



            return deletedMethods;

        }



        private List<String> getNamesList(List<IMethodDeclaration> methods)

        {

            List<String> ret=new List<String>();

            foreach(IMethodDeclaration method in methods)

            {

                ret.Add(method.Name);

            }

            return ret;

        }



        //gets a list of methods

        private List<IMethodDeclaration> getMethods(string assemblyPath,bool isOriginal)

        {

            // Each call builds its own ApplicationManager and assembly manager, separate from the
            // provider passed to the constructor.
            IServiceProvider sp = new ApplicationManager(null);

            IAssemblyManager manager = (IAssemblyManager)sp.GetService(typeof(IAssemblyManager));

            assembly = manager.LoadFile(assemblyPath);

            Console.WriteLine("Assembly: " + assembly.ToString());


            List<IMethodDeclaration> ret = new List<IMethodDeclaration>();



            foreach (IModule module in assembly.Modules)

            {

                foreach (ITypeDeclaration type in module.Types)

                {

                    // Only the simple type name is compared, so every type of that name in any
                    // module contributes its methods.
                    if (!type.Name.Equals(this.CUTName))

                    {

                        continue;

                    }

                    foreach (IMethodDeclaration method in type.Methods)

                    {

                        String name = method.Name;


                        ret.Add(method);

                        if (isOriginal)

                        {

                            originalMethodNameMapping[name] = method;

                        }

                        else

                        {

                            modifiedMethodNameMapping[name] = method;

                        }



                    }



                }



            }

            manager.Unload(assembly);

            return ret;

        }


        /// <summary>
        /// Collects, in span order, the instruction offset that populateInstructionOffsetsInResults
        /// stored on each changed span; spans that are all NoChange yield an empty list.
        /// </summary>
        internal List<int> getModifiedOffsets(List<DiffResultSpan> results)
        {
            List<int> mods = new List<int>();

            foreach (DiffResultSpan span in results)
            {
                if (span.Status != DiffResultSpanStatus.NoChange)
                    mods.Add(span.getDestinationInstructionOffset());
            }

            return mods;

        }
    }

}
