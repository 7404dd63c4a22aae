// The engine's part of one exploration of 001's ExternalMethodsReturnValueTest under 004's
// fitness package:
//   PexHost fitness STRATEGY ROUNDROBIN VALUE...
// runs one path per input value through the branch `res > 5`, finishes each through the path
// packages, adds the path's nodes to the frontier, then empties the frontier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Benchmarks;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.Pex.Engine;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using Microsoft.Pex.Fitness;
using Microsoft.Pex.Fitness.Interfaces;

namespace PexHost
{
    /// <summary>
    /// The branch has one root node at its offset and one successor node per direction, created the
    /// first time that direction runs and reused after that. Each node enters the frontier once,
    /// and the search graph's labels are read only after Finish.
    /// </summary>
    public static class Fitness
    {
        public static void Explore(PexFitnessStrategyKind strategy, bool isRoundRobin, int[] inputs, TextWriter output)
        {
            var engine = new PexExplorationEngine(new PexConsoleLog(output));
            var searchGraph = new PexFitnessSearchGraphAttribute();
            // The packages are given under the test's name as if they were its attributes; Start
            // must come after this call.
            engine.AddAttributes(new Name("ExternalMethodReturnValueTest"), new object[]
            {
                new PexSearchFrontierFittestFirstAttribute { Strategy = strategy, IsRoundRobin = isRoundRobin },
                searchGraph
            });
            engine.Start();

            MethodInfo put = typeof(ExternalMethodsReturnValueTest).GetMethod("ExternalMethodReturnValueTest");
            Method method = MetadataFromReflection.GetMethod(put);
            int compare, branch, trueSide, falseSide;
            // The offsets come from the test method's own IL, so the nodes sit at its real
            // comparison, branch and side locations.
            Il.FirstCondition(put, out compare, out branch, out trueSide, out falseSide);
            TermManager terms = engine.TermManager;
            // res is a free 32-bit symbol, and each path's model gives it the concrete value
            // computed below.
            Term res = terms.Symbol("res", LayoutKind.I4);
            Term condition = terms.Binary(BinaryOperator.CompareGreaterThan, res, terms.I4(5));
            var trace = new CallStackTrace(method);
            var root = new ExecutionNode(new CodeLocation(method.Definition, branch), trace, default(CodeBranch));
            var sides = new Dictionary<bool, ExecutionNode>();
            var inFrontier = new HashSet<IExecutionNode>();

            foreach (int input in inputs)
            {
                // Example: input 3 gives 2*3-1 = 5, so res > 5 is false; input 4 gives 7, so it is
                // true.
                int value = ExternalLib.ExternalObj.Compute(input);
                bool taken = value > 5;
                output.WriteLine("path y={0}: res={1}, res > 5 is {2}", input, value, taken);
                ExecutionNode side;
                // For inputs 4 then 5 (res 7 and 9), both paths go true: the first creates the
                // true side under the root, guarded by the condition, and the second finds that
                // side known.
                bool known = sides.TryGetValue(taken, out side);
                if (!known)
                {
                    side = new ExecutionNode(new CodeLocation(method.Definition, taken ? trueSide : falseSide), trace,
                        new CodeBranch(method.Definition, taken ? 1 : 0));
                    root.AddSuccessor(taken ? condition : terms.LogicalNot(condition), side);
                    sides[taken] = side;
                }
                // A path that opens a new direction has the root as its parent of target; a path
                // that repeats a known direction has its side node.
                var path = new PexPath { Model = new Model(terms), ParentOfTarget = known ? side : root };
                path.Model.SetValue("res", value);
                path.Nodes.Add(root);
                path.Nodes.Add(side);
                // Records the comparison res > 5 at the compare offset, attached to node 0, the
                // root.
                path.BinaryOperations.Add(new PexBinaryOperation
                {
                    NodeIndex = 0, Method = method, ProgramCounter = compare,
                    Operator = BinaryOperator.CompareGreaterThan, Left = res, Right = terms.I4(5)
                });
                engine.RunPath(path);
                // The root is on every path, so this set keeps it, and each side node, from
                // entering the frontier twice.
                foreach (var node in path.Nodes)
                    if (inFrontier.Add(node))
                        engine.Frontier.Add(node);
            }

            IExecutionNode next;
            // Nodes come out in the order the fittest-first frontier chooses, until it is empty.
            while (engine.Frontier.TryRemove(out next))
                output.WriteLine("frontier gives {0}: {1}", next, Representation(engine, next).Replace("\n", " ").Trim());
            engine.Finish();
            foreach (var label in searchGraph.Labels)
                output.WriteLine("search graph label of {0}: {1}", label.Key, label.Value.Replace("\r\n", " | ").Replace("\n", " "));
        }

