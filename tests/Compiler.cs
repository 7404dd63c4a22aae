/*
 * Compiles C# source with CodeDom into a fresh temporary folder and throws every compiler error as
 * one exception.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;

namespace Tests
{
    public static class Compiler
    {
        /// <summary>Compiles C# source into a new file in a temporary folder and returns its path.</summary>
        public static string Compile(string source, string fileName = "Sample.dll", params string[] references)
        {
            // A new GUID folder per call keeps two compiles with the same file name from
            // colliding.
            string dir = Path.Combine(Path.GetTempPath(), "compiled-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // System.dll is always referenced, and any extra references are added after it.
            var options = new CompilerParameters(new[] { "System.dll" }.Concat(references).ToArray(), Path.Combine(dir, fileName))
            {
                // Only a name ending in .exe gives an executable; anything else becomes a library.
                GenerateExecutable = fileName.EndsWith(".exe"),
                IncludeDebugInformation = false,
            };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException(string.Join("\n", results.Errors.Cast<CompilerError>()));
            return options.OutputAssembly;
        }
    }
}
