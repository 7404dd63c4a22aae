/*
 * Copies and compares code-model expression trees built from comparison operators, logical not and
 * conditional expressions. Both methods walk the tree recursively, testing each node against the
 * same fixed list of types in the same order and handling that type's child expressions one by
 * one. Constants and bound expressions are the leaves: copy rebuilds them, and Equals compares
 * their type and value or their definition. Any other node ends the walk: copy returns it
 * unchanged, and Equals compares it with its own Equals.
 */
using Microsoft.Cci;
using Microsoft.Cci.MutableCodeModel;

namespace Tool
{
    public class Utility
    {
        /// <summary>
        /// Copy an iexpression
        /// </summary>
        /// <param name="expression">An expression to be copied</param>
        /// <returns>New IExpression</returns>
        public static IExpression copy(IExpression expression)
        {
            // Each branch builds a fresh node of the same type and fills it with copies of the
            // operands, so the result shares no nodes of these types with the input; for !(x > 0)
            // with x a BoundExpression, a new LogicalNot wraps a new GreaterThan over a new
            // BoundExpression and a new CompileTimeConstant.
            if (expression as GreaterThan != null) {
                GreaterThan gt = new GreaterThan();
                gt.LeftOperand = copy((expression as GreaterThan).LeftOperand);
                gt.RightOperand = copy((expression as GreaterThan).RightOperand);
                return gt;
            } else if (expression as LessThan != null) {
                LessThan lt = new LessThan();
                lt.LeftOperand = copy((expression as LessThan).LeftOperand);
                lt.RightOperand = copy((expression as LessThan).RightOperand);
                return lt;
            } else if (expression as LogicalNot != null) {
                LogicalNot not = new LogicalNot();
                not.Operand = copy((expression as LogicalNot).Operand);
                return not;
            } else if (expression as Conditional != null) {
                Conditional cond = new Conditional();
                cond.Condition = copy((expression as Conditional).Condition);
                cond.ResultIfFalse = copy((expression as Conditional).ResultIfFalse);
                cond.ResultIfTrue = copy((expression as Conditional).ResultIfTrue);
                return cond;
            } else if (expression as Equality != null) {
                Equality eq = new Equality();
                eq.LeftOperand = copy((expression as Equality).LeftOperand);
                eq.RightOperand = copy((expression as Equality).RightOperand);
                return eq;
            } else if (expression as LessThanOrEqual != null) {
                LessThanOrEqual ltoe = new LessThanOrEqual();
                ltoe.LeftOperand = copy((expression as LessThanOrEqual).LeftOperand);
                ltoe.RightOperand = copy((expression as LessThanOrEqual).RightOperand);
                return ltoe;
            } else if (expression as GreaterThanOrEqual != null) {
                GreaterThanOrEqual gtoe = new GreaterThanOrEqual();
                gtoe.LeftOperand = copy((expression as GreaterThanOrEqual).LeftOperand);
                gtoe.RightOperand = copy((expression as GreaterThanOrEqual).RightOperand);
                return gtoe;
            } else if (expression as NotEquality != null) {
                NotEquality nq = new NotEquality();
                nq.LeftOperand = copy((expression as NotEquality).LeftOperand);
                nq.RightOperand = copy((expression as NotEquality).RightOperand);
                return nq;
            } else if (expression as CompileTimeConstant != null) {
                // Leaves are rebuilt through the constructors that take an existing node of the
                // same type.
                return new CompileTimeConstant(expression as CompileTimeConstant);
            } else if (expression as BoundExpression != null) {
                return new BoundExpression(expression as BoundExpression);
            }

            // Any other node type is returned as the same instance, so the copy and the original
            // share that subtree and a change made through one shows up in the other.
            return expression;
        }
        
