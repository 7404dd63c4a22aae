// The engine's part of an exploration of 009's SearchStrategyTest.TestExclude:
//   PexHost exclude FRAMES COVERED NODES [FRAMES COVERED NODES...]
// Each triple is one path: the methods it entered (the top-level one first), the code locations
// it covered, and the execution nodes it adds, each a comma list ("-" for none) of METHOD or
// METHOD:OFFSET, where METHOD is a method of SearchStrategyTest or Type.Method of the assembly.
// The packages come from the attributes of the assembly, SearchStrategyTest and TestExclude;
// the irrelevant-branch lists are read from c:\ in the working folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.ExtendedReflection.Coverage;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.Pex.CS.Tests.Parameterized;
using Microsoft.Pex.Engine;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using PexAvoidBranches;

namespace PexHost
{
    public static class Exclude
    {
        public static void Explore(string[] paths, TextWriter output)
        {
            var engine = new PexExplorationEngine(new PexConsoleLog(output));
            Type fixture = typeof(SearchStrategyTest);
            MethodInfo put = fixture.GetMethod("TestExclude");
            engine.AddAttributes(new Name(fixture.Assembly.GetName().Name), fixture.Assembly.GetCustomAttributes(false));
            engine.AddAttributes(new Name(fixture.FullName), fixture.GetCustomAttributes(false));
            engine.AddAttributes(new Name(put.Name), put.GetCustomAttributes(false));
            engine.Start();

            for (int i = 0; i + 2 < paths.Length; i += 3)
            {
                var path = new PexPath { Model = new Microsoft.ExtendedReflection.Interpretation.Model(engine.TermManager) };
                path.Frames.AddRange(List(paths[i]).Select(s => MetadataFromReflection.GetMethod(Find(s.Split(':')[0]))));
                var coverage = new BranchCoverage();
                foreach (string location in List(paths[i + 1]))
                    coverage.Hit(MetadataFromReflection.GetMethod(Find(location.Split(':')[0])), Offset(location));
                var trace = new CallStackTrace(path.Frames.ToArray());
                foreach (string location in List(paths[i + 2]))
                {
                    var method = MetadataFromReflection.GetMethodDefinition(Find(location.Split(':')[0]));
                    path.Nodes.Add(new ExecutionNode(new CodeLocation(method, Offset(location)), trace, default(CodeBranch)) { BranchCoverage = coverage });
                }
                if (path.Nodes.Count == 0)
                    path.Nodes.Add(new ExecutionNode(new CodeLocation(MetadataFromReflection.GetMethodDefinition(put), 0), trace, default(CodeBranch)) { BranchCoverage = coverage });
                path.ParentOfTarget = path.Nodes[0];
                engine.RunPath(path);
                output.WriteLine("path {0}: state infected: {1}", i / 3 + 1, engine.GetService<StateInfection>().IsStateInfected);
                foreach (var node in path.Nodes)
                {
                    engine.Frontier.Add(node);
                    output.WriteLine("node {0} {1}", node, engine.Frontier.Contains(node) ? "kept" : "left out");
                }
            }
            engine.Finish();
        }

        static string[] List(string text)
        {
            return text == "-" ? new string[0] : text.Split(',');
        }

        static int Offset(string location)
        {
            string offset = location.Split(':')[1];
            return offset.StartsWith("0x") ? Convert.ToInt32(offset.Substring(2), 16) : int.Parse(offset);
        }

        static MethodBase Find(string name)
        {
            string[] parts = name.Split('.');
            Type type = parts.Length == 1 ? typeof(SearchStrategyTest) : typeof(SearchStrategyTest).Assembly.GetTypes().First(t => t.Name == parts[0]);
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .First(m => m.Name == parts[parts.Length - 1]);
        }
    }
}
