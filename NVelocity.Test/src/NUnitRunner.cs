/*
 * Console entry point that runs the AllTests suite through NUnit's text runner and prints any
 * exception that escapes it.
 */
using System;

namespace NVelocity.Test
{

    public class NUnitRunner
    {
        public static void Main(string[] args)
        {
            try
            {
                NUnit.TextUI.TestRunner.Run(AllTests.Suite);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
            Console.Out.WriteLine();
            Console.Out.WriteLine("press any key to close");
            // Blocks until input arrives so the results stay on screen.
            Console.Read();
        }
    }
}
