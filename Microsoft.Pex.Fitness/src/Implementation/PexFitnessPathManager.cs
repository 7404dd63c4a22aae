/*
 * Measures, for one executed path, how close each integer comparison came to going the other way,
 * and records which comparison outcomes and branch sides have been covered. While the path runs,
 * the interpreter's binary-operation event feeds CalculateAndSetFitnessValueForPredicate. That
 * method marks the outcome seen as covered and keeps the smallest distance between the concrete
 * operands for each opposite outcome that is still uncovered. When the path ends, OnPathFinished
 * walks the path's nodes, runs CalculateAndSetFitnessValueForBranch on each binary branch
 * condition, then hands the collected minimums to the exploration manager. All records are tied to
 * the flipped node read during Initialize, so Initialize must run before any of this.
 */
using Microsoft.ExtendedReflection.Collections;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Interpretation.Interpreter.Monitoring;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.ExtendedReflection.Utilities;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Fitness.Interfaces;
using System;

namespace Microsoft.Pex.Fitness.Implementation
{
    /// <summary>
    /// Path level manager that determines the coverage of covered predicates and branches.
    /// </summary>
    internal class PexFitnessPathManager
        : PexPathComponentBase
        , IPexFitnessPathManager
        , IService
    {
        #region Fields

        /// <summary>
        /// Fitness value given to a symbolic node whose other branch side is not covered yet.
        /// </summary>
        private const int FitnessValueForSymbolicNodeWithUncoveredBranchSide = 0;

        /// <summary>
        /// The manager for global fitness value data. 全局导引度数据
        /// </summary>
        private IPexFitnessExplorationManager fitnessExplorationManager;

        /// <summary>
        /// The term manager. 项管理器
        /// </summary>
        private TermManager termManager;

        /// <summary>
        /// The instruction interpreter event source. 指令解释事件提供者
        /// </summary>
        private IInstructionInterpreterEventSource instructionInterpreterEventSource;

        /// <summary>
        /// The provider of nodes that are covered recently. 最近被覆盖的节点提供者
        /// </summary>
        private IPexCurrentExecutionNodeProvider currentExecutionNodeProvider;

        /// <summary>
        /// 被翻转的节点
        /// </summary>
        private IExecutionNode flippedNode;

        /// <summary>
        /// Passed into every SetFitnessValueToNode and SetFitness call this instance makes; this
        /// class never adds to it or reads it itself, so its contents come only from the
        /// exploration manager.
        /// </summary>
        private SafeSet<int> targetsImprovedInThisPath = new SafeSet<int>();

        /// <summary>
        /// Maps an opposite-side target ID from the predicate handler to the smallest distance seen
        /// for it during this instance's life. An ID is only added while that side was uncovered
        /// when it was seen, and OnPathFinished forwards every entry.
        /// </summary>
        private SafeIntDictionary<int> theOtherPredicateSideIds = new SafeIntDictionary<int>();
        #endregion

        #region Constructor

        /// <summary>
        /// Constructs an instance of <see cref="PexFitnessPathManager"/>.
        /// </summary>
        public PexFitnessPathManager()
        {
        }
        #endregion

        #region PexFitnessPathManager members

        /// <summary>
        /// 是否使用丢弃的路径开销作为辅助分析
        /// </summary>
        private static bool keepAlreadyCoveredTargetOrBranchFitnessForDebug = false;

        /// <summary>
        /// 所有左边的分支
        /// </summary>
        private static readonly SafeEquatableDictionary<CodeLocation, CodeBranch> leftBranches = new SafeEquatableDictionary<CodeLocation, CodeBranch>();

        #endregion

        #region PexComponentBase Members

        /// <summary>
        /// Called when the component is initialized.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            // The cast has no null check: if the site returns null here, the first later use of
            // the field throws NullReferenceException.
            this.fitnessExplorationManager = (IPexFitnessExplorationManager)this.Site.GetService(typeof(IPexFitnessExplorationManager));
            this.termManager = this.ExplorationServices.TermManager;

            this.instructionInterpreterEventSource = this.ExplorationServices.InstructionInterpreterEventSource;
            // Once subscribed, CalculateAndSetFitnessValueForPredicate runs for every binary
            // operation the interpreter executes on this path, so theOtherPredicateSideIds is
            // filled before OnPathFinished reads it.
            this.instructionInterpreterEventSource.BinaryOperationHandler += new EventHandler<InstructionInterpreterBinaryOperationEventArgs>(this.InstructionInterpreterEventSource_BinaryOperationHandler);

            this.currentExecutionNodeProvider = this.PathServices.CurrentExecutionNodeProvider;
            // Read once; every coverage mark, coverage event and fitness value this instance
            // produces is attached to this node.
            this.flippedNode = this.PathServices.InputModelProvider.InputModel.ParentOfTarget;
        }

