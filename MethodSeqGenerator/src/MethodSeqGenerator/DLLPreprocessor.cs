/*
 * Builds name sets from every file in the input directory: declared class names, declared
 * interface names, non-empty namespaces, and the types that method code references from namespaces
 * no loaded file declares. AnalyzeDll makes two passes over the directory. The first fills the
 * declared sets and namespaceList. The second translates each method and walks it with
 * DeclarationVisitor, which sends referenced type names through AddToExternalClassList. The sets
 * are static and are recreated by the constructor, and the external filter reads namespaceList, so
 * the first pass must finish before the second starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reflector.CodeModel;
using Reflector;
using System.IO;

namespace MethodSeqGenerator
{
    class DLLPreprocessor
    {
        private IServiceProvider serviceProvider;
        private ITranslatorManager translatorManager;
        /// <summary>
        /// Static and shared with DeclarationVisitor; these sets stay null until a DLLPreprocessor
        /// is constructed, so AddToExternalClassList would throw if it ran earlier.
        /// </summary>
        public static HashSet<string> namespaceList = null;
        public static HashSet<string> externalClassList = null;
        public static HashSet<string> declaredClassList = null;
        public static HashSet<string> declaredInterfaceList = null;
        
        /// <summary>
        /// A name is recorded only when SeqGenUtil.IsPrimitiveType rejects it and its namespace was
        /// not declared by any loaded file; for example "Foo.Bar" in namespace "Foo" is skipped if
        /// a loaded file declared any type in "Foo". The set collapses duplicates.
        /// </summary>
        public static void AddToExternalClassList(string extClassName, string namespaceStr)        {
            if (!SeqGenUtil.IsPrimitiveType(extClassName) && !namespaceList.Contains(namespaceStr))
            {
                externalClassList.Add(extClassName);
            }

        }
        public DLLPreprocessor(IServiceProvider serviceProvider, ITranslatorManager translatorManager)
        {
            this.serviceProvider = serviceProvider;
            this.translatorManager = translatorManager;
            // Creating a preprocessor resets all four static sets, so each run starts empty and
            // earlier results are lost.
            namespaceList = new HashSet<string>();
            externalClassList = new HashSet<string>();
            declaredClassList = new HashSet<string>();
            declaredInterfaceList = new HashSet<string>();
        }

        public void AnalyzeDll()
        {
            // Every file in the directory is handed to LoadFile, not only assemblies; a file for
            // which LoadFile returns null adds nothing.
            DirectoryInfo loadDir = new DirectoryInfo(SeqGenerator.DLL_LOCATION_DIR);

            // This function assumes that the file name includes the extension
            // e.g. abc.dll. Without the extension, the file will not be loaded.           
            FileInfo[] loadFilesList = loadDir.GetFiles();

            for (int i = 0; i < loadFilesList.Length; i++)
            {
                FileInfo fileInf = loadFilesList[i];
                GatherNamespacesAndClasses(SeqGenerator.DLL_LOCATION_DIR + "\\" + fileInf.Name);                
            }


            // The second pass runs only after namespaces from every file are known, so a type is
            // not counted as external merely because its declaring file is read later.
            loadFilesList = loadDir.GetFiles();

            for (int i = 0; i < loadFilesList.Length; i++)
            {
                FileInfo fileInf = loadFilesList[i];
                AnalyzeDLLsForExternalClasses(SeqGenerator.DLL_LOCATION_DIR + "\\" + fileInf.Name);
            }
        }


        public void GatherNamespacesAndClasses(string dllName)
        {
            IAssemblyManager assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));
            IAssembly ia = assemblyManager.LoadFile(dllName);

            if (ia != null)
            foreach (IModule im in ia.Modules)
            {
                foreach (IType type in im.Types)
                {
                    // Names are stored as Namespace + "." + Name, the same form
                    // AddToExternalClassList receives; a type with an empty namespace is stored as
                    // ".Name".
                    ITypeDeclaration iTypeDecl = (ITypeDeclaration)type;
                    if (iTypeDecl.Interface)
                    {
                       declaredInterfaceList.Add(iTypeDecl.Namespace + "." + iTypeDecl.Name);
                    }
                    else
                    {
                        declaredClassList.Add(iTypeDecl.Namespace + "." + iTypeDecl.Name);
                    }                    
                                                          
                    string declaredNamespace = iTypeDecl.Namespace;                    

                    // Null or empty namespaces are not recorded, so types in the global namespace
                    // never hide a reference from the external set.
                    if (declaredNamespace != null && !declaredNamespace.Equals(""))
                    {
                        namespaceList.Add(declaredNamespace);
                    }
                }
            }

        }

        /// 
        /// This function is useful for generating a set of third party classes/interfaces which are present in the given DLL.
        /// The Aassumption is that variable type and parameter type do not need to be exactly matched. We can have better match
        /// by saying that get the class name, namespace name and DLL name where this particular class is (user can specify this other-wise).
        /// This class can also be used to generate internal classes/intefaces if needed.  
        public void AnalyzeDLLsForExternalClasses(string dllName)
        {
            IAssemblyManager assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));
            IAssembly ia = assemblyManager.LoadFile(dllName);

            if (ia != null)
                foreach (IModule im in ia.Modules)
                {
                    foreach (IType type in im.Types)
                    {
                        ITypeDeclaration iTypeDecl = (ITypeDeclaration)type;
                        foreach (IMethodDeclaration methodDecl in iTypeDecl.Methods)
                        {
                            try
                            {
                                // A new disassembler is made for each method, and the translated
                                // declaration is what the visitor walks. Any exception for one
                                // method is swallowed so the remaining methods and types are still
                                // scanned.
                                ITranslator t = this.translatorManager.CreateDisassembler(null, null);
                                IMethodDeclaration imd = t.TranslateMethodDeclaration(methodDecl);
                                DeclarationVisitor declVisitor = new DeclarationVisitor();
                                declVisitor.VisitMethodDeclaration(imd);
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                }
        }
    }

    /// <summary>
    /// Each override reads one declared type, casts it with "as" to ITypeReference and records it.
    /// When the type is not a type reference the cast yields null, the following dereference
    /// throws, and the catch skips that member silently.
    /// </summary>
    class DeclarationVisitor : Visitor
    {

        public override void VisitFieldDeclaration(IFieldDeclaration value)
        {
            try
            {
                ITypeReference fieldTypeRef = value.FieldType as ITypeReference;
                // Namespace and Name are joined as in the declared sets, and the namespace is
                // passed on its own so the filter can test it against namespaceList.
                DLLPreprocessor.AddToExternalClassList(fieldTypeRef.Namespace.ToString() + "." + fieldTypeRef.Name.ToString(), fieldTypeRef.Namespace.ToString());                
            }
            catch (Exception)
            {
            }

        }


        public override void VisitPropertyDeclaration(IPropertyDeclaration value)
        {
            try
            {
                ITypeReference propertyTypeRef = value.PropertyType as ITypeReference;
                DLLPreprocessor.AddToExternalClassList(propertyTypeRef.Namespace.ToString() + "." + propertyTypeRef.Name.ToString(), propertyTypeRef.Namespace.ToString());                
            }
            catch (Exception)
            {
            }

        }


        public override void VisitParameterDeclaration(IParameterDeclaration value)
        {
            try
            {
                ITypeReference paramTypeRef = value.ParameterType as ITypeReference;
                DLLPreprocessor.AddToExternalClassList(paramTypeRef.Namespace.ToString() + "." + paramTypeRef.Name.ToString(), paramTypeRef.Namespace.ToString());                
            }
            catch (Exception e)
            {
            }

        }

        public override void VisitVariableDeclarationExpression(IVariableDeclarationExpression value)
        {
            try
            {
                // Only local variables declared in method bodies reach here, through the visitor's
                // walk of the translated method.
                ITypeReference localVarTypeRef = value.Variable.VariableType as ITypeReference;
                DLLPreprocessor.AddToExternalClassList(localVarTypeRef.Namespace.ToString() + "." + localVarTypeRef.Name.ToString(), localVarTypeRef.Namespace.ToString());
            }
            catch (Exception e)
            {
            }

        }
    }
}
