/*
 * Walks method bodies in the Cci mutable code model and, at each comparison it visits, records
 * candidate mutants without editing the tree. Each mutant is a pair of the original expression and
 * a newly built replacement, appended to the public list. Each of <, <=, > and >= gets the other
 * three ordering operators plus == and !=. Both == and != always get their opposite, and also the
 * four ordering operators when the left operand has one of the listed numeric types. Every
 * override then hands the node, typed as BinaryOperation, to the base visitor and returns whatever
 * that yields.
 */
using System;
using Microsoft.Cci;
using System.Diagnostics.Contracts;
using Microsoft.Cci.MutableCodeModel;
using System.Collections.Generic;

namespace Mutator {
    /// <summary>
    /// Mutants are collected as a side effect of visiting: each overload returns the base visitor's
    /// result rather than a mutated node.
    /// </summary>
    class ConditionMutantGenerator : MethodBodyCodeMutator {

        /// <summary>
        /// Each Pair holds the original node first and its replacement second, in visit order. The
        /// replacements for one node sit next to each other, so a node's position in the list
        /// depends on how many mutants the nodes before it produced. This class only appends, so
        /// entries from several traversals pile up.
        /// </summary>
        public List<Pair> list = new List<Pair>();
        public int counter = 0;
        Random rand = new Random();

        /// <summary>
        /// Hands the host to the base mutator. The host's PlatformType supplies the type references
        /// that the equality checks and the boolean constants use.
        /// </summary>
        public ConditionMutantGenerator(IMetadataHost host): base(host) {
        }

        /// <summary>
        /// Same as the single-argument constructor, but also gives the base a source location
        /// provider.
        /// </summary>
        public ConditionMutantGenerator(IMetadataHost host, ISourceLocationProvider sourceLocationProvider) 
            : base(host, sourceLocationProvider){
        }

       
        /// <summary>
        /// For a &lt;= b, records in this order: &lt;, &gt;, &gt;=, == and !=. Example with a = 3
        /// and b = 3: the original is true, while &lt; gives false, &gt; false, &gt;= true, == true
        /// and != false. A test on equal values therefore tells apart only the &lt;, &gt; and !=
        /// mutants.
        /// </summary>
        public override IExpression Visit(LessThanOrEqual lessThanOrEqual) {
            // Writes one console trace line for each visited node of this kind.
            Console.WriteLine("++++++ lessThanOrEqual");

            // The casts to BinaryOperation give access to the operands. Each replacement is given
            // the original's left and right operand expressions, in the same order.
            BinaryOperation newExpression = new LessThan();
            newExpression.LeftOperand = ((BinaryOperation)lessThanOrEqual).LeftOperand;
            newExpression.RightOperand = ((BinaryOperation)lessThanOrEqual).RightOperand;  
            BinaryOperation newExpression1 = new GreaterThan();
            newExpression1.LeftOperand = ((BinaryOperation)lessThanOrEqual).LeftOperand;
            newExpression1.RightOperand = ((BinaryOperation)lessThanOrEqual).RightOperand;
            BinaryOperation newExpression2 = new GreaterThanOrEqual();
            newExpression2.LeftOperand = ((BinaryOperation)lessThanOrEqual).LeftOperand;
            newExpression2.RightOperand = ((BinaryOperation)lessThanOrEqual).RightOperand;
            BinaryOperation newExpression3 = new Equality();
            newExpression3.LeftOperand = ((BinaryOperation)lessThanOrEqual).LeftOperand;
            newExpression3.RightOperand = ((BinaryOperation)lessThanOrEqual).RightOperand;
            BinaryOperation newExpression4 = new NotEquality();
            newExpression4.LeftOperand = ((BinaryOperation)lessThanOrEqual).LeftOperand;
            newExpression4.RightOperand = ((BinaryOperation)lessThanOrEqual).RightOperand;
        
            // This append order fixes where each replacement lands in the list, relative to the
            // node's other mutants.
            list.Add(new Pair(lessThanOrEqual, newExpression));
            list.Add(new Pair(lessThanOrEqual, newExpression1));
            list.Add(new Pair(lessThanOrEqual, newExpression2));
            list.Add(new Pair(lessThanOrEqual, newExpression3));
            list.Add(new Pair(lessThanOrEqual, newExpression4));

            // Casting to BinaryOperation picks the base class's BinaryOperation overload. A base
            // call is non-virtual, so this line does not run this class's Visit(BinaryOperation)
            // override.
            return base.Visit((BinaryOperation)lessThanOrEqual);
        }