        /// <summary>The fitness manager's representation of the node's fitness (the manager is internal to 004).</summary>
        static string Representation(PexExplorationEngine engine, IExecutionNode node)
        {
            // The interface is found by name, GetService<T> is closed over it at run time, and the
            // representation method is called through reflection.
            Type managerType = typeof(PexSearchFrontierFittestFirstAttribute).Assembly.GetType("Microsoft.Pex.Fitness.Interfaces.IPexFitnessExplorationManager");
            object manager = typeof(PexExplorationEngine).GetMethod("GetService").MakeGenericMethod(managerType).Invoke(engine, null);
            return (string)managerType.GetMethod("GetCompositeFitnessRepresentation").Invoke(manager, new object[] { node });
        }
    }

    static class Il
    {
        /// <summary>
        /// Keeps one OpCode per 16-bit value; GroupBy takes the first field for each value, so
        /// ToDictionary gets no repeated key.
        /// </summary>
        static readonly Dictionary<short, OpCode> opCodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).GroupBy(o => o.Value).ToDictionary(g => g.Key, g => g.First());

        /// <summary>
        /// The offsets of the method's first comparison, the conditional branch after it, and the
        /// two sides: the branch jumps when the condition is false.
        /// </summary>
        public static void FirstCondition(MethodInfo method, out int compare, out int branch, out int trueSide, out int falseSide)
        {
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            compare = -1;
            for (int offset = 0; offset < il.Length;)
            {
                int start = offset;
                // A 0xFE byte prefixes two-byte opcodes, whose Value is 0xFE00 with the second
                // byte in the low byte.
                short value = il[offset] == 0xFE ? (short)(0xFE00 | il[offset + 1]) : il[offset];
                OpCode op = opCodes[value];
                offset += op.Size;
                int size = OperandSize(op, il, offset);
                offset += size;
                // compare keeps the latest cgt, clt or ceq before the branch. A branch that
                // compares by itself, with none of these before it, gets its own offset at 648.
                if (op == OpCodes.Cgt || op == OpCodes.Clt || op == OpCodes.Ceq)
                    compare = start;
                if (op.FlowControl == FlowControl.Cond_Branch)
                {
                    // Targets count from the next instruction: a short branch at 10 with operand
                    // byte 5 ends at 12, so falseSide is 17 and trueSide is 12. Short forms hold a
                    // signed one-byte delta, long forms four bytes.
                    int delta = size == 1 ? (sbyte)il[offset - 1] : BitConverter.ToInt32(il, offset - 4);
                    branch = start;
                    compare = compare < 0 ? start : compare;
                    falseSide = offset + delta;
                    trueSide = offset;
                    return;
                }
            }
            throw new InvalidOperationException("no conditional branch in " + method);
        }

        static int OperandSize(OpCode op, byte[] il, int offset)
        {
            switch (op.OperandType)
            {
                case OperandType.InlineNone: return 0;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar: return 1;
                case OperandType.InlineVar: return 2;
                case OperandType.InlineI8:
                case OperandType.InlineR: return 8;
                // A switch operand is a four-byte count plus four bytes per target, so 3 targets
                // take 16 bytes.
                case OperandType.InlineSwitch: return 4 + 4 * BitConverter.ToInt32(il, offset);
                // Tokens, four-byte integers and floats, long branch targets and the remaining
                // operand types take four bytes.
                default: return 4;
            }
        }
    }
}
