/*
 * Keeps an ArrayList shared through the list property and, in a private helper, builds a new
 * runners list with one string entry.
 */
using System.Collections;
using System.Collections.Generic;

namespace TestDLL
{
    public class MultipleTestDomainRunner
    {
        private ArrayList runners;
        private HashSet<MultipleTestDomainRunner> assemblies;
        private string testName;
        private string targetAssemblyName;
        private ArrayList arrayList = new ArrayList();

        public MultipleTestDomainRunner()
        {
        }

        public ArrayList list
        {
            // Returns the instance created with the object, so every caller sees and changes the
            // same list.
            get {  return arrayList; }
        }


        //reserve additional spaces before add objects

        private void CreateRunners_First(int count)
        {
            runners = new ArrayList();
            // Reserving ten slots before adding lets the first Add skip growing the backing array.
            runners.Capacity = 10;
            runners.Add("test");
            // ArrayList does not override Equals, so this set compares by reference and keeps both
            // lists as separate entries even if their contents match.
            var notInit = new HashSet<ArrayList>();
            notInit.Add(this.list);
            notInit.Add(runners);
        }
    }
}
