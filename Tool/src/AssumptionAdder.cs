/*
 * Instruments method bodies as a CCI code mutator. For every assignment, if statement and return
 * in a block, it inserts statements just before that statement, chiefly if/else tests whose
 * branches are empty or chain to further tests, each built from the boolean expression the
 * statement uses. Less-than and greater-than comparisons become else-if ladders around the
 * compared value, and equalities on Int32 operands become probes at the value and one either side.
 * Compound Conditional expressions are split into clauses, which get either one independence check
 * per clause or a full true/false enumeration, and are then probed clause by clause. Visit drives
 * the walk, ExtractCondition dispatches on node type, and the Traverse overloads, BuildConditions
 * and ReplaceClauses build the new mutable nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Cci;
using Microsoft.Cci.MutableCodeModel;

namespace Tool
{
    /// <summary>
    /// Rewrites mutable trees in place: Visit replaces each block's statement list, and the helpers
    /// build fresh nodes that are spliced ahead of the statement they were derived from.
    /// </summary>
    class AssumptionAdder : CodeMutator
    {

        /// <summary>
        /// Set to zero by the constructor and reported through count().
        /// </summary>
        public int counter;

        public int count()
        {
            return counter;
        }

        /// <summary>
        /// Selects the compound-condition strategy in ExtractCondition. True uses TraverseMCDC, one
        /// check per clause; false uses Traverse(List), which emits all 2^n true/false combinations
        /// of n clauses.
        /// </summary>
        private bool MCDC = true;

        public AssumptionAdder(IMetadataHost host, ISourceLocationProvider sourceLocationProvider)
            : base(host, sourceLocationProvider)
        {
            this.counter = 0;
        }






        /// <summary>
        /// Builds a new statement list in which each original statement is preceded by the probes
        /// derived from it, then stores that list back on the same block and returns the block
        /// rather than a new node.
        /// </summary>
        public override IBlockStatement Visit(BlockStatement blockStatement)
        {
            List<IStatement> stmntList = blockStatement.Statements;
            // Probes go in before the statement they come from, so they test values as they stand
            // just before that statement runs.
            List<IStatement> postList = new List<IStatement>();


            foreach (var statement in stmntList)
            {
                IExpressionStatement expressionStatement = statement as IExpressionStatement;
                if (expressionStatement != null)
                {
                    IAssignment asgn = expressionStatement.Expression as IAssignment;
                    if (asgn != null)
                    {

                        // Only the right-hand side of an assignment is inspected; the target plays
                        // no part in the probes.
                        Statement condition = ExtractCondition(asgn.Source);
                        if (condition != CodeDummy.Block)
                        {
                            // A block result is flattened so its statements land directly in this
                            // list. Any other result is inserted as a single statement, such as
                            // the bare AssumeStatement returned for an unhandled expression.
                            if (condition as BlockStatement != null)
                            {
                                postList.AddRange((condition as BlockStatement).Statements);
                            }
                            else
                            {
                                postList.Add(condition);
                            }
                        }
                    }
                }

                // For an if statement only its condition is probed here; its branches are reached
                // afterwards by the base visit of the rebuilt list.
                IConditionalStatement conditionalStatement = statement as IConditionalStatement;
                if (conditionalStatement != null)
                {
                    Statement constraints = getConstraints(conditionalStatement);
                    if (constraints != CodeDummy.Block)
                    {

                        if (constraints as BlockStatement != null)
                        {
                            postList.AddRange((constraints as BlockStatement).Statements);
                        }
                        else
                        {
                            postList.Add(constraints);
                        }
                    }
                }

                IReturnStatement returnStatement = statement as IReturnStatement;
                if (returnStatement != null)
                {
                    // For a bare return the expression is null, every type test in
                    // ExtractCondition fails, and the default AssumeStatement is inserted.
                    Statement condition = ExtractCondition(returnStatement.Expression);
                    if (condition != CodeDummy.Block)
                    {
                        if (condition as BlockStatement != null)
                        {
                            postList.AddRange((condition as BlockStatement).Statements);
                        }
                        else
                        {
                            postList.Add(condition);
                        }
                    }
                }

                // Add original statement

                postList.Add(statement);
            }

            blockStatement.Statements = postList;
            // The base mutator's list visit then walks the rebuilt list, inserted statements
            // included. That is how nested statements, including inner blocks handled by this
            // override, get processed in turn.
            blockStatement.Statements = Visit(blockStatement.Statements);
            return blockStatement;
        }


        // to extract conditions from if statements
        private Statement getConstraints(IConditionalStatement conditionalStatement)
        {
           // Only the condition is passed on, so an if statement gets the same probes as an
           // assignment of that condition would.
           return ExtractCondition(conditionalStatement.Condition);
        }

        /*
         * derives sub-conditional statements from the clauses of the condition;
         * returns an empty assume statement for expressions that are not handled
         */ 
        private Statement ExtractCondition(IExpression expression)
        {
            IStatement constraints; 

            // Node types are tested in a fixed order and the first match wins; each handled case
            // returns at once.
            if (expression as GreaterThan != null)
            {
                constraints = Traverse(expression as GreaterThan);
                return constraints as Statement;
            }

            if (expression as LessThan != null)
            {
                constraints = Traverse(expression as LessThan);
                return constraints as Statement;

            }

            
            // The negation is dropped: !(x > 5) yields the same probes as x > 5, because the
            // ladder already covers both outcomes of the comparison.
            if (expression as LogicalNot != null)
            {
                constraints = Traverse(expression as LogicalNot);
                return constraints as Statement;
            }

            if (expression as Conditional != null)
            {
                // Flattens the Conditional tree into its leaf clauses. For example, Conditional(a
                // > b, flag, false) gives [a > b, flag].
                List<IExpression> clauseList = ExtractClauses(expression as Conditional);


                // Copies the clauses up front because BuildConditions removes entries from the
                // list it is given, which would leave the per-clause loop below with nothing.
                List<IExpression> mcdcList = new List<IExpression>();
                mcdcList.AddRange(clauseList);


                if (MCDC)
                {
                    constraints = TraverseMCDC(expression as Conditional, clauseList);
                }
                else
                {
                    constraints = Traverse(clauseList);
                }

                List<IStatement> blockStatements = new List<IStatement>();

                // Only a block result contributes statements; the strategy chosen by MCDC always
                // returns one.
                BlockStatement blockList = constraints as BlockStatement;

                if (blockList != null)
                    blockStatements.AddRange(blockList.Statements);


                // Each clause is then probed on its own. With [a > b, flag], a > b adds its
                // four-step ladder, while flag returns a bare AssumeStatement that is not a block
                // and is dropped.
                foreach (var clause in mcdcList)
                {
                    BlockStatement constraintBlock = ExtractCondition(clause) as BlockStatement;

                    if (constraintBlock != null)
                        blockStatements.AddRange(constraintBlock.Statements);

                }


                // The result is always a new block holding the strategy's statements followed by
                // the per-clause probes, even when both parts are empty.
                BlockStatement bs = new BlockStatement();
                bs.Statements.AddRange(blockStatements);
                constraints = bs;
                return constraints as Statement;
            }

            if (expression as Equality != null)
            {
                // Equality gets the Int32 neighbour probes, or whatever its left operand yields;
                // see Traverse(Equality).
                constraints = Traverse(expression as Equality);
                return constraints as Statement;
            }

            if (expression as LessThanOrEqual != null)
            {
                // x <= y is the negation of x > y, so building a GreaterThan on the same operands
                // gives the same boundary ladder.
                GreaterThan greaterThan = new GreaterThan();
                greaterThan.LeftOperand = (expression as LessThanOrEqual).LeftOperand;
                greaterThan.RightOperand = (expression as LessThanOrEqual).RightOperand;

                constraints = Traverse(greaterThan);
                return constraints as Statement;

            }

            if (expression as GreaterThanOrEqual != null)
            {
                // Likewise x >= y is the negation of x < y, so it reuses the LessThan ladder.
                LessThan lessThan = new LessThan();
                lessThan.LeftOperand = (expression as GreaterThanOrEqual).LeftOperand;
                lessThan.RightOperand = (expression as GreaterThanOrEqual).RightOperand;

                constraints = Traverse(lessThan);
                return constraints as Statement;

            }

            // Fallback for every other node type, null included: an AssumeStatement with nothing
            // set on it.
            return new AssumeStatement();

        }


        /// <summary>
        /// For each clause c, emits if (C[c:=false] != C[c:=true]) { if (c) {} else {} }. The inner
        /// test is reached only when flipping c alone changes the whole condition C. With a
        /// &amp;&amp; b as Conditional(a, b, false), clause a gives Conditional(false, b, false)
        /// versus Conditional(true, b, false); these differ only when b is true.
        /// </summary>
        private IStatement TraverseMCDC(Conditional condition, List<IExpression> clauseList)
        {
            // Works on a new Conditional built from the original, so the input expression is never
            // the one edited by ReplaceClauses.
            Conditional constr = new Conditional(condition);
            List<IStatement> stmntList = new List<IStatement>();

            CompileTimeConstant compileTimeConstTrue = new CompileTimeConstant();
            compileTimeConstTrue.Value = true;
            compileTimeConstTrue.Type = host.PlatformType.SystemBoolean;

            CompileTimeConstant compileTimeConstFalse = new CompileTimeConstant();
            compileTimeConstFalse.Value = false;
            compileTimeConstFalse.Type = host.PlatformType.SystemBoolean;

            for(int i=0; i<clauseList.Count; i++)
            {
                Expression clause = clauseList[i] as Expression;
                // Two separate copies per clause are needed because ReplaceClauses edits its
                // argument in place; one receives true and the other false for the same clause.
                Conditional constr1 = Utility.copy(constr) as Conditional;
                Conditional constr2 = Utility.copy(constr) as Conditional;
                
                constr1 = ReplaceClauses(constr1, clause, compileTimeConstTrue);
                constr2 = ReplaceClauses(constr2, clause, compileTimeConstFalse);

                NotEquality notEqual = new NotEquality();

                // The operands are the two substituted variants; the inequality holds exactly when
                // the clause's value decides the outcome.
                notEqual.RightOperand = constr1;
                notEqual.LeftOperand = constr2;

                ConditionalStatement conditionalStatement = new ConditionalStatement();
                conditionalStatement.Condition = notEqual;
                
                // Tests the clause itself, with empty branches, inside the true branch of the
                // inequality test.
                ConditionalStatement conditionalStatement2 = new ConditionalStatement();
                conditionalStatement2.Condition = clause;
                conditionalStatement2.TrueBranch = new EmptyStatement();
                conditionalStatement2.FalseBranch = new EmptyStatement();

                conditionalStatement.TrueBranch = conditionalStatement2;
                conditionalStatement.FalseBranch = new EmptyStatement();

                stmntList.Add(conditionalStatement);

            }

            BlockStatement block = new BlockStatement();
            block.Statements = stmntList;

            return block;
        }


        /// <summary>
        /// Walks the three slots of the Conditional (Condition, ResultIfTrue, ResultIfFalse). Each
        /// slot equal to exp under Utility.Equals becomes truthValue, nested Conditionals are
        /// handled recursively, and the same object is returned after being changed in place.
        /// </summary>
        private Conditional ReplaceClauses(Conditional conditional, Expression exp, Expression truthValue)
        {
            IExpression condition = conditional.Condition;

            // A single LogicalNot is looked through. A matching operand becomes !truthValue, and a
            // Conditional operand is rewritten recursively and re-wrapped in a new LogicalNot. Any
            // other negated operand is left untouched.
            if (condition as LogicalNot != null)
            {

                condition = (condition as LogicalNot).Operand;

                if (Utility.Equals(condition,exp))
                {
                    LogicalNot logicalNot = new LogicalNot();
                    logicalNot.Operand = truthValue;
                    conditional.Condition = logicalNot;
                }
                else if (condition as Conditional != null)
                {
                    LogicalNot logicalNot = new LogicalNot();
                    logicalNot.Operand = ReplaceClauses(condition as Conditional, exp, truthValue);
                    conditional.Condition = logicalNot;
                }
                
            }
            else
            {
                // A non-negated slot is either recursed into, when it is a Conditional, or
                // replaced outright when it matches exp.
                if (condition as Conditional != null)
                {
                    conditional.Condition=ReplaceClauses(condition as Conditional, exp, truthValue);
                }
                else
                {
                    if(Utility.Equals(condition, exp))
                    {
                        conditional.Condition = truthValue;
                    }
                }
            }

            // The same three-way handling is repeated for the true arm.
            condition = conditional.ResultIfTrue;

            if (condition as LogicalNot != null)
            {

                condition = (condition as LogicalNot).Operand;

                if (Utility.Equals(condition, exp))
                {
                    LogicalNot logicalNot = new LogicalNot();
                    logicalNot.Operand = truthValue;
                    conditional.ResultIfTrue = logicalNot;
                }
                else if (condition as Conditional != null)
                {
                    LogicalNot logicalNot = new LogicalNot();
                    logicalNot.Operand = ReplaceClauses(condition as Conditional, exp, truthValue);
                    conditional.ResultIfTrue = logicalNot;
                }

            }
            else
            {
                if (condition as Conditional != null)
                {
                    conditional.ResultIfTrue = ReplaceClauses(condition as Conditional, exp, truthValue);
                }
                else
                {
                    if (Utility.Equals(condition, exp))
                    {
                        conditional.ResultIfTrue = truthValue;
                    }
                }
            }

            // And again for the false arm, so a clause is replaced wherever it appears in the
            // tree.
            condition = conditional.ResultIfFalse;

            if (condition as LogicalNot != null)
            {

                condition = (condition as LogicalNot).Operand;

                if (Utility.Equals(condition, exp))
                {
                    LogicalNot logicalNot = new LogicalNot();
                    logicalNot.Operand = truthValue;
                    conditional.ResultIfFalse = logicalNot;
                }
                else if (condition as Conditional != null)
                {
                    LogicalNot logicalNot = new LogicalNot();
                    logicalNot.Operand = ReplaceClauses(condition as Conditional, exp, truthValue);
                    conditional.ResultIfFalse = logicalNot;
                }

            }
            else
            {
                if (condition as Conditional != null)
                {
                    conditional.ResultIfFalse = ReplaceClauses(condition as Conditional, exp, truthValue);
                }
                else
                {
                    if (Utility.Equals(condition, exp))
                    {
                        conditional.ResultIfFalse = truthValue;
                    }
                }
            }
            return conditional;

        }

        /*
         * assigns a temporary boolean variable for every true/false combination of the clauses
         * and adds a sub-conditional statement on the variable after each combination
         */ 
        private IStatement Traverse(List<IExpression> clauseList)
        {
            // Declares a boolean local initialised to true. BuildConditions then emits one
            // straight-line sequence per true/false combination of the clauses, each sequence
            // ending in an if on that local.
            BlockStatement blockStatement = new BlockStatement();

            List<IStatement> stmntList = new List<IStatement>();

            LocalDeclarationStatement localDeclarationStatement = new LocalDeclarationStatement();

            LocalDefinition def = new LocalDefinition();
            // The local is named with this fixed string, so every expansion in a method declares a
            // local of the same name.
            def.Name = host.NameTable.GetNameFor("aaaaaaaaaaaa");
            def.Type = host.PlatformType.SystemBoolean;
            localDeclarationStatement.LocalVariable = def;

            CompileTimeConstant compileTimeConst = new CompileTimeConstant();
            compileTimeConst.Value = true;
            compileTimeConst.Type = host.PlatformType.SystemBoolean;
            localDeclarationStatement.InitialValue = compileTimeConst;

            // Acts as the shared prefix buffer; it starts with the declaration, so every emitted
            // sequence begins by redeclaring the local as true.
            List<IStatement> stmntList1 = new List<IStatement>();
            stmntList1.Add(localDeclarationStatement);

            // The read (tempvar) and the write target (holder) are bound to the same definition,
            // so each assignment updates the value the next one reads.
            BoundExpression tempvar = new BoundExpression();
            tempvar.Type = host.PlatformType.SystemBoolean;
            tempvar.Definition = def;

            TargetExpression holder = new TargetExpression();
            holder.Type = host.PlatformType.SystemBoolean;
            holder.Definition = def;

            BuildConditions(clauseList, stmntList, stmntList1, tempvar, holder);

            blockStatement.Statements = stmntList;
            return blockStatement;
        }

        /// <summary>
        /// Recursive depth-first enumeration. At each level the first clause is fixed to true, then
        /// to false. At a leaf the buffer, meaning the declaration plus one assignment per clause,
        /// is copied out, followed by if (tmp) {} else {}. For clauses [a, b] this gives four
        /// sequences, (a,b) = TT, TF, FT, FF, each of four statements, sixteen in all.
        /// </summary>
        private void BuildConditions(List<IExpression> clauseList, List<IStatement> stmntList, List<IStatement> tempBuffer, BoundExpression tempvar, TargetExpression holder)
        {
            // Precondition: clauseList must be non-empty, or indexing element 0 throws
            // ArgumentOutOfRangeException.
            IExpression clause = clauseList[0];

            // Removes from the caller's list. That is why ExtractCondition keeps its own copy, and
            // why this method restores newList from clauseList before the second branch.
            clauseList.Remove(clause);

            List<IExpression> newList = new List<IExpression>();
            newList.AddRange(clauseList);

            CompileTimeConstant compileTimeConst = new CompileTimeConstant();
            compileTimeConst.Value = false;
            compileTimeConst.Type = host.PlatformType.SystemBoolean;

            CompileTimeConstant compileTimeConstTrue = new CompileTimeConstant();
            compileTimeConstTrue.Value = true;
            compileTimeConstTrue.Type = host.PlatformType.SystemBoolean;

            Equality equality = new Equality();
            equality.LeftOperand = clause;
            equality.RightOperand = compileTimeConstTrue;

            // Builds tmp = tmp ? (clause == true) : false, so tmp stays true only while every
            // clause fixed so far has the chosen value.
            Conditional condition = new Conditional();
            condition.Condition = tempvar;
            condition.ResultIfFalse = compileTimeConst;
            condition.ResultIfTrue = equality;

            ExpressionStatement expStmnt = new ExpressionStatement();

            Assignment assignment = new Assignment();
            assignment.Target = holder;
            assignment.Source = condition;
            expStmnt.Expression = assignment;

            tempBuffer.Add(expStmnt);

            // An empty remainder means every clause now has an assignment in the buffer, so one
            // complete sequence is emitted.
            if (newList.Count != 0)
            {
                BuildConditions(newList, stmntList, tempBuffer, tempvar, holder);
            }
            else
            {
                stmntList.AddRange(tempBuffer);
                stmntList.Add(GetConstraint(tempvar));
            }

            // Undoes this level's assignment so the buffer matches its state on entry before the
            // false branch is added.
            tempBuffer.Remove(expStmnt);

            // The recursive call removed entries from newList, so it is emptied and refilled with
            // the clauses after this one.
            newList.RemoveRange(0, newList.Count);

            newList.AddRange(clauseList);

            // Same shape as above with clause == false, covering the other half of the
            // combinations.
            Equality equality2 = new Equality();
            equality2.LeftOperand = clause;
            equality2.RightOperand = compileTimeConst;

            Conditional condition2 = new Conditional();
            condition2.Condition = tempvar;
            condition2.ResultIfFalse = compileTimeConst;
            condition2.ResultIfTrue = equality2;

            ExpressionStatement expStmnt2 = new ExpressionStatement();

            Assignment assignment2 = new Assignment();
            assignment2.Target = holder;
            assignment2.Source = condition2;
            expStmnt2.Expression = assignment2;

            tempBuffer.Add(expStmnt2);

            if (newList.Count != 0)
            {
                BuildConditions(newList, stmntList, tempBuffer, tempvar, holder);
            }
            else
            {
                stmntList.AddRange(tempBuffer);
                stmntList.Add(GetConstraint(tempvar));
            }

            // Leaves the buffer as the caller passed it, so that sibling branches higher up build
            // on the correct prefix.
            tempBuffer.Remove(expStmnt2);

        }

        /*
         * for integer operands adds a chain of sub-conditional statements checking the left operand
         * against the right operand value+1, right operand value-1 and right operand value
         */
        private IStatement Traverse(Equality equality)
        {
            // Returns the left operand's probes when they form a block, for example (x > 3) ==
            // flag yields the x > 3 ladder. Otherwise, for an Int32 right operand, it builds if (L
            // == R+1) else if (L == R-1) else if (L == R) else {}; for x == 5 the probes are x ==
            // 6, x == 4, x == 5.
            BlockStatement blockStatement = new BlockStatement();
            List<IStatement> stmntList = new List<IStatement>();

            if (equality.LeftOperand != null)
            {
                // A left operand with no handled shape yields a bare AssumeStatement, which is not
                // a block, so control falls through to the integer probes.
                IStatement constraint = ExtractCondition(equality.LeftOperand);

                if (constraint as BlockStatement != null)
                {
                    return constraint;
                }
 
            }

            bool integerType = false;

            // The type is matched by its printed name, so only operands whose type prints exactly
            // as System.Int32 get probes.
            if (equality.RightOperand.Type.ToString() == "System.Int32")
                integerType=true;

            if (integerType)
            {
                // The same constant 1 feeds both the +1 and the -1 neighbours.
                CompileTimeConstant compileTimeConst = new CompileTimeConstant();
                compileTimeConst.Value = 1;

                Addition addition = new Addition();
                addition.LeftOperand = equality.RightOperand;
                addition.RightOperand = compileTimeConst;

                Subtraction subtraction = new Subtraction();
                subtraction.LeftOperand = equality.RightOperand;
                subtraction.RightOperand = compileTimeConst;

                Equality equality1 = new Equality();
                equality1.LeftOperand = equality.LeftOperand;
                equality1.RightOperand = addition;

                ConditionalStatement conditionalStatement = GetConstraint(equality1) as ConditionalStatement;

                Equality equality2 = new Equality();
                equality2.LeftOperand = equality.LeftOperand;
                equality2.RightOperand = subtraction;


                ConditionalStatement conditionalStatement1 = GetConstraint(equality2) as ConditionalStatement;

                // Each later probe hangs on the previous probe's false branch, so at most one of
                // the three tests succeeds in any run.
                conditionalStatement.FalseBranch = conditionalStatement1;

                Equality equality3 = new Equality();
                equality3.LeftOperand = equality.LeftOperand;
                equality3.RightOperand = equality.RightOperand;

                ConditionalStatement conditionalStatement2 = GetConstraint(equality3) as ConditionalStatement;

                conditionalStatement1.FalseBranch = conditionalStatement2;

                stmntList.Add(conditionalStatement);
                blockStatement.Statements = stmntList;

            }
            // For a non-Int32 right operand the block is returned with no statements; Visit then
            // adds nothing for it, and ExtractCondition's clause loop adds nothing either.
            return blockStatement;
        }
        private IStatement Traverse(LogicalNot logicalNot)
        {           
            // An operand that is not a mutable Expression becomes null here and falls through to
            // the default AssumeStatement.
            return ExtractCondition(logicalNot.Operand as Expression);

        }

        /*
         * Extracts clauses from conditions and returns them as a list
         */ 
        private List<IExpression> ExtractClauses(Conditional conditional)
        {
            // Clauses are listed in order: those of the condition first, then the true arm, then
            // the false arm. Repeated clauses are listed again.
            List<IExpression> clauseList = new List<IExpression>();
            
            IExpression condition = conditional.Condition;

            // At most one negation is stripped from each position, so !x contributes x as its
            // clause.
            if (condition as LogicalNot != null)
            {
                condition = (condition as LogicalNot).Operand;
             }

            if (condition as Conditional != null)
            {
                clauseList.AddRange(ExtractClauses(condition as Conditional));
                
            }
            else
            {
                clauseList.Add(condition);
            }

            IExpression exp1 = conditional.ResultIfTrue;

            if (exp1 as LogicalNot != null)
            {
                exp1 = (exp1 as LogicalNot).Operand;

            }

            IExpression exp2 = conditional.ResultIfFalse;

            if (exp2 as LogicalNot != null)
            {
                exp2 = (exp2 as LogicalNot).Operand;

            }

            // Constant arms, as in Conditional(a, b, false), are not clauses and are skipped. The
            // condition position is always recursed into or listed, with no such check.
            if (exp1 as CompileTimeConstant == null)
            {
                if (exp1 as Conditional != null)
                {
                    clauseList.AddRange(ExtractClauses(exp1 as Conditional));

                }
                else
                {
                    clauseList.Add(exp1);
                }
            }

            if (exp2 as CompileTimeConstant == null)
            {
                if (exp2 as Conditional != null)
                {
                    clauseList.AddRange(ExtractClauses(exp2 as Conditional));

                }
                else
                {
                    clauseList.Add(exp2);
                }
            }

            return clauseList;

        }
        /*
         * adds a chain of sub-conditional statements checking the left operand for equality with the
         * right operand value+1, equality with the right operand value, greater than the right operand value+1
         * and less than the right operand value
         */ 
        private IStatement Traverse(GreaterThan greaterThan)
        {
            // Builds if (L == R+1) else if (L == R) else if (L > R+1) else if (L < R) else {}. For
            // x > 5 this probes x == 6, just true, then x == 5, just false, then x > 6 and x < 5.
            BlockStatement blockStatement = new BlockStatement();
            List<IStatement> stmntList = new List<IStatement>();

            CompileTimeConstant compileTimeConstOne = new CompileTimeConstant();
            compileTimeConstOne.Value = 1;

            Addition addition = new Addition();
            addition.LeftOperand = greaterThan.RightOperand;
            addition.RightOperand = compileTimeConstOne;

            Equality equality = new Equality();
            equality.LeftOperand = greaterThan.LeftOperand;
            equality.RightOperand = addition;

            ConditionalStatement conditionalStatement = GetConstraint(equality) as ConditionalStatement;

            Equality equality2 = new Equality();
            equality2.LeftOperand = greaterThan.LeftOperand;
            equality2.RightOperand = greaterThan.RightOperand;

            ConditionalStatement conditionalStatement1 = GetConstraint(equality2) as ConditionalStatement;

            conditionalStatement.FalseBranch = conditionalStatement1;

            GreaterThan greaterthan = new GreaterThan();
            greaterthan.LeftOperand = greaterThan.LeftOperand;
            // The comparison reuses the same R+1 node created for the first probe.
            greaterthan.RightOperand = addition;

            ConditionalStatement conditionalStatement2 = GetConstraint(greaterthan) as ConditionalStatement;

            conditionalStatement1.FalseBranch = conditionalStatement2;

            LessThan lessThan = new LessThan();
            lessThan.LeftOperand = greaterThan.LeftOperand;
            lessThan.RightOperand = greaterThan.RightOperand;

            ConditionalStatement conditionalStatement3 = GetConstraint(lessThan) as ConditionalStatement;

            conditionalStatement2.FalseBranch = conditionalStatement3;


            stmntList.Add(conditionalStatement);
            blockStatement.Statements = stmntList;

            return blockStatement;

        }

        /// <summary>
        /// Wraps an expression in an if with two empty statements as branches. The ladders replace
        /// the false branch to chain the next test, forming an else-if sequence.
        /// </summary>
        private IStatement GetConstraint(IExpression expression)
        {

            ConditionalStatement conditionalStatement = new ConditionalStatement();
            conditionalStatement.Condition = expression;
            conditionalStatement.TrueBranch = new EmptyStatement();
            conditionalStatement.FalseBranch = new EmptyStatement();

            return conditionalStatement;

        }

        /*
         * adds a chain of sub-conditional statements checking the left operand for equality with the
         * right operand value-1, less than the right operand value-1, equality with the right operand value
         * and greater than the right operand value
         */
        private IStatement Traverse(LessThan lessThan)
        {
            // Builds if (L == R-1) else if (L < R-1) else if (L == R) else if (L > R) else {}. For
            // x < 5 this probes x == 4, just true, then x < 4, then x == 5, just false, then x >
            // 5.
            BlockStatement blockStatement = new BlockStatement();
            List<IStatement> stmntList = new List<IStatement>();

            CompileTimeConstant compileTimeConstOne = new CompileTimeConstant();
            compileTimeConstOne.Value = 1;

            Subtraction subtraction = new Subtraction();
            subtraction.LeftOperand = lessThan.RightOperand;
            subtraction.RightOperand = compileTimeConstOne;

            Equality equality = new Equality();
            equality.LeftOperand = lessThan.LeftOperand;
            equality.RightOperand = subtraction;

            ConditionalStatement conditionalStatement = GetConstraint(equality) as ConditionalStatement;

            LessThan lessthan = new LessThan();
            lessthan.LeftOperand = lessThan.LeftOperand;
            // The comparison reuses the R-1 node created for the first probe.
            lessthan.RightOperand = subtraction;

            ConditionalStatement conditionalStatement1 = GetConstraint(lessthan) as ConditionalStatement;

            conditionalStatement.FalseBranch = conditionalStatement1;

            Equality equality1 = new Equality();
            equality1.LeftOperand = lessThan.LeftOperand;
            equality1.RightOperand = lessThan.RightOperand;

            ConditionalStatement conditionalStatement2 = GetConstraint(equality1) as ConditionalStatement;

            conditionalStatement1.FalseBranch = conditionalStatement2;

            GreaterThan greaterthan = new GreaterThan();
            greaterthan.LeftOperand = lessThan.LeftOperand;
            greaterthan.RightOperand = lessThan.RightOperand;

            ConditionalStatement conditionalStatement3 = GetConstraint(greaterthan) as ConditionalStatement;

            conditionalStatement2.FalseBranch = conditionalStatement3;


            stmntList.Add(conditionalStatement);
            blockStatement.Statements = stmntList;

            return blockStatement;

        }

    }
}
