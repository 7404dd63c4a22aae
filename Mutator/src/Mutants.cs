/*
 * Rewrites a CCI code model into an instrumented copy for mutation analysis. For each
 * original/mutated pair that the mutant generators find in a statement or condition, it inserts
 * code that writes the mutant's number to one writer when reached, and to a second writer when the
 * mutated value or condition differs from the original. The namespace-list, method-list and
 * field-list visits each inject one piece once per instance: a new static class, a static
 * constructor and two static writer fields. The method-body visit fills the constructor of the
 * type holding those fields with the writer creation and then instruments every statement, using
 * the doMutate flag so generated blocks are not mutated again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Cci;
using Microsoft.Cci.MutableCodeModel;

namespace Mutator
{
    /// <summary>
    /// The generator fields must be assigned before traversal starts, because the statement visits
    /// call them without any null check; the static counter mutantNumber numbers mutants across
    /// every instance in the process.
    /// </summary>
    internal class Mutants : CodeMutator
    {

        /// <summary>
        /// Its list is filled with original/mutated expression pairs for the statement it visits;
        /// generateExpressionMutants clears and refills that list for each statement.
        /// </summary>
        public ExpressionMutantGenerator expressionMutantGenerator;
        public ExpressionMutantRetriever expressionMutantRetriever;
        /// <summary>
        /// Holds the original/mutated condition pairs for one if, while or for condition at a time;
        /// generateConditionalMutants clears it first.
        /// </summary>
        public ConditionMutantGenerator conditionMutantGenerator;
        public OriginalVisitor originalVisitor;
        /// <summary>
        /// Type that received the two writer fields; being static, a later Mutants instance that
        /// adds its own fields replaces it for all instances.
        /// </summary>
        public static ITypeDefinition addedType;

        /// <summary>
        /// Count of addedType's fields right after the two writers were appended, so fieldCount-2
        /// indexes the executed-mutants writer and fieldCount-1 the weak-killed writer; with 3
        /// existing fields it is 5, giving indices 3 and 4.
        /// </summary>
        public int fieldCount = 0;

        /// <summary>
        /// True while statements should receive mutant checks; each statement visit sets it false
        /// while visiting the block it just built, so the copied statement is not given checks a
        /// second time.
        /// </summary>
        private bool doMutate = true;

        /// <summary>
        /// These three flags make each injection happen once per instance, at the first matching
        /// list visit.
        /// </summary>
        private bool isTypeAdded = false;
        private bool isFieldsAdded = false;
        private bool isConstructorAdded = false;

        public Mutants(IMetadataHost host) : base(host)
        {}

        public Mutants(IMetadataHost host, ISourceLocationProvider sourceLocationProvider) : base(host, sourceLocationProvider)
        { }

        /// <summary>
        /// Adds the public static class once, at index 0, then visits every member; n is read after
        /// the insertion, so the new type is visited as well.
        /// </summary>
        public override List<INamespaceMember> Visit(List<INamespaceMember> namespaceMembers)
        {
            if (stopTraversal) return namespaceMembers;
            if (!isTypeAdded)
            {
                var pmType = new NamespaceTypeDefinition();
                pmType.ContainingUnitNamespace = GetCurrentNamespace();
                pmType.InternFactory = host.InternFactory;
                pmType.IsClass = true;
                pmType.IsPublic = true;
                pmType.IsStatic = true;
                pmType.Name = host.NameTable.GetNameFor("ClassAddedByPexMutator");
                var type = pmType;
                type.BaseClasses.Add(host.PlatformType.SystemObject);
                namespaceMembers.Insert(0, type);
                isTypeAdded = true;
            }
            // Each member is replaced by the result of its visit, since the mutator may return a
            // different node.
            for (int i = 0, n = namespaceMembers.Count; i < n; i++) namespaceMembers[i] = this.Visit(namespaceMembers[i]);
            return namespaceMembers;
        }

        /// <summary>
        /// Appends an empty public static constructor to the type current at the first method-list
        /// visit, then visits every method; n is read after the Add, so the new constructor's body
        /// is visited too, which is where Visit(IMethodBody) can fill it.
        /// </summary>
        public override List<IMethodDefinition> Visit(List<IMethodDefinition> methodDefinitions)
        {
            if (stopTraversal) return methodDefinitions;
            TypeDefinition currType = GetCurrentType() as TypeDefinition;
            if (!isConstructorAdded)
            {
                var staticCtor = new MethodDefinition();
                staticCtor.Name = host.NameTable.Cctor;
                staticCtor.Visibility = TypeMemberVisibility.Public;
                staticCtor.IsRuntimeSpecial = true;
                staticCtor.IsCil = true;
                staticCtor.IsStatic = true;
                staticCtor.Type = host.PlatformType.SystemVoid;
                staticCtor.IsSpecialName = true;
                staticCtor.ContainingTypeDefinition = GetCurrentType();
                // The body starts as an empty block; its statements come only from
                // Visit(IMethodBody), and only when the current type equals addedType at that
                // point.
                SourceMethodBody body = new SourceMethodBody(host, null, null);
                body.MethodDefinition = staticCtor;
                body.LocalsAreZeroed = true;
                staticCtor.Body = body;

                body.Block = new BlockStatement();
                methodDefinitions.Add(staticCtor);
                isConstructorAdded = true;
            }
            for (int i = 0, n = methodDefinitions.Count; i < n; i++) methodDefinitions[i] = this.Visit(methodDefinitions[i]);
            return methodDefinitions;
        }

        /// <summary>
        /// Appends the two static writer fields once, to the type current at the first field-list
        /// visit, and records that type and its field count for the index arithmetic used by every
        /// generated call.
        /// </summary>
        public override List<IFieldDefinition> Visit(List<IFieldDefinition> fieldDefinitions)
        {
            TypeDefinition currType = GetCurrentType() as TypeDefinition;
            if(!isFieldsAdded)
            {

                FieldDefinition fstaticfieldMutated = new FieldDefinition();
                fstaticfieldMutated.Name = host.NameTable.GetNameFor("pexExecutedMutants");
                // The host passed to the constructor must be a HostEnvironment, or the cast yields
                // null and reading MyPlatformType throws.
                fstaticfieldMutated.Type = (host as HostEnvironment).MyPlatformType.SystemIOWriter;
                fstaticfieldMutated.Visibility = TypeMemberVisibility.Public;
                fstaticfieldMutated.IsStatic = true;

                FieldDefinition fstaticfieldOriginal = new FieldDefinition();
                fstaticfieldOriginal.Name = host.NameTable.GetNameFor("pexWeakKilledMutants");
                fstaticfieldOriginal.Type = (host as HostEnvironment).MyPlatformType.SystemIOWriter;
                fstaticfieldOriginal.Visibility = TypeMemberVisibility.Public;
                fstaticfieldOriginal.IsStatic = true;


                // Order matters: the executed-mutants writer must precede the weak-killed writer,
                // because later code finds them at fieldCount-2 and fieldCount-1.
                fieldDefinitions.Add(fstaticfieldMutated);
                fieldDefinitions.Add(fstaticfieldOriginal);

                addedType = GetCurrentType();
                // The indices derived from this count assume the two new fields are the last two
                // entries of that type's Fields.
                fieldCount = GetCurrentType().Fields.Count();

                isFieldsAdded = true;
            }

            for (int i = 0, n = fieldDefinitions.Count; i < n; i++) fieldDefinitions[i] = this.Visit(fieldDefinitions[i]);
            return fieldDefinitions;

        }

        /// <summary>
        /// Rebuilds each source-level body into a new block: for addedType's static constructor
        /// only, two assignments creating the writers come first, then the original statements, and
        /// the whole block is visited so each statement gets its checks. Bodies that are not source
        /// bodies go to the base visitor.
        /// </summary>
        public override IMethodBody Visit(IMethodBody methodBody)
        {

            ISourceMethodBody sourceMethodBody = methodBody as ISourceMethodBody;
            if (sourceMethodBody != null)
            {
                SourceMethodBody generateMethodmethodBody = new SourceMethodBody(host, sourceLocationProvider);
                BlockStatement newBlockStatement = new BlockStatement();

                TypeDefinition currType = GetCurrentType() as TypeDefinition;
                // Matched by name and by equality with addedType, so only the constructor of the
                // type holding the writer fields opens the files; addedType must already be set
                // when this body is visited, or no writer is created.
                if (GetCurrentMethod().Name.Value.Equals(".cctor") && currType.Equals(addedType))
                {
                    Console.WriteLine();
                    Console.WriteLine("========================Mutation Point Record==========================");
                    
                    //Instantiate Creation for Mutated and Original StreamWriter for compareing
                    var mutantFileCreation = new CreateObjectInstance();
                    mutantFileCreation.MethodToCall = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.Ctor, 0, host.PlatformType.SystemString, host.PlatformType.SystemBoolean);
                    // Each writer is built from a fixed path constant plus the boolean true,
                    // matching the string and bool parameters of the constructor reference above.
                    mutantFileCreation.Arguments.Add(new CompileTimeConstant { Value = "c:\\MutantExecuted", Type = host.PlatformType.SystemString });
                    mutantFileCreation.Arguments.Add(new CompileTimeConstant { Value = true, Type = host.PlatformType.SystemBoolean });
                    var writeMutated = new Assignment
                    {
                        Target= new TargetExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 2) },
                        Source = mutantFileCreation
                    };
                    // The writers are assigned before any original statement of the constructor,
                    // so those statements run with both fields already set.
                    newBlockStatement.Statements.Add(new ExpressionStatement { Expression = writeMutated });


                    var origFileCreation = new CreateObjectInstance();
                    origFileCreation.MethodToCall = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.Ctor, 0, host.PlatformType.SystemString, host.PlatformType.SystemBoolean);
                    origFileCreation.Arguments.Add(new CompileTimeConstant { Value = "c:\\MutantWeakKilled", Type = host.PlatformType.SystemString });
                    origFileCreation.Arguments.Add(new CompileTimeConstant { Value = true, Type = host.PlatformType.SystemBoolean });
                    var writeOrig = new Assignment
                    {
                        Target = new TargetExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 1) },
                        Source = origFileCreation
                    };
                    newBlockStatement.Statements.Add(new ExpressionStatement { Expression = writeOrig });

                }

                // Original statements are copied after the writer setup; the visit on the next
                // line replaces each of them with its instrumented form.
                newBlockStatement.Statements.AddRange(sourceMethodBody.Block.Statements);
                
                generateMethodmethodBody.Block = this.Visit(newBlockStatement);
                generateMethodmethodBody.MethodDefinition = GetCurrentMethod();
                // Carries over the zero-initialisation setting of the source body so local
                // variable behaviour is unchanged.
                generateMethodmethodBody.LocalsAreZeroed = methodBody.LocalsAreZeroed;
                return generateMethodmethodBody;
            }
            else
                return base.Visit(methodBody);
        }

        /// <summary>
        /// Emits the mutant checks for the return's expression ahead of the return, then visits the
        /// combined block with doMutate off so only nested parts are visited and no checks are
        /// generated twice; the flag is restored for the statements that follow.
        /// </summary>
        public override IStatement Visit(ReturnStatement returnStatement)
        {
            if (doMutate)
            {
                BlockStatement block = generateExpressionMutants(returnStatement);
                // The original goes last so the checks run first; after a return nothing more in
                // the block would execute.
                block.Statements.Add(returnStatement);
                doMutate = false;
                IBlockStatement b = Visit(block);
                doMutate = true;
                return b;
            }

            else
            {
                // A return without a value has a null expression, which is skipped.
                if (returnStatement.Expression != null)
                    returnStatement.Expression = this.Visit(returnStatement.Expression);
                return returnStatement;
            }
        }
        /// <summary>
        /// Same scheme as returns: the checks come first, the original statement last, and the
        /// nested visit runs with doMutate off.
        /// </summary>
        public override IStatement Visit(ExpressionStatement expressionStatement)
        {
            if (doMutate)
            {
                BlockStatement block = generateExpressionMutants(expressionStatement);
                block.Statements.Add(expressionStatement);
                doMutate = false;
                IBlockStatement b = Visit(block);
                doMutate = true;
                return b;
            }

            else
            {
                // In the non-mutating path the expression is passed to the base visitor only, so
                // no new checks are built.
                expressionStatement.Expression = base.Visit(expressionStatement.Expression);
                return expressionStatement;
            }
        }

        /// <summary>
        /// Condition checks sit in the block before the loop, so they run once each time the loop
        /// statement is reached, not once per iteration.
        /// </summary>
        public override IStatement Visit(WhileDoStatement whileDoStatement)
        {
            if (doMutate)
            {
                BlockStatement block = generateConditionalMutants(whileDoStatement);
                // The body is visited with mutation on before the loop joins the block, so
                // statements inside it get their own checks; the later visit with doMutate off
                // visits that body again without adding any.
                whileDoStatement.Body = this.Visit(whileDoStatement.Body);
                block.Statements.Add(whileDoStatement);
                doMutate = false;
                IBlockStatement b = Visit(block);
                doMutate = true;
                return b;
            }

            else
            {
                whileDoStatement.Condition = this.Visit(whileDoStatement.Condition);
                whileDoStatement.Body = this.Visit(whileDoStatement.Body);
                return whileDoStatement;
            }
        }

        /// <summary>
        /// Init and increment statements are only visited through the non-mutating path, so unlike
        /// body statements they get no expression checks of their own.
        /// </summary>
        public override IStatement Visit(ForStatement forStatement)
        {
            if (doMutate)
            {
                BlockStatement block = generateConditionalMutants(forStatement);
                // As for while loops, the body is visited with mutation enabled first.
                forStatement.Body = this.Visit(forStatement.Body);
                block.Statements.Add(forStatement);
                doMutate = false;
                IBlockStatement b = Visit(block);
                doMutate = true;
                return b;
            }

            else
            {
                forStatement.InitStatements = this.Visit(forStatement.InitStatements);
                forStatement.Condition = this.Visit(forStatement.Condition);
                forStatement.IncrementStatements = this.Visit(forStatement.IncrementStatements);
                forStatement.Body = this.Visit(forStatement.Body);
                return forStatement;
            }
        }

        /// <summary>
        /// Both branches are visited with mutation on before the statement joins the block, so
        /// statements in either branch get checks, while the condition's checks run just before the
        /// if.
        /// </summary>
        public override IStatement Visit(ConditionalStatement conditionalStatement)
        {
            if (doMutate)
            {
                BlockStatement block = generateConditionalMutants(conditionalStatement);
                conditionalStatement.TrueBranch = this.Visit(conditionalStatement.TrueBranch);
                conditionalStatement.FalseBranch = this.Visit(conditionalStatement.FalseBranch);
                block.Statements.Add(conditionalStatement);
                doMutate = false;
                IBlockStatement b = Visit(block);
                doMutate = true;
                return b;
            }

            else
            {
                conditionalStatement.Condition = this.Visit(conditionalStatement.Condition);
                conditionalStatement.TrueBranch = this.Visit(conditionalStatement.TrueBranch);
                conditionalStatement.FalseBranch = this.Visit(conditionalStatement.FalseBranch);
                return conditionalStatement;
            }
        }

        /// <summary>
        /// Builds one check group per original/mutated pair found in the statement: write the next
        /// mutant number to the executed writer and flush, then, if the mutated value differs,
        /// write the same number to the weak-killed writer and flush. With mutantNumber at 5 and
        /// two pairs, it emits "6," then possibly "6," again, then "7," and possibly "7,"; no pairs
        /// gives an empty block.
        /// </summary>
        public BlockStatement generateExpressionMutants(IStatement statement)
        {
            BlockStatement mutantBlock = new BlockStatement();
            // The generator's list is shared state, so it is cleared before each statement;
            // otherwise pairs from the previous statement would be emitted again.
            expressionMutantGenerator.list.Clear();
            expressionMutantGenerator.Visit(statement);
            
            for (int i = 0; i < (expressionMutantGenerator.list.Count); i++)
            {
                Pair p = expressionMutantGenerator.list.ElementAt(i);
                MethodCall mutantCountCall = new MethodCall();                
                MethodReference writeMutantNumberRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Write"), 0, host.PlatformType.SystemString);
                // Instance call on the static field at fieldCount-2, the executed-mutants writer.
                mutantCountCall.ThisArgument=new BoundExpression() {Definition=addedType.Fields.ElementAt(fieldCount-2)};
                mutantCountCall.IsStaticCall = false;
                // The increment happens at rewrite time, so each mutant's number is baked into the
                // emitted string constant; the weak-killed write below reuses it without
                // incrementing.
                mutantCountCall.Arguments.Add(new CompileTimeConstant { Value = (++Mutants.mutantNumber) + ",", Type = host.PlatformType.SystemString });
                mutantCountCall.Type = host.PlatformType.SystemVoid;
                mutantCountCall.MethodToCall = writeMutantNumberRef;
                ExpressionStatement writeMutantStatement = new ExpressionStatement();
                writeMutantStatement.Expression = mutantCountCall;

                // Flushing right after each write pushes the record out of the writer's buffer
                // before the checked expression is evaluated.
                MethodCall flushCall = new MethodCall();
                MethodReference flushMethodRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Flush"), 0);
                flushCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 2) };
                flushCall.IsStaticCall = false;
                flushCall.Type = host.PlatformType.SystemVoid;
                flushCall.MethodToCall = flushMethodRef;
                ExpressionStatement flushStatement = new ExpressionStatement();
                flushStatement.Expression = flushCall;

                
                
                // Create New ConditionStatement			
                ConditionalStatement condition = new ConditionalStatement();
                // Add condition to ConditionStatement


                NotEquality valuesDiffer = new NotEquality() { LeftOperand = p.original, RightOperand = p.mutated };
                //condition1=a!=b?

                Division d = p.mutated as Division;
                Modulus m = p.mutated as Modulus;

                // For division and modulus mutants a Conditional yields true when the mutated
                // divisor is zero, so the mutant is logged as weakly killed without evaluating the
                // comparison that would divide by zero; otherwise it falls back to original !=
                // mutated. For a mutant a/c with c equal to 0 the true arm is taken.
                if (d != null)
                {
                    //condition3=b==0? true : a!=b;
                    //Do something only when mutant and main will not terminate with ArithmeticException
                    Conditional condition3 = new Conditional() { Condition = new Equality() { LeftOperand = d.RightOperand, RightOperand = new CompileTimeConstant() { Value = 0, Type = d.RightOperand.Type } }, ResultIfTrue = new CompileTimeConstant() { Value = true, Type = host.PlatformType.SystemBoolean }, ResultIfFalse = valuesDiffer };

                    //Do something only when executing mutant gives different output as original    
                    condition.Condition = condition3;

                }
                else if (m != null)
                {
                    //Exactly above
                    Conditional condition3 = new Conditional() { Condition = new Equality() { LeftOperand = m.RightOperand, RightOperand = new CompileTimeConstant() { Value = 0, Type = m.RightOperand.Type } }, ResultIfTrue = new CompileTimeConstant() { Value = true, Type = host.PlatformType.SystemBoolean }, ResultIfFalse = valuesDiffer };
                    condition.Condition = condition3;
                }
                else
                {
                    // Every other mutant counts as weakly killed exactly when the two values
                    // compare unequal.
                    condition.Condition = valuesDiffer;
                }

                MethodCall weakKilledCountCall = new MethodCall();
                MethodReference writeWeakKilledNumberRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Write"), 0, host.PlatformType.SystemString);
                // Targets the field at fieldCount-1, the weak-killed writer.
                weakKilledCountCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 1) };
                weakKilledCountCall.IsStaticCall = false;
                // No increment here: this is the number just written to the executed writer.
                weakKilledCountCall.Arguments.Add(new CompileTimeConstant { Value = (Mutants.mutantNumber)+",", Type = host.PlatformType.SystemString });
                weakKilledCountCall.Type = host.PlatformType.SystemVoid;
                weakKilledCountCall.MethodToCall = writeWeakKilledNumberRef;
                ExpressionStatement writeWeakKilledNumberStatement= new ExpressionStatement();
                writeWeakKilledNumberStatement.Expression = weakKilledCountCall;

                MethodCall weakKilledFlushCall = new MethodCall();
                MethodReference flushWeakKilledMethodRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Flush"), 0);
                weakKilledFlushCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 1) };
                weakKilledFlushCall.IsStaticCall = false;
                weakKilledFlushCall.Type = host.PlatformType.SystemVoid;
                weakKilledFlushCall.MethodToCall = flushWeakKilledMethodRef;
                ExpressionStatement flushWeakKilledStatement = new ExpressionStatement();
                flushWeakKilledStatement.Expression = weakKilledFlushCall;




                // Create New Statement for TrueBranch
                // 1. Add Statement to it..	for true branch

                BlockStatement trueBranch = new BlockStatement();
                // The true branch records the weak kill; the false branch is an empty statement,
                // so nothing happens when the values agree.
                trueBranch.Statements.Add(writeWeakKilledNumberStatement);
                trueBranch.Statements.Add(flushWeakKilledStatement);
                condition.TrueBranch = trueBranch;
                condition.FalseBranch = new EmptyStatement();

                // Groups for several pairs are concatenated in list order, each running record,
                // flush, then the difference test.
                mutantBlock.Statements.Add(writeMutantStatement);
                mutantBlock.Statements.Add(flushStatement);
                mutantBlock.Statements.Add(condition);
            }
            return mutantBlock;
        }

        /// <summary>
        /// Same scheme as generateExpressionMutants for the condition of an if, while or for: that
        /// condition goes to conditionMutantGenerator, and each original/mutated pair gets an
        /// executed record, a flush and a test that logs a weak kill. A statement of any other kind
        /// leaves the cleared list empty and yields an empty block.
        /// </summary>
        public BlockStatement generateConditionalMutants(IStatement statement)
        {
            conditionMutantGenerator.list.Clear();
            IConditionalStatement conditional = statement as ConditionalStatement;
            IWhileDoStatement whileLoop = statement as WhileDoStatement;
            IForStatement forLoop = statement as ForStatement;
            if (conditional != null)
                conditionMutantGenerator.Visit(conditional.Condition);
            else if (whileLoop != null)
                conditionMutantGenerator.Visit(whileLoop.Condition);
            else if (forLoop != null)
                conditionMutantGenerator.Visit(forLoop.Condition);

            BlockStatement mutantBlock = new BlockStatement();
            for (int i = 0; i < conditionMutantGenerator.list.Count; i++)
            {

                Pair p = conditionMutantGenerator.list.ElementAt(i);

                MethodCall mutantCountCall = new MethodCall();
                // The executed-record part is built exactly as for expression mutants, on the
                // writer at fieldCount-2.
                MethodReference writeMutantNumberRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Write"), 0, host.PlatformType.SystemString);
                mutantCountCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 2) };
                mutantCountCall.IsStaticCall = false;
                // Numbers come from the same static counter as expression mutants, so expression
                // and condition mutants share one sequence.
                mutantCountCall.Arguments.Add(new CompileTimeConstant { Value = (++Mutants.mutantNumber) + ",", Type = host.PlatformType.SystemString });
                mutantCountCall.Type = host.PlatformType.SystemVoid;
                mutantCountCall.MethodToCall = writeMutantNumberRef;
                ExpressionStatement writeMutantStatement = new ExpressionStatement();
                writeMutantStatement.Expression = mutantCountCall;

                MethodCall flushCall = new MethodCall();
                MethodReference flushMethodRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Flush"), 0);
                flushCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 2) };
                flushCall.IsStaticCall = false;
                flushCall.Type = host.PlatformType.SystemVoid;
                flushCall.MethodToCall = flushMethodRef;
                ExpressionStatement flushStatement = new ExpressionStatement();
                flushStatement.Expression = flushCall;

                
                



                // 1. Create New ConditionStatement			
                ConditionalStatement condition = new ConditionalStatement();

                //Do something only when two conditions are different
                LogicalNot notOrigCond=new LogicalNot(){Operand=p.original};
                LogicalNot notMutCond = new LogicalNot() { Operand = p.mutated };
                // True exactly when the two conditions disagree: if the original holds the result
                // is the negated mutant, otherwise the inner conditional yields the mutant. With
                // original x>0 and mutant x>=0, x = 0 gives false and true, so the result is true;
                // x = 1 gives true and true, so false.
                Conditional condition1 = new Conditional() { Condition=p.original, ResultIfTrue=notMutCond, ResultIfFalse=new Conditional(){Condition=notOrigCond, ResultIfTrue=p.mutated, ResultIfFalse= new CompileTimeConstant() { Value = false, Type = host.PlatformType.SystemBoolean } }  };
                
                // Add condition to ConditionStatement
                condition.Condition = condition1;

                // Create New Statement for TrueBranch
                // 1. Add Statement to it..	for true branch
                MethodCall weakKilledCountCall = new MethodCall();
                MethodReference writeWeakKilledNumberRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Write"), 0, host.PlatformType.SystemString);
                weakKilledCountCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 1) };
                weakKilledCountCall.IsStaticCall = false;
                // Reuses the number just written for this pair; no increment.
                weakKilledCountCall.Arguments.Add(new CompileTimeConstant { Value = (Mutants.mutantNumber) + ",", Type = host.PlatformType.SystemString });
                weakKilledCountCall.Type = host.PlatformType.SystemVoid;
                weakKilledCountCall.MethodToCall = writeWeakKilledNumberRef;
                ExpressionStatement writeWeakKilledNumberStatement = new ExpressionStatement();
                writeWeakKilledNumberStatement.Expression = weakKilledCountCall;

                MethodCall weakKilledFlushCall = new MethodCall();
                MethodReference flushWeakKilledMethodRef = new MethodReference(host, (host as HostEnvironment).MyPlatformType.SystemIOWriter, CallingConvention.HasThis, host.PlatformType.SystemVoid, host.NameTable.GetNameFor("Flush"), 0);
                weakKilledFlushCall.ThisArgument = new BoundExpression() { Definition = addedType.Fields.ElementAt(fieldCount - 1) };
                weakKilledFlushCall.IsStaticCall = false;
                weakKilledFlushCall.Type = host.PlatformType.SystemVoid;
                weakKilledFlushCall.MethodToCall = flushWeakKilledMethodRef;
                ExpressionStatement flushWeakKilledStatement = new ExpressionStatement();
                flushWeakKilledStatement.Expression = weakKilledFlushCall;


                // The weak-kill write and flush run only when the conditions differ; the false
                // branch does nothing.
                BlockStatement trueBranch = new BlockStatement();
                trueBranch.Statements.Add(writeWeakKilledNumberStatement);
                trueBranch.Statements.Add(flushWeakKilledStatement);
                condition.TrueBranch = trueBranch;
                condition.FalseBranch = new EmptyStatement();

                // Each pair contributes record, flush and test in that order, and the returned
                // block is placed before the original if or loop.
                mutantBlock.Statements.Add(writeMutantStatement);
                mutantBlock.Statements.Add(flushStatement);
                mutantBlock.Statements.Add(condition);
            }
            return mutantBlock;

        }

        /// <summary>
        /// Shared by all instances and not reset by this class, so numbers keep rising across every
        /// statement rewritten in the process; starting from 0, the first mutant written is 1.
        /// </summary>
        public static int mutantNumber = 0;
    }
}
