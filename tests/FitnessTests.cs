using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.Pex.Engine;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using Microsoft.Pex.Fitness;
using Microsoft.Pex.Fitness.Interfaces;
using Xunit;

namespace Tests
{
    public class FitnessTests
    {
        [Theory]
        [InlineData(PexFitnessStrategyKind.OverallMinFitnessValueForAllTargets)]
        [InlineData(PexFitnessStrategyKind.AlternateForTargets)]
        public void ExplorationRanksNodesAndCoveringTheOtherSideEndsTheTarget(PexFitnessStrategyKind strategy)
        {
            var output = new StringWriter();
            PexHost.Fitness.Explore(strategy, false, new[] { 1, 2 }, output);
            string[] given = output.ToString().Split('\n').Where(l => l.StartsWith("frontier gives")).ToArray();
            Assert.Equal(2, given.Length);
            // res = 3 is two away from the other side of res > 5: 2 + 1.
            Assert.All(given, line => Assert.Contains("fit:3;gain:0", line));
            // The branch edge the paths took from the root leaves the root a fitness for the branch's open side.
            Assert.Contains(given, line => line.Contains("fit:0;gain:0"));

            output = new StringWriter();
            PexHost.Fitness.Explore(strategy, false, new[] { 1, 2, 4 }, output);
            Assert.DoesNotContain("fit:3", output.ToString());
        }

        /// <summary>The fitness values that one path with the given comparisons leaves on its node.</summary>
        static int[] FitnessAfter(params Func<TermManager, Term, PexBinaryOperation>[][] paths)
        {
            var engine = new PexExplorationEngine(new PexConsoleLog(TextWriter.Null));
            var graph = new PexFitnessSearchGraphAttribute();
            engine.AddAttributes(new Name("test"), new object[] { new PexSearchFrontierFittestFirstAttribute(), graph });
            engine.Start();
            Method method = MetadataFromReflection.GetMethod(typeof(FitnessTests).GetMethod(nameof(FitnessAfter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            var node = new ExecutionNode(new CodeLocation(method.Definition, 0), new CallStackTrace(method), default(CodeBranch));
            foreach (var operations in paths)
                RunPath(engine, method, node, 3, operations);
            engine.Finish();
            return Regex.Matches(graph.Labels.Single().Value, @"fit:(-?\d+);").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        /// <summary>Runs one path through the node with x at the value and the given comparisons.</summary>
        static void RunPath(PexExplorationEngine engine, Method method, ExecutionNode node, int value, params Func<TermManager, Term, PexBinaryOperation>[] operations)
        {
            Term x = engine.TermManager.Symbol("x", LayoutKind.I4);
            var path = new PexPath { Model = new Model(engine.TermManager), ParentOfTarget = node };
            path.Nodes.Add(node);
            foreach (var make in operations)
            {
                var operation = make(engine.TermManager, x);
                operation.Method = method;
                path.BinaryOperations.Add(operation);
            }
            path.Model.SetValue("x", value);
            engine.RunPath(path);
        }

        static Func<TermManager, Term, PexBinaryOperation> Compare(BinaryOperator op, int right, int pc = 1)
        {
            return (t, x) => new PexBinaryOperation { ProgramCounter = pc, Operator = op, Left = x, Right = t.I4(right) };
        }

        [Fact]
        public void DistanceIsTheDifferenceWithOneAddedForOrderedComparisons()
        {
            // x is 3 on every path.
            Assert.Equal(new[] { 2 }, FitnessAfter(new[] { Compare(BinaryOperator.CompareEqual, 5) }));
            Assert.Equal(new[] { 3 }, FitnessAfter(new[] { Compare(BinaryOperator.CompareGreaterThan, 5) }));
            // 3 >= 3 holds with no difference: one more step flips it.
            Assert.Equal(new[] { 1 }, FitnessAfter(new[] { Compare(BinaryOperator.CompareGreaterThanOrEqual, 3) }));
            // An equality that holds has no distance to its other side.
            Assert.Empty(FitnessAfter(new[] { Compare(BinaryOperator.CompareEqual, 3) }));
            // The smallest distance seen at one place on a path is kept.
            Assert.Equal(new[] { 2 }, FitnessAfter(new[] { Compare(BinaryOperator.CompareGreaterThan, 9), Compare(BinaryOperator.CompareGreaterThan, 4) }));
            // A difference that is no 32-bit constant is the worst distance, which leaves no value.
            Assert.Empty(FitnessAfter(new Func<TermManager, Term, PexBinaryOperation>[] { (t, x) => new PexBinaryOperation { ProgramCounter = 1, Operator = BinaryOperator.CompareGreaterThan, Left = t.I8(3), Right = t.I8(5) } }));
        }

        [Fact]
        public void ANodeHeldForATargetThatIsCoveredIsStillGivenOut()
        {
            var engine = new PexExplorationEngine(new PexConsoleLog(TextWriter.Null));
            engine.AddAttributes(new Name("test"), new object[] { new PexSearchFrontierFittestFirstAttribute { Strategy = PexFitnessStrategyKind.AlternateForTargets } });
            engine.Start();
            Method method = MetadataFromReflection.GetMethod(typeof(FitnessTests).GetMethod(nameof(RunPath), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            var node = new ExecutionNode(new CodeLocation(method.Definition, 0), new CallStackTrace(method), default(CodeBranch));
            // x = 3 leaves the node a fitness for the true side of x > 5, which x = 7 then covers.
            RunPath(engine, method, node, 3, Compare(BinaryOperator.CompareGreaterThan, 5));
            engine.Frontier.Add(node);
            RunPath(engine, method, node, 7, Compare(BinaryOperator.CompareGreaterThan, 5));
            IExecutionNode given;
            Assert.True(engine.Frontier.TryRemove(out given));
            Assert.Same(node, given);
        }

        [Fact]
        public void BooleanComparisonsAndOtherOperatorsAreSkipped()
        {
            Func<TermManager, Term, PexBinaryOperation> booleans = (t, x) => new PexBinaryOperation
            {
                ProgramCounter = 1, Operator = BinaryOperator.CompareEqual,
                Left = t.Binary(BinaryOperator.CompareGreaterThan, x, t.I4(0)), Right = t.Bool(true)
            };
            Assert.Empty(FitnessAfter(new[] { booleans }));
            Assert.Empty(FitnessAfter(new[] { Compare(BinaryOperator.Add, 5) }));
        }
    }
}
