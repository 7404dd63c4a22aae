using System;
using System.IO;
using Xunit;

namespace Tests
{
    // Tests that change the working folder or open windows run one at a time.
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection { }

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