        /// <summary>
        /// For a &lt; b, records in this order: &lt;=, &gt;, &gt;=, == and !=. With a = 2 and b = 5
        /// the original is true, while &lt;= gives true, &gt; false, &gt;= false, == false and !=
        /// true.
        /// </summary>
        public override IExpression Visit(LessThan lessThan) {
            Console.WriteLine("++++++ lessThan");
            BinaryOperation newExpression = new LessThanOrEqual();
            newExpression.LeftOperand = ((BinaryOperation)lessThan).LeftOperand;
            newExpression.RightOperand = ((BinaryOperation)lessThan).RightOperand;
            BinaryOperation newExpression1 = new GreaterThan();
            newExpression1.LeftOperand = ((BinaryOperation)lessThan).LeftOperand;
            newExpression1.RightOperand = ((BinaryOperation)lessThan).RightOperand;
            BinaryOperation newExpression2 = new GreaterThanOrEqual();
            newExpression2.LeftOperand = ((BinaryOperation)lessThan).LeftOperand;
            newExpression2.RightOperand = ((BinaryOperation)lessThan).RightOperand;
            BinaryOperation newExpression3 = new Equality();
            newExpression3.LeftOperand = ((BinaryOperation)lessThan).LeftOperand;
            newExpression3.RightOperand = ((BinaryOperation)lessThan).RightOperand;
            BinaryOperation newExpression4 = new NotEquality();
            newExpression4.LeftOperand = ((BinaryOperation)lessThan).LeftOperand;
            newExpression4.RightOperand = ((BinaryOperation)lessThan).RightOperand;

            // Five pairs share this same original node, one for each replacement built above.
            list.Add(new Pair(lessThan, newExpression));
            list.Add(new Pair(lessThan, newExpression1));
            list.Add(new Pair(lessThan, newExpression2));
            list.Add(new Pair(lessThan, newExpression3));
            list.Add(new Pair(lessThan, newExpression4));

            return base.Visit((BinaryOperation)lessThan);
        }

        /// <summary>
        /// For a &gt;= b, records in this order: &lt;, &gt;, &lt;=, == and !=. With a = 4 and b = 4
        /// the original is true, while &lt; gives false, &gt; false, &lt;= true, == true and !=
        /// false.
        /// </summary>
        public override IExpression Visit(GreaterThanOrEqual greaterThanOrEqual) {
            Console.WriteLine("++++++ greaterThanOrEqual");

            BinaryOperation newExpression = new LessThan();
            newExpression.LeftOperand = ((BinaryOperation)greaterThanOrEqual).LeftOperand;
            newExpression.RightOperand = ((BinaryOperation)greaterThanOrEqual).RightOperand;
            BinaryOperation newExpression1 = new GreaterThan();
            newExpression1.LeftOperand = ((BinaryOperation)greaterThanOrEqual).LeftOperand;
            newExpression1.RightOperand = ((BinaryOperation)greaterThanOrEqual).RightOperand;
            BinaryOperation newExpression2 = new LessThanOrEqual();
            newExpression2.LeftOperand = ((BinaryOperation)greaterThanOrEqual).LeftOperand;
            newExpression2.RightOperand = ((BinaryOperation)greaterThanOrEqual).RightOperand;
            BinaryOperation newExpression3 = new Equality();
            newExpression3.LeftOperand = ((BinaryOperation)greaterThanOrEqual).LeftOperand;
            newExpression3.RightOperand = ((BinaryOperation)greaterThanOrEqual).RightOperand;
            BinaryOperation newExpression4 = new NotEquality();
            newExpression4.LeftOperand = ((BinaryOperation)greaterThanOrEqual).LeftOperand;
            newExpression4.RightOperand = ((BinaryOperation)greaterThanOrEqual).RightOperand;

            list.Add(new Pair(greaterThanOrEqual, newExpression));
            list.Add(new Pair(greaterThanOrEqual, newExpression1));
            list.Add(new Pair(greaterThanOrEqual, newExpression2));
            list.Add(new Pair(greaterThanOrEqual, newExpression3));
            list.Add(new Pair(greaterThanOrEqual, newExpression4));

            return base.Visit((BinaryOperation)greaterThanOrEqual);
        }

