/*
 * Captures one invocation from Reflector's code model as plain fields: the target TypeHolder,
 * method name, return TypeHolder and argument TypeHolders. The invocation can be an object
 * creation, a method call or a property reference. Each constructor fills these fields from its
 * expression kind, and the code generator reads them to emit statements. It implements IStatement
 * so it can stand as a statement graph vertex, though its IL offset members throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reflector;
using Reflector.CodeModel;

namespace MethodSeqGenerator
{
    class MethodInvocationHolder: IStatement, IHasIlOffset
    {
        public TypeHolder referenceClsName;
        public TypeHolder returnType;
        public String argumentString = "";
        public List<TypeHolder> argStringAr;
        public String methodName;
        public bool bStatic = false;
        public bool bPropertyReference = false;
        public string propertyReferenceValue = "";

        /// <summary>
        /// Argument count compared by Equals, set together with argStringAr.
        /// </summary>
        private int noOfArguments;

        /// <summary>
        /// Set by other code and echoed in generated comments as Depth.
        /// </summary>
        public int nestingDepth;


        /// <summary>
        /// Object creations use the name CONSTRUCTOR, which the code generator checks to emit a new
        /// expression; the return type is the declaring type.
        /// </summary>
        public MethodInvocationHolder(IObjectCreateExpression oceExpr)
        {
            IMethodReference mRef = oceExpr.Constructor;
            string typeName = SeqGenUtil.GetFullTypeName(mRef.DeclaringType);
            this.referenceClsName = new TypeHolder(typeName);
            this.methodName = "CONSTRUCTOR";
            this.returnType = new TypeHolder(typeName);
            loadArguments(oceExpr.Arguments, mRef.Parameters);
        }

        public MethodInvocationHolder(IMethodInvokeExpression miExpr)
        {

            // Name, return type and target all come from the method reference inside the invoke
            // expression.
            IMethodReferenceExpression vMethodRef = miExpr.Method as IMethodReferenceExpression;
            IMethodReference vMethodReference = vMethodRef.Method;
            this.methodName = vMethodReference.Name;
            this.returnType = new TypeHolder(SeqGenUtil.GetFullTypeName(vMethodReference.ReturnType.Type));
            IExpression target = vMethodRef.Target;
            this.referenceClsName = SeqGenUtil.ExtractTypeHolder(target);

            // A call through a type reference is static, so the code generator uses the class name
            // as receiver instead of asking for an instance parameter.
            if (target as ITypeReferenceExpression != null)
            {
                //this variable is being used to invoke a static function
                this.bStatic = true;
            }

            loadArguments(miExpr.Arguments, vMethodReference.Parameters);
        }

        public MethodInvocationHolder(IPropertyReferenceExpression value)
        {
            this.bPropertyReference = true;
            IPropertyReference vPropRef = value.Property;
            IExpression target = value.Target;
            // The property declaration is resolved to take its name.
            IPropertyDeclaration vPropertyDeclObj = vPropRef.Resolve();

            this.returnType = new TypeHolder(SeqGenUtil.GetFullTypeName(vPropRef.PropertyType));
            this.methodName = vPropertyDeclObj.Name;
            this.referenceClsName = SeqGenUtil.ExtractTypeHolder(target);

            // Properties carry no arguments; the empty list keeps Count checks in the code
            // generator at zero.
            this.argStringAr = new List<TypeHolder>(0);
            this.noOfArguments = 0;
        }

        /// <summary>
        /// Gives TypeExpr.Method(args):Return for calls, or TypeExpr.Prop:Return(value) for
        /// property references.
        /// </summary>
        public override string ToString()
        {
            if (!bPropertyReference)
                return (referenceClsName.getCompleteExprName() + "." + methodName + "("+argumentString+"):"+returnType);
            else
                return (referenceClsName.getCompleteExprName() + "." + methodName + ":" + returnType + "("+propertyReferenceValue+")");
        }

        /// <summary>
        /// Appends each argument to argumentString as Type(var) with a trailing comma after every
        /// entry, so two arguments give T1(a),T2(b),.
        /// </summary>
        private void loadArguments(IExpressionCollection iecObj, IParameterDeclarationCollection paramObj)
        {
            this.argStringAr = new List<TypeHolder>(iecObj.Count);
            noOfArguments = iecObj.Count;

            if (iecObj != null && iecObj.Count > 0)
            {
                int count = 0;
                foreach (IExpression exprArg in iecObj)
                {
                    TypeHolder tmpTypeHolder = SeqGenUtil.ExtractTypeHolder(exprArg);
                    this.argStringAr.Add(tmpTypeHolder);
                    this.argumentString = argumentString + tmpTypeHolder.getTypeName() + "(" + tmpTypeHolder.getVarName() + "),";
                    count++;
                }
            }
        }

        /// <summary>
        /// Both IL offset accessors throw, so the holder has no IL position.
        /// </summary>
        public int IlOffset
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public int StartIlOffset
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Two holders are equal when the target, method name and argument count match. Argument
        /// types are not compared. Null or any other kind of object is not equal.
        /// GetHashCode is not overridden.
        /// </summary>
        public override bool Equals(object obj)
        {
            MethodInvocationHolder otherObj = this;
            MethodInvocationHolder thisObj = obj as MethodInvocationHolder;
            if (thisObj == null)
                return false;

            if (otherObj.referenceClsName.Equals(thisObj.referenceClsName) == false)
                return false;

            if (otherObj.methodName.Equals(thisObj.methodName) == false)
                return false;

            if (otherObj.noOfArguments != thisObj.noOfArguments)
                return false;

            return true;
        }
    }
}
