/*
 * Pex explores CombinePath through TestPrintPath, which passes its generated string straight in.
 * CombinePath rejects null or empty input, returns rooted paths unchanged, and prefixes relative
 * ones with the directory from AcquirePath.
 */
using System;
using Microsoft.Pex.Framework;
using System.IO;

namespace Benchmarks
{
    [PexClass(typeof(CombinePathUtility))]
    public class ExceptionThrownbyExternalMethodsTest
    {

        [PexMethod]
        public void TestPrintPath(String filename)
        {
            CombinePathUtility.CombinePath(filename);
        }
    }


    public class CombinePathUtility
    {

        public static string CombinePath(string possiblyRelativePath)
        {
            string result = null; 

            // Null and empty input raise the same exception, so callers cannot tell them apart by
            // type.
            if (String.IsNullOrEmpty(possiblyRelativePath))
            {
                throw new ArgumentNullException("Path can't be empty or null");
            }

            // A relative "a.txt" is combined with the AcquirePath directory, while a rooted path
            // is returned as given.
            if (!Path.IsPathRooted(possiblyRelativePath))
            {
                string path = AcquirePath();
                result = Path.Combine(path, possiblyRelativePath);
            }
            else
            {
                result = possiblyRelativePath;
            }

            return result;

        }



        private static string AcquirePath()
        {

            string result = null;

            while (result == null || result.Length == 0)
            {
                result = @"C:\DummyDir";
            }

            return result;
        }

        
    }
}