        /// <summary>
        /// Unsubscribes from the interpreter events and disposes the component.
        /// </summary>
        public override void Dispose()
        {
            // The null check and the reset below make a second Dispose, or one before Initialize,
            // skip the unsubscribe; removing with a new delegate instance works because delegates
            // compare equal by target and method.
            if (this.instructionInterpreterEventSource != null) {
                this.instructionInterpreterEventSource.BinaryOperationHandler -= new EventHandler<InstructionInterpreterBinaryOperationEventArgs>(this.InstructionInterpreterEventSource_BinaryOperationHandler);
                this.instructionInterpreterEventSource = null;
            }
            base.Dispose();
        }
        #endregion

        #region IPexFitnessPathManager Members

        /// <summary>
        /// 路径结束时调用
        /// </summary>
        public void OnPathFinished()
        {
            // Each node is checked for an edge to the node visited in the previous iteration, so
            // successor lags one step behind node; the first node visited has no predecessor in
            // the walk and is skipped.
            var reversedNodes = this.currentExecutionNodeProvider.ReversedNodes;
            var termMgr = this.termManager;
            IExecutionNode successor = null;
            foreach (var node in reversedNodes) {
                if (successor != null) {
                    foreach (var kv in node.Successors) {
                        if (kv.Value == successor) {
                            var term = kv.Key;
                            // 被取反的
                            var negated = false;

                            Term inner;
                            // Conditions of the form not(x) are unwrapped so TryGetBinary can see
                            // the comparison inside; the negation is kept and folded into the
                            // branch flag below.
                            if (termMgr.TryGetInnerLogicallyNegatedValue(term, out inner)) {
                                negated = true;
                                term = inner;
                            }

                            BinaryOperator op;
                            Term left;
                            Term right;
                            if (termMgr.TryGetBinary(term, out op, out left, out right)) {
                                // The programCounter argument is the code offset hashed with a
                                // fixed constant, not the raw program counter the interpreter
                                // handler passes. The flag is negated XOR IsLeft: an unwrapped
                                // not(a == b) on the branch first recorded at that location gives
                                // true XOR true = false.
                                this.CalculateAndSetFitnessValueForBranch(
                                    node.CallStackTrace,
                                    node.CodeLocation.Method,
                                    HashCodeHelper.Combine(node.CodeLocation.Offset, 48572305),
                                    op,
                                    left,
                                    right,
                                    node,
                                    negated ^ IsLeft(
                                        node.CodeLocation,
                                        successor.InCodeBranch
                                    ));
                            }
                            // Only the first edge leading to successor is scored for this node.
                            break;
                        }
                    }
                }
                // Updated whether or not an edge matched, so the next node is always checked
                // against this one.
                successor = node;
            }

            // It is must be said， 这里是处理没有 ==运算的情形，如 if (a) {}
            successor = this.currentExecutionNodeProvider.Current;
            // Flushes the per-side minimum distances gathered by the predicate handler during the
            // run; if no comparison on the path qualified, the dictionary is empty and nothing is
            // sent.
            foreach (var theOtherPredicateSideInt in theOtherPredicateSideIds) {
                this.fitnessExplorationManager.SetFitness(
                    this.targetsImprovedInThisPath,
                    this.flippedNode,
                    reversedNodes,
                    theOtherPredicateSideInt.Key,
                    theOtherPredicateSideInt.Value);
            }
        }
        #endregion IPexFitnessPathManager Members

