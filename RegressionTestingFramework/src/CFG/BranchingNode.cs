/*
 * Records one branch point of a control-flow graph: the type and method it sits in, its
 * instruction offset, which side of the branch was taken, and the offsets of its two successors.
 * The constructor fills only the location, so line number, side and both successor offsets stay 0
 * or false until they are set.
 */
using System;



using Reflector.CodeModel;



namespace RegressionTestingFramework.CFG

{
    class BranchingNode

    {

        private int lineNumber;

        private int offset;

        private ITypeDeclaration containingType;

        private IMethodDeclaration containgMethod;

        private bool branchSide; //true if branch is taken, false if branch is not taken.

        private int nextOffset;

        private int notNextOffset;



        public int LineNumber

        {

            get { return lineNumber; }

            set {  lineNumber = value; }

        }



        public int Offset

        {

            get { return offset; }

            set { offset = value; }

        }



        public ITypeDeclaration ContainingType

        {

            get { return containingType; }

            set { containingType = value; }

        }



        public IMethodDeclaration ContaingMethod

        {

            get { return containgMethod; }

            set { containgMethod = value; }

        }



        public bool BranchSide

        {

            get { return branchSide; }

            set { branchSide = value; }

        }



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



        public BranchingNode(ITypeDeclaration type, IMethodDeclaration method, int offset)

        {

            ContainingType = type;

            ContaingMethod = method;

            this.offset = offset;

        }



        /// <summary>
        /// Builds a text key from the type name, the method name, the parameter string from Utils,
        /// the offset and then the two successor offsets; for offset 12 with successors 14 and 20
        /// the key ends in "12-14;20".
        /// </summary>
        public String ToString()

        {

            return containingType.Name + "-" + containgMethod.Name + Utils.getMethodParams(containgMethod) + offset + "-" + nextOffset.ToString()+";"+ notNextOffset.ToString();

        }

    }

}
