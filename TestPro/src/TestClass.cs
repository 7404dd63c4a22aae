/*
 * Prints which side of (x && y) || z three command-line booleans take; for example, false true
 * true prints taken, because z alone decides it.
 */
using System;

namespace TestPro
{
    public class TestClass
    {
        public static void sampleLogical(bool x, bool y, bool z)
        {
            if ((x && y) || z)
            {
                Console.WriteLine("taken: (x && y) || z");
            }
            else
            {
                Console.WriteLine("not taken: (x && y) || z");
            }
        }

        public static void Main(string[] args)
        {
            sampleLogical(bool.Parse(args[0]), bool.Parse(args[1]), bool.Parse(args[2]));
        }
    }
}
