/*
 * Turns Reflector code-model expressions and types into TypeHolder values, each holding a type
 * name and, where one is known, a variable name or literal text. ExtractTypeHolder tests the
 * expression against one kind after another and returns on the first match, using GetFullTypeName
 * for the "Namespace.Name" strings. MethodInvocationHolder calls it for call targets and
 * arguments. CodeGenerator then builds using lines from the type names and uses the variable names
 * to decide whether an argument reuses an earlier return value. The class holds no state, so its
 * methods can be called in any order.
 */
using System;
using System.Linq;
using QuickGraph;
using Reflector.Graph.Graphs;

using Reflector.CodeModel;

namespace MethodSeqGenerator
{
    public static class SeqGenUtil
    {
        /// <summary>
        /// The casts are tried in the order written, so the first kind that matches decides the
        /// result. An expression of none of these kinds gives "UNKNOWN", and a null expression
        /// throws.
        /// </summary>
        public static TypeHolder ExtractTypeHolder(IExpression expr)
        {
            if (expr == null)
                throw new ArgumentNullException("expression");

            IVariableReferenceExpression vreExpr = expr as IVariableReferenceExpression;
            // Variable and argument references keep their declared name. ParseArgumentString
            // compares that name with the return variables seen so far, so a value returned
            // earlier in a sequence is passed through and does not become a new factory parameter.
            if (vreExpr != null)
            {
                IVariableReference varRef = vreExpr.Variable;
                IVariableDeclaration varDecl = varRef.Resolve();
                // For example, a variable named count whose declared type is System.Int32 gives
                // the type "System.Int32" and the var name "count".
                TypeHolder typeHolderObj = new TypeHolder(SeqGenUtil.GetFullTypeName(varDecl.VariableType), varDecl.Name);
                return typeHolderObj;
            }

            // An argument reference resolves to its parameter declaration, which supplies both the
            // type and the name.
            IArgumentReferenceExpression vrArgExpr = expr as IArgumentReferenceExpression;
            if(vrArgExpr!=null)
            {
                IParameterDeclaration paramObj = vrArgExpr.Parameter.Resolve();
                TypeHolder typeHolderObj = new TypeHolder(SeqGenUtil.GetFullTypeName(paramObj.ParameterType), paramObj.Name);
                return typeHolderObj;
            }

            ILiteralExpression vLit = expr as ILiteralExpression;
            if (vLit != null)
            {
                // A null literal is tagged "nil", so it has no real type.
                if (vLit.Value == null)
                {
                    return new TypeHolder("nil");
                }
                else if (vLit.Value is char)
                {
                    // Char and string literals are wrapped in double quotes, so the stored text
                    // reads as a quoted literal. A char is quoted like a string, for example
                    // "\"a\"".
                    return new TypeHolder("char", "\""+vLit.Value.ToString()+"\"");
                }
                else if (vLit.Value is string)
                {
                    return new TypeHolder("string", "\"" + vLit.Value.ToString() + "\"");
                }
                else if (vLit.Value is byte)
                {
                    return new TypeHolder("byte", vLit.Value.ToString());
                }
                else if (vLit.Value is sbyte)
                {
                    return new TypeHolder("sbyte", vLit.Value.ToString());
                }
                else if (vLit.Value is short)
                {
                    // Integer, floating and decimal literals get framework names, while char,
                    // string, byte, sbyte and bool get C# keywords. In each case the var name
                    // holds the literal text, so 42 gives ("System.Int32", "42").
                    return new TypeHolder("System.Int16", vLit.Value.ToString());
                }
                else if (vLit.Value is ushort)
                {
                    return new TypeHolder("System.UInt16", vLit.Value.ToString());
                }
                else if (vLit.Value is int)
                {
                    return new TypeHolder("System.Int32", vLit.Value.ToString());
                }
                else if (vLit.Value is uint)
                {
                    return new TypeHolder("System.UInt32", vLit.Value.ToString());
                }
                else if (vLit.Value is long)
                {
                    return new TypeHolder("System.Int64", vLit.Value.ToString());
                }
                else if (vLit.Value is ulong)
                {
                    return new TypeHolder("System.UInt64", vLit.Value.ToString());
                }
                else if (vLit.Value is float)
                {
                    return new TypeHolder("System.Single", vLit.Value.ToString());
                }
                else if (vLit.Value is double)
                {
                    return new TypeHolder("System.Double", vLit.Value.ToString());
                }
                else if (vLit.Value is decimal)
                {
                    return new TypeHolder("System.Decimal", vLit.Value.ToString());
                }
                else if (vLit.Value is bool)
                {
                    // Boolean.ToString gives "True" or "False" with a capital letter, and that
                    // text is what gets stored.
                    return new TypeHolder("bool", vLit.Value.ToString());
                }
                else if (vLit.Value is byte[])
                {
                    // For byte[], the contents are recorded, since ToString gives only the type name.
                    return new TypeHolder("byte[]", string.Join(",", (byte[])vLit.Value));
                }
                else
                {
                    return new TypeHolder("UNKNOWN");
                }
            }

            // typeof and type-reference expressions both yield only the referenced type, with no
            // variable name.
            ITypeOfExpression vType = expr as ITypeOfExpression;
            if(vType != null)
            {
                return new TypeHolder(SeqGenUtil.GetFullTypeName(vType.Type));
            }

            ITypeReferenceExpression vTypRef = expr as ITypeReferenceExpression;
            if (vTypRef != null)
            {
                return new TypeHolder(SeqGenUtil.GetFullTypeName(vTypRef.Type));
            }

            // A nested call contributes only its return type, so its result is handled like any
            // other argument of that type.
            IMethodInvokeExpression vMethodInvoke = expr as IMethodInvokeExpression;
            if (vMethodInvoke != null)
            {
                // This assumes the invoked method is a direct method reference. Any other form
                // leaves vMethodRef null and the next line throws.
                IMethodReferenceExpression vMethodRef = vMethodInvoke.Method as IMethodReferenceExpression;
                IMethodReference vMethodReference = vMethodRef.Method;
                return new TypeHolder(SeqGenUtil.GetFullTypeName(vMethodReference.ReturnType.Type));
            }

            IObjectCreateExpression vObjCreate = expr as IObjectCreateExpression;
            if (vObjCreate != null)
            {
                // Object creation is typed by the declaring type of the constructor that is
                // called.
                return new TypeHolder(SeqGenUtil.GetFullTypeName(vObjCreate.Constructor.DeclaringType));
            }

            IThisReferenceExpression vThisReferenceExpr = expr as IThisReferenceExpression;
            if (vThisReferenceExpr != null)
            {
                // The current instance is tagged "self" and is not given a type name.
                return new TypeHolder("self");
            }

            IFieldReferenceExpression vFieldReferenceExpr = expr as IFieldReferenceExpression;
            if (vFieldReferenceExpr != null)
            {
                // The var name is set after construction from the field expression's ToString
                // text.
                TypeHolder typeHolderObj = new TypeHolder(SeqGenUtil.GetFullTypeName(vFieldReferenceExpr.Field.FieldType));
                typeHolderObj.setVarName(vFieldReferenceExpr.ToString());
                return typeHolderObj;
            }

            IPropertyReferenceExpression vPropReferenceExpr = expr as IPropertyReferenceExpression;
            if (vPropReferenceExpr != null)
            {
                IPropertyReference vPropReference = vPropReferenceExpr.Property;
                IExpression target = vPropReferenceExpr.Target;
                IPropertyDeclaration propDeclObj = vPropReference.Resolve();
                
                // Unlike the other branches, this uses the property type's ToString and not
                // GetFullTypeName, so the namespace may not be included.
                TypeHolder typeHolderObj = new TypeHolder(propDeclObj.PropertyType.ToString());
                // The complete expression name comes from recursing into the target and appending
                // the property name, so a chain of property accesses is walked down to its
                // innermost target.
                typeHolderObj.setCompleteExprName(ExtractTypeHolder(target).getCompleteExprName() + "." + propDeclObj.Name);
                return typeHolderObj;
            }

            IVariableDeclarationExpression vVarDeclExpr = expr as IVariableDeclarationExpression;
            if(vVarDeclExpr != null)
            {
                // A declaration expression is read like a variable reference, taking its type and
                // name from the declared variable.
                IVariableDeclaration variableObj = vVarDeclExpr.Variable;
                TypeHolder typeHolderObj = new TypeHolder(SeqGenUtil.GetFullTypeName(variableObj.VariableType), variableObj.Name);
                return typeHolderObj;
            }

            return new TypeHolder("UNKNOWN");
        }


        
        /// <summary>
        /// Builds "Namespace.Name" for type references. Any other IType, such as arrays or
        /// pointers, gives "UNKNOWN".
        /// </summary>
        public static string GetFullTypeName(IType typObj)
        {
            if (typObj is ITypeReference)
            {
                ITypeReference typRef = typObj as ITypeReference;
                // For example, namespace "System.Text" and name "StringBuilder" give
                // "System.Text.StringBuilder". If the namespace is empty, the result starts with a
                // dot, such as ".Foo", and CodeGenerator's addToNamespaces adds no using line for
                // it because its only dot is at position 0.
                return typRef.Namespace.ToString()+"."+typRef.Name.ToString();
            }

            return "UNKNOWN";
        }

        public static bool IsPrimitiveType(string typeName)
        {
            // The name is checked as given against SeqGenerator.primitiveDataTypes. The names
            // passed in vary in form, since ExtractTypeHolder produces keyword names such as
            // "bool" as well as framework names such as "System.Int32".
            if (SeqGenerator.primitiveDataTypes.Contains(typeName))
            {
                return true;
            }
            return false;
        }


        public static TypeHolder getReturnType(IExpression exprNode)
        {
            return null;
        }
    }
}
