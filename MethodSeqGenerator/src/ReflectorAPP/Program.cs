/*
 * Console routine that loads CombinationsLib.dll through Reflector's ApplicationManager, walks
 * every module, type and method, and prints a line for each call-like IL instruction it finds.
 * Services are fetched from the service provider by interface type and cast. Any exception ends
 * the walk with a single error line, after which Done is printed and the program waits for a key.
 */
using System;


namespace ReflectorAPP {
    class Program {
        static void MainOld(string[] args) {
            try {
                Console.WriteLine("\nStart method reference analysis\n");
                IServiceProvider serviceProvider = new Reflector.ApplicationManager(null);

                Reflector.CodeModel.IAssemblyManager assemblyManager = (Reflector.CodeModel.IAssemblyManager)serviceProvider.GetService(typeof(Reflector.CodeModel.IAssemblyManager));
                Reflector.CodeModel.IAssembly assembly = assemblyManager.LoadFile("CombinationsLib.dll");
                Console.WriteLine("Assembly: " + assembly.ToString());
                foreach (Reflector.CodeModel.IModule module in assembly.Modules) {
                    foreach (Reflector.CodeModel.ITypeDeclaration type in module.Types) {
                        foreach (Reflector.CodeModel.IMethodDeclaration method in type.Methods) {
                            // create a disassembler  
                            Reflector.ITranslatorManager translatorManager = (Reflector.ITranslatorManager)serviceProvider.GetService(typeof(Reflector.ITranslatorManager));
                            Reflector.CodeModel.IMethodDeclaration methodDeclaration = translatorManager.CreateDisassembler(null, null).TranslateMethodDeclaration(method);

                            Console.WriteLine("Method: " + method);

                            // The as cast yields null for a method object that does not expose
                            // IMethodBody, and such methods get only their Method line.
                            Reflector.CodeModel.IMethodBody methodBody = method as Reflector.CodeModel.IMethodBody;
                            if (methodBody != null) {
                                foreach (Reflector.CodeModel.IInstruction instruction in methodBody.Instructions) {
                                    // Matching is on the opcode's text, so only call, callvirt,
                                    // calli and newobj produce output, and each case prints the
                                    // opcode name itself after Calls to.
                                    switch (instruction.Code.ToString()) {
                                        case "call":
                                            Console.WriteLine("  Calls to: " + instruction.Code.ToString());
                                            break;
                                        case "callvirt":
                                            Console.WriteLine("  Calls to: " + instruction.Code.ToString());
                                            break;
                                        case "calli":
                                            Console.WriteLine("  Calls to: " + instruction.Code.ToString());
                                            break;
                                        case "newobj":
                                            Console.WriteLine("  Calls to: " + instruction.Code.ToString());
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached only if the walk finished without throwing; an exception jumps to the
                // catch and skips the unload.
                assemblyManager.Unload(assembly);


            } catch (Exception e) {
                Console.WriteLine("Fatal error: " + e.Message);
            }
            Console.WriteLine("\nDone");
            // Waits for a key press before returning, whether or not an error occurred.
            Console.ReadKey();
        }
    }
}