        /// <summary>
        /// Classifies a branch by the first one seen at each code location: the first call for a
        /// location stores that branch and returns true, and later calls return true only for that
        /// same branch. The dictionary is static, so the choice is shared by every instance and
        /// path. Example: B1 first at L gives true, then B2 at L gives false, and B1 again gives
        /// true.
        /// </summary>
        private static bool IsLeft(CodeLocation location, CodeBranch branch)
        {
            CodeBranch localBranch;
            if (leftBranches.TryGetValue(location, out localBranch)) {
                return localBranch == branch;
            }

            // NOTE: set the value if not found
            leftBranches[location] = branch;
            return true;
        }

        /// <summary>
        /// 计算一个分支的导引度
        /// </summary>
        /// <param name="callStackTrace"></param>
        /// <param name="method">The method.</param>
        /// <param name="programCounter">The program counter.</param>
        /// <param name="op">The op.</param>
        /// <param name="left">left.</param>
        /// <param name="right">right.</param>
        /// <param name="currentNode">Current node.</param>
        /// <param name="negated">是否取反</param>
        private void CalculateAndSetFitnessValueForBranch(
            ICallStackTrace callStackTrace, 
            MethodDefinition method, 
            int programCounter, 
            BinaryOperator op, 
            Term left, 
            Term right, 
            IExecutionNode currentNode, 
            bool negated)
        {
            var termMgr = this.termManager;
            // 至此(这里的是导引度)：只是如何深入运算(将一个符号变量及其操作模拟替换为具体数值)，如何针对一个表达式确定其导引度值(这并没有真正的运行)
            Term leftValue;
            // Operands that are not already concrete are evaluated in the current input model, so
            // the comparison below is between concrete values.
            if (termMgr.IsValue(left)) {
                leftValue = left;
            } else {
                leftValue = this.PathServices.InputModelProvider.InputModel.Model.GetValue(left);
            }

            Term rightValue;
            if (termMgr.IsValue(right)) {
                rightValue = right;
            } else {
                rightValue = this.PathServices.InputModelProvider.InputModel.Model.GetValue(right);
            }

            Term term = termMgr.Binary(op, leftValue, rightValue);
            // True when the concrete comparison yields a non-default result, e.g. 3 == 3 gives
            // true; the negated flag from OnPathFinished then inverts it.
            bool isTakeBranch = termMgr.IsNotDefaultValue(term);
            if (negated) {
                isTakeBranch = !isTakeBranch;
            }

            // In this method the ID built from the evaluated outcome is named theOtherSideId and
            // the one from its opposite is named thisSideId, the reverse of the naming in
            // CalculateAndSetFitnessValueForPredicate.
            int theOtherSideId = this.fitnessExplorationManager.GetTargetHash(callStackTrace, method, programCounter, isTakeBranch);
            int thisSideId = this.fitnessExplorationManager.GetTargetHash(callStackTrace, method, programCounter, !isTakeBranch);

            // 使用分支作为元素
            if (this.fitnessExplorationManager.HasCoveredTarget(theOtherSideId) == false) {
                // On first coverage, the ID is recorded and tied to the flipped node. Its stored
                // fitness and gain data are dropped unless the static debug flag keeps them, and
                // then a coverage event is sent, in that order.
                this.fitnessExplorationManager.AddCoveredTarget(theOtherSideId);
                this.fitnessExplorationManager.SetCoveredTarget(this.flippedNode, theOtherSideId);
                if (!keepAlreadyCoveredTargetOrBranchFitnessForDebug) {
                    fitnessExplorationManager.RemoveFitnessAfterTargetCoverage(theOtherSideId);
                    fitnessExplorationManager.RemoveFitnessGainAfterTargetCoverage(theOtherSideId);
                }
                // 分支目标完成
                this.fitnessExplorationManager.SendEventOnTargetCoverage(this.flippedNode, theOtherSideId);
                if (this.fitnessExplorationManager.IsLoggingEnabled) {
                    // 调试
                    this.Log.LogMessage("fitness", "BRANCH: Finish covering branch (Counter: {9}) side {0}:{1} ({2}): ({3} {4} {5}) SideID: {6}/{7} after last node {8}", new object[]
					{
						method,
						programCounter,
						isTakeBranch,
						leftValue,
						op,
						rightValue,
						theOtherSideId,
						thisSideId,
						currentExecutionNodeProvider.Current
                        ,programCounter.ToString("x8")
					});
                }
            }

            // Branch sides are not scored by distance: whenever the ID below is still uncovered it
            // gets 0, the same value as FitnessValueForSymbolicNodeWithUncoveredBranchSide.
            int fitnessValue = 0;

            // An already covered ID needs no fitness, so the method stops before logging or
            // storing anything.
            if (this.fitnessExplorationManager.HasCoveredTarget(thisSideId)) {
                return;
            }

            if (this.fitnessExplorationManager.IsLoggingEnabled) {
                // 调试
                this.Log.LogMessage("fitness", "BRANCH: @@@@@@@@op={0}, left={1}, right={2}, fitness={3} @ {4}:{5} after last node {6}", new object[]
					{
						op,
						leftValue,
						rightValue, 
						fitnessValue, 
						method, 
						programCounter, 
						this.currentExecutionNodeProvider.Current
					});
            }

            // Attaches the value to the node whose outgoing edge was scored, under the flipped
            // node, for the ID built from the opposite of the evaluated outcome.
            this.fitnessExplorationManager.SetFitnessValueToNode(
                this.targetsImprovedInThisPath,
                this.flippedNode,
                currentNode,
                thisSideId, 
                fitnessValue, 
                0,
                0);
        }