        /// <summary>
        /// For a &gt; b, records in this order: &lt;, &lt;=, &gt;=, == and !=. With a = 7 and b = 1
        /// the original is true, while &lt; gives false, &lt;= false, &gt;= true, == false and !=
        /// true.
        /// </summary>
        public override IExpression Visit(GreaterThan greaterThan) {
            Console.WriteLine("++++++ greaterThan");
            BinaryOperation newExpression = new LessThan();
            newExpression.LeftOperand = ((BinaryOperation)greaterThan).LeftOperand;
            newExpression.RightOperand = ((BinaryOperation)greaterThan).RightOperand;
            BinaryOperation newExpression1 = new LessThanOrEqual();
            newExpression1.LeftOperand = ((BinaryOperation)greaterThan).LeftOperand;
            newExpression1.RightOperand = ((BinaryOperation)greaterThan).RightOperand;
            BinaryOperation newExpression2 = new GreaterThanOrEqual();
            newExpression2.LeftOperand = ((BinaryOperation)greaterThan).LeftOperand;
            newExpression2.RightOperand = ((BinaryOperation)greaterThan).RightOperand;
            BinaryOperation newExpression3 = new Equality();
            newExpression3.LeftOperand = ((BinaryOperation)greaterThan).LeftOperand;
            newExpression3.RightOperand = ((BinaryOperation)greaterThan).RightOperand;
            BinaryOperation newExpression4 = new NotEquality();
            newExpression4.LeftOperand = ((BinaryOperation)greaterThan).LeftOperand;
            newExpression4.RightOperand = ((BinaryOperation)greaterThan).RightOperand;

            list.Add(new Pair(greaterThan, newExpression));
            list.Add(new Pair(greaterThan, newExpression1));
            list.Add(new Pair(greaterThan, newExpression2));
            list.Add(new Pair(greaterThan, newExpression3));
            list.Add(new Pair(greaterThan, newExpression4));

            return base.Visit((BinaryOperation)greaterThan);
        }

        /// <summary>
        /// Adds ordering mutants only for the listed numeric types, because those comparisons only
        /// make sense for operands that can be ordered. Other namespace types, such as bool or
        /// object references, get just the != mutant.
        /// </summary>
        public override IExpression Visit(Equality equality) {
            Console.WriteLine("++++++ equality");

            // The `as` cast gives null when the left operand's type is any type reference that is
            // not a namespace type reference. Only the left operand's type is checked.
            INamespaceTypeReference nameTypeRef = ((BinaryOperation)equality).LeftOperand.Type as INamespaceTypeReference;
            // On this early return, no mutant at all is recorded for the node, not even !=.
            if (nameTypeRef == null)
                return base.Visit((BinaryOperation)equality);

            // Types are matched by their ToString text, not by reference identity. The six types
            // here are float32, float64, int16, int32, int64 and int8. Unsigned integers, char and
            // decimal are not in the list, so they get only the != mutant.
            if (nameTypeRef.ToString().Equals(host.PlatformType.SystemFloat32.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemFloat64.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt16.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt32.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt64.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt8.ToString())) {

                // Records the four ordering mutants in this order: <, >, >= and <=. With a = 5 and
                // b = 5 the original == is true, while < gives false, > false, >= true and <=
                // true.
                BinaryOperation newExpression = new LessThan();
                newExpression.LeftOperand = ((BinaryOperation)equality).LeftOperand;
                newExpression.RightOperand = ((BinaryOperation)equality).RightOperand;
                BinaryOperation newExpression1 = new GreaterThan();
                newExpression1.LeftOperand = ((BinaryOperation)equality).LeftOperand;
                newExpression1.RightOperand = ((BinaryOperation)equality).RightOperand;
                BinaryOperation newExpression2 = new GreaterThanOrEqual();
                newExpression2.LeftOperand = ((BinaryOperation)equality).LeftOperand;
                newExpression2.RightOperand = ((BinaryOperation)equality).RightOperand;
                BinaryOperation newExpression3 = new LessThanOrEqual();
                newExpression3.LeftOperand = ((BinaryOperation)equality).LeftOperand;
                newExpression3.RightOperand = ((BinaryOperation)equality).RightOperand;

                list.Add(new Pair(equality, newExpression));
                list.Add(new Pair(equality, newExpression1));
                list.Add(new Pair(equality, newExpression2));
                list.Add(new Pair(equality, newExpression3));
            }

            // Reached for every node that passed the null check, so the != mutant is recorded
            // whether or not the type matched. It is appended after any ordering mutants.
            BinaryOperation newExpression4 = new NotEquality();
            newExpression4.LeftOperand = ((BinaryOperation)equality).LeftOperand;
            newExpression4.RightOperand = ((BinaryOperation)equality).RightOperand;
            list.Add(new Pair(equality, newExpression4));
           
            return base.Visit((BinaryOperation)equality);
        }

