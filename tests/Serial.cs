using System;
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
