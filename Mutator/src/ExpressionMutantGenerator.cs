/*
 * Builds a list of candidate mutations for arithmetic, bitwise and unary expressions in a method
 * body. Each arithmetic or bitwise override adds versions of the node with another operator and
 * the same operands. It then casts the node to BinaryOperation so that the BinaryOperation
 * override runs next and adds constants and unary wrappers chosen by the node's result type. The
 * UnaryOperation override does the same for Int32 and Boolean results. Every override ends by
 * deferring to the base visitor, and all of them share the public list and one Random.
 */
using System;
using Microsoft.Cci;
using Microsoft.Cci.MutableCodeModel;
using System.Collections.Generic;

namespace Mutator
{
    /// <summary>
    /// The class only appends to list. Nothing here removes, applies or deduplicates an entry, and
    /// each Pair holds the visited node first and a candidate replacement second.
    /// </summary>
    internal class ExpressionMutantGenerator :MethodBodyCodeMutator
    {
        /// <summary>
        /// Grows with every visit and is never cleared here, so a second traversal appends after
        /// the first one's entries. One node can appear in many pairs: an Int32 multiplication
        /// yields 10, made of 4 operator swaps, 3 constants and 3 unary wrappers.
        /// </summary>
        public List<Pair> list = new List<Pair>();
        /// <summary>
        /// Unseeded, so the random constants for Float32, Int16, Int64 and Int8 results, and for
        /// Int32 unary results, change from run to run.
        /// </summary>
        Random rand = new Random();

        public ExpressionMutantGenerator(IMetadataHost host)
          : base(host)
        {
        }

        /// <summary>
        /// The source location provider is passed straight to the base class and is not read
        /// anywhere here.
        /// </summary>
        public ExpressionMutantGenerator(IMetadataHost host, ISourceLocationProvider sourceLocationProvider)
          : base(host, sourceLocationProvider)
        {
        }

        /// <summary>
        /// Adds four operator swaps that keep the left and right operands in their order, so a*b
        /// yields a+b, a-b, a%b and a/b.
        /// </summary>
        public override IExpression Visit(Multiplication multiplication)
        {
            // Prints one marker per visited node of this kind, so console output traces the
            // mutation points in visit order.
            Console.WriteLine("++++++ multiplication");

            BinaryOperation newAdd = new Addition();
            newAdd.LeftOperand = multiplication.LeftOperand;
            newAdd.RightOperand = multiplication.RightOperand;

            BinaryOperation newSub = new Subtraction();
            newSub.LeftOperand = multiplication.LeftOperand;
            newSub.RightOperand = multiplication.RightOperand;

            BinaryOperation newmod = new Modulus();
            newmod.LeftOperand = multiplication.LeftOperand;
            newmod.RightOperand = multiplication.RightOperand;

            BinaryOperation newdiv = new Division();
            newdiv.LeftOperand = multiplication.LeftOperand;
            newdiv.RightOperand = multiplication.RightOperand;

            this.list.Add(new Pair(multiplication, newAdd));
            this.list.Add(new Pair(multiplication, newSub));
            this.list.Add(new Pair(multiplication, newmod));
            this.list.Add(new Pair(multiplication, newdiv));
			// The cast makes overload resolution pick Visit(BinaryOperation), so the type-based
			// mutants are added for this node as well. Without the cast, this call would select
			// this same overload again and recurse without end.
			return this.Visit((BinaryOperation)multiplication);
        }

        
        /// <summary>
        /// Same pattern as multiplication with the operator set rotated: a/b yields a+b, a-b, a%b
        /// and a*b.
        /// </summary>
        public override IExpression Visit(Division division)
        {
            Console.WriteLine("++++++ division");
			
            BinaryOperation newAdd = new Addition();
            newAdd.LeftOperand = division.LeftOperand;
            newAdd.RightOperand = division.RightOperand;

            BinaryOperation newSub = new Subtraction();
            newSub.LeftOperand = division.LeftOperand;
            newSub.RightOperand = division.RightOperand;

            BinaryOperation newmod = new Modulus();
            newmod.LeftOperand = division.LeftOperand;
            newmod.RightOperand = division.RightOperand;

            BinaryOperation newMul = new Multiplication();
            newMul.LeftOperand = division.LeftOperand;
            newMul.RightOperand = division.RightOperand;

            this.list.Add(new Pair(division, newAdd));
            this.list.Add(new Pair(division, newSub));
            this.list.Add(new Pair(division, newmod));
            this.list.Add(new Pair(division, newMul));

            // Same overload-selecting cast as in the multiplication override.
            return this.Visit((BinaryOperation)division);
        }

