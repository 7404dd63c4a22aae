using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    // Tests that change the working folder or open windows run one at a time.
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection { }

    public static class Output
    {
        /// <summary>What the action prints on the console.</summary>
        public static string Of(Action action)
        {
            var output = new StringWriter();
            var old = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }
    }

    public static class Programs
    {
        /// <summary>Runs a program of the test's folder under Mono, a line on its input, and returns what it prints.</summary>
        public static string Run(string program, string arguments, string workingDirectory)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workingDirectory,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var run = Process.Start(start))
            {
                run.StandardInput.WriteLine();
                string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
                run.WaitForExit();
                return output;
            }
        }
    }

    public static class WorkFolder
    {
        // A fresh temporary folder holding a `c:` folder, made the working folder.
        public static string Enter()
        {
            string dir = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "c:"));
            Environment.CurrentDirectory = dir;
            return dir;
        }
    }
}
