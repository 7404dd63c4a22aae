/*
 * Scans a directory tree for files ending in ".g.cs" and generates a single Consolidated.cs file
 * in that root directory. processDir reads each such file line by line and fills two shared static
 * collections: the using directives (including one built from each namespace line) and a call
 * statement for each "public void" line. Main runs the scan first, then writes the usings followed
 * by a ConsolidatedPexTest class whose Main invokes every collected call. Any exception is reduced
 * to its message on the console.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PexTestsFormatter
{
    class Program
    {
        /// <summary>
        /// A set, so a directive repeated across many files is written only once.
        /// </summary>
        static HashSet<string> usingStmts = new HashSet<string>();
        /// <summary>
        /// Kept in scan order, and duplicates are kept.
        /// </summary>
        static List<string> allMethodsToInvoke = new List<string>();

        static void Main(string[] args)
        {
            try {
                // The same root is scanned and receives the output; with no argument this throws
                // and the catch prints the message.
                string path = args[0];
                processDir(path);

                StreamWriter sw = new StreamWriter(new FileStream(path + "\\Consolidated.cs", FileMode.Create, FileAccess.Write));
                
                foreach (string usingStmt in usingStmts) {
                    sw.WriteLine(usingStmt);
                }


                sw.WriteLine("public class ConsolidatedPexTest");
                sw.WriteLine("{");

                sw.WriteLine("\tpublic static int Main()");
                sw.WriteLine("\t{");
                // Each call gets its own try/catch, so one throwing test does not stop the later
                // ones.
                foreach (string call in allMethodsToInvoke)
                {
                    sw.WriteLine("\t\t try {");
                    sw.WriteLine("\t\t\t" + call);
                    sw.WriteLine("\t\t } catch(System.Exception) {}");
                    sw.WriteLine("");
                }
                sw.WriteLine("\t\treturn 0;");
                sw.WriteLine("\t}");

                sw.WriteLine("}");
                sw.Close();

            } catch (Exception ex) {                     
                Console.WriteLine(ex.Message);
            }
        }

        private static void processDir(string dirName)
        {
            // Get the file names
            string[] files = Directory.GetFiles(dirName);

            foreach (string f in files)
            {
                if(f.Equals(".") || f.Equals("..")) {
                    continue;
                }

                if (Directory.Exists(f)) processDir(f);

                if (f.EndsWith(".g.cs") )
                {                    
                    // add using statement to a set
                    StreamReader sr = new StreamReader(f);
                    string line;
                    string namespaceName = "";
                    // Each method line pairs with the most recent class header read before it in
                    // the same file.
                    string className = "";
                    string methodName = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // A using statement in a method body opens with a parenthesis; a
                        // directive has none.
                        if (line.StartsWith("using") && !line.Contains("("))
                        {
                            usingStmts.Add(line);
                        }

                        if (line.StartsWith("namespace "))
                        {
                            // 10 is the length of "namespace ", so "namespace Calc.Tests" yields
                            // "Calc.Tests" and adds "using Calc.Tests;".
                            namespaceName = line.Substring(10, line.Length - 10);
                            usingStmts.Add("using " + namespaceName + ";");
                        }

                        if (line.StartsWith("public partial class "))
                        {
                            className = line.Substring(21, line.Length - 21);
                        }
                        if (line.StartsWith("public void ")) {
                            // 12 strips "public void ", so with class "CalcTest" the line "public
                            // void Add01()" yields "new CalcTest().Add01();".
                            methodName = line.Substring(12, line.Length - 12);
                            allMethodsToInvoke.Add("new " + className + "()." + methodName + ";");
                        }

                        
                    }
                    sr.Close();
                }
            }

            // Subdirectories are recursed only after this directory's own files, so the traversal
            // is depth-first.
            string[] dirs = Directory.GetDirectories(dirName);
            foreach (string dir in dirs)
            {
                processDir(dir);
            }
        }
    }
}