        /// <summary>
        /// Here a+b yields a*b, a-b, a%b and a/b, in that order in list.
        /// </summary>
        public override IExpression Visit(Addition addition)
        {
            Console.WriteLine("++++++ addition");

            BinaryOperation newMul = new Multiplication();
            newMul.LeftOperand = addition.LeftOperand;
            newMul.RightOperand = addition.RightOperand;

            BinaryOperation newSub = new Subtraction();
            newSub.LeftOperand = addition.LeftOperand;
            newSub.RightOperand = addition.RightOperand;

            BinaryOperation newmod = new Modulus();
            newmod.LeftOperand = addition.LeftOperand;
            newmod.RightOperand = addition.RightOperand;

            BinaryOperation newdiv = new Division();
            newdiv.LeftOperand = addition.LeftOperand;
            newdiv.RightOperand = addition.RightOperand;

            this.list.Add(new Pair(addition, newMul));
            this.list.Add(new Pair(addition, newSub));
            this.list.Add(new Pair(addition, newmod));
            this.list.Add(new Pair(addition, newdiv));

            return this.Visit((BinaryOperation)addition);
        }

        
        /// <summary>
        /// Here a-b yields a+b, a*b, a%b and a/b.
        /// </summary>
        public override IExpression Visit(Subtraction subtraction)
        {
            Console.WriteLine("++++++ subtraction");

            BinaryOperation newAdd = new Addition();
            newAdd.LeftOperand = subtraction.LeftOperand;
            newAdd.RightOperand = subtraction.RightOperand;

            BinaryOperation newMul = new Multiplication();
            newMul.LeftOperand = subtraction.LeftOperand;
            newMul.RightOperand = subtraction.RightOperand;

            BinaryOperation newmod = new Modulus();
            newmod.LeftOperand = subtraction.LeftOperand;
            newmod.RightOperand = subtraction.RightOperand;

            BinaryOperation newdiv = new Division();
            newdiv.LeftOperand = subtraction.LeftOperand;
            newdiv.RightOperand = subtraction.RightOperand;



            this.list.Add(new Pair(subtraction, newAdd));
            this.list.Add(new Pair(subtraction, newMul));
            this.list.Add(new Pair(subtraction, newmod));
            this.list.Add(new Pair(subtraction, newdiv));

            return this.Visit((BinaryOperation)subtraction);
        }


      
        /// <summary>
        /// The candidate named newmod is a multiplication. So a%b yields a+b, a-b, a*b and a/b, and
        /// no modulus candidate arises because the original already is one.
        /// </summary>
        public override IExpression Visit(Modulus modulus)
        {
            Console.WriteLine("++++++ modulus");

            BinaryOperation newAdd = new Addition();
            newAdd.LeftOperand = modulus.LeftOperand;
            newAdd.RightOperand = modulus.RightOperand;

            BinaryOperation newSub = new Subtraction();
            newSub.LeftOperand = modulus.LeftOperand;
            newSub.RightOperand = modulus.RightOperand;

            BinaryOperation newmod = new Multiplication();
            newmod.LeftOperand = modulus.LeftOperand;
            newmod.RightOperand = modulus.RightOperand;

            BinaryOperation newdiv = new Division();
            newdiv.LeftOperand = modulus.LeftOperand;
            newdiv.RightOperand = modulus.RightOperand;

            this.list.Add(new Pair(modulus, newAdd));
            this.list.Add(new Pair(modulus, newSub));
            this.list.Add(new Pair(modulus, newmod));
            this.list.Add(new Pair(modulus, newdiv));

            return this.Visit((BinaryOperation)modulus);
        }

        
        /// <summary>
        /// Bitwise operators are swapped only among themselves, so a&amp;b yields a|b and a^b. The
        /// right operand is set first, but each side is taken from the same side of the original.
        /// </summary>
        public override IExpression Visit(BitwiseAnd bitwiseAnd)
        {
            Console.WriteLine("++++++ bitwiseand");

            BinaryOperation newOr = new BitwiseOr();
            newOr.RightOperand = bitwiseAnd.RightOperand;
            newOr.LeftOperand = bitwiseAnd.LeftOperand;
            
            BinaryOperation newXOr = new ExclusiveOr();
            newXOr.RightOperand = bitwiseAnd.RightOperand;
            newXOr.LeftOperand = bitwiseAnd.LeftOperand;

            this.list.Add(new Pair(bitwiseAnd, newOr));
            this.list.Add(new Pair(bitwiseAnd, newXOr));

            return this.Visit((BinaryOperation)bitwiseAnd);
        }

        
        /// <summary>
        /// Here a|b yields a&amp;b and a^b, and then the type-based mutants follow through the
        /// cast.
        /// </summary>
        public override IExpression Visit(BitwiseOr bitwiseOr)
        {
            Console.WriteLine("++++++ bitwiseor");

            BinaryOperation newAnd = new BitwiseAnd();
            newAnd.RightOperand = bitwiseOr.RightOperand;
            newAnd.LeftOperand = bitwiseOr.LeftOperand;

            BinaryOperation newXOr = new ExclusiveOr();
            newXOr.RightOperand = bitwiseOr.RightOperand;
            newXOr.LeftOperand = bitwiseOr.LeftOperand;
            
            this.list.Add(new Pair(bitwiseOr, newAnd));
            this.list.Add(new Pair(bitwiseOr, newXOr));

            return this.Visit((BinaryOperation)bitwiseOr);
        }

        
        /// <summary>
        /// Here a^b yields a|b and a&amp;b.
        /// </summary>
        public override IExpression Visit(ExclusiveOr exclusiveOr)
        {
            Console.WriteLine("++++++ exclusiveor");

            BinaryOperation newOr = new BitwiseOr();
            newOr.RightOperand = exclusiveOr.RightOperand;
            newOr.LeftOperand = exclusiveOr.LeftOperand;

            BinaryOperation newAnd = new BitwiseAnd();
            newAnd.RightOperand = exclusiveOr.RightOperand;
            newAnd.LeftOperand = exclusiveOr.LeftOperand;


            this.list.Add(new Pair(exclusiveOr, newOr));
            this.list.Add(new Pair(exclusiveOr, newAnd));

            return this.Visit((BinaryOperation)exclusiveOr);
        }

