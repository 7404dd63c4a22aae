/*
 * Pairs a type name with a variable name and the full expression the type appeared in. Both
 * constructors copy the type name into the expression, and the one-argument constructor invents a
 * variable name from a class-wide counter. Equality and ToString use only the type name.
 */
using System;

namespace MethodSeqGenerator
{
   public class TypeHolder
    {
        string typeName;

        /**
         * the complete statement where this type was used in.
         * e.g.    max(a+b,c) <A>
         * here A = max(a+b,c)
         */
        string completeExprName = "";
        public string getCompleteExprName()
        {
            return completeExprName;
        }

        public void setCompleteExprName(string completeExprName)
        {
            this.completeExprName = completeExprName;
        }

        private static int TypeHolderUniqueID = 0;
        string varName = "";
        public TypeHolder(string typeName)
        {
            this.typeName = typeName;
            // The static counter is shared by every instance and post-incremented, so the first
            // unnamed holder gets UNKNOWN0 and the next UNKNOWN1.
            varName = "UNKNOWN" + TypeHolderUniqueID++;
            completeExprName = typeName;

        }

        public TypeHolder(string typeName, string varName)
        {
            this.typeName = typeName;
            this.varName = varName;
            completeExprName = typeName;
        }

        public string getTypeName()
        {
            return typeName;
        }
        public void setTypeName(String typeName)
        {
            this.typeName = typeName;
        }

        public string getVarName()
        {
            return varName;
        }

        public void setVarName(String varName)
        {
            this.varName = varName;
        }

        public override String ToString()
        {
            return typeName;
        }

        /// <summary>
        /// Compares by type name against either a string or another TypeHolder; an argument of any
        /// other type fails the cast with InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is String)
                return typeName.Equals((String)obj);
            TypeHolder th = (TypeHolder)obj;
            return typeName.Equals(th.typeName);
        }
    }
}
