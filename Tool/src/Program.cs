using System;
using Microsoft.Cci;
using System.IO;
using Microsoft.Cci.ILToCodeModel;
using Microsoft.Cci.MutableCodeModel;

namespace Tool
{
    class Tool
    {
        static void Main(string[] args)
        {
            if (args == null || args.Length == 0)
                Console.WriteLine("usage: Tool [path]fileName.ext [decompile]");
            else
            {
                PeReader.DefaultHost host = new PeReader.DefaultHost();
                IModule module = host.LoadUnitFrom(args[0]) as IModule;
                // A null result or either Dummy object counts as a failed load.
                if (module == null || module == Dummy.Module || module == Dummy.Assembly)
                {
                    Console.WriteLine(args[0] + " is not a PE file containing a CLR module or assembly.");
                }
                else
                {
                    PdbReader pdbReader = null;

                    // For App.dll this looks for App.pdb in the same folder; without it the module
                    // is rewritten and written with no debug information.
                    string pdbFile = Path.ChangeExtension(module.Location, "pdb");
                    if (File.Exists(pdbFile))
                    {
                        Stream pdbStream = File.OpenRead(pdbFile);
                        pdbReader = new PdbReader(pdbStream, host);
                    }

                    // A using block on a null reference is legal in C# and simply skips disposal,
                    // so this works whether or not a .pdb was found.
                    using (pdbReader)
                    {
                        module = Decompiler.GetCodeModelFromMetadataModel(host, module, pdbReader);

                        var cm = new CodeMutator(host, pdbReader);
                        module = cm.Visit(module);

                        var am = new AssumptionAdder(host, pdbReader);
                        module = am.Visit(module);
                        
                        module = cm.Visit(module);
                        // Outputs are named after the input with an extension appended, so App.dll
                        // yields App.dll.pe and, when a .pdb was read, App.dll.pdb.
                        var output = File.Create(module.Location + ".pe");
                        if (pdbReader == null)
                        {
                            PeWriter.WritePeToStream(module, host, output);
                        }
                        else
                        {
                            using (var pdbWriter = new PdbWriter(module.Location + ".pdb", pdbReader))
                                PeWriter.WritePeToStream(module, host, output, pdbReader, pdbReader, pdbWriter);
                        }
                        output.Close();

                        Console.WriteLine(module.Location + ".pe created");
                        Console.ReadKey();
                    }
                }
            }
        }
    }
}