        /// <summary>
        /// Adds mutants that depend only on the node's result type, and always returns the result
        /// of base.Visit. A result whose type is not an INamespaceTypeReference gets no extra pairs
        /// here.
        /// </summary>
        public override IExpression Visit(BinaryOperation operation)
        {
            if (!(operation.Type is INamespaceTypeReference))
                return base.Visit(operation);

            // The branches are tested in order and at most one matches. Any type outside Int32,
            // Boolean, Float32, Int16, Int64 and Int8 falls through with no extra pairs. For
            // example, a Double multiplication keeps only its four operator swaps.
            if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemInt32))
            {
                // Int32 uses the fixed constants 1, 0 and -1 rather than random ones. This gives a
                // positive, a zero and a negative replacement for the whole expression.
                var newPos = new CompileTimeConstant { Type = host.PlatformType.SystemInt32, Value = 1 };
                var newZero = new CompileTimeConstant { Type = host.PlatformType.SystemInt32, Value = 0 };
                var newNeg = new CompileTimeConstant { Type = host.PlatformType.SystemInt32, Value = -1 };

                this.list.Add(new Pair(operation, newPos));
                this.list.Add(new Pair(operation, newZero));
                this.list.Add(new Pair(operation, newNeg));

                // Each wrapper takes the original node itself as its operand, so a*b gains the
                // candidates -(a*b), +(a*b) and ~(a*b).
                var negation = new UnaryNegation();
                negation.Operand = operation;

                var plus = new UnaryPlus();
                plus.Operand = operation;

                var complement = new OnesComplement();
                complement.Operand = operation;

                this.list.Add(new Pair(operation, negation));
                this.list.Add(new Pair(operation, plus));
                this.list.Add(new Pair(operation, complement));

            } else if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemBoolean))
            {
                // Boolean results are replaced by the two constants only, and no unary wrapper is
                // built for them.
                var newTrue = new CompileTimeConstant { Type = host.PlatformType.SystemBoolean, Value = true };
                var newFalse = new CompileTimeConstant { Type = host.PlatformType.SystemBoolean, Value = false };
                this.list.Add(new Pair(operation, newTrue));
                this.list.Add(new Pair(operation, newFalse));

            } else if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemFloat32))
            {
                // Random values are drawn as Int32 in [1, Int32.MaxValue) and [Int32.MinValue, 0)
                // and boxed as the constant's own type.
                var newPos = new CompileTimeConstant { Type = host.PlatformType.SystemFloat32, Value = (float)rand.Next(1, Int32.MaxValue) };
                var newZero = new CompileTimeConstant { Type = host.PlatformType.SystemFloat32, Value = 0f };
                var newNeg = new CompileTimeConstant { Type = host.PlatformType.SystemFloat32, Value = (float)rand.Next(Int32.MinValue, 0) };
                list.Add(new Pair(operation, newPos));
                list.Add(new Pair(operation, newZero));
                list.Add(new Pair(operation, newNeg));

                // Float32 gets negation and plus wrappers but no ones' complement, which C#
                // defines only for integral operands.
                var negation = new UnaryNegation();
                negation.Operand = operation;

                var plus = new UnaryPlus();
                plus.Operand = operation;

                list.Add(new Pair(operation, negation));
                list.Add(new Pair(operation, plus));
               

            } else if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemInt16))
            {
                // Next(1, Int16.MaxValue) excludes its upper bound, so the positive value lies in
                // [1, 32766]. Next(Int16.MinValue, 0) gives [-32768, -1], so both casts to short
                // keep the drawn value.
                var newPos = new CompileTimeConstant { Type = host.PlatformType.SystemInt16, Value = (short)rand.Next(1, Int16.MaxValue) };
                var newZero = new CompileTimeConstant { Type = host.PlatformType.SystemInt16, Value = (short)0 };
                var newNeg = new CompileTimeConstant { Type = host.PlatformType.SystemInt16, Value = (short)rand.Next(Int16.MinValue, 0) };
                list.Add(new Pair(operation, newPos));
                list.Add(new Pair(operation, newZero));
                list.Add(new Pair(operation, newNeg));

                var negation = new UnaryNegation();
                negation.Operand = operation;

                var plus = new UnaryPlus();
                plus.Operand = operation;

                var complement = new OnesComplement();
                complement.Operand = operation;

                list.Add(new Pair(operation, negation));
                list.Add(new Pair(operation, plus));
                list.Add(new Pair(operation, complement));
            } else if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemInt64))
            {
                // The Int64 constants are drawn from the Int32 ranges [1, 2147483646] and
                // [-2147483648, -1]. Value receives the int returned by rand.Next as it is.
                var newPos = new CompileTimeConstant { Type = host.PlatformType.SystemInt64, Value = rand.Next(1, Int32.MaxValue) };
                var newZero = new CompileTimeConstant { Type = host.PlatformType.SystemInt64, Value = 0 };
                var newNeg = new CompileTimeConstant { Type = host.PlatformType.SystemInt64, Value = rand.Next(Int32.MinValue, 0) };
                list.Add(new Pair(operation, newPos));
                list.Add(new Pair(operation, newZero));
                list.Add(new Pair(operation, newNeg));

                var negation = new UnaryNegation();
                negation.Operand = operation;

                var plus = new UnaryPlus();
                plus.Operand = operation;

                var complement = new OnesComplement();
                complement.Operand = operation;

                list.Add(new Pair(operation, negation));
                list.Add(new Pair(operation, plus));
                list.Add(new Pair(operation, complement));
            } else if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemInt8))
            {
                // Next(1, SByte.MaxValue) gives [1, 126] and Next(SByte.MinValue, 0) gives [-128,
                // -1], so both values fit sbyte before the cast.
                var newPos = new CompileTimeConstant { Type = host.PlatformType.SystemInt8, Value = (sbyte)rand.Next(1, SByte.MaxValue) };
                var newZero = new CompileTimeConstant { Type = host.PlatformType.SystemInt8, Value = (sbyte)0 };
                var newNeg = new CompileTimeConstant { Type = host.PlatformType.SystemInt8, Value = (sbyte)rand.Next(SByte.MinValue, 0) };
                list.Add(new Pair(operation, newPos));
                list.Add(new Pair(operation, newZero));
                list.Add(new Pair(operation, newNeg));

                var negation = new UnaryNegation();
                negation.Operand = operation;

                var plus = new UnaryPlus();
                plus.Operand = operation;

                var complement = new OnesComplement();
                complement.Operand = operation;

                list.Add(new Pair(operation, negation));
                list.Add(new Pair(operation, plus));
                list.Add(new Pair(operation, complement));
                             
            }

            // Runs after this node's pairs are appended, so any pairs added during the base visit
            // come after them in list.
            return base.Visit(operation);
        }

        /// <summary>
        /// Handles only Int32 and Boolean results. The wrappers built here enclose the unary node
        /// itself, so for -x the candidates include -(-x), +(-x) and ~(-x).
        /// </summary>
        public override IExpression Visit(UnaryOperation operation)
        {

            ITypeReference  type = operation.Type as INamespaceTypeReference;
            

            // Types that are not plain namespace types get no type-based mutants; the operand is
            // still visited.
            if (!(operation.Type is INamespaceTypeReference))
                return base.Visit(operation);
            
            if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemInt32))
            {
                // Unlike the binary Int32 case, these constants are random. Next(1,
                // Int32.MaxValue) gives [1, 2147483646] and Next(Int32.MinValue, 0) gives
                // [-2147483648, -1].
                var newPos = new CompileTimeConstant { Value = rand.Next(1, Int32.MaxValue) };
                var newZero = new CompileTimeConstant { Value = 0 };
                var newNeg = new CompileTimeConstant { Value = rand.Next(Int32.MinValue, 0) };
                list.Add(new Pair(operation, newPos));
                list.Add(new Pair(operation, newZero));
                list.Add(new Pair(operation, newNeg));

                var negation = new UnaryNegation();
                negation.Operand = operation;

                var plus = new UnaryPlus();
                plus.Operand = operation;

                var complement = new OnesComplement();
                complement.Operand = operation;
                
                list.Add(new Pair(operation, negation));
                list.Add(new Pair(operation, plus));
                list.Add(new Pair(operation, complement));

            }
            else if ((operation.Type as INamespaceTypeReference).Equals(host.PlatformType.SystemBoolean))
            {
                // Matches the binary Boolean branch: only true and false are added, with no
                // wrappers.
                var newTrue = new CompileTimeConstant { Value=true,Type = host.PlatformType.SystemBoolean };
                var newFalse = new CompileTimeConstant { Value=false,Type = host.PlatformType.SystemBoolean };
                list.Add(new Pair(operation, newTrue));
                list.Add(new Pair(operation, newFalse));
                

            }

            // As in the binary override, base.Visit runs last and its result is what the caller
            // receives.
            return base.Visit(operation);
        }

    }
}