        /// <summary>
        /// Mirrors the == overload: the same type filter and early return, the four ordering
        /// mutants for the listed numeric types, and always the == mutant.
        /// </summary>
        public override IExpression Visit(NotEquality notEquality) {
            Console.WriteLine("++++++ notEquality");

            // The variable is declared as ITypeReference, but the `as` cast still yields null for
            // anything that is not a namespace type reference.
            ITypeReference nameTypeRef = ((BinaryOperation)notEquality).LeftOperand.Type as INamespaceTypeReference;
            if (nameTypeRef == null)
                return base.Visit((BinaryOperation)notEquality);

            // The same ToString-based match against the six numeric platform types used by the ==
            // overload.
            if (nameTypeRef.ToString().Equals(host.PlatformType.SystemFloat32.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemFloat64.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt16.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt32.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt64.ToString())
          || nameTypeRef.ToString().Equals(host.PlatformType.SystemInt8.ToString())) {

                // Same four ordering mutants and order as in the == overload. With a = 2 and b = 3
                // the original != is true, while < gives true, > false, >= false and <= true.
                BinaryOperation newExpression = new LessThan();
                newExpression.LeftOperand = ((BinaryOperation)notEquality).LeftOperand;
                newExpression.RightOperand = ((BinaryOperation)notEquality).RightOperand;
                BinaryOperation newExpression1 = new GreaterThan();
                newExpression1.LeftOperand = ((BinaryOperation)notEquality).LeftOperand;
                newExpression1.RightOperand = ((BinaryOperation)notEquality).RightOperand;
                BinaryOperation newExpression2 = new GreaterThanOrEqual();
                newExpression2.LeftOperand = ((BinaryOperation)notEquality).LeftOperand;
                newExpression2.RightOperand = ((BinaryOperation)notEquality).RightOperand;
                BinaryOperation newExpression3 = new LessThanOrEqual();
                newExpression3.LeftOperand = ((BinaryOperation)notEquality).LeftOperand;
                newExpression3.RightOperand = ((BinaryOperation)notEquality).RightOperand;

                list.Add(new Pair(notEquality, newExpression));
                list.Add(new Pair(notEquality, newExpression1));
                list.Add(new Pair(notEquality, newExpression2));
                list.Add(new Pair(notEquality, newExpression3));
            }

            // Equality is the exact negation of !=, so with a = 2 and b = 3 this mutant yields
            // false where the original yields true.
            BinaryOperation newExpression4 = new Equality();
            newExpression4.LeftOperand = ((BinaryOperation)notEquality).LeftOperand;
            newExpression4.RightOperand = ((BinaryOperation)notEquality).RightOperand;
            list.Add(new Pair(notEquality, newExpression4));
           
            return base.Visit((BinaryOperation)notEquality);
        }


        /// <summary>
        /// Records two mutants for a boolean binary operation that reaches this overload: the whole
        /// expression replaced by the constant true and by the constant false. Arithmetic or bitwise
        /// operations on numbers get none.
        /// </summary>
        public override IExpression Visit(BinaryOperation operation) {

            // Both constants are built before the type check and are simply discarded when the
            // operation is not boolean.
            CompileTimeConstant constantExpr = new CompileTimeConstant() { Value = true, Type = host.PlatformType.SystemBoolean };
            CompileTimeConstant constantExpr1 = new CompileTimeConstant() { Value = false, Type = host.PlatformType.SystemBoolean };

            // The operation must both be a namespace type reference and equal SystemBoolean.
            // Anything else, such as an int addition, goes straight to the base visitor with
            // nothing recorded.
            if (!(operation.Type is INamespaceTypeReference && (operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemBoolean)))
                return base.Visit(operation);
            // Appends the true replacement first, then the false one.
            list.Add(new Pair(operation, constantExpr));
            list.Add(new Pair(operation, constantExpr1));
            return base.Visit(operation);
        }

    }
}
