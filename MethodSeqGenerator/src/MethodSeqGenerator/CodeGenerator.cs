/*
 * Turns grouped method-call sequences into C# source files for Pex factory classes, one file per
 * class key in the table. GenerateCode walks each key's SequenceGroup and hands each SequenceStore
 * to PrintMethodInvocationSequence. That method turns the store's invocations into one static
 * CreateN method, whose parameters stand in for every argument not produced earlier in the
 * sequence. ParseArgumentString and GetDummyVarName build the parameter and variable names, and
 * addToNamespaces collects using lines from dotted type names into a per-class set. Generated
 * lines are buffered in a list and written only after the using lines, because the namespace set
 * keeps growing while the body is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.IO;

namespace MethodSeqGenerator
{
    class CodeGenerator
    {
        /// <summary>
        /// Namespace written into each generated file, set once by the constructor.
        /// </summary>
        private string namespace_name = ""; 

        /// <summary>
        /// Fixed using lines written at the top of every file; LoadStandardUsingStatements fills
        /// them once and they are never cleared.
        /// </summary>
        private HashSet<string> usingStatements = null;

        /// <summary>
        /// Writer for the file being generated; it is replaced for each class key and closed after
        /// that class is written.
        /// </summary>
        private StreamWriter currentOutFile = null;

        /// <summary>
        /// Numbers the CreateN methods and is never reset, so method numbers keep rising across all
        /// classes generated by one instance.
        /// </summary>
        private int methodIdGenerator = 0;

        /// <summary>
        /// Namespaces found while building one class; cleared at the start of each key so one
        /// file's usings do not carry into the next.
        /// </summary>
        private HashSet<string> additionalUsingStmts = null;

        /// <summary>
        /// File name suffix counter, so keys with the same short class name, such as A.Foo and
        /// B.Foo, still get distinct files Foo_factory0.cs and Foo_factory1.cs.
        /// </summary>
        private int fileNameRandGenerator = 0;

        /// <summary>
        /// Suffix counter for GetDummyVarName, shared by all methods and classes, so every
        /// generated variable name from one instance is distinct.
        /// </summary>
        private int randGenerator = 0;
        
        public CodeGenerator(String namespace_name)
        {
            usingStatements = new HashSet<string>();
            additionalUsingStmts = new HashSet<string>();
            LoadStandardUsingStatements();
            this.namespace_name = namespace_name;
        }


        public void GenerateCode(Hashtable sequenceStore)
        {
            // Hashtable enumeration order decides which class gets which file suffix and which
            // method numbers.
            foreach (string classNameKey in sequenceStore.Keys)
            {
                additionalUsingStmts.Clear();
                // For a key A.B.Foo the last dot is at index 3, so the substring starts at 4 with
                // length 7-1-3 = 3, giving Foo; a key without a dot is used as is.
                int lastIndex = classNameKey.LastIndexOf(".");
                string className;
                if (lastIndex == -1)
                    className = classNameKey;
                else
                    className = classNameKey.Substring(lastIndex + 1, classNameKey.Length - 1 - lastIndex);
                
                // The file goes under SeqGenerator.FACTORY_OUTPUT_DIR with a backslash separator,
                // and FileMode.Create overwrites any existing file of that name.
                currentOutFile = new StreamWriter(new FileStream(SeqGenerator.FACTORY_OUTPUT_DIR + "\\" + className + "_factory" + (fileNameRandGenerator++) + ".cs", FileMode.Create, FileAccess.Write));

                // The class's own namespace is added so the file can name the type every factory
                // method returns.
                addToNamespaces(classNameKey);

                List<string> programCode = new List<string>();

                //Add namespace
                programCode.Add("namespace " + namespace_name);
                programCode.Add("{");

                programCode.Add("\t[PexFactoryClass]");
                // Declaring the class partial lets it combine with other partial declarations of
                // the same factory class.
                programCode.Add("\tpublic partial class "+className+"_factory");
                programCode.Add("\t{");


                // Each value must be a SequenceGroup; the cast throws otherwise.
                SequenceGroup sgObj = (SequenceGroup)sequenceStore[classNameKey];
                List<SequenceStore> seqGrpList = sgObj.sequenceGrpList;
                // Sequence IDs in the header comments restart at 1 for each class, unlike the
                // method numbers.
                int idTmpGenerator = 1;
                foreach (SequenceStore ssObj in seqGrpList)
                {
                    programCode.Add("//Sequence ID : " + idTmpGenerator + ", Frequency: " + ssObj.frequency + " ProducesInstance: " + ssObj.includeConstructor);
                    programCode.Add("//DLLName: " + ssObj.dllName + ", ClassName: " + ssObj.typedeclName + ", MethodName: " +
                                        ssObj.methodName);
                    
                    // classNameKey becomes the return type of the generated factory method.
                    PrintMethodInvocationSequence(classNameKey, ssObj.sequence, ssObj, programCode);
                    idTmpGenerator++;
                }
                programCode.Add("\t}");
                programCode.Add("}");

                //Add using statements to the final code.
                foreach (String usingStmts in usingStatements)
                {
                    // Standard usings are written first, then the ones collected for this class.
                    currentOutFile.WriteLine(usingStmts);
                }
                foreach (String additionalStmts in additionalUsingStmts)
                {
                    currentOutFile.WriteLine(additionalStmts);
                }
                foreach (String lineStmt in programCode)
                {
                    currentOutFile.WriteLine(lineStmt);
                }

                // Closing flushes the writer, so each file is complete before the next key is
                // processed.
                currentOutFile.Close();
            }
        }


        /// <summary>
        /// Builds one factory method from a non-empty sequence. The first invocation decides how
        /// the returned object is obtained: a constructor call, an instance or static call, or an
        /// object passed in as a parameter. Each later invocation is emitted as a call or property
        /// assignment on that object. Parameters are gathered in factoryMethodDecl while the
        /// statements are built, and the header is added to programCode only at the end, ahead of
        /// the buffered body lines.
        /// </summary>
        private void PrintMethodInvocationSequence(string searchString, List<MethodInvocationHolder> msequence, SequenceStore ssObj, List<string> programCode)
        {
            string factoryMethodDecl = "\t\t\tpublic static " + searchString + " Create" + (methodIdGenerator++) + "(";
            List<string> argList = new List<string>();

            bool factoryMethodArgumentsGenerated = false;

            // Names of locals declared from earlier return values; an argument with one of these
            // names is passed by name instead of becoming a new parameter.
            HashSet<string> returnVariableSeen = new HashSet<string>();

            // Index 0 requires at least one invocation in the sequence.
            MethodInvocationHolder firstMethod = msequence[0];
            //Check if return value matters. Declare "obj" to be returned.
            string returnObjectName = GetDummyVarName(firstMethod.returnType.getTypeName());
            string prevMethodCall = "";

            // When the sequence produces its own instance, the first invocation creates it;
            // otherwise the object arrives as the first parameter of the factory method.
            if (ssObj.includeConstructor == true)
            {
                if (firstMethod.methodName.Equals("CONSTRUCTOR"))
                {
                    prevMethodCall = firstMethod.referenceClsName.getTypeName() + " " + returnObjectName + " = new " + firstMethod.referenceClsName.getTypeName() + " (";
                    // returnVariableSeen is still empty here, so every constructor argument
                    // becomes a parameter. Element 0 holds the parameter declarations and element
                    // 1 the call arguments; the array is null when there are no arguments, which
                    // the Count check guards.
                    string[] arguments = ParseArgumentString(firstMethod.argStringAr, returnVariableSeen);
                    if (firstMethod.argStringAr.Count > 0)
                    {
                        prevMethodCall = prevMethodCall + arguments[1];
                        factoryMethodDecl = factoryMethodDecl + arguments[0];
                        factoryMethodArgumentsGenerated = true;
                    }
                    prevMethodCall = prevMethodCall + "); //" + firstMethod.argumentString;
                }
                else
                {
                    // The return type's namespace is recorded because a local of that type is
                    // declared.
                    addToNamespaces(firstMethod.returnType.getTypeName());
                    //Just add return type and variable name for future references
                    prevMethodCall = firstMethod.returnType.getTypeName() + " " + returnObjectName + " = ";

                    // A static call is made on the class name; an instance call needs its receiver
                    // as an extra factory parameter with its own dummy name.
                    if (firstMethod.bStatic == true)
                        prevMethodCall = prevMethodCall + firstMethod.referenceClsName.getTypeName();
                    else
                    {
                        string dummyVarName = GetDummyVarName(firstMethod.referenceClsName.getTypeName());
                        factoryMethodDecl = factoryMethodDecl + firstMethod.referenceClsName.getTypeName() + " " + dummyVarName;
                        factoryMethodArgumentsGenerated = true;
                        prevMethodCall = prevMethodCall + dummyVarName;
                    }
                    prevMethodCall = prevMethodCall + "." + firstMethod.methodName + "(";

                    string[] arguments = ParseArgumentString(firstMethod.argStringAr, returnVariableSeen);
                    
                    if (firstMethod.argStringAr.Count > 0)
                    {
                        prevMethodCall = prevMethodCall + arguments[1];
                        // A comma is needed only when the receiver parameter was already added.
                        if (factoryMethodArgumentsGenerated == true)
                            factoryMethodDecl = factoryMethodDecl + "," + arguments[0];
                        else
                        {
                            factoryMethodDecl = factoryMethodDecl + arguments[0];
                            factoryMethodArgumentsGenerated = true;
                        }
                    }

                    prevMethodCall = prevMethodCall + "); //" + firstMethod.argumentString;
                }
            }
            else
            {
                // The object to be returned comes in as a parameter, such as Foo Foo_obj_0, and
                // the first invocation is applied to it.
                factoryMethodDecl = factoryMethodDecl + firstMethod.referenceClsName.getTypeName() + " " + returnObjectName;
                factoryMethodArgumentsGenerated = true;

                if (firstMethod.bPropertyReference == false)
                {
                    string[] arguments = ParseArgumentString(firstMethod.argStringAr, returnVariableSeen);
                    prevMethodCall = returnObjectName + "." + firstMethod.methodName + "(";
                    if (firstMethod.argStringAr.Count > 0)
                    {
                        prevMethodCall = prevMethodCall + arguments[1];
                        if (factoryMethodArgumentsGenerated == true)
                            factoryMethodDecl = factoryMethodDecl + "," + arguments[0];
                        else
                        {
                            factoryMethodDecl = factoryMethodDecl + arguments[0];
                            factoryMethodArgumentsGenerated = true;
                        }
                    }
                    prevMethodCall = prevMethodCall + "); //" + firstMethod.argumentString;
                }
                else
                {
                    // A property reference becomes an assignment of propertyReferenceValue, as in
                    // Foo_obj_0.Name = value;.
                    prevMethodCall = returnObjectName + "." + firstMethod.methodName + " = " + firstMethod.propertyReferenceValue + ";";
                }
            }
            // Each statement line carries the source argument string and nesting depth as a
            // trailing comment.
            argList.Add("\t\t\t\t" + prevMethodCall + "//(Depth: "+firstMethod.nestingDepth+")");


            bool firstElement = true;
            // The first element was handled above, so the loop skips it.
            foreach (MethodInvocationHolder miObj in msequence)
            {
                if (firstElement == true)
                {
                    firstElement = false;
                    continue;
                }

                if (miObj.bPropertyReference == false)
                {
                    string[] arguments = ParseArgumentString(miObj.argStringAr, returnVariableSeen);
                    string returnMethodCallStmt = "\t\t\t\t";
                    // A non-void result is kept in a local named by the return type's variable
                    // name and remembered, so a later call taking that variable reuses it rather
                    // than adding a parameter.
                    if (!miObj.returnType.getTypeName().Equals("void") && !miObj.returnType.getTypeName().Equals("System.Void"))
                    {
                        returnMethodCallStmt = returnMethodCallStmt + miObj.returnType.getTypeName() + " " + miObj.returnType.getVarName() + " = ";
                        returnVariableSeen.Add(miObj.returnType.getVarName());
                    }

                    // Later calls are made on the object being built, not on their own recorded
                    // target.
                    returnMethodCallStmt = returnMethodCallStmt + returnObjectName + "." + miObj.methodName;

                    if (miObj.bPropertyReference == false)
                    {
                        returnMethodCallStmt = returnMethodCallStmt + "(";
                        if (miObj.argStringAr.Count > 0)
                        {
                            returnMethodCallStmt = returnMethodCallStmt + arguments[1];
                            // An empty declaration string means every argument reused an earlier
                            // result, so neither a parameter nor a comma is added.
                            if (!arguments[0].Equals(""))
                            {
                                if (factoryMethodArgumentsGenerated == true)
                                    factoryMethodDecl = factoryMethodDecl + "," + arguments[0];
                                else
                                {
                                    factoryMethodDecl = factoryMethodDecl + arguments[0];
                                    factoryMethodArgumentsGenerated = true;
                                }
                            }
                        }
                        returnMethodCallStmt = returnMethodCallStmt + ")";
                    }
                    returnMethodCallStmt = returnMethodCallStmt + ";// " + miObj.argumentString + "(Depth: " + miObj.nestingDepth + ")";
                    argList.Add(returnMethodCallStmt);
                }
                else
                {
                    // Property references later in the sequence become assignments on the returned
                    // object.
                    argList.Add("\t\t\t\t" + returnObjectName + "." + miObj.methodName + " = " + miObj.propertyReferenceValue + ";");
                }

            }
            factoryMethodDecl = factoryMethodDecl + ")";

            programCode.Add(factoryMethodDecl);
            programCode.Add("\t\t\t{");
            foreach (string bodyLine in argList)
            {
                programCode.Add(bodyLine);
            }
            // The method returns the object chosen from the first invocation.
            programCode.Add("\t\t\t\treturn " + returnObjectName + ";");
            programCode.Add("\t\t\t}");
        }



        /// <summary>
        /// Strips any namespace and appends a running number: with randGenerator at 3,
        /// System.Text.StringBuilder gives StringBuilder_obj_3 and leaves the counter at 4.
        /// </summary>
        private string GetDummyVarName(string objType)
        {
            int lastDotIndex = objType.LastIndexOf(".");
            if (lastDotIndex != -1)
                objType = objType.Substring(lastDotIndex + 1, objType.Length - 1 - lastDotIndex);

            return objType + "_obj_" + (randGenerator++);
        }

        /// <summary>
        /// Called once from the constructor; these lines head every generated file.
        /// </summary>
        private void LoadStandardUsingStatements()
        {
            usingStatements.Add("using Microsoft.Pex.Framework;");
            usingStatements.Add("using Microsoft.Pex.Framework.Factories;");
            usingStatements.Add("using System;");
            usingStatements.Add("using System.Collections.Generic;");
            usingStatements.Add("using System.Text;");
        }


        /// <summary>
        /// Returns null for an empty list, so callers check Count before indexing. Otherwise
        /// element 0 is the parameter text to append to the factory declaration and element 1 is
        /// the argument text for the call. Example: for arguments of type int and a variable y seen
        /// earlier, the declaration holds one new int dummy parameter, and the invocation text is
        /// that dummy name, a comma, then y.
        /// </summary>
        private string[] ParseArgumentString(List<TypeHolder> argList, HashSet<string> returnVariables)
        {
            if (argList.Count == 0)
                return null;

            String argumentDecl = "";
            String argumentsInvocation = "";
            // Commas in the invocation text are placed by comparing each element with the last one
            // by reference.
            TypeHolder lastTypeHolder = argList[argList.Count-1];

            foreach (TypeHolder argType in argList)
            {
                // An argument whose variable name matches an earlier return value is passed by
                // that name and adds nothing to the declaration.
                if (returnVariables.Contains(argType.getVarName()))
                {
                    argumentsInvocation = argumentsInvocation + argType.getVarName();
                    if (argType != lastTypeHolder)
                        argumentsInvocation = argumentsInvocation + ",";
                    continue;
                }

                addToNamespaces(argType.getTypeName());
                string dummyArgName = GetDummyVarName(argType.getTypeName());
                // The declaration takes its comma before each later parameter, since an argument
                // that reuses a return value adds no parameter.
                argumentDecl = argumentDecl + (argumentDecl.Length > 0 ? "," : "") + argType.getTypeName() + " " + dummyArgName;
                argumentsInvocation = argumentsInvocation + dummyArgName;
                if (argType != lastTypeHolder)
                {
                    argumentsInvocation = argumentsInvocation + ",";
                }
            }
            String[] retStr = new String[2];
            retStr[0] = argumentDecl;
            retStr[1] = argumentsInvocation;
            return retStr;
        }



        /// <summary>
        /// Records the namespace part of a dotted type name as a using line for the current class,
        /// so System.Text.StringBuilder yields using System.Text;. A name with no dot, or whose
        /// only dot is its first character, adds nothing.
        /// </summary>
        private void addToNamespaces(string className)
        {
            int indexOfDot = className.LastIndexOf(".");
            if (indexOfDot == -1 || indexOfDot == 0)
                return;

            string nameSpace = className.Substring(0, indexOfDot);
            additionalUsingStmts.Add("using " + nameSpace + ";");
        }
    }
}
