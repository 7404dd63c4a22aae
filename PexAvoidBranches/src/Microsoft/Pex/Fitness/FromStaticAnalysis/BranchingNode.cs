using System;
using System.Collections.Generic;

namespace Microsoft.Pex.Fitness.FromStaticAnalysis
{
    //A class for branches
    class BranchingNode
    {
        //The name of the method
        String methodName;
        //The name of the class
        String className;
        //The parameters the method takes
        List<String> parameters;
        //The offset of the branch
        int branchOffset;
        //The offset of one side
        int nextOffset;
        //The offset of the other side
        int notNextOffset;
        
        //The setters and the getters
        public string MethodName
        {
            get { return methodName; }
            set { methodName = value; }
        }
        
        /// <summary>
        /// Together with MethodName this forms the "class,method" key used to group branches in the
        /// irrelevant-branch lists.
        /// </summary>
        public string ClassName
        {
            get { return className; }
            set { className = value; }
        }
        
        
        public List<string> Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }
        
        
        /// <summary>
        /// IL offset of the branch instruction; lookups match this against the execution node's
        /// code location offset.
        /// </summary>
        public int BranchOffset
        {
            get { return branchOffset; }
            set { branchOffset = value; }
        }
        
        
        /// <summary>
        /// Set to -1 when both sides of the branch are irrelevant; the frontier then drops the
        /// branch without checking coverage.
        /// </summary>
        public int NextOffset
        {
            get { return nextOffset; }
            set { nextOffset = value; }
        }
        
       
        public int NotNextOffset
        {
            get { return notNextOffset; }
            set { notNextOffset = value; }
        }
                
    }
}
