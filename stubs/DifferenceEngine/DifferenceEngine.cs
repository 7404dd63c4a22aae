// Working replacement for the line-diff library that the regression add-in uses (namespace
// DifferenceEngine): the lines of two method bodies, one per IL instruction, compared as spans.
// The diffing itself is handed on to DiffPlex.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DiffPlex;
using DiffPlex.Model;
using Reflector.CodeModel;

namespace DifferenceEngine
{
    public interface IDiffList
    {
        int Count();
        IComparable GetByIndex(int index);
    }

    /// <summary>The lines of a method body: one per IL instruction, its opcode and operand.</summary>
    public class DiffList_TextFile : IDiffList
    {
        private readonly List<string> lines;

        public DiffList_TextFile(IMethodDeclaration method, bool withOffsets)
        {
            var body = (IMethodBody)method.Body;
            lines = body.Instructions.Select(i => (withOffsets ? i.Offset.ToString("x4") + ": " : "") + i).ToList();
        }

        public int Count() { return lines.Count; }
        public IComparable GetByIndex(int index) { return lines[index]; }
    }

    public enum DiffEngineLevel { FastImperfect, Medium, SlowPerfect }

    public enum DiffResultSpanStatus { NoChange, Replace, DeleteSource, AddDestination }

    /// <summary>A run of lines that stayed, changed, went or came.</summary>
    public class DiffResultSpan
    {
        private int destinationInstructionOffset = -1;

        public DiffResultSpan(DiffResultSpanStatus status, int destIndex, int sourceIndex, int length)
        {
            Status = status;
            DestIndex = destIndex;
            SourceIndex = sourceIndex;
            Length = length;
        }

        public DiffResultSpanStatus Status { get; }
        public int DestIndex { get; }
        public int SourceIndex { get; }
        public int Length { get; }

        /// <summary>The IL offset in the destination method where the span takes effect.</summary>
        public void setDestinationInstructionOffset(int offset) { destinationInstructionOffset = offset; }
        public int getDestinationInstructionOffset() { return destinationInstructionOffset; }

        public override string ToString() { return Status + " src " + SourceIndex + " dest " + DestIndex + " len " + Length; }
    }

    public class DiffEngine
    {
        private ArrayList report = new ArrayList();

        /// <summary>Diffs the two lists and returns the seconds it took.</summary>
        public double ProcessDiff(IDiffList source, IDiffList destination, DiffEngineLevel level)
        {
            // The level argument is never read here, so every level gets the same DiffPlex line
            // diff; the original library uses the level to trade speed against how closely the
            // lines are matched.
            var watch = Stopwatch.StartNew();
            Func<IDiffList, string[]> linesOf = list => Enumerable.Range(0, list.Count()).Select(i => list.GetByIndex(i).ToString()).ToArray();
            string[] a = linesOf(source), b = linesOf(destination);
            DiffResult result = Differ.Instance.CreateCustomDiffs(string.Join("\n", a), string.Join("\n", b), false, false, text => text.Split('\n'));
            report = new ArrayList();
            int sourceAt = 0, destAt = 0;
            foreach (DiffBlock block in result.DiffBlocks)
            {
                if (block.DeleteStartA > sourceAt)
                    report.Add(new DiffResultSpan(DiffResultSpanStatus.NoChange, destAt, sourceAt, block.DeleteStartA - sourceAt));
                destAt += block.DeleteStartA - sourceAt;
                sourceAt = block.DeleteStartA;
                int replaced = Math.Min(block.DeleteCountA, block.InsertCountB);
                if (replaced > 0)
                    report.Add(new DiffResultSpan(DiffResultSpanStatus.Replace, destAt, sourceAt, replaced));
                if (block.DeleteCountA > replaced)
                    report.Add(new DiffResultSpan(DiffResultSpanStatus.DeleteSource, destAt + replaced, sourceAt + replaced, block.DeleteCountA - replaced));
                if (block.InsertCountB > replaced)
                    report.Add(new DiffResultSpan(DiffResultSpanStatus.AddDestination, destAt + replaced, sourceAt + replaced, block.InsertCountB - replaced));
                sourceAt += block.DeleteCountA;
                destAt += block.InsertCountB;
            }
            if (sourceAt < a.Length)
                report.Add(new DiffResultSpan(DiffResultSpanStatus.NoChange, destAt, sourceAt, a.Length - sourceAt));
            return watch.Elapsed.TotalSeconds;
        }

        public ArrayList DiffReport() { return report; }
    }
}
