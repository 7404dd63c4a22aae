using System;
using System.Collections.Generic;
using System.Linq;
using Reflector.CodeModel;

namespace MethodSeqGenerator
{
    /// <summary>
    /// All loading happens in the constructor; an empty dllArr leaves methodDeclArr empty.
    /// </summary>
    class AnalyzeDLLs
    {
        // Instance variables
        string searchString;
        List<string> dllArr;
        List<IMethodDeclaration> methodDeclArr;
        List<IAssembly> loadedAssemblies;
        IAssemblyManager assemblyManager; // interaction with the .NET reflector

        // Constructor
        public AnalyzeDLLs(IServiceProvider serviceProvider, string searchString, List<string> dllArr)
        {
            // Store search string
            this.searchString = searchString;

            // Store list of "dll" file paths
            this.dllArr = dllArr;

            // Create list of IMethodDeclarations
            this.methodDeclArr = new List<IMethodDeclaration>();

            // Create a list for assemblies
            loadedAssemblies = new List<IAssembly>();

            // Get the IAssemblyManager
            assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));

            // Fill the list of IMethodDeclarations with IMethodDeclarations from .dll file(s):
            foreach (String dllPath in dllArr)
            {
                IAssembly assembly = assemblyManager.LoadFile(dllPath);
                loadedAssemblies.Add(assembly);
                Console.WriteLine("Assembly: " + assembly.ToString());

                foreach (IModule module in assembly.Modules)
                {
                    foreach (ITypeDeclaration type in module.Types)
                    {
                        foreach (IMethodDeclaration method in type.Methods)
                        {
                            methodDeclArr.Add(method);
                        }
                    }
                }
                // Unload comes only after every method of this assembly has been copied into
                // methodDeclArr; moving it earlier would leave the loops reading an unloaded
                // assembly.
                assemblyManager.Unload(assembly);
            }
        }

        // Destructor
        ~AnalyzeDLLs()
        {
        }

        /// <summary>
        /// Returns the internal list itself, not a copy, so callers' changes alter this object's
        /// list.
        /// </summary>
        public List<IMethodDeclaration> getMethodDeclArr() { return this.methodDeclArr; }
    }
}
