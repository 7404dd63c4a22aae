using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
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
            Term x = engine.TermManager.Symbol("x", LayoutKind.I4);
            foreach (var operations in paths)
            {
                var path = new PexPath { Model = new Model(engine.TermManager), ParentOfTarget = node };
                path.Nodes.Add(node);
                foreach (var make in operations)
                {
                    var operation = make(engine.TermManager, x);
                    operation.Method = method;
                    path.BinaryOperations.Add(operation);
                }
                path.Model.SetValue("x", 3);
                engine.RunPath(path);
            }
            engine.Finish();
            return Regex.Matches(graph.Labels.Single().Value, @"fit:(\d+);").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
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
