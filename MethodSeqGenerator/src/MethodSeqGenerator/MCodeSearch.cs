using System;
using System.Collections.Generic;
using System.IO;
using Reflector.CodeModel;

namespace MethodSeqGenerator
{
    /// <summary>
    /// Hands every method of every input DLL, but those in the ignore list, to the sequence
    /// generator, with the names of the DLL, type and method it is in.
    /// </summary>
    class MCodeSearch
    {
        public void SearchInTheCode(List<string> searchStrings, IServiceProvider serviceProvider, SeqGenerator seqGenerator)
        {
            IAssemblyManager assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));
            foreach (FileInfo file in new DirectoryInfo(SeqGenerator.DLL_LOCATION_DIR).GetFiles())
            {
                if (SeqGenerator.ignoreDLLSet.Contains(file.Name))
                    continue;
                IAssembly assembly = assemblyManager.LoadFile(file.FullName);
                if (assembly == null)
                    continue;
                SeqGenerator.currentDLL = file.Name;
                foreach (IModule module in assembly.Modules)
                {
                    foreach (ITypeDeclaration type in module.Types)
                    {
                        SeqGenerator.currentTypeDeclarationName = type.Namespace + "." + type.Name;
                        foreach (IMethodDeclaration method in type.Methods)
                        {
                            SeqGenerator.currentMethodName = method.Name;
                            seqGenerator.AnalyzeMethodDeclaration(method, searchStrings);
                        }
                    }
                }
                assemblyManager.Unload(assembly);
            }
        }
    }
}