        /// <summary>
        /// 处理一个binary operation时的相应事件
        /// </summary>
        private void InstructionInterpreterEventSource_BinaryOperationHandler(object sender, InstructionInterpreterBinaryOperationEventArgs e)
        {
            // The location comes from the interpreter's current frame, and negated is always false
            // on this route.
            var currentFrame = e.Interpreter.CurrentFrame;
            var callStackTrace = e.Interpreter.CallStackTrace;

            Method method = currentFrame.Method;
            int programCounter = currentFrame.ProgramCounter;
            BinaryOperator op = e.Operator;
            Term left = e.Left;
            Term right = e.Right;
            IExecutionNode currentNode = this.currentExecutionNodeProvider.Current;
            this.CalculateAndSetFitnessValueForPredicate(
                callStackTrace, 
                method.Definition, 
                programCounter, 
                op, 
                left, 
                right, 
                currentNode, 
                false);
        }

        /// <summary>
        /// 用于判断是否为整数
        /// </summary>
        /// <param name="term">当前项.</param>
        /// <returns></returns>
        private bool IsInteger(Term term)
        {
            // Only the signed integer layouts I1, I2, I4 and I8 count; any other layout makes the
            // predicate handler ignore the operation.
            LayoutKind layout = this.termManager.GetLayoutKind(term);

            switch (layout) {
                case LayoutKind.I1:
                case LayoutKind.I2:
                case LayoutKind.I4:
                case LayoutKind.I8:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 计算一个约束公式成立的导引度值，并更新其值
        /// </summary>
        /// <param name="callStackTrace"></param>
        /// <param name="method">The method.</param>
        /// <param name="programCounter">The program counter.</param>
        /// <param name="op">The op.</param>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <param name="currentNode">The current node.</param>
        /// <param name="negated">是否取反</param>
        private void CalculateAndSetFitnessValueForPredicate(ICallStackTrace callStackTrace, MethodDefinition method, int programCounter, BinaryOperator op, Term left, Term right, IExecutionNode currentNode, bool negated)
        {
            // 使用if语句作为元素：区分所有与数值或者布尔值有关的
            if (this.IsInteger(left) && this.IsInteger(right)) {
                // Only ==, > and >= are scored; arithmetic, bitwise, shift and any other operator
                // fall through to the empty default.
                switch (op) {
                    case BinaryOperator.CompareEqual:
                    case BinaryOperator.CompareGreaterThan:
                    case BinaryOperator.CompareGreaterThanOrEqual:
                        // 是否表示整数
                        TermManager termManager = this.ExplorationServices.TermManager;

                        // A == between two stack booleans is skipped unless both are constants and
                        // a non-boolean comparison was already recorded at this method and program
                        // counter. A non-boolean == records that mark, so a later constant boolean
                        // == at the same place is scored.
                        if (op == BinaryOperator.CompareEqual) {
                            // 是否是布尔项
                            if (termManager.IsProperStackBoolean(left) && termManager.IsProperStackBoolean(right)) {
                                // if both left and right are constant 0/1, we should not ignore them, as they may be one side of some conditions (the conditions may be different)
                                if (!termManager.IsValue(left) || !termManager.IsValue(right) || !this.fitnessExplorationManager.IsReachedNonBooleanComparison(method, programCounter)
                                    ) {
                                    // Before comparison, we should have not done other non-boolean comparison (such as > and >=)
                                    // 假如两个都是布尔值，则返回
                                    return;
                                }
                            } else {
                                // non-boolean comparison found, avoid further boolean ==/!= comparison!
                                fitnessExplorationManager.ReachedNonBooleanComparison(method, programCounter);
                            }
                        }

                        // Concrete operands are used as they are; symbolic ones are evaluated in
                        // the current input model.
                        Term leftValue;
                        if (termManager.IsValue(left)) {
                            leftValue = left;
                        } else {
                            // 将等效的项转化为上一个执行节点的最小取值
                            leftValue = this.PathServices.InputModelProvider.InputModel.Model.GetValue(left);
                        }

                        Term rightValue;
                        if (termManager.IsValue(right)) {
                            rightValue = right;
                        } else {
                            rightValue = this.PathServices.InputModelProvider.InputModel.Model.GetValue(right);
                        }

                        // 二，三项的最作为上一个执行节点的最小取值
                        Term term = termManager.Binary(op, leftValue, rightValue);
                        // 假如是整数或者布尔值，且不为null时则isTakeBranch为真
                        bool isTakeBranch = termManager.IsNotDefaultValue(term);
                        // 是否被取反
                        if (negated) {
                            isTakeBranch = !isTakeBranch;
                        }

                        // Here thisSideId is built from the outcome actually taken and
                        // theOtherSideId from its opposite; the taken side is marked covered, with
                        // the same steps as in the branch method, the first time it is seen.
                        int theOtherSideId = this.fitnessExplorationManager.GetTargetHash(callStackTrace, method, programCounter, !isTakeBranch);
                        int thisSideId = this.fitnessExplorationManager.GetTargetHash(callStackTrace, method, programCounter, isTakeBranch);

                        if (this.fitnessExplorationManager.HasCoveredTarget(thisSideId) == false) {
                            // 将该分支设为已经覆盖,将
                            this.fitnessExplorationManager.AddCoveredTarget(thisSideId);
                            this.fitnessExplorationManager.SetCoveredTarget(this.flippedNode, thisSideId);
                            if (!keepAlreadyCoveredTargetOrBranchFitnessForDebug) {
                                fitnessExplorationManager.RemoveFitnessAfterTargetCoverage(thisSideId);
                                fitnessExplorationManager.RemoveFitnessGainAfterTargetCoverage(thisSideId);
                            }

                            this.fitnessExplorationManager.SendEventOnTargetCoverage(this.flippedNode, thisSideId);
                            if (this.fitnessExplorationManager.IsLoggingEnabled) {
                                // 调试
                                this.Log.LogMessage("fitness", "PREDICATE: Finish covering (Counter: {9}) side {0}:{1} ({2}): ({3} {4} {5}) SideID: {6}/{7} after last node {8}",
                                    method,
                                    programCounter,
                                    isTakeBranch,
                                    leftValue,
                                    op,
                                    rightValue,
                                    thisSideId,
                                    theOtherSideId,
                                    currentNode
                                    , programCounter.ToString("x8")
                                    );
                            }
                        }

                        // Only an uncovered opposite side gets a distance; once both sides are
                        // covered the operation is ignored.
                        if (this.fitnessExplorationManager.HasCoveredTarget(theOtherSideId)) {
                            return;   // 已经覆盖过了
                        }

                        switch (op) {
                            /* 相减表示方向 */
                            case BinaryOperator.CompareEqual:
                            case BinaryOperator.CompareGreaterThan:
                            case BinaryOperator.CompareGreaterThanOrEqual:
                                break;
                            default:
                                return;
                        }

                        // 实际计算左边值与右边值的项
                        Term value = termManager.Sub(leftValue, rightValue);
                        // 其实是确定左边的值与右边的值的关系
                        int fitnessValue;
                        // The distance is left minus right read as an I4 constant; if the
                        // difference does not fold to an I4 constant it becomes int.MaxValue, the
                        // worst value.
                        if (!termManager.TryGetI4Constant(value, out fitnessValue)) {
                            fitnessValue = int.MaxValue;
                        }

                        // int.MinValue has no positive counterpart, so it counts as the worst
                        // distance too.
                        if (fitnessValue < 0) {
                            // Example: left 4 and right 7 give -3, stored as 3.
                            fitnessValue = fitnessValue == int.MinValue ? int.MaxValue : -fitnessValue;   // always: 2 > 1 or 1 >= 1
                        }

                        // For ==, a distance of 0 means the operands are equal, and then no value
                        // is stored for the opposite side.
                        if (fitnessValue == 0 && op == BinaryOperator.CompareEqual) {   // make sure not 1 != 1
                            return;
                        }

                        // For > and >= a difference of zero still needs one step to flip, since 1
                        // >= 1 needs one unit to fail; the increment keeps the value above zero.
                        // The worst distance, int.MaxValue, stays as it is.
                        if (op != BinaryOperator.CompareEqual && fitnessValue != int.MaxValue) {
                            // Example: 5 > 3 gives a difference of 2, stored as 3; 3 >= 3 gives 0,
                            // stored as 1.
                            fitnessValue++;   // we must have fitnessValue > 0 in order to affect the search.
                        }
                        // 调试
                        if (this.fitnessExplorationManager.IsLoggingEnabled) {
                            Log.LogMessage("fitness", "PREDICATE @@@@@@@@op={0}, left={1}, right={2}, fitness={3} @ {4}:{5} after last node {6}", new object[]
					        {
						        op,
						        leftValue,
						        rightValue, 
						        fitnessValue, 
						        method, 
						        programCounter, 
						        this.currentExecutionNodeProvider.Current
					        }
                            );
                        }
                        int min;
                        // Keeps the smallest distance per opposite side across every comparison
                        // that maps to it during this instance's life; e.g. distances 9, then 3,
                        // then 5 leave 3.
                        if (!this.theOtherPredicateSideIds.TryGetValue(theOtherSideId, out min)) {
                            min = int.MaxValue;
                        }
                        // 尽量使用小的导引度值
                        if (fitnessValue < min) {
                            this.theOtherPredicateSideIds[theOtherSideId] = fitnessValue;
                        }

                        break;
                    case BinaryOperator.Add:
                    case BinaryOperator.And:
                    case BinaryOperator.Divide:
                    case BinaryOperator.Multiply:
                    case BinaryOperator.Or:
                    case BinaryOperator.Remainder:
                    case BinaryOperator.ShiftLeft:
                    case BinaryOperator.ShiftRightSigned:
                    case BinaryOperator.ShiftRightUnsigned:
                    case BinaryOperator.Sub:
                    case BinaryOperator.Xor:
                    default:
                        break;
                }
            }
        }
    }
}