        /// <summary>
        /// Two trees match when every node has the same runtime type and the leaves agree. Both
        /// arguments must be non-null, since GetType is called on each, and that holds for every
        /// operand the recursion reaches. The recursive Equals calls with IExpression arguments
        /// bind to this overload rather than to object.Equals, because its parameter types are the
        /// closer match.
        /// </summary>
        public static bool Equals(IExpression expression1, IExpression expression2) {
            // Nodes of different runtime types never match, even when they would compute the same
            // value, so a > b and b < a compare unequal.
            if (expression1.GetType().Equals(expression2.GetType())) {
                if (expression1 as GreaterThan != null) {
                    GreaterThan gt = expression1 as GreaterThan,
                        gt2 = expression2 as GreaterThan;
                    // Operands are compared only in their own positions and never swapped, so for
                    // Equality a == b and b == a compare unequal.
                    bool left = Equals(gt.LeftOperand, gt2.LeftOperand),
                        right = Equals(gt.RightOperand, gt2.RightOperand);

                    return left && right;
                } else if (expression1 as LessThan != null) {
                    LessThan lt = expression1 as LessThan,
                        lt2 = expression2 as LessThan;
                    bool left = Equals(lt.LeftOperand, lt2.LeftOperand),
                        right = Equals(lt.RightOperand, lt2.RightOperand);

                    return left && right;
                } else if (expression1 as LogicalNot != null) {
                    LogicalNot lnot = expression1 as LogicalNot,
                        lnot2 = expression2 as LogicalNot;
                    return Equals(lnot.Operand, lnot2.Operand);
                } else if (expression1 as Conditional != null) {
                    Conditional cond = expression1 as Conditional,
                        cond2 = expression2 as Conditional;
                    bool condeq = Equals(cond.Condition, cond2.Condition),
                        ifFalse = Equals(cond.ResultIfFalse, cond2.ResultIfFalse),
                        ifTrue = Equals(cond.ResultIfTrue, cond2.ResultIfTrue);
                    return condeq && ifFalse && ifTrue;
                } else if (expression1 as Equality != null) {
                    Equality eq = expression1 as Equality,
                        eq2 = expression2 as Equality;
                    bool left = Equals(eq.LeftOperand, eq2.LeftOperand),
                        right = Equals(eq.RightOperand, eq2.RightOperand);

                    return left && right;
                } else if (expression1 as LessThanOrEqual != null) {
                    LessThanOrEqual lte = expression1 as LessThanOrEqual,
                        lte2 = expression2 as LessThanOrEqual;
                    bool left = Equals(lte.LeftOperand, lte2.LeftOperand),
                        right = Equals(lte.RightOperand, lte2.RightOperand);

                    return left && right;
                } else if (expression1 as GreaterThanOrEqual != null) {
                    GreaterThanOrEqual gte = expression1 as GreaterThanOrEqual,
                        gte2 = expression2 as GreaterThanOrEqual;
                    bool left = Equals(gte.LeftOperand, gte2.LeftOperand),
                        right = Equals(gte.RightOperand, gte2.RightOperand);

                    return left && right;
                } else if (expression1 as NotEquality != null) {
                    NotEquality neq = expression1 as NotEquality,
                        neq2 = expression2 as NotEquality;
                    bool left = Equals(neq.LeftOperand, neq2.LeftOperand),
                        right = Equals(neq.RightOperand, neq2.RightOperand);

                    return left && right;
                } else if (expression1 as CompileTimeConstant != null) {
                    CompileTimeConstant e1 = expression1 as CompileTimeConstant,
                        e2 = expression2 as CompileTimeConstant;
                    // A constant matches when its Type equals the other's and the boxed values are
                    // equal by object.Equals, so an int 5 matches an int 5, an int 5 and a long 5
                    // fail on Type, and two null values match.
                    if (e1.Type.Equals(e2.Type) && object.Equals(e1.Value, e2.Value))
                        return true;
                    return false;
                } else if (expression1 as BoundExpression != null) {
                    BoundExpression be1 = (BoundExpression)expression1,
                        be2 = (BoundExpression)expression2;
                    // Bound expressions match on Definition alone, compared with its Equals.
                    if (be1.Definition.Equals(be2.Definition))
                        return true;
                    return false;
                }
          
                // Node types without a branch above fall back to their own Equals, so whether two
                // such nodes match depends on that type's implementation; for a type that does not
                // override it, only the same instance matches.
                if (expression1.Equals(expression2))
                    return true;
            }

            // Reached when the runtime types differ or the fallback Equals returns false.
            return false;
        }
    }
}
