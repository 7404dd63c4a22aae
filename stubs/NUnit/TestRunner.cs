// Working replacement for the old NUnit text runner (NUnit.TextUI): runs a suite of fixtures
// written with the served NUnit package ([TestFixture], [Test], [SetUp], [TearDown] and its
// Assert), printing each failure and the counts run, failed and passed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NUnit.Framework;

namespace NUnit.TextUI
{
    /// <summary>A named list of fixture types.</summary>
    public class TestSuite
    {
        public TestSuite(string name) { }
        public List<Type> Fixtures { get; } = new List<Type>();
        public void Add(Type fixture) { Fixtures.Add(fixture); }
    }

    public static class TestRunner
    {
        public static void Run(TestSuite suite)
        {
            Run(suite, Console.Out);
        }

        public static void Run(TestSuite suite, TextWriter output)
        {
            int run = 0, failed = 0;
            const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance;
            foreach (Type fixture in suite.Fixtures)
            {
                MethodInfo[] methods = fixture.GetMethods(Instance);
                Func<Type, MethodInfo[]> marked = attribute => methods.Where(m => m.IsDefined(attribute, true)).ToArray();
                foreach (MethodInfo test in marked(typeof(TestAttribute)))
                {
                    run++;
                    object instance = Activator.CreateInstance(fixture);
                    try
                    {
                        foreach (MethodInfo setUp in marked(typeof(SetUpAttribute))) setUp.Invoke(instance, null);
                        try { test.Invoke(instance, null); }
                        finally { foreach (MethodInfo tearDown in marked(typeof(TearDownAttribute))) tearDown.Invoke(instance, null); }
                    }
                    catch (TargetInvocationException e)
                    {
                        failed++;
                        output.WriteLine("Failed: " + fixture.FullName + "." + test.Name + ": " + e.InnerException.Message.Trim());
                    }
                }
            }
            output.WriteLine("Tests run: " + run + ", Failed: " + failed + ", Passed: " + (run - failed));
        }
    }
}
